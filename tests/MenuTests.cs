using UnityEngine;
using Xunit;

public class MenuTests
{
    [Fact]
    public void PlayLoadsTheGameScene()
    {
        Harness.Start(Scenes.MainMenu);
        Assert.True(Harness.Shows("[Button] Играть"));
        Assert.True(Host.Click("Играть"));
        Host.Frame();
        Assert.Equal(Scenes.Game, Host.ActiveScene);
        Assert.NotNull(Harness.Find<PlayerMovement>());
        Harness.NoErrors();
    }
}
