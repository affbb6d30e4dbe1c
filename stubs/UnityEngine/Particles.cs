// A plain stand-in for Unity: particle systems, written from the game's calls and Unity's
// documentation, not from Unity's source. No particles are simulated or drawn: a system keeps its
// module settings and whether it plays. As in Unity, a module read into a local still writes into
// its system (`var m = ps.main; m.loop = false;` changes the system).
using System;

namespace UnityEngine
{
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10, Edge = 12 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
    }

    public sealed class ParticleSystem : Component
    {
        // The settings live here as plain fields (value types), so a clone made by Instantiate gets
        // its own copy; the module structs only point back at the system.
        internal bool loop = true, playOnAwake = true;
        internal int maxParticles = 1000;
        internal ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
        internal ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
        internal MinMaxCurve gravityModifier = 0f, startLifetime = 5f, startRotation = 0f, startSize = 1f, startSpeed = 5f;
        internal MinMaxGradient startColor = Color.white;
        internal MinMaxCurve rateOverTime = 10f;
        internal bool shapeEnabled = true;
        internal ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        internal float shapeAngle = 25f, shapeRadius = 1f;
        internal Vector3 shapeRotation;
        internal bool colorEnabled;
        internal MinMaxGradient colorOverLifetimeColor = Color.white;
        internal bool sizeEnabled;
        internal MinMaxCurve sizeOverLifetimeSize = 1f;
        internal bool noiseEnabled;
        internal float noiseFrequency = 0.5f;
        internal MinMaxCurve noiseStrength = 1f;
        internal bool playing;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);

        public bool isPlaying => playing;

        internal override void OnAdded()
        {
            if (go.GetComponent<ParticleSystemRenderer>() == null) go.AddComponent<ParticleSystemRenderer>();
        }

        internal override void OnNativeAwake()
        {
            if (playOnAwake) playing = true;
        }

        // Unity's Play() and Stop() act on the child systems too.
        public void Play()
        {
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true)) ps.playing = true;
        }

        /// <summary>
        /// The stop behaviour is ignored and every chosen system stops at once; Unity's
        /// StopEmitting lets live particles finish, but no particles exist here.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            var systems = withChildren ? go.GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
            foreach (var ps in systems) ps.playing = false;
        }

        public struct MainModule
        {
            private readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }

            public bool loop { get => ps.loop; set => ps.loop = value; }
            public bool playOnAwake { get => ps.playOnAwake; set => ps.playOnAwake = value; }
            public int maxParticles { get => ps.maxParticles; set => ps.maxParticles = value; }
            public ParticleSystemScalingMode scalingMode { get => ps.scalingMode; set => ps.scalingMode = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.simulationSpace; set => ps.simulationSpace = value; }
            public MinMaxCurve gravityModifier { get => ps.gravityModifier; set => ps.gravityModifier = value; }
            public MinMaxCurve startLifetime { get => ps.startLifetime; set => ps.startLifetime = value; }
            public MinMaxCurve startRotation { get => ps.startRotation; set => ps.startRotation = value; }
            public MinMaxCurve startSize { get => ps.startSize; set => ps.startSize = value; }
            public MinMaxCurve startSpeed { get => ps.startSpeed; set => ps.startSpeed = value; }
            public MinMaxGradient startColor { get => ps.startColor; set => ps.startColor = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }

            public MinMaxCurve rateOverTime { get => ps.rateOverTime; set => ps.rateOverTime = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem ps;
            internal ShapeModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get => ps.shapeEnabled; set => ps.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => ps.shapeType; set => ps.shapeType = value; }
            public float angle { get => ps.shapeAngle; set => ps.shapeAngle = value; }
            public float radius { get => ps.shapeRadius; set => ps.shapeRadius = value; }
            public Vector3 rotation { get => ps.shapeRotation; set => ps.shapeRotation = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get => ps.colorEnabled; set => ps.colorEnabled = value; }
            public MinMaxGradient color { get => ps.colorOverLifetimeColor; set => ps.colorOverLifetimeColor = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get => ps.sizeEnabled; set => ps.sizeEnabled = value; }
            public MinMaxCurve size { get => ps.sizeOverLifetimeSize; set => ps.sizeOverLifetimeSize = value; }
        }

        public struct NoiseModule
        {
            private readonly ParticleSystem ps;
            internal NoiseModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get => ps.noiseEnabled; set => ps.noiseEnabled = value; }
            public float frequency { get => ps.noiseFrequency; set => ps.noiseFrequency = value; }
            public MinMaxCurve strength { get => ps.noiseStrength; set => ps.noiseStrength = value; }
        }

        /// <summary>A constant, a random value between two constants, or a curve times a multiplier;
        /// not kept, as nothing emits particles here.</summary>
        public struct MinMaxCurve
        {
            /// <summary>
            /// Unity's struct keeps these values and gives them back through constant, constantMin,
            /// constantMax and curve; here each read returns an empty value whatever was set.
            /// </summary>
            public MinMaxCurve(float constant) { }
            public MinMaxCurve(float min, float max) { }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        /// <summary>A single colour or a gradient.</summary>
        public struct MinMaxGradient
        {
            internal Color color;
            internal Gradient gradient;

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient { color = color };
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient { gradient = gradient };
        }
    }
}
