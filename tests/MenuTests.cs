/*
 * These tests play the main menu and game scenes through the host and check what the screen shows
 * and what the settings, pause menu, note, tutorial hints, game over screen and test mode do. Each
 * test starts with a fresh prefs file through Harness.Start or StartTestMode and may pass
 * inspector edits. It then drives input with Click, Slide, Press, Hold and Run and checks static
 * flags, Time, AudioListener and Cursor. StartAtTheNote and StartCaught take play to the note's
 * prompt or to a finished catch for several tests.
 */
using UnityEngine;
using Xunit;

public class MenuTests
{
    [Fact]
    public void MainMenuOpensSettingsQuitsAndPlays()
    {
        Harness.Start(Scenes.MainMenu);
        Assert.True(Host.Click("Настройки"));
        Assert.True(Harness.Shows("Чувствительность мыши"));
        // While the settings panel is open, the main panel's play button is hidden.
        Assert.False(Harness.Shows("Играть"));
        Assert.True(Host.Click("Назад"));
        Assert.False(Harness.Shows("Чувствительность мыши"));
        // Quit only sets Host.QuitCalled, so the menu stays up and its play button can still be
        // clicked afterwards.
        Assert.True(Host.Click("Выход"));
        Assert.True(Host.QuitCalled);
        // Screen lines put the widget's kind before its label, so this checks that the play button
        // is still there as a button.
        Assert.True(Harness.Shows("[Button] Играть"));
        Assert.True(Host.Click("Играть"));
        // The click only asks for the load; the new scene is active after this frame.
        Host.Frame();
        Assert.Equal(Scenes.Game, Host.ActiveScene);
        Assert.NotNull(Harness.Find<PlayerMovement>());
        Harness.NoErrors();
    }

    [Fact]
    public void SettingsAreAppliedInTheMenuAndTheGame()
    {
        Harness.Start(Scenes.MainMenu);
        Host.Click("Настройки");
        Assert.True(Host.Slide("Общая громкость", 0.5f));
        Assert.True(Host.Slide("Музыка и природа", 0.25f));
        Assert.True(Host.Slide("Эффекты", 0.3f));
        // A sensitivity of 2 lies inside the slider's range of 0.2 to 3, so it is kept as set.
        Assert.True(Host.Slide("Чувствительность мыши", 2f));
        Assert.True(Host.SetToggle("Инвертировать мышь по Y", true));
        Assert.Equal(0.5f, AudioListener.volume);
        // The menu music is at 0.4 of the music volume.
        Assert.Equal(0.1f, Harness.Find<MainMenu>().GetComponent<AudioSource>().volume, 3);
        Assert.Equal(0.3f, GameSettings.EffectsVolume);
        // The music slider's label shows its 0.25 as a percentage.
        Assert.True(Harness.Shows("25%"));
        Host.Click("Назад");
        Host.Click("Играть");
        Host.Frame();
        // Mouse up by 10 at 0.1 x 2, inverted: the view tilts 2 degrees down instead of up.
        Host.Look(0f, 10f);
        Assert.Equal(2f, Host.Find("Head")[0].transform.localEulerAngles.x, 2);
        Harness.NoErrors();
    }

    [Fact]
    public void EscPausesAndTheMenuResumesQuitsAndExits()
    {
        Harness.Start(Scenes.Game);
        var player = Harness.Find<PlayerMovement>();
        Host.Press("escape");
        // Pausing stops scaled time, pauses all audio, turns off movement and frees the cursor;
        // Resume undoes each of these below.
        Assert.True(PauseMenu.IsPaused);
        Assert.Equal(0f, Time.timeScale);
        Assert.True(AudioListener.pause);
        Assert.False(player.enabled);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.True(Harness.Shows("Пауза"));
        Assert.True(Host.Click("Продолжить"));
        Assert.False(PauseMenu.IsPaused);
        Assert.Equal(1f, Time.timeScale);
        Assert.False(AudioListener.pause);
        Assert.True(player.enabled);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.False(Harness.Shows("Пауза"));
        // A key pressed again needs a frame up in between.
        Host.Press("escape");
        Host.Frame();
        Host.Press("escape");
        Assert.False(PauseMenu.IsPaused);
        Host.Frame();
        // Pause again to reach the quit and menu buttons.
        Host.Press("escape");
        // Quit only sets the flag, so the pause menu stays and its menu button still works.
        Assert.True(Host.Click("Выйти из игры"));
        Assert.True(Host.QuitCalled);
        Assert.True(Host.Click("Выйти в меню"));
        Assert.Equal(Scenes.MainMenu, Host.ActiveScene);
        // Leaving must undo the pause, because IsPaused, timeScale and the audio pause are static
        // and would carry into the menu scene.
        Assert.False(PauseMenu.IsPaused);
        Assert.Equal(1f, Time.timeScale);
        Assert.False(AudioListener.pause);
        Harness.NoErrors();
    }

