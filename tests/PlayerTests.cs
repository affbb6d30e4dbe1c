/*
 * Drives the player's movement, stamina, footsteps, torch, light and campfires end to end. Each
 * test starts a scene or test mode through Harness, feeds input through Host (held and pressed
 * keys, single frames, timed runs, mouse look), changes serialized fields with Inspector.Set, and
 * then checks the components' visible state. Static members such as Campfire.OtherSoundsVolume,
 * PlayerTorch.WardActive and GameSettings.MouseSensitivity are read straight off their classes,
 * not from a scene object. Each test ends with Harness.NoErrors, so an error raised during a run
 * fails the test even when every assert passes.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class PlayerTests
{
    [Fact]
    public void WalkingRunningAndLookingMoveThePlayerAndBobTheHead()
    {
        Harness.Start(Scenes.Game);
        var player = Harness.Find<PlayerMovement>();
        var body = player.GetComponent<Rigidbody>();
        var head = player.transform.Find("Head");
        Host.Hold("w");
        // Starts at 1.6, the head's rest height that is asserted after stopping, so the minimum
        // over the walk measures how far the bob dips below rest.
        float lowest = 1.6f;
        // The bob is sampled once a frame, so the lowest head height is collected across 60
        // separate frames, not read after the loop.
        for (int i = 0; i < 60; i++) { Host.Frame(); lowest = Mathf.Min(lowest, head.localPosition.y); }
        // Walking speed is 5 m/s; the third argument compares both values rounded to 3 decimal
        // places.
        Assert.Equal(5f, body.linearVelocity.magnitude, 3);
        // This fits 60 frames of 1/60 s: 60 × 5/60 gives at most 5 m, and a little less if the
        // player speeds up over the first frames.
        Assert.InRange(player.transform.position.z, 4.8f, 5f);
        // The dip is 0.01 to 0.04 below the 1.6 rest height, so the bob shows but stays small.
        Assert.InRange(lowest, 1.56f, 1.59f);

        Host.Hold("leftShift");
        Host.Run(0.5f);
        Assert.True(player.IsRunning);
        // Running gives 8.5 m/s, which is 1.7 times the 5 m/s walk.
        Assert.Equal(8.5f, body.linearVelocity.magnitude, 3);

        Host.Release("w");
        Host.Release("leftShift");
        // Within 1.5 s both the speed and the head bob must settle back to rest.
        Host.Run(1.5f);
        Assert.Equal(0f, body.linearVelocity.magnitude, 3);
        Assert.Equal(1.6f, head.localPosition.y, 2);

        // 100 mouse units turn the body 10°, which is 0.1° per unit at this scene's sensitivity.
        // Face below uses the same 0.1 × MouseSensitivity factor, in reverse.
        Host.Look(100f, 0f);
        Assert.Equal(10f, player.transform.eulerAngles.y, 2);
        // Pitch goes on the head, not the body. Moving the mouse up gives a negative x angle, and
        // DeltaAngle turns the stored 355° into -5.
        Host.Look(0f, 50f);
        Assert.Equal(-5f, Mathf.DeltaAngle(0f, head.localEulerAngles.x), 2);
        // The pitch stops at 85 degrees.
        Host.Look(0f, 1000f);
        // Without the limit, 1000 units at 0.1° each would give -100°.
        Assert.Equal(-85f, Mathf.DeltaAngle(0f, head.localEulerAngles.x), 2);
        Harness.NoErrors();
    }

    [Fact]
    public void StaminaBarShowsWhileRunningAndHidesOnceFull()
    {
        Harness.Start(Scenes.Game);
        var stamina = Harness.Find<PlayerStamina>();
        var bar = Host.Find("Stamina")[0];
        var group = bar.GetComponent<CanvasGroup>();
        // The bar starts hidden because stamina starts full.
        Assert.Equal(0f, group.alpha);

        Host.Hold("w");
        Host.Hold("leftShift");
        Host.Run(1f);
        // One second of running leaves 0.8, a drain of 0.2 per second; the assert compares to one
        // decimal place.
        Assert.Equal(0.8f, stamina.Fill, 1);
        Assert.Equal(1f, group.alpha);
        // The Fill child's top anchor follows Fill, so the bar fills through its anchors.
        Assert.Equal(stamina.Fill, ((RectTransform)bar.transform.Find("Fill")).anchorMax.y, 4);

        // 1 s delay, 0.8 s to refill, 1.5 s full, then a 0.3 s fade.
        Host.Release("w");
        Host.Release("leftShift");
        // Refilling ends 1.8 s after release (1 + 0.8), and the bar stays full-visible until 3.3
        // s. So at 3.2 s the fill is complete but the bar has not yet faded.
        Host.Run(3.2f);
        Assert.Equal(1f, stamina.Fill);
        Assert.True(group.alpha > 0f);
        // At 3.8 s in total the 0.3 s fade, which ends at 3.6 s, is over.
        Host.Run(0.6f);
        Assert.Equal(0f, group.alpha);
        Harness.NoErrors();
    }

    [Fact]
    public void FootstepsPlayWhileWalkingQuickenWhenRunningAndStop()
    {
        Harness.Start(Scenes.Game);
        var steps = Harness.Find<PlayerFootsteps>().GetComponent<AudioSource>();
        // Standing still plays no steps.
        Host.Run(0.2f);
        Assert.False(steps.isPlaying);

        Host.Hold("w");
        Host.Run(0.5f);
        Assert.True(steps.isPlaying);
        Assert.Equal("footsteps", steps.clip.name);
        // Beside the start fire, ducked.
        Assert.True(Campfire.OtherSoundsVolume < 1f);
        // The step volume is a base of 0.6 multiplied by the campfire ducking factor.
        Assert.Equal(0.6f * Campfire.OtherSoundsVolume, steps.volume, 3);
        Assert.Equal(1f, steps.pitch);

        Host.Hold("leftShift");
        Host.Run(0.5f);
        // Running raises the pitch from 1 to 1.35.
        Assert.Equal(1.35f, steps.pitch, 3);

        Host.Release("w");
        Host.Release("leftShift");
        Host.Run(0.5f);
        // Within 0.5 s of stopping, the volume is 0 and the source is no longer playing.
        Assert.Equal(0f, steps.volume);
        Assert.False(steps.isPlaying);
        Harness.NoErrors();
    }

    [Fact]
    public void TorchLightsAtTheFireWithEBurnsDownAndGoesOut()
    {
        Harness.Start(Scenes.Game);
        var torch = Harness.Find<PlayerTorch>();
        var light = Host.Find("TorchLight")[0].GetComponent<Light>();
        var bar = Host.Find("TorchFuel")[0].GetComponent<CanvasGroup>();
        var model = Host.Find("Torch")[0].transform;
        // One frame lets the prompt update at the spawn point, which is within reach of the start
        // fire.
        Host.Frame();
        Assert.True(Harness.Shows("E — зажечь факел"));
        Assert.False(torch.IsLit);
        Assert.False(light.enabled);

        // The torch lights during the key press itself; no extra frame runs before these asserts.
        Host.Press("e");
        Assert.True(torch.IsLit);
        Assert.Equal(1f, torch.Fuel, 2);
        Assert.True(light.enabled);
        // The flame is a Campfire instance placed under the torch model. The same object is
        // checked again after the torch is lit a second time.
        var flame = model.Find("Campfire(Clone)").gameObject;
        Assert.True(flame.activeSelf);
        Host.Run(0.5f);
        // The fuel bar fades in within half a second of lighting.
        Assert.Equal(1f, bar.alpha);
        Assert.False(Harness.Shows("E — зажечь факел"));

        int wentOut = 0;
        // The handler is added after lighting, so it counts only the burn-out.
        torch.WentOut += () => wentOut++;
        // burnTime is set to 2 s so the torch burns out within the 2 s limit of the RunUntil
        // below. If it does not, RunUntil fails with the given message.
        Inspector.Set("PlayerTorch.burnTime", "2");
        Harness.RunUntil(() => !torch.IsLit, 2f, "the torch burns out");
        Assert.Equal(1, wentOut);
        Assert.Equal(0f, torch.Fuel);
        Assert.False(light.enabled);
        Assert.False(flame.activeSelf);
        // The fuel bar fades out within 0.4 s, and the lighting prompt returns.
        Host.Run(0.4f);
        Assert.Equal(0f, bar.alpha);
        Assert.True(Harness.Shows("E — зажечь факел"));

        // Lit again, the same flame comes back.
        Host.Press("e");
        Assert.True(torch.IsLit);
        Assert.True(flame.activeSelf);
        // Counting inactive children as well, there is still exactly one Campfire under the model,
        // so lighting again reuses the flame and does not add a second one.
        Assert.Single(model.GetComponentsInChildren<Campfire>(true));
        Harness.NoErrors();
    }

    [Fact]
    public void PlayerLightAddedToThePlayerShinesAboveItAndFlickers()
    {
        Harness.Start(Scenes.Game);
        var player = Host.Find("Player")[0];
        // The component is added at run time; one frame later it has made its own child light
        // named PlayerLight.
        var added = player.AddComponent<PlayerLight>();
        Host.Frame();
        var light = player.transform.Find("PlayerLight").GetComponent<Light>();
        Assert.Equal(LightType.Point, light.type);
        // The light sits 3 m above the player's origin.
        Assert.Equal(3f, light.transform.position.y - player.transform.position.y, 3);
        Assert.Equal(4f, light.intensity);
        Assert.Equal(12f, light.range);
        // An inspector edit applies at once.
        Inspector.Set("PlayerLight.range", "20");
        Assert.Equal(20f, light.range);

        // This overload sets the field on the given component instance by name.
        Inspector.Set(added, "flicker", true);
        var seen = new List<float>();
        for (int i = 0; i < 60; i++) { Host.Frame(); seen.Add(light.intensity); }
        // Flicker only dims the light. Each sample lies between 2.8, which is 70% of the base 4,
        // and 4 itself.
        Assert.All(seen, value => Assert.InRange(value, 2.8f, 4f));
        // A spread of more than 0.05 shows the intensity really changed over the 60 frames.
        Assert.True(seen.Max() - seen.Min() > 0.05f);
        Harness.NoErrors();
    }

    [Fact]
    public void CampfireBurnsWithFlamesLightFarGlowAndCrackleAndDucksSounds()
    {
        // Each setting has the form Type.field=value. A minimum spacing of 0 and a distance of 60
        // put a safe zone within walking range.
        Harness.StartTestMode("ChunkWorld.safeZoneMinSpacing=0", "TestMode.safeZoneDistance=60");
        Host.Run(0.1f);
        // At the start fire (strength 0.35, within 4 m): 1 - 0.7 x 0.35.
        Assert.Equal(0.755f, Campfire.OtherSoundsVolume, 3);

        Host.Hold("w");
        Campfire fire = null;
        // Campfire.Active lists the burning fires. The safe zone's fire is told apart from the
        // start fire by its parent being named SafeZone. The lambda assigns fire as it searches.
        Harness.RunUntil(() => (fire = Campfire.Active.FirstOrDefault(f => f.transform.parent != null
            && f.transform.parent.name == "SafeZone")) != null, 10f, "a safe zone with its campfire");
        Host.Release("w");
        // One frame after stopping, the fire's state is read.
        Host.Frame();
        Assert.True(fire.IsBurning);
        foreach (var part in new[] { "Flames", "Sparks", "Glow" })
            Assert.True(fire.transform.Find(part).GetComponent<ParticleSystem>().isPlaying, part);
        var light = fire.transform.Find("FireLight").GetComponent<Light>();
        Assert.True(light.enabled && light.intensity > 0f);
        Assert.True(fire.transform.Find("FarGlow").GetComponent<MeshRenderer>().enabled);
        var crackle = fire.GetComponent<AudioSource>();
        Assert.True(crackle.isPlaying);
        Assert.Equal("crackle", crackle.clip.name);
        // A full-strength fire crackles at volume 1. The start fire, at strength 0.35, is checked
        // at 0.35 in the burn-out test.
        Assert.Equal(1f, crackle.volume);
        Harness.NoErrors();
    }

    [Fact]
    public void StartCampfireIsADyingFireThatGoesOutOnceLeftBehind()
    {
        Harness.Start(Scenes.Game);
        Host.Frame();
        var start = Harness.Find<StartCampfire>();
        // The start fire sits 2.2 m ahead of the origin along z.
        Assert.Equal(2.2f, start.transform.position.z, 3);
        Assert.Equal(0.35f, start.Fire.Strength, 3);
        // The scale of 0.55 goes with the reduced strength of 0.35.
        Assert.Equal(0.55f, start.Fire.transform.localScale.x, 3);
        // Only the scaled fire burns: the logs' own Campfire and what it built are gone.
        Assert.Single(start.GetComponentsInChildren<Campfire>());
        // Only one light under the start fire is enabled.
        Assert.Single(start.GetComponentsInChildren<Light>(), l => l.enabled);

        // The leave distance, the delay and the fade are shortened so the run ends within the time
        // limits below.
        Inspector.Set("StartCampfire.leaveDistance", "3");
        Inspector.Set("StartCampfire.goOutDelay", "1");
        Inspector.Set("StartCampfire.fadeTime", "1");
        var player = Harness.Find<PlayerMovement>().transform;
        Host.Hold("w");
        Harness.RunUntil(() => start.Fire.IsBurningOut, 5f, "the start fire burns out");
        // When the fire starts burning out, the player is more than 3 + 4 m past it along z.
        Assert.True(player.position.z - 2.2f > 3f + 4f);
        Host.Release("w");
        // With the 1 s fade, Life reaches 0 within 1.5 s and every light under the fire is off.
        Harness.RunUntil(() => start.Fire.Life <= 0f, 1.5f, "the start fire goes out");
        Assert.DoesNotContain(start.GetComponentsInChildren<Light>(), l => l.enabled);
        Harness.NoErrors();
    }

    [Fact]
    public void NatureSoundsPlayFromTheStartAndFadeOutAfterTheFirstZone()
    {
        // A lost distance of 0 counts the zone as left as soon as the player is out of it. The
        // music is kept for 1 s and then fades over 1 s.
        Harness.StartTestMode("ChunkWorld.safeZoneMinSpacing=0", "GameFlow.zoneLostDistance=0",
            "GameFlow.natureKeepTime=1", "GameFlow.natureFadeTime=1");
        var flow = Harness.Find<GameFlow>();
        var music = Harness.Find<BackgroundMusic>().GetComponent<AudioSource>();
        Host.Run(0.1f);
        Assert.True(music.isPlaying && music.loop);
        Assert.Equal("nature sounds", music.clip.name);
        // The nature music's base volume of 0.5 is multiplied by the same ducking factor as the
        // footsteps.
        Assert.Equal(0.5f * Campfire.OtherSoundsVolume, music.volume, 1e-4f);

        Host.Hold("w");
        Harness.RunUntil(() => Host.Find("SafeZone").Count > 0, 10f, "the first zone");
        // The player turns toward the zone so that walking on passes through it and then leaves
        // it.
        Face(Host.Find("SafeZone")[0].transform.position);
        Harness.RunUntil(() => flow.CurrentStage == GameFlow.Stage.NatureFading, 15f, "the first zone left");
        Host.Release("w");
        Host.Frame();
        // The volume is recorded the frame after the stage changes to NatureFading.
        float kept = music.volume;
        Assert.True(kept > 0.1f);
        Host.Run(0.9f);
        // At 0.9 s the 1 s keep time has not ended, so the volume is unchanged.
        Assert.Equal(kept, music.volume, 0.005f);
        Host.Run(0.6f);
        // At 1.5 s the fade is about 0.5 s into its 1 s run, so the volume lies between 20% and
        // 80% of the kept level.
        Assert.InRange(music.volume, 0.2f * kept, 0.8f * kept);
        Host.Run(0.6f);
        Assert.Equal(0f, music.volume);
        // At 2.1 s the volume is 0, but the source keeps playing: it is silenced, not stopped.
        Assert.True(music.isPlaying);
        Harness.NoErrors();
    }

    [Fact]
    public void TorchFuelBurnsAtItsRateDrainsToAFloorAndSizesTheWard()
    {
        Harness.Start(Scenes.Game);
        var torch = Harness.Find<PlayerTorch>();
        // Drain with one argument removes that amount; the torch is not lit afterwards.
        torch.Drain(1f);
        Assert.False(torch.IsLit);

        Host.Press("e");
        Inspector.Set("PlayerTorch.burnTime", "10");
        torch.BurnRate = 2f;
        float before = torch.Fuel;
        Host.Run(1f);
        // With burnTime 10 and BurnRate 2, one second uses 2 × 1/10 = 0.2 of the fuel.
        Assert.Equal(before - 0.2f, torch.Fuel, 2);

        // The ward radius is 0 while the static WardActive flag is off.
        Assert.Equal(0f, torch.WardRadius);
        PlayerTorch.WardActive = true;
        // The radius grows linearly from 3 m at no fuel to 10 m at full fuel.
        Assert.Equal(Mathf.Lerp(3f, 10f, torch.Fuel), torch.WardRadius, 3);
        // Drain with a second argument stops at that floor: about 0.8 minus 0.7 would go below
        // 0.3, so it stops at 0.3.
        torch.Drain(0.7f, 0.3f);
        Assert.Equal(0.3f, torch.Fuel, 4);
        // At the floor it stays there.
        torch.Drain(0.1f, 0.3f);
        Assert.Equal(0.3f, torch.Fuel, 4);
        // The radius is 3 + 7 × 0.3 = 5.1.
        Assert.Equal(5.1f, torch.WardRadius, 3);
        Assert.True(torch.WardStopsCharge);
        torch.Drain(0.15f);
        // After draining 0.15 below the floor, the fuel is 0.15 and the radius is 3 + 7 × 0.15 =
        // 4.05. WardStopsCharge is true at 0.3 fuel and false at 0.15.
        Assert.Equal(4.05f, torch.WardRadius, 3);
        Assert.False(torch.WardStopsCharge);
        // Already below its floor, the fuel drains in full: never lifted to the floor.
        torch.Drain(0.1f, 0.3f);
        // 0.15 − 0.1 = 0.05.
        Assert.Equal(0.05f, torch.Fuel, 4);

        int wentOut = 0;
        torch.WentOut += () => wentOut++;
        torch.Drain(1f);
        torch.Extinguish();
        // Emptying the torch and then calling Extinguish raise WentOut only once between them.
        Assert.Equal(1, wentOut);
        Assert.False(torch.IsLit);
        // An unlit torch has radius 0 even with WardActive still set.
        Assert.Equal(0f, torch.WardRadius);
        Harness.NoErrors();
    }

    [Fact]
    public void TorchTopsUpAtAFireOnlyBelowTopUpBelow()
    {
        Harness.Start(Scenes.Game);
        var torch = Harness.Find<PlayerTorch>();
        int lit = 0;
        // The counter shows whether a later top-up raises Lit again.
        torch.Lit += () => lit++;
        Host.Press("e");
        Host.Run(0.1f);
        // With a full torch at the fire, no prompt containing that text is shown.
        Assert.False(Harness.Shows("факел"));
        float fuel = torch.Fuel;
        Host.Press("e");
        // A second press with a full torch does not refill it; the fuel keeps burning down.
        Assert.True(torch.Fuel < fuel);

        torch.Drain(0.1f);
        Host.Frame();
        // Draining 0.1 brings up the top-up prompt at the fire.
        Assert.True(Harness.Shows("E — подпалить факел"));
        Host.Press("e");
        Assert.Equal(1f, torch.Fuel, 2);
        // The top-up restores full fuel but does not raise Lit a second time.
        Assert.Equal(1, lit);

        // Away from the fire the torch's own flame tops nothing up.
        Host.Hold("w");
        Host.Run(1.5f);
        Host.Release("w");
        torch.Drain(0.5f);
        Host.Frame();
        Assert.False(Harness.Shows("факел"));
        Host.Press("e");
        // Starting from under 0.5 after the drain, the press adds no fuel.
        Assert.True(torch.Fuel < 0.6f);
        Harness.NoErrors();
    }

    [Fact]
    public void ExhaustedStaminaStopsRunningUntilItRefillsToTheRecoverLevel()
    {
        Harness.Start(Scenes.Game);
        // A run time of 0.5 s empties stamina quickly.
        Inspector.Set("PlayerStamina.runTime", "0.5");
        var stamina = Harness.Find<PlayerStamina>();
        var player = Harness.Find<PlayerMovement>();
        var body = player.GetComponent<Rigidbody>();
        var fill = Host.Find("Stamina")[0].transform.Find("Fill").GetComponent<Image>();
        Host.Hold("w");
        Host.Hold("leftShift");
        Harness.RunUntil(() => stamina.IsExhausted, 1f, "stamina runs out");
        Host.Run(0.2f);
        Assert.False(player.IsRunning);
        Assert.Equal(5f, body.linearVelocity.magnitude, 3);
        Assert.Equal(0f, stamina.Fill);
        // While exhausted the player walks at 5 m/s and the bar's fill is dimmed to an alpha of
        // 0.35.
        Assert.Equal(0.35f, fill.color.a, 3);

        // Refilling starts after the 1 s delay; running waits for 0.3 (1.2 s more).
        Host.Release("w");
        // The refill rate is 0.25 per second (0.2 in 0.8 s in the stamina bar test). After 1.5 s,
        // with 1 s of delay, about 0.125 has returned: not enough to run.
        Host.Run(1.5f);
        Assert.True(stamina.Fill > 0f);
        Assert.True(stamina.IsExhausted);
        Host.Hold("w");
        Host.Run(0.1f);
        Assert.False(player.IsRunning);
        Harness.RunUntil(() => !stamina.IsExhausted, 1f, "stamina recovers");
        // Exhaustion clears once the fill just reaches 0.3.
        Assert.InRange(stamina.Fill, 0.3f, 0.32f);
        Host.Run(0.1f);
        Assert.True(player.IsRunning);
        Assert.Equal(8.5f, body.linearVelocity.magnitude, 3);
        // Running again brings back 8.5 m/s and a fill alpha of 0.9.
        Assert.Equal(0.9f, fill.color.a, 3);
        Harness.NoErrors();
    }

    [Fact]
    public void RunningWorksOnlyWhenMovingForward()
    {
        Harness.Start(Scenes.Game);
        var player = Harness.Find<PlayerMovement>();
        var body = player.GetComponent<Rigidbody>();
        Host.Hold("leftShift");
        Host.Hold("s");
        Host.Run(0.2f);
        Assert.False(player.IsRunning);
        // Backwards, Shift is ignored and the speed stays 5 m/s along -z.
        Assert.Equal(-5f, body.linearVelocity.z, 3);
        Host.Release("s");
        Host.Hold("a");
        Host.Run(0.2f);
        Assert.False(player.IsRunning);
        // Strafing left is also walking speed, along -x.
        Assert.Equal(-5f, body.linearVelocity.x, 3);
        Host.Hold("w");
        Host.Run(0.2f);
        Assert.True(player.IsRunning);
        // Adding W while A is still held allows running, and the diagonal speed is still 8.5 in
        // total.
        Assert.Equal(8.5f, body.linearVelocity.magnitude, 3);
        Harness.NoErrors();
    }

    [Fact]
    public void NothingMovesWhileThePlayerIsPaused()
    {
        Harness.Start(Scenes.Game);
        var player = Harness.Find<PlayerMovement>().transform;
        var head = player.Find("Head");
        Host.Hold("w");
        Host.Run(0.5f);
        Host.Press("escape");
        // Escape disables PlayerMovement, even though W stays held.
        Assert.False(player.GetComponent<PlayerMovement>().enabled);
        var position = player.position;
        var turn = player.rotation;
        var headTurn = head.localRotation;
        Host.Run(1f);
        Host.Look(100f, 50f);
        Assert.Equal(position, player.position);
        Assert.Equal(turn, player.rotation);
        // Neither time nor mouse look changes the body position, the body rotation or the head
        // rotation while paused.
        Assert.Equal(headTurn, head.localRotation);

        Host.Press("escape");
        Host.Run(0.5f);
        // After the second Escape, the held W moves the player more than 2 m in 0.5 s (5 × 0.5 =
        // 2.5).
        Assert.True(player.position.z > position.z + 2f);
        Harness.NoErrors();
    }

    [Fact]
    public void CharacterAnimationFollowsSpeedRunningAndTheTorch()
    {
        Harness.Start(Scenes.Game);
        // The player's body has no controller of its own: CharacterLocomotion comes from Resources.
        var animator = Harness.Find<PlayerMovement>().GetComponentInChildren<Animator>();
        Assert.Equal("CharacterLocomotion", animator.runtimeAnimatorController.name);

        Host.Press("e");
        Host.Hold("w");
        Host.Hold("leftShift");
        Host.Run(0.6f);
        // The Speed parameter follows the body speed of 8.5, compared to one decimal place.
        // HasTorch is set because E was pressed at the start fire.
        Assert.Equal(8.5f, animator.GetFloat(Animator.StringToHash("Speed")), 1);
        Assert.True(animator.GetBool(Animator.StringToHash("IsRunning")));
        Assert.True(animator.GetBool(Animator.StringToHash("HasTorch")));

        Host.Release("leftShift");
        Host.Run(0.6f);
        Assert.Equal(5f, animator.GetFloat(Animator.StringToHash("Speed")), 1);
        Assert.False(animator.GetBool(Animator.StringToHash("IsRunning")));
        Harness.NoErrors();
    }

    [Fact]
    public void CampfireBurnOutFadesItsLightAndSoundAndEndsTheDucking()
    {
        Harness.Start(Scenes.Game);
        Host.Run(0.1f);
        var fire = Harness.Find<StartCampfire>().Fire;
        var light = fire.transform.Find("FireLight").GetComponent<Light>();
        var crackle = fire.GetComponent<AudioSource>();
        // The start fire's crackle volume equals its strength of 0.35.
        Assert.Equal(0.35f, crackle.volume, 3);

        fire.BurnOut(1f);
        Assert.False(fire.IsBurning);
        // BurnOut stops the fire's particles at once.
        Assert.DoesNotContain(fire.GetComponentsInChildren<ParticleSystem>(), p => p.isPlaying);
        Host.Run(0.5f);
        Assert.Equal(0.5f, fire.Life, 1);
        // Half-way through a 1 s burn-out, Life is 0.5 and the crackle volume scales with it.
        Assert.Equal(0.35f * fire.Life, crackle.volume, 3);
        // The ducking is read once a frame, before the fire's Update.
        Assert.Equal(1f - 0.7f * 0.35f * fire.Life, Campfire.OtherSoundsVolume, 0.005f);
        // The lighting prompt is gone while the fire is burning out.
        Assert.False(Harness.Shows("E — зажечь факел"));
        // A second, longer BurnOut does not keep the fire alight: 0.6 s later Life is already 0.
        fire.BurnOut(10f);
        Host.Run(0.6f);
        Assert.Equal(0f, fire.Life);
        Assert.False(light.enabled);
        Assert.False(crackle.isPlaying);
        // With the fire out, the ducking ends and other sounds return to full volume.
        Assert.Equal(1f, Campfire.OtherSoundsVolume);

        // No duration: out on the next frame.
        var other = Object.Instantiate(Placeholders.Prefab("Campfire"), new Vector3(50f, 0f, 0f), Quaternion.identity)
            .GetComponent<Campfire>();
        // A frame runs before BurnOut so the new fire is set up.
        Host.Frame();
        other.BurnOut(0f);
        Host.Frame();
        Assert.Equal(0f, other.Life);
        Harness.NoErrors();
    }

    /// <summary>Turns the player towards a point with the mouse.</summary>
    private static void Face(Vector3 point)
    {
        var player = Harness.Find<PlayerMovement>().transform;
        var to = point - player.position;
        // Atan2(x, z) gives the yaw of the target measured from +z. DeltaAngle picks the shorter
        // signed turn, for example -170° rather than 190°.
        float turn = Mathf.DeltaAngle(player.eulerAngles.y, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg);
        // This divides by the degrees per mouse unit, undoing the 100 units to 10° seen at
        // sensitivity 1.
        Host.Look(turn / (0.1f * GameSettings.MouseSensitivity), 0f);
    }
}
