// Part of the example (the start), not of the game: the two scenes of the build as Unity would load
// them from the saved scene files, which are not here. Each declares its objects and their
// serialized values; the scripts create everything else themselves. The art they reference is
// replaced by placeholders (see Placeholders).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using Object = UnityEngine.Object;

public static class Scenes
{
    public const string MainMenu = "MainMenu";
    public const string Game = "SampleScene";

    private static readonly List<(string Path, string Value)> overrides = new List<(string, string)>();

    /// <summary>Registers both scenes in build order; MainMenu first, as the build starts there.</summary>
    public static void Register()
    {
        Host.RegisterScene(MainMenu, BuildMainMenu);
        Host.RegisterScene(Game, BuildGame);
        Host.SceneLoading = ApplyOverrides;
    }

    /// <summary>Starts play in a scene, with "COMPONENT.FIELD=VALUE" edits applied to each scene
    /// as it loads, before Awake.</summary>
    public static void Play(string scene, params string[] settings)
    {
        Register();
        overrides.Clear();
        foreach (var setting in settings)
        {
            int eq = setting.IndexOf('=');
            if (eq < 0) throw new ArgumentException($"'{setting}' is not COMPONENT.FIELD=VALUE.");
            overrides.Add((setting.Substring(0, eq), setting.Substring(eq + 1)));
        }
        Host.Play(scene);
    }

    private static void ApplyOverrides(string scene)
    {
        foreach (var (path, value) in overrides)
        {
            // An edit applies only to scenes that hold that component.
            if (Host.Components(Inspector.ComponentType(path.Substring(0, path.IndexOf('.')))).Count > 0)
                Inspector.Set(path, value);
        }
    }

    private static void BuildMainMenu()
    {
        var menu = new GameObject("MainMenu").AddComponent<global::MainMenu>();
        Inspector.Set(menu, "menuMusic", Placeholders.Clip("menu music"));
        new GameObject("EventSystem").AddComponent<EventSystem>();
    }

    private static void BuildGame()
    {
        var sun = new GameObject("Directional Light").AddComponent<Light>();
        sun.type = LightType.Directional;
        sun.intensity = 0.05f;
        sun.transform.rotation = Quaternion.Euler(50f, -30f, 0f);

        // The player: feet at the origin, the head (camera pivot) at eye height with the camera and
        // the torch model in it.
        var player = new GameObject("Player");
        player.AddComponent<Rigidbody>();
        var capsule = player.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0f, 1f, 0f);
        capsule.height = 2f;
        capsule.radius = 0.4f;
        var head = new GameObject("Head").transform;
        head.SetParent(player.transform, false);
        head.localPosition = new Vector3(0f, 1.6f, 0f);
        // The character model: a body with an Animator and no controller, which CharacterAnimation
        // fills in from Resources.
        var body = new GameObject("Body");
        body.transform.SetParent(player.transform, false);
        body.AddComponent<Animator>();
        var movement = player.AddComponent<PlayerMovement>();
        Inspector.Set(movement, "cameraPivot", head);
        Inspector.Set(player.AddComponent<HeadBob>(), "head", head);
        Inspector.Set(player.AddComponent<PlayerFootsteps>(), "stepsLoop", Placeholders.Clip("footsteps"));
        var camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.transform.SetParent(head, false);
        camera.AddComponent<Camera>();
        camera.AddComponent<AudioListener>();
        var torch = new GameObject("Torch");
        torch.transform.SetParent(camera.transform, false);
        torch.transform.localPosition = new Vector3(0.35f, -0.45f, 0.55f);
        Inspector.Set(torch.AddComponent<TorchVisual>(), "flamePrefab", Placeholders.Prefab("Campfire"));

        var world = new GameObject("World");
        var chunks = world.AddComponent<ChunkWorld>();
        Inspector.Set(chunks, "treePrefabs", new[] { Placeholders.Prefab("Tree") });
        Inspector.Set(chunks, "bushPrefabs", new[] { Placeholders.Prefab("Bush") });
        Inspector.Set(chunks, "grassPrefabs", new[] { Placeholders.Prefab("Grass") });
        Inspector.Set(chunks, "campfirePrefab", Placeholders.Prefab("Campfire"));
        Inspector.Set(chunks, "campfireSound.clip", Placeholders.Clip("crackle"));
        world.AddComponent<FirstZoneNote>();