    [Fact]
    public void TheNoteInTheFirstZoneOpensAndClosesWithE()
    {
        // The player walks toward the note until its prompt shows, then stops.
        var note = StartAtTheNote();
        var player = Harness.Find<PlayerMovement>();
        Assert.True(Harness.Shows("E — прочитать"));
        Host.Press("e");
        Assert.True(note.IsReading);
        // The note's text comes from the inspector edit in StartAtTheNote.
        Assert.True(Harness.Shows("Не гаси огонь"));
        Assert.False(Harness.Shows("E — прочитать"));
        Assert.False(player.enabled);
        Host.Frame();
        Host.Press("e");
        Assert.False(note.IsReading);
        // WasRead stays true after the note closes, while IsReading goes back to false.
        Assert.True(note.WasRead);
        Assert.False(Harness.Shows("Не гаси огонь"));
        Assert.True(player.enabled);
        Harness.NoErrors();
    }

    [Fact]
    public void TutorialHintsFollowThePlayersFirstMoves()
    {
        // Every delay is cut to 0.5 s so each hint shows and fades within the 3 s waits.
        Harness.Start(Scenes.Game, "TutorialHints.controlsShowDelay=0.5", "TutorialHints.controlsHideAfterAction=0.5",
            "TutorialHints.runHintDelay=0.5", "TutorialHints.runHideAfterAction=0.5");
        Harness.RunUntil(() => Harness.Shows("WASD — идти"), 3, "the controls hint");
        // After two idle seconds the controls hint must still be shown, because it waits for the
        // player to move.
        Host.Run(2f);
        Assert.True(Harness.Shows("WASD — идти"));
        Host.Hold("w");
        Harness.RunUntil(() => !Harness.Shows("WASD — идти"), 3, "the controls hint to fade after moving");
        // Right after the controls hint fades, the run hint is not up yet; it follows within the
        // next wait.
        Assert.False(Harness.Shows("Shift — бежать"));
        Harness.RunUntil(() => Harness.Shows("Shift — бежать"), 3, "the run hint");
        Host.Hold("leftShift");
        Harness.RunUntil(() => !Harness.Shows("Shift — бежать"), 3, "the run hint to fade after running");
        Harness.NoErrors();
    }

    [Fact]
    public void CaughtShowsGameOverAndRestartReloads()
    {
        StartCaught();
        // Game over stops time and audio, turns off movement and frees the cursor, as pausing
        // does.
        Assert.Equal(0f, Time.timeScale);
        Assert.True(AudioListener.pause);
        Assert.False(Harness.Find<PlayerMovement>().enabled);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        // The buttons take no click until the screen has faded in.
        Assert.False(Host.Click("Начать заново"));
        Harness.RunUntil(() => Harness.Shows("[Button] Начать заново"), 5, "the game over buttons");
        Assert.True(Harness.Shows("ТЕБЯ ПОЙМАЛИ"));
        Assert.True(Harness.Shows("Ты продержался 0:00"));
        // Restart reloads the game scene and clears the game over flag, the time scale and the
        // audio pause.
        Assert.True(Host.Click("Начать заново"));
        Assert.Equal(Scenes.Game, Host.ActiveScene);
        Assert.False(GameOverScreen.IsShown);
        Assert.Equal(1f, Time.timeScale);
        Assert.False(AudioListener.pause);
        Assert.True(Harness.Find<PlayerMovement>().enabled);
        Assert.False(Harness.Shows("ТЕБЯ ПОЙМАЛИ"));
        Harness.NoErrors();
    }

    [Fact]
    public void TestModeShowsItsBadgeSkipsTheTutorialAndStartsAtAChase()
    {
        // The pursuer spawns 3 m away instead of beyond the fog and moves at once, so it reaches
        // the player well within the wait.
        Harness.StartTestMode("TestMode.startAt=Stage2Chase", "TestMode.startAtDelay=0.2",
            "GameFlow.chaserSpawnBeyondFog=false", "GameFlow.chaserSpawnDistance=3", "GameFlow.chaserMovement.startDelay=0");
        Assert.True(Harness.Shows("TEST MODE"));
        Assert.False(Harness.Find<TutorialHints>().enabled);
        var flow = Harness.Find<GameFlow>();
        Harness.RunUntil(() => flow.CurrentStage == GameFlow.Stage.Chase, 1, "the chase at the start");
        var chaser = Harness.Find<Chaser>();
        // Invincible: the pursuer reaches the player and only counts the catch.
        Harness.RunUntil(() => chaser.WouldHaveCaught > 0, 5, "the pursuer to reach the player");
        // A further second of contact still ends no game.
        Host.Run(1f);
        Assert.False(GameOverScreen.IsShown);
        // Each pursuer has a marker named after it plus " X-Ray", and its renderer is on in test
        // mode.
        Assert.True(Host.Find(chaser.name + " X-Ray")[0].GetComponent<MeshRenderer>().enabled);
        // The markers go with the pursuers when F7 calls them off.
        Host.Press("f7");
        // One frame passes before the lookup, so the objects removed with the pursuers are gone by
        // then.
        Host.Frame();
        Assert.Empty(Host.Find(chaser.name + " X-Ray"));
        Harness.NoErrors();
    }

