// A plain stand-in for Unity: animation (Animator and its controller's parameters, AnimationClip, and
// the Playables graphs the monsters use), written from the game's calls and Unity's documentation,
// not from Unity's source. Nothing is posed or drawn: an Animator keeps the parameters its controller
// declares and the values set on it, and each playing graph advances its clips' time once a frame
// (Engine.AnimationStep, after the coroutines) by deltaTime x speed.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine.Playables;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }

    public enum HumanBodyBones { Head = 10, RightHand = 18 }

    public sealed class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; }
    }

    public class RuntimeAnimatorController : Object
    {
        // What the controller declares: only the placeholders the host makes (Host.Controller) declare any.
        [NonSerialized] internal readonly List<AnimatorControllerParameter> parameters = new List<AnimatorControllerParameter>();
    }

    public sealed class AnimationClip : Object
    {
        [NonSerialized] internal float clipLength;

        public float length => clipLength;

        /// <summary>A placeholder clip with no curves, of the given length in seconds.</summary>
        internal static AnimationClip Blank(string name, float length) => new AnimationClip { name = name, clipLength = length };
    }

    public sealed class Animator : Behaviour
    {
        private RuntimeAnimatorController controller;

        // The values set, kept even without a controller.
        [NonSerialized] internal readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        [NonSerialized] internal readonly Dictionary<int, int> ints = new Dictionary<int, int>();
        [NonSerialized] internal readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();
        // Each damped float's rate of change, for SetFloat with a damp time.
        [NonSerialized] private readonly Dictionary<int, float> velocities = new Dictionary<int, float>();

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => controller;
            set => controller = value;
        }

        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; } = AnimatorCullingMode.AlwaysAnimate;
        // No avatars exist here, so no Animator is humanoid.
        public bool isHuman => false;
        public bool isInitialized => controller != null;

        public AnimatorControllerParameter[] parameters
            => controller == null ? new AnimatorControllerParameter[0] : controller.parameters.ToArray();

        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;

        public static int StringToHash(string name)
        {
            // CRC-32 of the UTF-8 bytes: the same name always gives the same id.
            uint crc = 0xFFFFFFFF;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return unchecked((int)~crc);
        }

        /// <summary>
        /// Stores the value under any id, whether or not the controller declares a bool by that id,
        /// and SetInteger and SetFloat below do the same; Unity instead warns that the parameter
        /// does not exist and sets nothing.
        /// </summary>
        public void SetBool(int id, bool value) => bools[id] = value;
        public bool GetBool(int id) => bools.TryGetValue(id, out var v) && v;

        public void SetInteger(int id, int value) => ints[id] = value;

        public void SetFloat(int id, float value)
        {
            floats[id] = value;
            velocities.Remove(id);
        }

        /// <summary>Moves the value toward the target as a critically damped spring that would
        /// settle in about dampTime seconds.</summary>
        public void SetFloat(int id, float value, float dampTime, float deltaTime)
        {
            if (dampTime <= 0f || deltaTime <= 0f)
            {
                if (dampTime <= 0f) SetFloat(id, value);
                return;
            }
            float current = GetFloat(id);
            velocities.TryGetValue(id, out float velocity);
            float omega = 2f / dampTime;
            float x = omega * deltaTime;
            float decay = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
            float offset = current - value;
            float temp = (velocity + omega * offset) * deltaTime;
            velocities[id] = (velocity - omega * temp) * decay;
            floats[id] = value + (offset + temp) * decay;
        }

        public float GetFloat(int id) => floats.TryGetValue(id, out var v) ? v : 0f;

        // A trigger is a bool that stays set until a transition would consume it.
        public void SetTrigger(int id) => bools[id] = true;
    }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock = 0, GameTime = 1, UnscaledGameTime = 2, Manual = 3 }

    public interface IPlayable { }

    /// <summary>What a graph holds. The public structs are copied by value, so they all point here.</summary>
    internal sealed class GraphData
    {
        internal static readonly List<GraphData> live = new List<GraphData>();

        static GraphData()
        {
            Engine.AnimationStep += Step;
            Engine.Cleared += () =>
            {
                foreach (var g in live) g.destroyed = true;
                live.Clear();
            };
        }

        internal string name;
        internal bool destroyed, playing;
        internal DirectorUpdateMode updateMode = DirectorUpdateMode.GameTime;
        internal readonly List<PlayableData> playables = new List<PlayableData>();
        internal readonly List<Animations.OutputData> outputs = new List<Animations.OutputData>();

        internal GraphData(string name)
        {
            this.name = name;
            live.Add(this);
        }

        private static void Step()
        {
            foreach (var graph in live.ToArray())
            {
                if (graph.destroyed || !graph.playing) continue;
                // DSPClock graphs advance by unscaled frame time here, where Unity drives them
                // from the audio DSP clock.
                float dt = graph.updateMode == DirectorUpdateMode.GameTime ? Time.deltaTime
                    : graph.updateMode == DirectorUpdateMode.Manual ? 0f : Time.unscaledDeltaTime;
                if (dt == 0f) continue;
                foreach (var p in graph.playables)
                    if (p.isClip) p.time += dt * p.speed;
            }
        }

        /// <summary>The clips the playing graphs feed into this Animator, each with its weight in the mix.</summary>
        internal static List<(AnimationClip Clip, float Weight)> Playing(Animator target)
        {
            var found = new List<(AnimationClip, float)>();
            foreach (var graph in live)
                if (graph.playing)
                    foreach (var output in graph.outputs)
                        if (output.target == target) Collect(output.source, 1f, found);
            return found;
        }

        private static void Collect(PlayableData node, float weight, List<(AnimationClip, float)> found)
        {
            if (node == null) return;
            if (node.isClip) found.Add((node.clip, weight));
            else for (int i = 0; i < node.inputs.Length; i++) Collect(node.inputs[i], weight * node.weights[i], found);
        }
    }

    /// <summary>One node of a graph: a clip player or a mixer.</summary>
    internal sealed class PlayableData
    {
        internal GraphData graph;
        internal bool isClip;
        internal AnimationClip clip;
        internal double time, speed = 1.0;
        internal bool applyFootIK = true;
        internal float[] weights = new float[0];
        internal PlayableData[] inputs = new PlayableData[0];
        internal PlayableData output;

        internal bool valid => graph != null && !graph.destroyed;

        internal static PlayableData Check(PlayableData data)
        {
            if (data == null || !data.valid) throw new InvalidOperationException("This Playable is invalid: it was never created, or its graph was destroyed.");
            return data;
        }
    }

    internal interface IPlayableData
    {
        PlayableData Data { get; }
    }

    public struct PlayableGraph
    {
        internal GraphData data;

        public static PlayableGraph Create(string name) => new PlayableGraph { data = new GraphData(name) };

        public bool IsValid() => data != null && !data.destroyed;

        private GraphData Valid()
        {
            if (!IsValid()) throw new InvalidOperationException("This PlayableGraph is invalid: it was never created, or it was destroyed.");
            return data;
        }

        public void Destroy()
        {
            var graph = Valid();
            graph.destroyed = true;
            graph.playing = false;
            GraphData.live.Remove(graph);
        }

        public void Play() => Valid().playing = true;

        public void SetTimeUpdateMode(DirectorUpdateMode value) => Valid().updateMode = value;

        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort)
            where U : struct, IPlayable
            where V : struct, IPlayable
        {
            var graph = Valid();
            var from = PlayableData.Check((source as IPlayableData)?.Data);
            var to = PlayableData.Check((destination as IPlayableData)?.Data);
            if (from.graph != graph || to.graph != graph || destinationInputPort < 0 || destinationInputPort >= to.inputs.Length)
                return false;
            if (to.inputs[destinationInputPort] != null || from.output != null) return false;
            to.inputs[destinationInputPort] = from;
            from.output = to;
            return true;
        }
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimationClipPlayable : IPlayable, IPlayableData
    {
        internal PlayableData data;
        PlayableData IPlayableData.Data => data;

        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
        {
            if (!graph.IsValid()) throw new InvalidOperationException("Cannot create a playable in an invalid PlayableGraph.");
            var node = new PlayableData { graph = graph.data, isClip = true, clip = clip };
            graph.data.playables.Add(node);
            return new AnimationClipPlayable { data = node };
        }

        public double GetTime() => PlayableData.Check(data).time;
        public void SetTime(double value) => PlayableData.Check(data).time = value;
        public void SetSpeed(double value) => PlayableData.Check(data).speed = value;
        public void SetApplyFootIK(bool value) => PlayableData.Check(data).applyFootIK = value;
    }

    public struct AnimationMixerPlayable : IPlayable, IPlayableData
    {
        internal PlayableData data;
        PlayableData IPlayableData.Data => data;

        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount)
        {
            if (!graph.IsValid()) throw new InvalidOperationException("Cannot create a playable in an invalid PlayableGraph.");
            var node = new PlayableData
            {
                graph = graph.data,
                weights = new float[Math.Max(0, inputCount)],
                inputs = new PlayableData[Math.Max(0, inputCount)],
            };
            graph.data.playables.Add(node);
            return new AnimationMixerPlayable { data = node };
        }

        public float GetInputWeight(int inputIndex)
        {
            var d = PlayableData.Check(data);
            return inputIndex >= 0 && inputIndex < d.weights.Length ? d.weights[inputIndex] : 0f;
        }

        public void SetInputWeight(int inputIndex, float weight)
        {
            var d = PlayableData.Check(data);
            if (inputIndex < 0 || inputIndex >= d.weights.Length)
                throw new ArgumentOutOfRangeException(nameof(inputIndex), $"The mixer has {d.weights.Length} inputs.");
            d.weights[inputIndex] = weight;
        }
    }

    internal sealed class OutputData
    {
        internal string name;
        internal Animator target;
        internal PlayableData source;
    }

    public struct AnimationPlayableOutput
    {
        internal GraphData graph;
        internal OutputData data;

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            if (!graph.IsValid()) throw new InvalidOperationException("Cannot create an output in an invalid PlayableGraph.");
            var output = new OutputData { name = name, target = target };
            graph.data.outputs.Add(output);
            return new AnimationPlayableOutput { graph = graph.data, data = output };
        }

        public void SetSourcePlayable<T>(T value) where T : struct, IPlayable
        {
            if (data == null || graph.destroyed) throw new InvalidOperationException("This PlayableOutput is invalid.");
            data.source = PlayableData.Check((value as IPlayableData)?.Data);
        }
    }
}
