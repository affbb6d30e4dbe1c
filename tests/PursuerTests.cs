/*
 * Tests the pursuers in test mode. Function keys start the chases, and each setting string sets a
 * field before the run. Private fields such as the current clip index, the intercept state and the
 * audio sources are read by name through Harness.Get. All distances are measured with height
 * removed. StartNear turns off the forest and spawns pursuers at Chaser Spawn Distance.
 * StartHerder and StartInSafeZone add their own defaults before the test's settings, so each test
 * states only what it changes.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.UI;
using Xunit;

public class PursuerTests
{
    [Fact]
    public void StageTwoPursuerRunsDownThePlayerWithNoTorch()
    {
        // Without invincibility, being caught ends the game.
        Harness.StartTestMode("TestMode.invincible=false");
        int caught = 0;
        Harness.Find<GameFlow>().PlayerCaught += () => caught++;
        Host.Press("f5");
        var chaser = Harness.Find<Chaser>();
        Assert.Equal("Chaser 1", chaser.name);
        Harness.RunUntil(() => GameOverScreen.IsShown, 15f, "the pursuer catches the player");
        Assert.True(chaser.IsLunging);
        // When the game-over screen appears, the pursuer is lunging and within 1.2 m of the
        // player.
        Assert.True(Distance(chaser) <= 1.2f);
        Assert.Contains("playing once caught;", Host.Describe("GameFlow"));
        Host.Run(3f);
        // The game-over text appears within 3 s more, and PlayerCaught has been raised exactly
        // once.
        Assert.True(Harness.Shows("ТЕБЯ ПОЙМАЛИ"));
        Assert.Equal(1, caught);
        Harness.NoErrors();
    }

    [Fact]
    public void ChaseTintAndHeartbeatFollowThePursuer()
    {
        Harness.StartTestMode();
        var feedback = Harness.Find<ChaseFeedback>();
        var tint = Host.Find("Tint")[0].GetComponent<RawImage>();
        // The heartbeat source is a private field, read by name.
        var heart = Harness.Get<AudioSource>(feedback, "heartSource");
        Host.Run(1f);
        Assert.False(tint.enabled);
        Assert.False(heart.isPlaying);

        Host.Press("f5");
        var chaser = Harness.Find<Chaser>();
        // The heartbeat starts within 2 s of the chase.
        Harness.RunUntil(() => heart.isPlaying, 2f, "a heartbeat");
        Host.Run(2f);
        Assert.True(tint.enabled);
        float far = tint.color.a;
        Harness.RunUntil(() => Distance(chaser) < 6f, 15f, "the pursuer comes close");
        Host.Run(2f);
        // Within 6 m, the tint's alpha is more than twice its value at spawn distance.
        Assert.True(tint.color.a > far * 2f, $"tint {tint.color.a} near, {far} far");

        Host.Press("f7");
        // F7 ends the chase, and the tint turns off within 2 s.
        Harness.RunUntil(() => !tint.enabled, 2f, "the tint fades out after the chase");
        Harness.NoErrors();
    }

    [Fact]
    public void PlaceholderMonstersPlayTheirClipsThroughMonsterAnimation()
    {
        Harness.StartTestMode();
        Host.Press("f5");
        var chaser = Harness.Find<Chaser>();
        var animation = chaser.GetComponent<MonsterAnimation>();
        Assert.NotNull(animation);
        Assert.Null(chaser.GetComponentInChildren<Animator>().runtimeAnimatorController);
        // The placeholder has an Animator with no controller and a disabled CharacterAnimation, so
        // MonsterAnimation plays its clips through playables.
        Assert.False(chaser.GetComponent<CharacterAnimation>().enabled);
        Host.Frame();
        // Clip 0 is active before it moves, and clip 1 once it moves.
        Assert.Equal(0, Clip(chaser));
        Harness.RunUntil(() => Clip(chaser) == 1, 2f, "the run clip once it moves");
        var run = Harness.Get<AnimationClipPlayable[]>(animation, "players")[1];
        double time = run.GetTime();
        Host.Run(0.5f);
        // The run clip's time advances by about 0.5 in 0.5 s, so it plays at normal speed.
        Assert.Equal(0.5, run.GetTime() - time, 0.05);
        // The mixer's input 1, the run clip, carries over 0.9 of the blend.
        Assert.True(Harness.Get<AnimationMixerPlayable>(animation, "mixer").GetInputWeight(1) > 0.9f);
        Harness.NoErrors();
    }

    [Fact]
    public void HerderClosesAtMaxSpeedThenKeepsItsDistance()
    {
        StartHerder("GameFlow.chaserSpawnDistance=30");
        var chaser = Harness.Find<Chaser>();
        var body = Harness.Find<PlayerMovement>().GetComponent<Rigidbody>();
        Host.Hold("w");
        Harness.RunUntil(() => chaser.AnimationSpeed > 0f, 2f, "the herder sets off");
        Host.Frame();
        // From 30 m the formula below would give 5 + 22 × 0.8 = 22.6, so the herder moves at its 9
        // m/s cap.
        Assert.Equal(9f, chaser.AnimationSpeed, 0.01f);
        // Closing speed: the player's 5 m/s plus 0.8 m/s for each meter beyond the 8 m kept.
        Harness.RunUntil(() => Distance(chaser) < 11f, 8f, "the herder closes in");
        // At 11 m that is 5 + 3 × 0.8 = 7.4 m/s, below the cap, within 0.2.
        Assert.Equal(body.linearVelocity.magnitude + (Distance(chaser) - 8f) * 0.8f, chaser.AnimationSpeed, 0.2f);
        Host.Run(4f);
        Assert.Equal(8f, Distance(chaser), 0.3f);
        // It settles at 8 m, matching the player's 5 m/s, and does not lunge.
        Assert.Equal(5f, chaser.AnimationSpeed, 0.2f);
        Assert.False(chaser.IsLunging);
        Harness.NoErrors();
    }

    [Fact]
    public void StageTwoPursuerLungesWhenThePlayerStandsOrTheTorchGoesOut()
    {
        StartNear("GameFlow.chaserSpawnDistance=20", "GameFlow.chaserSpawnSide=Behind");
        Host.Press("e");
        Assert.True(PlayerTorch.Instance.IsLit);
        Host.Press("f5");
        var chaser = Harness.Find<Chaser>();
        Host.Hold("w");
        Host.Run(5f);
        Assert.False(chaser.IsLunging);
        // Walking with a lit torch for 5 s keeps it from lunging and keeps it more than 7 m away.
        Assert.True(Distance(chaser) > 7f);

        Host.Release("w");
        Host.Run(0.6f);
        Assert.False(chaser.IsLunging);
        // Standing still gives no lunge at 0.6 s, but one by 1.2 s.
        Harness.RunUntil(() => chaser.IsLunging, 0.6f, "a lunge after standing 1 s");
        // The lunge reaches at least 11 m/s.
        Harness.RunUntil(() => chaser.AnimationSpeed >= 11f, 0.6f, "the lunge speed");
        Host.Hold("w");
        Host.Run(0.1f);
        // Walking again ends the lunge within 0.1 s.
        Assert.False(chaser.IsLunging);

        Host.Run(3f);
        PlayerTorch.Instance.Extinguish();
        Host.Frame();
        // Putting out the torch starts a lunge on the next frame, even though the player is
        // walking.
        Assert.True(chaser.IsLunging);
        Harness.RunUntil(() => Distance(chaser) < 2f, 5f, "the lunge reaches the walking player");
        Harness.NoErrors();
    }

    [Fact]
    public void HerderBacksOffOnBreaks()
    {
        // Breaks come every 3 s and last 1.5 s, since each range has equal ends.
        StartHerder("GameFlow.chaserSpawnDistance=12", "GameFlow.stage3HerderBreaks.enabled=true",
            "GameFlow.stage3HerderBreaks.interval=3,3", "GameFlow.stage3HerderBreaks.duration=1.5,1.5");
        var chaser = Harness.Find<Chaser>();
        Host.Hold("w");
        Harness.RunUntil(() => chaser.IsOnBreak, 5f, "a break");
        float start = Time.time, gap = Distance(chaser);
        Assert.True(gap < 10f);
        Host.Frame();
        // It steps back at 3 m/s while the player walks on at 5.
        Assert.Equal(3f, chaser.AnimationSpeed, 0.01f);
        Harness.RunUntil(() => !chaser.IsOnBreak, 2f, "the break ends");
        Assert.Equal(1.5f, Time.time - start, 0.05f);
        // During the break the gap opens at 5 + 3 = 8 m/s, so 1.5 s adds about 12 m to a gap that
        // started under 10.
        Assert.True(Distance(chaser) > 14f, $"{gap} -> {Distance(chaser)}");
        start = Time.time;
        Harness.RunUntil(() => chaser.IsOnBreak, 4f, "the next break");
        // The next break starts 3 s after the last one ended, by which time the herder has closed
        // back under 10 m.
        Assert.Equal(3f, Time.time - start, 0.05f);
        Assert.True(Distance(chaser) < 10f);
        Harness.NoErrors();
    }

    [Fact]
    public void LaggingHerderTrailsUpToMaxBehind()
    {
        // With no start delay, the lag applies from the first frame: half speed, up to 15 m
        // behind.
        StartHerder("GameFlow.chaserSpawnDistance=12", "GameFlow.chaserMovement.startDelay=0", "GameFlow.stage3HerderLag.enabled=true",
            "GameFlow.stage3HerderLag.speedFactor=0.5", "GameFlow.stage3HerderLag.maxBehind=15");
        var chaser = Harness.Find<Chaser>();
        Host.Hold("w");
        Host.Run(0.5f);
        // Between Keep Distance and Max Behind it goes at half the player's 5 m/s...
        Assert.Equal(2.5f, chaser.AnimationSpeed, 0.01f);
        Host.Run(5f);
        // ...and past Max Behind it closes again.
        Assert.InRange(Distance(chaser), 14.5f, 15.5f);
        Assert.InRange(chaser.AnimationSpeed, 4.5f, 5.5f);
        Harness.NoErrors();
    }

    [Fact]
    public void StageFourHerderReappearsBehindThePlayer()
    {
        // Reappearing at 50 is above the 40 m trigger, so it comes back at 0.9 x 40.
        Harness.StartTestMode("GameFlow.stage4ChaseDelay=0", "GameFlow.stage4Interceptor=false",
            "GameFlow.stage4RespawnBeyond=40", "GameFlow.stage4RespawnAt=50");
        // F8 starts the stage four chase.
        Host.Press("f8");
        Harness.RunUntil(() => Chaser.Active.Count == 1 && Distance(Chaser.Active[0]) < 40f, 2f, "the herder reappears");
        var chaser = Chaser.Active[0];
        var player = Harness.Find<PlayerMovement>().transform;
        Assert.Equal(36f, Distance(chaser), 0.1f);
        // A dot product below -30 along the player's facing puts it more than 30 m behind the
        // player.
        Assert.True(Vector3.Dot(chaser.transform.position - player.position, player.forward) < -30f);
        Harness.NoErrors();
    }

    [Fact]
    public void InterceptorWarnsChargesRecoversAndFlanks()
    {
        // The herder is off, so F6 brings the interceptor alone. Flanking is not limited to when
        // it is out of sight, and the player can be caught.
        StartNear("TestMode.invincible=false", "GameFlow.chaserSpawnDistance=30", "GameFlow.stage3Herder=false",
            "GameFlow.stage3Interceptor.flankOutOfSight=false");
        Host.Press("f6");
        var chaser = Harness.Find<Chaser>();
        Assert.Equal("Interceptor", chaser.name);
        Harness.RunUntil(() => chaser.AnimationSpeed > 5f, 3f, "the approach");
        Assert.Equal(1, chaser.AnimationPhase);
        // While approaching it reports phase 1 and plays clip 2.
        Assert.Equal(2, Clip(chaser));

        Harness.RunUntil(() => chaser.IsPreparingAttack, 5f, "the warning");
        float start = Time.time;
        // The warning starts 13 to 14 m away, with a roar on one of its audio sources and clip 3.
        Assert.InRange(Distance(chaser), 13f, 14f);
        Assert.Contains(chaser.GetComponents<AudioSource>(), source => source.isPlaying && source.clip.name == "roar");
        Assert.Equal(3, Clip(chaser));
        Harness.RunUntil(() => chaser.IsCharging, 1f, "the charge");
        Assert.Equal(0.6f, Time.time - start, 0.05f);
        Assert.Equal(0f, chaser.AnimationSpeed);
        // The charge begins 0.6 s after the warning, reporting speed 0 and playing clip 4.
        Assert.Equal(4, Clip(chaser));

        // A running sidestep as the charge starts: it misses and stands stunned.
        Host.Hold("d");
        Host.Hold("leftShift");
        Harness.RunUntil(() => chaser.IsRecovering, 3f, "the recovery after a miss");
        Host.Release("d");
        Host.Release("leftShift");
        start = Time.time;
        Assert.False(GameOverScreen.IsShown);
        // The miss did not end the game, and the recovery plays clip 5.
        Assert.Equal(5, Clip(chaser));
        Harness.RunUntil(() => !chaser.IsRecovering, 2f, "the flank");
        Assert.Equal(1.5f, Time.time - start, 0.05f);
        Assert.Equal("Flank", State(chaser));
        // After 1.5 s of recovery it flanks with clip 2, then begins a new approach within 5 s.
        Assert.Equal(2, Clip(chaser));
        Harness.RunUntil(() => State(chaser) == "Approach", 5f, "a new approach from ahead");
        Assert.False(GameOverScreen.IsShown);
        Harness.NoErrors();
    }

    [Fact]
    public void PursuerLeavesOrWaitsWhileThePlayerIsSafe()
    {
        // This leaves the player standing in a safe zone with a stage two chase just started 20 m
        // away.
        StartInSafeZone();
        var chaser = Harness.Find<Chaser>();
        Host.Run(1.3f);
        Assert.Equal(0f, chaser.AnimationSpeed);
        // For its first 1.3 s it stays put at exactly 20 m.
        Assert.Equal(20f, Distance(chaser), 0.01f);
        Harness.RunUntil(() => chaser.AnimationSpeed > 3.9f, 1f, "it walks off");
        // It walks off at over 3.9 m/s and then is destroyed, so the object compares equal to
        // null.
        Harness.RunUntil(() => chaser == null, 5f, "it vanishes");
        Assert.False(Host.Find("Tint")[0].GetComponent<RawImage>().enabled);

        // The second run restarts test mode; with leaveWhenSafe off, the pursuer comes in and
        // waits instead of leaving.
        StartInSafeZone("GameFlow.chaserMovement.leaveWhenSafe=false");
        chaser = Harness.Find<Chaser>();
        Harness.RunUntil(() => Distance(chaser) <= 14f, 5f, "it comes to the wait distance");
        Host.Run(3f);
        Assert.True(chaser != null);
        Assert.Equal(0f, chaser.AnimationSpeed);
        // It holds still between 13 and 14 m, outside the safe zone.
        Assert.InRange(Distance(chaser), 13f, 14f);
        Harness.NoErrors();
    }

    [Fact]
    public void PursuerWatchesFromTheEdgeOfTheSignalFireField()
    {
        Harness.StartTestMode("GameFlow.stage4ChaseDelay=0", "GameFlow.stage4Herder=false", "GameFlow.pyreClearing=30");
        Host.Press("f9");
        // F9 sets up the stage four signal fire field, with no-go areas active.
        Assert.True(Chaser.NoGoActive);
        var pyre = Host.Find("SignalPyre").Single().transform.position;
        Host.Run(0.1f);
        var chaser = Chaser.Active.Single();
        float closest = float.MaxValue;
        Harness.RunUntil(() =>
        {
            var offset = chaser.transform.position - pyre;
            offset.y = 0f;
            closest = Mathf.Min(closest, offset.magnitude);
            // Returns true only after 3 s of game time, once it has stopped. Until then it keeps
            // the closest flat distance to the pyre.
            return Time.time > 3f && chaser.AnimationSpeed == 0f;
        }, 10f, "it stops at the edge");
        // The closest it came is 30.5 to 31.5 m, just beyond the 30 m clearing.
        Assert.InRange(closest, 30.5f, 31.5f);
        var toPlayer = Harness.Find<PlayerMovement>().transform.position - chaser.transform.position;
        toPlayer.y = 0f;
        // It stands facing the player: the dot product is above 0.99.
        Assert.True(Vector3.Dot(chaser.transform.forward, toPlayer.normalized) > 0.99f);
        Harness.NoErrors();
    }

    [Fact]
    public void PursuerGrowlsOnlyWithinTalkDistanceAndLoopsItsSteps()
    {
        // Both voice lines get the same subtitle text. The step sound loops between 0.5 s and 1 s
        // of its clip.
        Harness.StartTestMode("GameFlow.chaserVoice.showSubtitles=true", "GameFlow.chaserVoice.lines.0.subtitle=Рык",
            "GameFlow.chaserVoice.lines.1.subtitle=Рык", "GameFlow.chaserStepsStart=0.5", "GameFlow.chaserStepsEnd=1");
        Host.Press("f5");
        var chaser = Harness.Find<Chaser>();
        var voice = Harness.Get<AudioSource>(chaser, "voiceSource");
        var steps = Harness.Get<AudioSource>(chaser, "steps");
        Host.Run(0.5f);
        // Far away, the steps are silent.
        Assert.Equal(0f, steps.volume);
        Harness.RunUntil(() =>
        {
            // Checked on every frame of the wait: the step playback stays within the loop window.
            Assert.InRange(steps.time, 0.5f, 1f);
            return Distance(chaser) < 25f;
        }, 8f, "the pursuer comes within talk distance");
        Assert.Equal(1f, steps.volume);
        // No growl clip has been chosen before it comes within talk distance.
        Assert.Null(voice.clip);
        // It growls within 3.5 s of coming within 25 m, and the subtitle shows.
        Harness.RunUntil(() => voice.isPlaying, 3.5f, "a growl");
        Host.Frame();
        Assert.True(Harness.Shows("Рык"));
        Harness.NoErrors();

        Harness.StartTestMode("GameFlow.chaserVoice.lines.0.subtitle=Рык", "GameFlow.chaserVoice.lines.1.subtitle=Рык");
        Host.Press("f5");
        voice = Harness.Get<AudioSource>(Harness.Find<Chaser>(), "voiceSource");
        Harness.RunUntil(() => voice.isPlaying, 10f, "a growl");
        Host.Run(0.5f);
        // Without showSubtitles, the growl plays but no subtitle is shown.
        Assert.False(Harness.Shows("Рык"));
        Harness.NoErrors();
    }

    private static float Distance(Chaser chaser)
    {
        // Height is removed, so a difference in ground level does not count toward the distance.
        var offset = chaser.transform.position - Harness.Find<PlayerMovement>().transform.position;
        offset.y = 0f;
        return offset.magnitude;
    }

    /// <summary>
    /// Reads MonsterAnimation's private index of the playing clip: 0 before moving, 1 for the run,
    /// 2 to 5 for the interceptor's phases.
    /// </summary>
    private static int Clip(Chaser chaser) => Harness.Get<int>(chaser.GetComponent<MonsterAnimation>(), "current");

    /// <summary>
    /// Reads the private intercept state and returns its name as text, such as Flank or Approach.
    /// </summary>
    private static string State(Chaser chaser) => Harness.Get<object>(chaser, "interceptState").ToString();

    /// <summary>Test mode without the forest, pursuers appearing at Chaser Spawn Distance: the runs stay short.</summary>
    private static void StartNear(params string[] settings)
        => Harness.StartTestMode(new[] { "TestMode.disableForest=true", "GameFlow.chaserSpawnBeyondFog=false" }.Concat(settings).ToArray());

    /// <summary>Walks into the first safe zone (placed 12 m ahead after 10 s), then starts the stage 2 chase 20 m away.</summary>
    private static void StartInSafeZone(params string[] settings)
    {
        // A spread of 0 puts the zone directly at the test-mode distance.
        StartNear(new[] { "GameFlow.chaserSpawnDistance=20", "ChunkWorld.safeZoneSpread=0", "TestMode.safeZoneDistance=12" }
            .Concat(settings).ToArray());
        Host.Hold("w");
        Harness.RunUntil(() => SafeZone.PlayerIsSafe, 15f, "the player reaches the safe zone");
        Host.Release("w");
        // F5 starts the stage two chase only after the player is safe.
        Host.Press("f5");
    }

    /// <summary>Stage 3 with the herder alone, no lag, breaks or acceleration unless given.</summary>
    private static void StartHerder(params string[] settings)
    {
        // Turns off the interceptor, breaks, lag and acceleration, so only the herder's basic
        // distance keeping applies unless a test sets them again.
        StartNear(new[] { "GameFlow.stage3UseInterceptor=false", "GameFlow.stage3HerderBreaks.enabled=false",
            "GameFlow.stage3HerderLag.enabled=false", "GameFlow.chaserMovement.accelerationTime=0" }.Concat(settings).ToArray());
        // F6 starts stage three.
        Host.Press("f6");
    }
}