    // ------------------------------------------------------------------ rules

    [Fact]
    public void SettingsAreClampedAndReset()
    {
        Harness.Start(Scenes.MainMenu);
        Host.Click("Настройки");
        // The slider's own range (0.2..3) is narrower than the setting's.
        Host.Slide("Чувствительность мыши", 10f);
        // 10 is cut to the slider's maximum of 3, and the label shows one decimal followed by an
        // x.
        Assert.Equal(3f, GameSettings.MouseSensitivity);
        Assert.True(Harness.Shows("3.0x"));
        Host.Slide("Общая громкость", 0.456f);
        // The label rounds 0.456 to 46%, while the volume keeps 0.456.
        Assert.True(Harness.Shows("46%"));
        Assert.Equal(0.456f, AudioListener.volume, 3);
        Host.Slide("Музыка и природа", 0.2f);
        Host.SetToggle("Инвертировать мышь по Y", true);
        // Reset sets all three sliders to 1 and turns the invert toggle off, both in GameSettings
        // and on screen.
        Assert.True(Host.Click("Сбросить"));
        Assert.Equal(1f, GameSettings.MasterVolume);
        Assert.Equal(1f, AudioListener.volume);
        Assert.Equal(1f, GameSettings.MusicVolume);
        Assert.Equal(1f, GameSettings.MouseSensitivity);
        Assert.False(GameSettings.InvertY);
        Assert.True(Harness.Shows("[Slider 1] Общая громкость"));
        Assert.True(Harness.Shows("[Slider 1] Музыка и природа"));
        Assert.True(Harness.Shows("[Slider 1] Чувствительность мыши"));
        Assert.True(Harness.Shows("[Toggle off] Инвертировать мышь по Y"));
        Harness.NoErrors();
    }

    [Fact]
    public void SettingsSurviveIntoTheNextSessionOnceSaved()
    {
        Harness.Start(Scenes.MainMenu);
        Host.Click("Настройки");
        Host.Slide("Общая громкость", 0.5f);
        // Leaving the settings with Back saves them, so 0.5 is written; the later 0.2 is never
        // followed by Back.
        Host.Click("Назад");
        Host.Click("Настройки");
        Host.Slide("Общая громкость", 0.2f);
        // A new session reads the saved file; the unsaved 0.2 is gone.
        Scenes.Play(Scenes.MainMenu);
        Host.Frame();
        Assert.Equal(0.5f, AudioListener.volume);
        Host.Click("Настройки");
        // The slider reopens at the saved value.
        Assert.True(Harness.Shows("[Slider 0.5] Общая громкость"));

        Scenes.Play(Scenes.Game);
        Host.Frame();
        Host.Press("escape");
        Host.Click("Настройки");
        Host.SetToggle("Инвертировать мышь по Y", true);
        // Escape closes the settings panel and keeps the pause; the reload below shows that this
        // saved the toggle, as Back does.
        Host.Press("escape");
        Host.Frame();
        Host.Press("escape");
        Assert.False(PauseMenu.IsPaused);
        Scenes.Play(Scenes.Game);
        Host.Frame();
        Assert.True(GameSettings.InvertY);
        Harness.NoErrors();
    }

    [Fact]
    public void EscClosesSettingsFirstAndDoesNotPauseOverTheNote()
    {
        var note = StartAtTheNote();
        Host.Press("escape");
        Host.Click("Настройки");
        // With the settings open, Escape closes only them and the game stays paused with its pause
        // menu.
        Host.Press("escape");
        Assert.True(PauseMenu.IsPaused);
        Assert.True(Harness.Shows("[Button] Продолжить"));
        Assert.False(Harness.Shows("Чувствительность мыши"));
        Host.Frame();
        // A frame later, Escape closes the pause.
        Host.Press("escape");
        Assert.False(PauseMenu.IsPaused);
        Host.Press("e");
        Assert.True(note.IsReading);
        Host.Frame();
        // While the note is being read, Escape closes the note instead of pausing.
        Host.Press("escape");
        Assert.False(PauseMenu.IsPaused);
        Assert.False(note.IsReading);
        Harness.NoErrors();
    }

