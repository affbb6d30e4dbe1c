/*
 * Drives the story state machine in GameFlow through test mode, one scenario per test. Each test
 * starts a shortened configuration with StartFast and feeds input through Host: held or pressed
 * keys, mouse look, and direct moves of the player transform. It advances time with Reach or
 * Harness.RunUntil, then checks stages, spawned pursuers and zones, audio, fog, light and
 * on-screen text. Stages rebuilds the stage order from the log, so sequence assertions depend on
 * the exact "[GameFlow] Stage: " prefix. Every test ends with Harness.NoErrors, so any error
 * logged along the way fails it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public class StoryTests
{
    /// <summary>
    /// Both accessors call Harness.Find on every read instead of caching, so a test that calls
    /// StartFast a second time reads the objects of the new run.
    /// </summary>
    private static GameFlow Flow => Harness.Find<GameFlow>();
    private static Transform Player => Harness.Find<PlayerMovement>().transform;

    // Test mode without the forest (GameFlow then places the story zones itself, straight ahead
    // of the player) and the story's timers cut to fractions of a second.
    private static void StartFast(params string[] edits) => Harness.StartTestMode(new[]
    {
        "TestMode.disableForest=true", "TestMode.startAtDelay=0", "ChunkWorld.safeZoneSpread=0",
        "GameFlow.zoneLostDistance=0", "GameFlow.natureKeepTime=0.5", "GameFlow.natureFadeTime=0.5",
        "GameFlow.silenceTime=0.5", "GameFlow.screamLength=1", "GameFlow.silenceAfterScream=0.5",
        "GameFlow.chaseTime=1", "GameFlow.stage3CalmTime=0.5", "GameFlow.stage3ChaseTime=1",
    }.Concat(edits).ToArray());

    /// <summary>
    /// Keeps only stage-change lines and cuts everything up to and including the 7 characters of
    /// "Stage: ", so "[GameFlow] Stage: Chase" yields "Chase". Every change is listed in log order
    /// with repeats kept, which the firepit test relies on.
    /// </summary>
    private static List<string> Stages() => Host.Log.Where(l => l.Contains("[GameFlow] Stage: "))
        .Select(l => l.Substring(l.IndexOf("Stage: ") + 7)).ToList();

    /// <summary>
    /// Polls the current stage for up to maxSeconds and passes the stage name as the label for a
    /// failure.
    /// </summary>
    private static void Reach(GameFlow.Stage stage, float maxSeconds)
        => Harness.RunUntil(() => Flow.CurrentStage == stage, maxSeconds, stage.ToString());

    /// <summary>
    /// Returns null when no source is playing that clip, so a null result also serves as the check
    /// that a sound has stopped.
    /// </summary>
    private static AudioSource Playing(string clip)
        => Host.Components(typeof(AudioSource)).Cast<AudioSource>().FirstOrDefault(s => s.isPlaying && s.clip != null && s.clip.name == clip);

    [Fact]
    public void Stage12_WalkingThroughTheFirstZoneLeadsToTheChaseAndTheNextZone()
    {
        StartFast();
        Host.Hold("w");
        Reach(GameFlow.Stage.AtSecondZone, 40f);
        // Holding W is the only input here; the shortened timers carry the story from the first
        // zone through the chase to the second.
        Assert.Equal(new[] { "AtFirstZone", "NatureFading", "Silence", "WitchScream", "SilenceBeforeChase", "Chase", "RunToNextZone", "AtSecondZone" }, Stages());
        Assert.Single(Host.Find("Chaser 1"));
        // Two zones exist at this point: the first one and the one reached after the chase.
        Assert.Equal(2, Host.Components(typeof(SafeZone)).Count);
        Harness.NoErrors();
    }

    [Fact]
    public void Stage3_LeavingTheSecondZoneBringsCalmThenHerderAndInterceptor()
    {
        StartFast("TestMode.startAt=Stage2Chase");
        Host.Hold("w");
        Reach(GameFlow.Stage.Stage3Calm, 20f);
        // The check waits one frame after the stage change, so pursuers removed during that change
        // are gone before the empty check.
        Host.Frame();
        Assert.Empty(Host.Components(typeof(Chaser)));
        Reach(GameFlow.Stage.AtThirdZone, 20f);
        // Because the run starts at Stage2Chase, the log begins at Chase rather than at the first
        // zone.
        Assert.Equal(new[] { "Chase", "RunToNextZone", "AtSecondZone", "Stage3Calm", "Stage3Chase", "RunToThirdZone", "AtThirdZone" }, Stages());
        Assert.Single(Host.Find("Chaser 1"));
        Assert.Single(Host.Find("Interceptor"));
        Harness.NoErrors();
    }

    [Fact]
    public void Stage4_ThickerFogTheWardAndAFirepitLitWithE()
    {
        StartFast("TestMode.startAt=Stage4");
        // Sampled right after the start, before the 5 s run, as the baseline that stage 4's 1.4
        // factor multiplies; the comparison is to 4 decimals.
        float night = RenderSettings.fogDensity;
        Reach(GameFlow.Stage.Stage4, 1f);
        Assert.True(PlayerTorch.WardActive);
        Assert.True(PlayerTorch.Instance.WardRadius > 0f);
        var pit = Harness.Find<Firepit>();
        Assert.False(pit.IsLit);
        Host.Run(5f);
        Assert.Equal(night * 1.4f, RenderSettings.fogDensity, 4);
        // One metre from the pit, within reach; the frame lets the prompt appear before the text
        // is looked for.
        Player.position = pit.transform.position + Vector3.right;
        Host.Frame();
        Assert.True(Harness.Shows("E — разжечь кострище"));
        Host.Press("e");
        Assert.True(pit.IsLit);
        Assert.Equal(GameFlow.Stage.AtFirepit, Flow.CurrentStage);
        // Lighting the pit places the next one, named Firepit 2.
        Assert.Single(Host.Find("Firepit 2"));
        Harness.NoErrors();
    }

    [Fact]
    public void Finale_HoldingEAtTheSignalFireBringsShadowsThenDawnAndTheEndingScreen()
    {
        StartFast("TestMode.startAt=Finale", "GameFlow.pyreHoldTime=1", "GameFlow.endingDelay=1");
        Reach(GameFlow.Stage.FinaleRun, 1f);
        var pyre = Harness.Find<SignalPyre>();
        // Three metres from the pyre is close enough to hold; the hold itself moves the stage from
        // FinaleRun to FinaleHold.
        Player.position = pyre.transform.position + Vector3.right * 3f;
        Host.Hold("e");
        Reach(GameFlow.Stage.FinaleHold, 1f);
        Host.Frame();
        Assert.Equal(5, Host.Components(typeof(Chaser)).Count); // the stage 4 pair and 3 shadows
        Reach(GameFlow.Stage.DawnEnding, 2f);
        Host.Release("e");
        Assert.True(pyre.IsLit);
        Assert.False(PlayerTorch.WardActive);
        // Fog and sun are sampled as dawn begins, so the later checks show the fog thinning and
        // the light growing by the time the ending screen is up.
        float fog = RenderSettings.fogDensity, sun = Harness.Find<Light>().intensity;
        Harness.RunUntil(() => EndingScreen.IsShown, 3f, "the ending screen");
        Assert.True(Harness.Find<Dawn>().Progress > 0f);
        Assert.True(RenderSettings.fogDensity < fog);
        Assert.True(Harness.Find<Light>().intensity > sun);
        Host.Run(4.5f);
        Assert.Empty(Host.Components(typeof(Chaser))); // burnt away by the light wave
        Assert.True(Harness.Shows("ТЫ ДОЖИЛ ДО РАССВЕТА"));
        // Only the start of the night-length line is matched, since the elapsed time varies with
        // the run.
        Assert.True(Harness.Shows("Ночь длилась 0:"));
        Host.Press("escape");
        Assert.False(Harness.Shows("Пауза")); // no pause menu beneath the ending
        // Returning to the menu must restore the time scale, which stands at zero under the ending
        // screen, as the ending screen test shows.
        Assert.True(Host.Click("В главное меню"));
        Assert.Equal(Scenes.MainMenu, Host.ActiveScene);
        Assert.Equal(1f, Time.timeScale);
        Harness.NoErrors();
    }

    [Fact]
    public void ChaseMusic_PlaysItsMarkedPieceInALoopAndFadesOutAtTheZone()
    {
        // chaseMusicEnd=20 sets the loop's end mark; the start mark, seen below at 18 s, comes
        // from GameFlow's own setting.
        StartFast("TestMode.startAt=Stage2Chase", "GameFlow.chaseMusicEnd=20", "GameFlow.chaseMusicFadeOut=1");
        Assert.Null(Playing("chase music"));
        Reach(GameFlow.Stage.Chase, 1f);
        var music = Playing("chase music");
        Assert.NotNull(music);
        // Playback begins at the start mark, not at 0.
        Assert.InRange(music.time, 18f, 18.1f);
        Assert.Equal(0.6f * GameSettings.MusicVolume, music.volume, 3);
        Host.Run(2.5f); // past the end mark: back to the start mark
        // Worked example: from 18 s, 2.5 s of play passes the 20 s end mark and wraps back to 18,
        // landing near 18.5.
        Assert.InRange(music.time, 18f, 19f);
        Host.Hold("w");
        Reach(GameFlow.Stage.AtSecondZone, 10f);
        // Halfway through the 1 s fade-out the volume must lie between 0.01 and half the music
        // volume. 0.6 s later the fade has ended and the source has stopped.
        Host.Run(0.5f);
        Assert.InRange(music.volume, 0.01f, 0.5f * GameSettings.MusicVolume);
        Host.Run(0.6f);
        Assert.False(music.isPlaying);
        Harness.NoErrors();
    }

    [Fact]
    public void ChaserSpawnSide_PursuerAppearsOnTheChosenSideWithinTheSpread()
    {
        // The angle of the new pursuer from the player's look direction, after F5 (a stage 2 chase).
        float SpawnAngle()
        {
            // Each call steps a frame, presses F5 and reads the single Chaser 1.
            Host.Frame();
            Host.Press("f5");
            Vector3 to = Host.Find("Chaser 1")[0].transform.position - Player.position, look = Player.forward;
            // Gives a signed angle in the ground plane as atan2 of the cross product's y and the
            // dot product, so positive means to the right. For look (0,0,1) and a pursuer at
            // (1,0,0) it gives +90.
            return (float)(System.Math.Atan2(look.z * to.x - look.x * to.z, look.x * to.x + look.z * to.z) * 180.0 / System.Math.PI);
        }
        StartFast("GameFlow.chaserSpawnSpread=10");
        // Turns the player well off world +Z, so Ahead must follow the look rather than a fixed
        // axis.
        Host.Look(400f, 0f);
        Assert.True(Vector3.Angle(Player.forward, Vector3.forward) > 20f);
        Assert.InRange(SpawnAngle(), -10.5f, 10.5f); // Ahead: a new GameFlow's side
        Inspector.Set("GameFlow.chaserSpawnSide", "Right");
        // Right is 90° from the look, with ±10° of spread and 0.5° of tolerance.
        Assert.InRange(SpawnAngle(), 79.5f, 100.5f);
        Inspector.Set("GameFlow.chaserSpawnSide", "Random");
        // Eight random spawns must span more than 90°, which one fixed side with a 10° spread
        // could not do; the angles go into the failure message.
        var angles = Enumerable.Range(0, 8).Select(_ => SpawnAngle()).ToList();
        Assert.True(angles.Max() - angles.Min() > 90f, string.Join(", ", angles));
        Harness.NoErrors();
    }

    [Fact]
    public void NatureSounds_FadeOutAfterTheKeepTimeAndComeBackInStage3()
    {
        // With no keep time the fade starts at once.
        StartFast("GameFlow.natureKeepTime=0", "GameFlow.natureFadeTime=1", "GameFlow.silenceTime=5");
        Host.Hold("w");
        Reach(GameFlow.Stage.NatureFading, 20f);
        // 1.1 s covers the 1 s fade, which starts at once with no keep time, so the volume must be
        // exactly zero.
        Host.Run(1.1f);
        Assert.Equal(0f, Playing("nature sounds").volume);

        // A second run in the same test, started at the chase; the 5 s calm leaves room for the 1
        // s fade-in.
        StartFast("TestMode.startAt=Stage2Chase", "GameFlow.stage3CalmTime=5", "GameFlow.stage3NatureFadeIn=1");
        Host.Hold("w");
        Reach(GameFlow.Stage.AtSecondZone, 10f);
        Assert.Equal(0f, Playing("nature sounds").volume);
        Reach(GameFlow.Stage.Stage3Calm, 5f);
        Host.Run(1.1f);
        // 1.1 s into the calm, past the 1 s fade-in, the nature sounds are back above 0.05.
        Assert.True(Playing("nature sounds").volume > 0.05f);
        Harness.NoErrors();
    }

    [Fact]
    public void ZoneExpiriesAndExitsRouteTheStory()
    {
        // Zones burn out 1 s after the player steps in, so walking straight through each one
        // first lets its fire go out, then leaves it.
        StartFast("TestMode.startAt=Stage2Chase", "ChunkWorld.campfireBurnTime=1");
        Reach(GameFlow.Stage.Chase, 1f);
        // The chase music source is kept so its volume can be checked after the zone's fire goes
        // out.
        var music = Playing("chase music");
        Host.Hold("w");
        Reach(GameFlow.Stage.FireOut, 10f);
        Assert.Single(Host.Find("Chaser 1")); // the pursuer waiting outside comes back
        Host.Frame();
        // After FireOut the music is back at its full chase level, 0.6 of the music volume.
        Assert.Equal(0.6f * GameSettings.MusicVolume, music.volume, 3);
        Reach(GameFlow.Stage.Stage3Chase, 5f);
        // Going back into the second zone and out again changes nothing now.
        var second = (SafeZone)Host.Components(typeof(SafeZone))[0];
        Vector3 at = Player.position;
        Player.position = second.transform.position;
        Host.Frame();
        Player.position = at;
        Host.Frame();
        Assert.Equal(GameFlow.Stage.Stage3Chase, Flow.CurrentStage);
        Assert.Single(Host.Find("Interceptor"));
        Reach(GameFlow.Stage.ThirdFireOut, 10f);
        // When the third zone burns out, both stage 3 pursuers come back.
        Assert.Equal(2, Host.Components(typeof(Chaser)).Count);
        Reach(GameFlow.Stage.Stage4, 5f);
        Assert.Equal(new[] { "Chase", "RunToNextZone", "AtSecondZone", "FireOut", "Stage3Calm", "Stage3Chase", "RunToThirdZone", "AtThirdZone", "ThirdFireOut", "Stage4" }, Stages());
        Host.Frame();
        // Stage 4 starts with no pursuers; the frame lets their removal take effect.
        Assert.Empty(Host.Components(typeof(Chaser)));
        Harness.NoErrors();
    }

    [Fact]
    public void Firepits_LeavingALitPitHuntsOnAndTheLastPitLeadsToTheSignalFire()
    {
        StartFast("TestMode.startAt=Stage4", "GameFlow.stage4Firepits=2", "GameFlow.firepitBurnTime=1", "GameFlow.stage4ChaseDelay=0.5");
        Reach(GameFlow.Stage.Stage4, 1f);
        Player.position = Harness.Find<Firepit>().transform.position;
        Host.Frame();
        Host.Press("e");
        // 0.6 s inside the lit pit is longer than the 0.5 s chase delay, yet no pursuer appears.
        Host.Run(0.6f);
        Assert.Empty(Host.Components(typeof(Chaser))); // no pursuers while resting at the pit
        Player.position += Vector3.forward * 10f; // out of the pit's 6 m before its 1 s burn ends
        Host.Frame();
        // Leaving while the pit still burns returns to Stage4, as the stage list below also shows.
        Assert.Equal(GameFlow.Stage.Stage4, Flow.CurrentStage);
        // Another 0.6 s outside passes the 0.5 s chase delay, so two pursuers appear.
        Host.Run(0.6f);
        Assert.Equal(2, Host.Components(typeof(Chaser)).Count);
        Player.position = Host.Find("Firepit 2")[0].transform.position;
        Host.Frame();
        Host.Press("e");
        Reach(GameFlow.Stage.FinaleRun, 2f); // this time the pit burns out with the player in it
        Assert.Single(Host.Find("SignalPyre"));
        // Stage4 and AtFirepit alternate once per pit; the second pit, the last of two, leads to
        // FinaleRun.
        Assert.Equal(new[] { "Stage4", "AtFirepit", "Stage4", "AtFirepit", "FinaleRun" }, Stages());
        Harness.NoErrors();
    }

    [Fact]
    public void SignalPyre_FillsOnlyWhileHeldInReachWithFireAndDrainsWhenReleased()
    {
        StartFast("TestMode.startAt=Finale", "GameFlow.pyreHoldTime=2", "GameFlow.pyreLossPerSecond=0.5");
        Reach(GameFlow.Stage.FinaleRun, 1f);
        var pyre = Harness.Find<SignalPyre>();
        var torch = PlayerTorch.Instance;
        Host.Hold("e");
        Host.Run(0.5f);
        Assert.Equal(0f, pyre.Progress); // 25 m away
        Player.position = pyre.transform.position + Vector3.right * 4f;
        // The torch goes out at 4 m, within reach, so only the missing flame blocks filling; the
        // hint shows and the stage stays FinaleRun.
        torch.Extinguish();
        Host.Run(0.5f);
        Assert.Equal(0f, pyre.Progress);
        Assert.True(Harness.Shows("Нужен горящий факел"));
        Assert.Equal(GameFlow.Stage.FinaleRun, Flow.CurrentStage);
        torch.Ignite();
        Host.Run(0.5f);
        // Worked example: 0.5 s of a 2 s hold gives 0.25.
        Assert.InRange(pyre.Progress, 0.24f, 0.26f);
        Assert.Equal(GameFlow.Stage.FinaleHold, Flow.CurrentStage);
        // While the pyre fills, the torch burns at rate 2.
        Assert.Equal(2f, torch.BurnRate);
        Host.Release("e");
        Host.Run(0.3f);
        // Worked example: 0.25 − 0.5/s × 0.3 s = 0.10.
        Assert.InRange(pyre.Progress, 0.09f, 0.11f);
        // Progress already made carries the hold on when the torch has gone out.
        torch.Extinguish();
        Host.Hold("e");
        Harness.RunUntil(() => pyre.IsLit, 2f, "the pyre lit");
        // Resuming the hold must not log FinaleHold a second time.
        Assert.Equal(1, Stages().Count(s => s == "FinaleHold"));
        Host.Frame();
        // One frame after lighting, the pyre prompt is gone.
        Assert.False(Harness.Shows("поджечь сигнальный костёр"));
        Harness.NoErrors();
    }

    [Fact]
    public void WitchScreams_DrainTheTorchDownToAFloor()
    {
        // witchInterval=1,1 pins the gap between screams to 1 s; the 100 s chase delay keeps
        // pursuers out of this test.
        StartFast("TestMode.startAt=Stage4", "GameFlow.witchInterval=1,1", "GameFlow.witchDrain=0.4",
            "GameFlow.screamLength=0.5", "GameFlow.stage4ChaseDelay=100");
        Reach(GameFlow.Stage.Stage4, 1f);
        var torch = PlayerTorch.Instance;
        Host.Run(1.1f);
        // One scream at the 1 s mark has taken 0.4; the range allows for the torch's own burn.
        Assert.InRange(torch.Fuel, 0.58f, 0.6f);
        Assert.NotNull(Playing("witch scream"));
        Host.Run(0.6f);
        Assert.Null(Playing("witch scream")); // cut after screamLength
        Host.Run(1.4f); // the third scream would take 0.4 from about 0.17: it stops at 0.05
        // After three screams the torch still burns, because the floor stops the drain short of
        // putting it out.
        Assert.True(torch.IsLit);
        Assert.InRange(torch.Fuel, 0.045f, 0.05f);
        Harness.NoErrors();
    }

    [Fact]
    public void EndingScreen_ButtonsWaitForTheFadeThenQuitOrRestart()
    {
        StartFast("TestMode.startAt=Finale", "GameFlow.pyreHoldTime=0.5", "GameFlow.endingDelay=0");
        Reach(GameFlow.Stage.FinaleRun, 1f);
        Player.position = Harness.Find<SignalPyre>().transform.position + Vector3.right * 3f;
        Host.Hold("e");
        Harness.RunUntil(() => EndingScreen.IsShown, 3f, "the ending screen");
        Host.Release("e");
        // Right after the screen appears, the buttons ignore clicks and movement is off.
        Assert.False(Host.Click("Начать заново"));
        Assert.False(Harness.Find<PlayerMovement>().enabled);
        Host.Run(4.5f);
        // By 4.5 s the game is frozen under the screen, and the buttons now respond.
        Assert.Equal(0f, Time.timeScale);
        Assert.True(Host.Click("Выйти из игры"));
        // The quit button's call is observed through Host.QuitCalled.
        Assert.True(Host.QuitCalled);
        // Restart reloads the game scene, unfreezes time, hides the ending and resets the story to
        // Learning.
        Assert.True(Host.Click("Начать заново"));
        Assert.Equal(Scenes.Game, Host.ActiveScene);
        Assert.Equal(1f, Time.timeScale);
        Assert.False(EndingScreen.IsShown);
        Assert.False(Harness.Shows("ТЫ ДОЖИЛ ДО РАССВЕТА"));
        Assert.Equal(GameFlow.Stage.Learning, Flow.CurrentStage);
        Harness.NoErrors();
    }
}