        var flow = new GameObject("GameFlow").AddComponent<GameFlow>();
        Inspector.Set(flow, "witchScream", Placeholders.Clip("witch scream"));
        Inspector.Set(flow, "chaseMusic", Placeholders.Clip("chase music"));
        Inspector.Set(flow, "chaserSteps", Placeholders.Clip("pursuer steps"));
        Inspector.Set(flow, "redMonsterPrefab", Placeholders.Prefab("Red Monster"));
        Inspector.Set(flow, "blueMonsterPrefab", Placeholders.Prefab("Blue Monster"));
        foreach (var side in new[] { "redMonsterAnimations", "blueMonsterAnimations" })
            foreach (var clip in new[] { "idle", "run", "circle", "prepareAttack", "attack", "recover" })
                Inspector.Set(flow, $"{side}.{clip}", Placeholders.Animation(clip));
        Inspector.Set(flow, "chaserVoice.lines.0.clip", Placeholders.Clip("growl"));
        Inspector.Set(flow, "chaserVoice.lines.1.clip", Placeholders.Clip("snarl"));
        Inspector.Set(flow, "stage3Interceptor.warnSound", Placeholders.Clip("roar"));
        Inspector.Set(flow.gameObject.AddComponent<GameOverScreen>(), "caughtSound", Placeholders.Clip("caught"));

        Inspector.Set(new GameObject("BackgroundMusic").AddComponent<BackgroundMusic>(), "clip", Placeholders.Clip("nature sounds"));
        new GameObject("PauseMenu").AddComponent<PauseMenu>();
        new GameObject("TutorialHints").AddComponent<TutorialHints>();
        new GameObject("TestMode").AddComponent<TestMode>();
        new GameObject("EventSystem").AddComponent<EventSystem>();
    }
}

/// <summary>
/// Placeholders for the art the scenes reference, which is not here: silent clips of fitting
/// length, blank prefabs (the campfire keeps its Campfire component, the monsters a body with an
/// Animator and no controller), blank animation clips and the player's locomotion controller under
/// Resources. Made once, as assets outside the scene.
/// </summary>
public static class Placeholders
{
    private static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

    private static readonly (string Name, float Seconds)[] Clips =
    {
        ("menu music", 60f), ("nature sounds", 60f), ("footsteps", 2f), ("crackle", 10f), ("witch scream", 6f),
        ("chase music", 60f), ("pursuer steps", 2f), ("growl", 3f), ("snarl", 3f), ("caught", 3f), ("roar", 2f),
    };

    public static Object Find(string name)
    {
        Make();
        return assets.TryGetValue(name, out var asset) ? asset : null;
    }

    public static AudioClip Clip(string name) => (AudioClip)Find(name);
    public static GameObject Prefab(string name) => (GameObject)Find(name);
    public static AnimationClip Animation(string name) => (AnimationClip)Find(name);

    private static void Make()
    {
        if (assets.Count > 0) return;
        const int rate = 44100;
        foreach (var (name, seconds) in Clips)
            assets[name] = AudioClip.Create(name, (int)(seconds * rate), 1, rate, false);
        foreach (var name in new[] { "idle", "run", "circle", "prepareAttack", "attack", "recover" })
            assets[name] = Host.BlankClip(name, 1f);
        // No states, just the parameters CharacterAnimation sets on the player.
        Host.Resource("CharacterLocomotion", Host.Controller("CharacterLocomotion",
            ("Speed", AnimatorControllerParameterType.Float), ("IsRunning", AnimatorControllerParameterType.Bool),
            ("HasTorch", AnimatorControllerParameterType.Bool)));
        Host.Asset(() =>
        {
            foreach (var name in new[] { "Tree", "Bush", "Grass" }) assets[name] = new GameObject(name);
            var campfire = new GameObject("Campfire");
            campfire.AddComponent<Campfire>();
            assets["Campfire"] = campfire;
            foreach (var name in new[] { "Red Monster", "Blue Monster" })
            {
                var monster = new GameObject(name);
                var body = new GameObject("Body");
                body.transform.SetParent(monster.transform, false);
                body.AddComponent<Animator>();
                assets[name] = monster;
            }
            return 0;
        });
    }
}