    [Fact]
    public void GameOverBlocksPauseAndItsButtonsQuitOrGoToTheMenu()
    {
        StartCaught();
        // Escape during game over opens no pause menu.
        Host.Press("escape");
        Assert.False(PauseMenu.IsPaused);
        Assert.False(Harness.Shows("Пауза"));
        Harness.RunUntil(() => Harness.Shows("[Button] В главное меню"), 5, "the game over buttons");
        // Quit only sets the flag, so the game over screen and its menu button stay.
        Assert.True(Host.Click("Выйти из игры"));
        Assert.True(Host.QuitCalled);
        Assert.True(Host.Click("В главное меню"));
        Assert.Equal(Scenes.MainMenu, Host.ActiveScene);
        Assert.False(GameOverScreen.IsShown);
        Assert.Equal(1f, Time.timeScale);
        Assert.False(AudioListener.pause);
        Harness.NoErrors();
    }

    [Fact]
    public void TestModeHotkeysSwitchStagesButNotWhilePaused()
    {
        Harness.StartTestMode();
        var flow = Harness.Find<GameFlow>();
        Host.Press("escape");
        // This F5 comes while the game is paused and leaves the stage at Learning.
        Host.Press("f5");
        Host.Press("escape");
        Assert.Equal(GameFlow.Stage.Learning, flow.CurrentStage);
        Host.Press("f5");
        Assert.Equal(GameFlow.Stage.Chase, flow.CurrentStage);
        // F7 calls the chase off and goes back to Learning; it is the same key that removed the
        // pursuers in the chase test.
        Host.Press("f7");
        Assert.Equal(GameFlow.Stage.Learning, flow.CurrentStage);
        Host.Press("f6");
        Assert.Equal(GameFlow.Stage.Stage3Chase, flow.CurrentStage);
        Host.Press("f8");
        Assert.Equal(GameFlow.Stage.Stage4, flow.CurrentStage);
        Host.Press("f9");
        Assert.Equal(GameFlow.Stage.FinaleRun, flow.CurrentStage);
        Harness.NoErrors();
    }

    [Fact]
    public void TestModeDropsTheForestOrBringsTheFirstZoneFast()
    {
        Harness.StartTestMode("TestMode.disableForest=true");
        Host.Hold("w");
        Host.Run(3f);
        // With the forest off, three seconds of walking leave the chunk world with nothing to
        // generate.
        Assert.False(Harness.Find<ChunkWorld>().IsGenerating);
        // Zones keep 150 m from the start clearing by default; that rule is not test mode's.
        Harness.StartTestMode("TestMode.safeZoneInterval=1", "ChunkWorld.safeZoneMinSpacing=0");
        var player = Harness.Find<PlayerMovement>().transform;
        Host.Hold("w");
        // Without test mode the first zone needs 40 m, then 60 s, and appears 90 m ahead.
        Harness.RunUntil(() => Harness.Find<SafeZone>() != null, 4, "the first safe zone");
        // Precision 0 rounds both values to whole metres, so this checks that the zone stands 25 m
        // from the player when it is found.
        Assert.Equal(25f, Vector3.Distance(player.position, Harness.Find<SafeZone>().transform.position), 0);
        Harness.NoErrors();
    }

    private static FirstZoneNote StartAtTheNote()
    {
        // An interval and spacing of 0 bring the first zone and its note as soon as test mode
        // allows, and a 40 m reach shows the prompt while the player is still walking toward it.
        Harness.StartTestMode("TestMode.safeZoneInterval=0", "ChunkWorld.safeZoneMinSpacing=0", "FirstZoneNote.interactDistance=40",
            "FirstZoneNote.text=Не гаси огонь");
        var note = Harness.Find<FirstZoneNote>();
        Host.Hold("w");
        Harness.RunUntil(() => note.IsPromptShown, 10, "the note's prompt");
        // W is released so that later key presses start with no key held.
        Host.Release("w");
        return note;
    }

    private static void StartCaught()
    {
        // With invincibility off, the pursuer 3 m away and no start delay, the catch ends the game
        // within seconds.
        Harness.StartTestMode("TestMode.invincible=false", "TestMode.startAt=Stage2Chase", "TestMode.startAtDelay=0",
            "GameFlow.chaserSpawnBeyondFog=false", "GameFlow.chaserSpawnDistance=3", "GameFlow.chaserMovement.startDelay=0");
        Harness.RunUntil(() => GameOverScreen.IsShown, 5, "the pursuer to catch the player");
    }
}
