/*
 * Tests the streamed world built by ChunkWorld: when the forest starts, which chunks are kept
 * around the player, where safe zones appear and how their campfire timers run, and how a flat
 * area is carved into the terrain. It also covers the standalone ForestGenerator and the goal
 * marker on the HUD. Most tests start test mode with ChunkWorld and TestMode settings, aim with
 * Face, walk by holding W, and read the world back through Host.Find, chunk names and component
 * lists. FirstZone and WalkInto set up the zone tests, and Flat drops height so distances and
 * angles are measured on the ground plane.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public class WorldTests
{
    [Fact]
    public void ForestLoadsOnceThePlayerLeavesAndAZoneAppearsAheadOfTheLook()
    {
        Harness.StartTestMode("ChunkWorld.safeZoneMinSpacing=20", "TestMode.safeZoneInterval=1");
        var world = Harness.Find<ChunkWorld>();
        var player = Harness.Find<PlayerMovement>().transform;
        Assert.True(RenderSettings.fog);
        // Default fog is 0.03, and the far clip plane is tied to it as 2.2 / density, about 73.3
        // m.
        Assert.Equal(0.03f, RenderSettings.fogDensity);
        Assert.Equal(2.2f / 0.03f, Camera.main.farClipPlane, 2);
        // Nothing generates while the player stands at the spawn.
        Assert.False(world.IsGenerating);
        Assert.Empty(Host.Find("Chunk 0,0"));

        Host.Look(900f, 0f); // 90 degrees to the right: the walk and the zone go along +X
        Host.Hold("w");
        Harness.RunUntil(() => world.IsGenerating, 3f, "the forest starts 10 m from the spawn");
        // Generation begins only once the player is about 10 m out along +X.
        Assert.True(player.position.x >= 9.9f, $"started at {player.position}");
        Host.Frame();
        // A frame later, chunks around the origin are active, including (3,0) but not the diagonal
        // (3,3).
        Assert.True(Host.Find("Chunk 0,0")[0].activeSelf);
        Assert.True(Host.Find("Chunk 3,0")[0].activeSelf);
        Assert.Empty(Host.Find("Chunk 3,3"));
        // Chunk contents arrive over later frames, so the test waits for more than 100 children.
        Harness.RunUntil(() => Host.Find("ChunkObjects")[0].transform.childCount > 100, 2f, "trees, bushes and grass fill the chunks");

        Harness.RunUntil(() => Harness.Find<SafeZone>() != null, 2f, "a safe zone");
        var zone = Harness.Find<SafeZone>();
        var offset = Flat(zone.transform.position - player.position);
        // With a 1 s zone interval the first zone lands 25 m away, within 30° of the look plus
        // 0.1° of tolerance.
        Assert.Equal(25f, offset.magnitude, 1);
        Assert.True(Vector3.Angle(player.forward, offset) <= 30.1f, $"zone at {offset}, look {player.forward}");
        Assert.NotNull(zone.GetComponentInChildren<Campfire>());
        Harness.NoErrors();
    }

    [Fact]
    public void ForestGeneratorFillsTheAreaOutsideTheClearingTheSameWayForOneSeed()
    {
        Harness.Start(Scenes.Game, "ChunkWorld.generateOnStart=true", "ChunkWorld.viewRadius=1");
        var forests = new List<ForestGenerator>();
        // The second, not under World, must grow the same forest from the same seed.
        foreach (var host in new[] { Host.Find("World")[0], new GameObject("Forest 2") })
        {
            // Both generators get identical settings through Inspector.Set: placeholder prefabs, a
            // 40 × 40 m area, 100 trees and 50 tufts.
            var forest = host.AddComponent<ForestGenerator>();
            Inspector.Set(forest, "treePrefabs", new[] { Placeholders.Prefab("Tree") });
            Inspector.Set(forest, "grassPrefabs", new[] { Placeholders.Prefab("Grass") });
            Inspector.Set(forest, "areaSize", new Vector2(40f, 40f));
            Inspector.Set(forest, "treeCount", 100);
            Inspector.Set(forest, "grassCount", 50);
            forests.Add(forest);
        }
        // One frame lets both generators run.
        Host.Frame();

        var trees = Children(forests[0].transform.Find("Trees"));
        var grass = Children(forests[0].transform.Find("Grass"));
        // Only lower bounds are checked, since fewer than the 100 trees and 50 tufts requested may
        // be placed.
        Assert.True(trees.Count >= 20, $"{trees.Count} trees");
        Assert.True(grass.Count >= 40, $"{grass.Count} tufts");
        foreach (var tree in trees)
        {
            var p = tree.position;
            // Trees keep at least 6 m from the origin on the ground plane, and the next check
            // keeps them at least 3.5 m apart.
            Assert.True(Flat(p).magnitude >= 6f, $"tree in the clearing at {p}");
            Assert.True(trees.All(other => other == tree || Vector3.Distance(Flat(other.position), Flat(p)) >= 3.5f), $"trees closer than 3.5 m at {p}");
            Assert.InRange(tree.localScale.x, 0.8f, 1.5f);
            // Tilt from vertical is at most 5.7°.
            Assert.InRange(Vector3.Angle(tree.up, Vector3.up), 0f, 5.7f);
        }
        foreach (var tuft in grass) Assert.InRange(tuft.localScale.x, 0.7f, 1.3f);
        // Both generators yield identical positions in the same order, whatever their parent
        // object.
        Assert.Equal(trees.Select(t => t.position), Children(forests[1].transform.Find("Trees")).Select(t => t.position));
        Assert.Equal(grass.Select(t => t.position), Children(forests[1].transform.Find("Grass")).Select(t => t.position));
        Harness.NoErrors();
    }

    [Fact]
    public void SafeZoneIsSafeWhileItsFireBurnsAndItsRingGoesOutWithIt()
    {
        // The fire burns for 1 s after entry, then takes 0.5 s to burn out.
        var zone = FirstZone("ChunkWorld.campfireBurnTime=1", "ChunkWorld.campfireBurnOutTime=0.5");
        var glow = zone.transform.Find("BorderGlow").GetComponent<MeshRenderer>();
        var fire = zone.GetComponentInChildren<Campfire>();
        Assert.True(glow.enabled);
        Assert.False(SafeZone.PlayerIsSafe);

        WalkInto(zone);
        Assert.True(SafeZone.PlayerIsSafe);
        // Once the timer ends, the zone stops being safe even though the player is still inside.
        Harness.RunUntil(() => !zone.IsSafe, 1.1f, "the fire burns out 1 s after entering");
        Assert.True(zone.IsPlayerInside);
        Assert.False(SafeZone.PlayerIsSafe);
        Assert.True(fire.IsBurningOut);
        Assert.True(glow.enabled, "the ring fades with the fire, not at once");
        Harness.RunUntil(() => !glow.enabled, 0.6f, "the ring goes out with the fire");
        Harness.NoErrors();
    }

    [Fact]
    public void BurnTimerStartsOnEnterOrAtSpawnAndExpiresOnce()
    {
        // Starting on enter: untouched while the player stays out, running on after he leaves.
        var zone = FirstZone("ChunkWorld.campfireBurnTime=2");
        // Expired is a static event, so the counter hears any zone; each part below resets it and
        // subscribes again.
        int expired = 0;
        SafeZone.Expired += z => expired++;
        Host.Run(1f);
        // A second of waiting outside leaves the full 2 s untouched.
        Assert.Equal(2f, zone.FireTimeLeft);
        WalkInto(zone);
        Host.Hold("w");
        // The player walks out of the far side; the fire, started on entry, still has part of its
        // 2 s left.
        Harness.RunUntil(() => !zone.IsPlayerInside, 3f, "walking out the far side");
        Host.Release("w");
        Assert.True(zone.IsSafe);
        Assert.InRange(zone.FireTimeLeft, 0.01f, 1.99f);
        Harness.RunUntil(() => !zone.IsSafe, 2f, "the fire goes out after the player left");
        Host.Run(0.5f);
        // The extra 0.5 s after the fire goes out shows the event is raised once, not every frame.
        Assert.Equal(1, expired);
        // The time left stops at 0 rather than going negative.
        Assert.Equal(0f, zone.FireTimeLeft);

        // Starting at spawn: it burns down with nobody there.
        zone = FirstZone("ChunkWorld.campfireBurnTime=0.5", "ChunkWorld.burnTimeStartsOnEnter=false");
        expired = 0;
        SafeZone.Expired += z => expired++;
        Assert.False(zone.IsPlayerInside);
        // With burnTimeStartsOnEnter=false the 0.5 s runs from spawn, so the fire dies with nobody
        // inside.
        Harness.RunUntil(() => !zone.IsSafe, 0.6f, "the fire goes out without a visit");
        Assert.Equal(1, expired);

        // No cap: it burns for ever until Expire.
        zone = FirstZone("ChunkWorld.campfireBurnTime=0");
        expired = 0;
        SafeZone.Expired += z => expired++;
        Host.Run(1f);
        // -1 marks a fire with no time limit.
        Assert.Equal(-1f, zone.FireTimeLeft);
        Assert.True(zone.IsSafe);
        zone.Expire();
        // The second Expire call changes nothing: the count below stays at 1.
        zone.Expire();
        Assert.False(zone.IsSafe);
        // The count is read after 0.2 s, so a raise on a later frame is still included.
        Host.Run(0.2f);
        Assert.Equal(1, expired);
        Harness.NoErrors();
    }

    [Fact]
    public void ChunksLoadAroundThePlayerAndUnloadPastThePadding()
    {
        // 8 m chunks, view radius 2 and no zones, so only chunk loading is under test.
        Harness.StartTestMode("ChunkWorld.chunkSize=8", "ChunkWorld.viewRadius=2", "ChunkWorld.spawnSafeZones=false");
        var player = Harness.Find<PlayerMovement>().transform;
        Host.Hold("w");
        // z 10.1 lies inside chunk (0,1), which spans z 8 to 16.
        Harness.RunUntil(() => player.position.z >= 10.1f, 3f, "leaving the start");
        Host.Frame();
        // Round disc of radius 2 round chunk (0,1): dx^2 + dz^2 <= 2*2 + 2.
        var disc = new HashSet<string>();
        for (int x = -2; x <= 2; x++)
            for (int z = -2; z <= 2; z++)
                if (x * x + z * z <= 6) disc.Add($"Chunk {x},{z + 1}");
        Assert.Equal(disc.OrderBy(n => n), LoadedChunks().OrderBy(n => n));

        // z 16.1 puts the player in chunk (0,2), so (0,4), 2 ahead, joins the disc.
        Harness.RunUntil(() => player.position.z >= 16.1f, 2f, "walking into chunk (0,2)");
        Host.Frame();
        Assert.Contains("Chunk 0,4", LoadedChunks());
        Assert.Contains("Chunk 0,-1", LoadedChunks()); // 3 chunks back: kept by the padding (3*3 <= 3*3 + 3)
        Harness.RunUntil(() => player.position.z >= 24.1f, 2f, "walking into chunk (0,3)");
        Host.Frame();
        Host.Release("w");
        Assert.Contains("Chunk 0,5", LoadedChunks());
        // From chunk (0,3), chunk (0,-1) is 4 back: 16 exceeds the padded bound of 12, so it
        // unloads, while (0,0), 3 back, stays.
        Assert.DoesNotContain("Chunk 0,-1", LoadedChunks());
        Assert.Contains("Chunk 0,0", LoadedChunks());
        Harness.NoErrors();
    }

    [Fact]
    public void NearTheStartNoChunksLoadAndNoZoneTimerRuns()
    {
        // generateOnStart loads chunks round the spawn at once; the 1.5 s zone interval is timed
        // further down.
        Harness.StartTestMode("ChunkWorld.generateOnStart=true", "ChunkWorld.chunkSize=8", "ChunkWorld.viewRadius=1",
            "ChunkWorld.safeZoneMinSpacing=20", "TestMode.safeZoneInterval=1.5");
        var world = Harness.Find<ChunkWorld>();
        var player = Harness.Find<PlayerMovement>().transform;
        Assert.Contains("Chunk 0,1", LoadedChunks());
        Host.Hold("w");
        // At z 8.5 the player is in chunk (0,1) but still near the start, where no further chunk
        // loads and no zone spawns.
        Harness.RunUntil(() => player.position.z >= 8.5f, 2f, "walking into chunk (0,1)");
        Host.Frame();
        Assert.True(world.PlayerNearStart);
        // (0,2) lies within radius 1 of (0,1), so its absence shows loading is held near the
        // start.
        Assert.DoesNotContain("Chunk 0,2", LoadedChunks());
        Assert.Empty(Host.Components(typeof(SafeZone)));
        Harness.RunUntil(() => !world.PlayerNearStart, 0.5f, "10 m from the spawn");
        Host.Frame();
        // Leaving the start lets loading resume.
        Assert.Contains("Chunk 0,2", LoadedChunks());
        Host.Run(1.2f);
        Assert.Empty(Host.Components(typeof(SafeZone)));
        // No zone at 1.2 s but one by 1.7 s: the 1.5 s interval counts from leaving the start.
        Harness.RunUntil(() => Host.Components(typeof(SafeZone)).Count > 0, 0.5f, "the zone 1.5 s after leaving the start");

        // Start Leave Distance 0: the forest waits for StartGeneration however far the player goes.
        Harness.StartTestMode("ChunkWorld.startLeaveDistance=0");
        world = Harness.Find<ChunkWorld>();
        Host.Hold("w");
        Host.Run(3f);
        Host.Release("w");
        // With distance 0 the player never counts as near the start, yet nothing generates and
        // TrySpawnSafeZoneNow refuses.
        Assert.False(world.PlayerNearStart);
        Assert.False(world.IsGenerating);
        Assert.False(world.TrySpawnSafeZoneNow());
        Assert.Empty(Host.Find("Chunk 0,0"));
        Harness.NoErrors();
    }

    [Fact]
    public void FlatAreaIsReservedOnlyWhileGeneratingAndClearsLoadedChunks()
    {
        Harness.Start(Scenes.Game, "ChunkWorld.viewRadius=1");
        var world = Harness.Find<ChunkWorld>();
        var early = new Vector3(20f, 0f, 20f);
        float side = world.GetHeight(25f, 20f);
        // Before generation the call only returns the height at the centre; the reading 5 m to the
        // side is unchanged.
        Assert.Equal(world.GetHeight(20f, 20f), world.ReserveFlatArea(early, 8f));
        Assert.Equal(side, world.GetHeight(25f, 20f)); // not registered before generation

        // instant: true is used because the next lines read chunk objects straight after the call.
        world.StartGeneration(instant: true);
        var objects = Host.Find("ChunkObjects")[0].transform;
        // A tree more than 16 m from the origin serves as the centre of the area.
        var tree = Children(objects).First(t => t.name.StartsWith("Tree") && Flat(t.position).magnitude > 16f);
        var center = tree.position;
        // Reserving 6 m round the tree flattens the ground to the returned height and deactivates
        // the tree.
        float height = world.ReserveFlatArea(center, 6f);
        Assert.False(tree.gameObject.activeSelf);
        // The sample points lie 5.9, 5 and 5.9 m from the centre, all inside the 6 m radius.
        foreach (var p in new[] { new Vector3(5.9f, 0f, 0f), new Vector3(-3f, 0f, 4f), new Vector3(0f, 0f, -5.9f) })
            Assert.Equal(height, world.GetHeight(center.x + p.x, center.z + p.z));
        // The ground mesh is rebuilt: its triangles round the centre (2 m grid) are flat.
        foreach (var p in new[] { Vector3.zero, new Vector3(2f, 0f, -1.5f) })
        {
            // Rays test the rebuilt collider mesh, not just GetHeight; the point (2,-1.5) lies 2.5
            // m out.
            Assert.True(Physics.Raycast(new Ray(center + p + Vector3.up * 50f, Vector3.down), out var hit, 100f));
            Assert.Equal(height, hit.point.y, 3);
        }
        // Every object still active lies outside the area and sits on the terrain height, to 3
        // decimals.
        foreach (var t in Children(objects).Where(t => t.gameObject.activeSelf))
        {
            Assert.True(Vector3.Distance(Flat(t.position), Flat(center)) >= 6f, $"{t.name} left on the flat area at {t.position}");
            Assert.Equal(world.GetHeight(t.position.x, t.position.z), t.position.y, 3);
        }
        Harness.NoErrors();
    }

    [Fact]
    public void NoZoneSpawnsWithinTheSpacingOfAnotherOrTheStart()
    {
        // startLeaveDistance=0 and a 1000 s interval leave zone spawning to the explicit
        // TrySpawnSafeZoneNow calls, and 10 m/s covers ground fast.
        Harness.StartTestMode("ChunkWorld.generateOnStart=true", "ChunkWorld.startLeaveDistance=0", "ChunkWorld.viewRadius=1",
            "ChunkWorld.safeZoneMinSpacing=30", "TestMode.safeZoneInterval=1000", "PlayerMovement.speed=10");
        var world = Harness.Find<ChunkWorld>();
        Assert.False(world.TrySpawnSafeZoneNow()); // 25 m ahead is too near the start
        Host.Hold("w");
        // RunUntil keeps calling the try while the player walks, until one succeeds.
        Harness.RunUntil(() => world.TrySpawnSafeZoneNow(), 2f, "a first zone farther on");
        var first = Harness.Find<SafeZone>().transform.position;
        // The start is kept clear by the spacing too, so the first zone lies at least 30 m from
        // the origin.
        Assert.True(Flat(first).magnitude >= 30f, $"first zone at {first}");
        // With no frame stepped the player has not moved, so each retry would place a zone within
        // 30 m of the first and fails.
        for (int i = 0; i < 10; i++) Assert.False(world.TrySpawnSafeZoneNow());
        Harness.RunUntil(() => world.TrySpawnSafeZoneNow(), 5f, "a second zone farther on");
        Host.Release("w");
        var zones = Host.Components(typeof(SafeZone));
        Assert.Equal(2, zones.Count);
        Assert.True(Vector3.Distance(Flat(zones[1].transform.position), Flat(first)) >= 30f);
        Harness.NoErrors();
    }

    [Fact]
    public void GoalMarkerShowsTheDistanceToTheFirepitAndHidesNearIt()
    {
        // Stage 4 begins at once with the firepit 20 m off, so the marker first reads exactly 20.
        Harness.StartTestMode("TestMode.startAt=Stage4", "TestMode.startAtDelay=0", "GameFlow.firepitDistance=20");
        Harness.RunUntil(() => Harness.Shows("20 м"), 1f, "the marker 20 m from the firepit");
        var pit = Harness.Find<Firepit>().transform;
        Face(pit.position);
        Host.Hold("w");
        Harness.RunUntil(() => Flat(pit.position - Harness.Find<PlayerMovement>().transform.position).magnitude < 6f, 4f, "walking to the pit");
        Host.Release("w");
        // Matching any line that ends in the unit suffix covers every distance the marker could
        // show.
        Harness.RunUntil(() => !Host.ScreenLines().Exists(l => l.EndsWith(" м")), 0.5f, "the marker hides within 6 m");
        Harness.NoErrors();
    }

    [Fact]
    public void GoalMarkerTurnsToAnEdgeArrowBehindAndHidesUnderThePause()
    {
        Harness.StartTestMode("TestMode.startAt=Stage4", "TestMode.startAtDelay=0", "GameFlow.firepitDistance=20");
        Harness.RunUntil(() => Harness.Shows("20 м"), 1f, "the marker 20 m from the firepit");
        var arrow = Host.Find("Arrow")[0];
        Assert.False(arrow.activeSelf);
        // 1800 pixels is 180° at 0.1° a pixel, which puts the firepit straight behind.
        Host.Look(1800f, 0f);
        Host.Frame();
        // Behind the view the marker becomes the edge arrow and keeps its distance text.
        Assert.True(arrow.activeSelf);
        Assert.True(Harness.Shows("20 м"));
        Host.Press("escape");
        Assert.True(PauseMenu.IsPaused);
        // Pausing fades the marker out, and unpausing brings it back.
        Harness.RunUntil(() => !Harness.Shows("20 м"), 0.5f, "the marker fades under the pause");
        Host.Press("escape");
        Harness.RunUntil(() => Harness.Shows("20 м"), 0.5f, "the marker back after the pause");
        Harness.NoErrors();
    }

    /// <summary>Test mode with the forest from the start and the first safe zone 21 m ahead at once
    /// (the start clearing keeps zones 20 m off); the player walks at 10 m/s.</summary>
    private static SafeZone FirstZone(params string[] settings)
    {
        // Grass and bushes are off, leaving trees as the only chunk objects; the settings passed
        // in are appended after these.
        Harness.StartTestMode(new[] { "ChunkWorld.generateOnStart=true", "ChunkWorld.startLeaveDistance=0", "ChunkWorld.viewRadius=1",
            "ChunkWorld.safeZoneMinSpacing=20", "TestMode.safeZoneInterval=0", "TestMode.safeZoneDistance=21", "PlayerMovement.speed=10", "ChunkWorld.grassPerChunk=0", "ChunkWorld.bushesPerChunk=0" }.Concat(settings).ToArray());
        // One frame lets the zone from the 0 s interval appear before Find.
        Host.Frame();
        return Harness.Find<SafeZone>();
    }

    private static void WalkInto(SafeZone zone)
    {
        Face(zone.transform.position);
        Host.Hold("w");
        Harness.RunUntil(() => zone.IsPlayerInside, 3f, "walking into the zone");
        // 0.3 s more at 10 m/s carries the player about 3 m past the border before W is released.
        Host.Run(0.3f);
        Host.Release("w");
    }

    private static void Face(Vector3 target)
    {
        var player = Harness.Find<PlayerMovement>().transform;
        var to = target - player.position;
        // Compass bearings come from atan2(x, z), where 0° is +Z and 90° is +X; their difference
        // is the yaw still needed.
        float turn = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg - Mathf.Atan2(player.forward.x, player.forward.z) * Mathf.Rad2Deg;
        // Wraps the difference into [-180, 180) so the shorter way round is taken: a target at
        // 170° seen from -170° gives 340, which becomes -20.
        turn = Mathf.Repeat(turn + 180f, 360f) - 180f;
        Host.Look(turn * 10f, 0f); // mouse sensitivity 0.1 degree a pixel
    }

    private static List<string> LoadedChunks()
        => Children(Harness.Find<ChunkWorld>().transform).Where(t => t.name.StartsWith("Chunk ") && t.gameObject.activeSelf).Select(t => t.name).ToList();

    /// <summary>
    /// Iterating a Transform yields its direct children only.
    /// </summary>
    private static List<Transform> Children(Transform root) => root.Cast<Transform>().ToList();

    private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);
}
