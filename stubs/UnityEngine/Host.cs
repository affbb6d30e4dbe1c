// Part of the plain stand-in for Unity, written from the game's calls: its own host part (not
// Unity's API), what the Unity editor or player does around the game's scripts. It registers scenes
// in build order, starts play, runs frames, holds keys, moves the mouse, keeps prefab assets out of
// the scene and describes objects. Its UI part (clicking by label, what the screen shows) is in
// HostUI.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public static partial class Host
    {
        /// <summary>Every line the game logged since play started.</summary>
        public static readonly List<string> Log = new List<string>();
        /// <summary>Print the log to standard output as it comes.</summary>
        public static bool Echo { get; set; } = true;
        /// <summary>True once the game called Application.Quit.</summary>
        public static bool QuitCalled { get; internal set; }
        /// <summary>Runs after a scene's objects are declared and before their Awake, as edits to a
        /// saved scene would.</summary>
        public static Action<string> SceneLoading;

        public static string ActiveScene => Engine.ActiveScene?.Name;

        internal static void Logged(string line)
        {
            Log.Add(line);
            if (Echo) Console.WriteLine(line);
        }

        /// <summary>Adds a scene to the build list; its index is the order of registration.</summary>
        public static void RegisterScene(string name, Action build)
        {
            // Registering a scene again keeps its place (and build index) in the list.
            var known = Engine.Scenes.Find(s => s.Name == name);
            if (known != null) known.Build = build;
            else Engine.Scenes.Add(new Engine.SceneEntry { Name = name, BuildIndex = Engine.Scenes.Count, Build = build });
        }

        /// <summary>Starts play in the given scene: the world is cleared, the load-time initializers
        /// run, then the scene loads.</summary>
        public static void Play(string scene)
        {
            if (Engine.FindScene(scene) == null) throw new ArgumentException($"No scene '{scene}' in the build list.");
            Engine.Clear();
            Time.Reset();
            InputState.ReleaseAll();
            Log.Clear();
            QuitCalled = false;
            // A new play session starts from the engine's defaults.
            AudioListener.pause = false;
            AudioListener.volume = 1f;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            // Each session draws the same random numbers, so a run can be repeated.
            Random.InitState(0);
            PlayerPrefs.Load();
            Engine.RunInitializers(RuntimeInitializeLoadType.SubsystemRegistration);
            Engine.RunInitializers(RuntimeInitializeLoadType.BeforeSceneLoad);
            Engine.LoadNow(scene);
            Engine.RunInitializers(RuntimeInitializeLoadType.AfterSceneLoad);
        }

        public static void Frame() => Engine.Frame();

        public static void Run(float seconds)
        {
            int frames = (int)Math.Ceiling(seconds / Time.FrameSeconds - 1e-6);
            for (int i = 0; i < frames; i++) Engine.Frame();
        }

        /// <summary>Runs frames until the condition holds; false if it did not within the time.</summary>
        public static bool RunUntil(Func<bool> condition, float maxSeconds)
        {
            int frames = (int)Math.Ceiling(maxSeconds / Time.FrameSeconds);
            for (int i = 0; i < frames; i++)
            {
                if (condition()) return true;
                Engine.Frame();
            }
            return condition();
        }

        private static KeyControl Key(string name)
            => Keyboard.current.FindKey(name) ?? throw new ArgumentException($"Unknown key '{name}'.");

        public static void Hold(string key) => Key(key).held = true;
        public static void Release(string key) => Key(key).held = false;

        /// <summary>Holds the key for one frame, then lets it go.</summary>
        public static void Press(string key)
        {
            var control = Key(key);
            // A key still seen down (pressed the frame before) must be seen up before it goes down again.
            if (control.wasHeld)
            {
                control.held = false;
                Engine.Frame();
            }
            control.held = true;
            Engine.Frame();
            control.held = false;
        }

        /// <summary>Moves the mouse by (dx, dy) pixels over one frame.</summary>
        public static void Look(float dx, float dy)
        {
            Mouse.current.pendingDelta += new Vector2(dx, dy);
            Engine.Frame();
        }

        /// <summary>Builds a prefab asset: it and everything made inside stays out of the scene.</summary>
        public static T Asset<T>(Func<T> build)
        {
            bool was = Engine.CreatingAssets;
            Engine.CreatingAssets = true;
            try { return build(); }
            finally { Engine.CreatingAssets = was; }
        }

        /// <summary>A blank placeholder animation clip of that length.</summary>
        public static AnimationClip BlankClip(string name, float length) => AnimationClip.Blank(name, length);

        /// <summary>An animator controller with no states, declaring these parameters.</summary>
        public static RuntimeAnimatorController Controller(string name, params (string Name, AnimatorControllerParameterType Type)[] parameters)
        {
            var controller = new RuntimeAnimatorController { name = name };
            foreach (var (parameter, type) in parameters)
                controller.parameters.Add(new AnimatorControllerParameter { name = parameter, type = type });
            return controller;
        }

        /// <summary>Puts a placeholder asset under Resources, where Resources.Load finds it by path.</summary>
        public static void Resource(string path, Object asset) => Resources.assets[path] = asset;

        /// <summary>The scene's objects of that name, active or not.</summary>
        public static List<GameObject> Find(string name)
        {
            var found = new List<GameObject>();
            foreach (var go in Engine.SceneObjects)
                if (!go.destroyed && go.name == name) found.Add(go);
            return found;
        }

        /// <summary>The scene's components of that type, on active or inactive objects, in creation order.</summary>
        public static List<Component> Components(Type type)
        {
            var found = new List<Component>();
            foreach (var go in Engine.SceneObjects)
                foreach (var c in go.components)
                    if (!go.destroyed && !c.destroyed && type.IsInstanceOfType(c)) found.Add(c);
            return found;
        }

        /// <summary>Position, rotation, whether active, and each component's public properties.</summary>
        public static string Describe(string name)
        {
            var text = new StringBuilder();
            foreach (var go in Find(name))
            {
                var t = go.transform;
                text.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0}: {1}, position {2}, rotation {3}, {4} children",
                    go.name, go.activeInHierarchy ? "active" : "inactive", t.position, Format(t.eulerAngles), t.childCount));
                foreach (var c in go.components)
                {
                    if (c is Transform || c.destroyed) continue;
                    text.Append("  ").Append(c.GetType().Name);
                    if (c is Behaviour b && !b.enabled) text.Append(" (disabled)");
                    text.Append(':');
                    foreach (var p in c.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
                    {
                        if (p.GetIndexParameters().Length > 0 || p.DeclaringType.IsAssignableFrom(typeof(MonoBehaviour))) continue;
                        object value;
                        try { value = p.GetValue(c); }
                        catch { continue; }
                        text.Append(' ').Append(p.Name).Append('=').Append(Format(value)).Append(';');
                    }
                    if (c is Animator animator) DescribeAnimation(text, animator);
                    if (c is AudioSource source)
                        foreach (var (clip, _) in source.oneShots) text.Append(" playing once ").Append(Format(clip)).Append(';');
                    text.AppendLine();
                }
                // A model's Animator sits on a child (its body), so its animation is shown with the object.
                foreach (var animator in go.GetComponentsInChildren<Animator>(true))
                {
                    if (animator.gameObject == go) continue;
                    text.Append("  Animator on ").Append(animator.name).Append(':');
                    DescribeAnimation(text, animator);
                    text.AppendLine();
                }
            }
            return text.Length == 0 ? $"No object named '{name}'." : text.ToString().TrimEnd();
        }

        /// <summary>The parameter values, and each clip a playing graph feeds in with its weight, as the
        /// editor's Animator and graph windows show them.</summary>
        private static void DescribeAnimation(StringBuilder text, Animator animator)
        {
            foreach (var p in animator.parameters)
            {
                object value = p.type == AnimatorControllerParameterType.Float ? animator.GetFloat(p.nameHash)
                    : p.type == AnimatorControllerParameterType.Int ? animator.ints.GetValueOrDefault(p.nameHash)
                    : (object)animator.GetBool(p.nameHash);
                text.Append(' ').Append(p.name).Append('=').Append(Format(value)).Append(';');
            }
            // A blend only nears 0, so the clips whose weight would print as 0 are left out.
            foreach (var (clip, weight) in Playables.GraphData.Playing(animator))
                if (weight >= 0.0005f) text.Append(" playing ").Append(Format(clip)).Append(" x").Append(Format(weight)).Append(';');
        }

        private static string Format(object value)
        {
            switch (value)
            {
                case null: return "null";
                case Object o: return o == null ? "null" : o.name;
                case float f: return f.ToString("0.###", CultureInfo.InvariantCulture);
                case string s: return s;
                case ICollection c: return $"[{c.Count}]";
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }
    }
}
