// A plain stand-in for Unity: cameras, lights, renderers, meshes, materials, shaders, textures,
// render settings, fonts, Resources and the primitives, written from the game's calls and Unity's
// documented behaviour, not from Unity's source. It draws nothing: these types keep the values the
// scripts set and read back, and work out what the scripts ask of them (bounds, projections).
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
}

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot, Directional, Point, Rectangle, Disc }
    public enum LightShadows { None, Hard, Soft }
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    [Flags]
    public enum MaterialGlobalIlluminationFlags
    {
        None = 0, RealtimeEmissive = 1, BakedEmissive = 2, AnyEmissive = 3, EmissiveIsBlack = 4
    }

    public class Camera : Behaviour
    {
        private static readonly List<Camera> all = new List<Camera>();

        public Camera() { all.Add(this); }

        // The first enabled camera, active in the scene, tagged MainCamera (in creation order).
        public static Camera main
        {
            get
            {
                Camera found = null;
                int w = 0;
                for (int i = 0; i < all.Count; i++)
                {
                    var cam = all[i];
                    if (cam.destroyed) continue;
                    all[w++] = cam;
                    if (found == null && cam.go != null && cam.enabledSelf && cam.go.activeInHierarchy && cam.go.tag == "MainCamera")
                        found = cam;
                }
                all.RemoveRange(w, all.Count - w);
                return found;
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public float farClipPlane { get; set; } = 1000f;
        /// <summary>
        /// Read-only here, worked out from the screen size; Unity's Camera.aspect can also be set
        /// by a script.
        /// </summary>
        public float aspect => Screen.width / (float)Screen.height;
        public Color backgroundColor { get; set; } = new Color(0.192f, 0.302f, 0.475f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;

        // x, y: 0..1 across the screen (left to right, bottom to top); z: depth in metres along the
        // camera's forward, negative behind it (where x and y come out mirrored through the centre).
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var t = transform;
            var local = Quaternion.Inverse(t.rotation) * (position - t.position);
            float depth = local.z;
            float w = Math.Abs(depth) < 1e-6f ? (depth < 0f ? -1e-6f : 1e-6f) : depth;
            float halfHeight = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float halfWidth = halfHeight * aspect;
            return new Vector3(0.5f + 0.5f * local.x / (w * halfWidth), 0.5f + 0.5f * local.y / (w * halfHeight), depth);
        }
    }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightType type { get; set; } = LightType.Point;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }

    public class Renderer : Component
    {
        private bool isEnabled = true;
        internal MaterialPropertyBlock propertyBlock;

        public bool enabled { get => isEnabled; set => isEnabled = value; }
        public Material sharedMaterial { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        // World-space bounds: the mesh's bounds through the transform (the box round the turned box).
        public Bounds bounds => WorldBounds();

        internal virtual Bounds WorldBounds()
        {
            var mesh = go.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null) return new Bounds(transform.position, Vector3.zero);
            var local = mesh.bounds;
            return Collider.ToWorld(transform, local.center, local.extents);
        }

        // Copies the block's values, as Unity does.
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { propertyBlock = null; return; }
            propertyBlock = new MaterialPropertyBlock();
            foreach (var pair in properties.colors) propertyBlock.colors[pair.Key] = pair.Value;
            foreach (var pair in properties.floats) propertyBlock.floats[pair.Key] = pair.Value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Mesh : Object
    {
        private Vector3[] vertexArray = new Vector3[0];
        private Vector3[] normalArray = new Vector3[0];
        private Vector2[] uvArray = new Vector2[0];
        private Color32[] colorArray = new Color32[0];
        private int[] triangleArray = new int[0];
        internal bool dynamic;

        // Arrays are copied in and out, as Unity does.
        public Vector3[] vertices
        {
            get => (Vector3[])vertexArray.Clone();
            set { vertexArray = value == null ? new Vector3[0] : (Vector3[])value.Clone(); RecalculateBounds(); }
        }
        /// <summary>
        /// Any length is kept here for normals, uv and colors32; Unity rejects an array of these
        /// whose length differs from the vertex count.
        /// </summary>
        public Vector3[] normals { get => (Vector3[])normalArray.Clone(); set => normalArray = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvArray.Clone(); set => uvArray = value == null ? new Vector2[0] : (Vector2[])value.Clone(); }
        public Color32[] colors32 { get => (Color32[])colorArray.Clone(); set => colorArray = value == null ? new Color32[0] : (Color32[])value.Clone(); }
        public int[] triangles
        {
            get => (int[])triangleArray.Clone();
            // Indices are not checked here; Unity refuses triangles that point past the vertex
            // array.
            set { triangleArray = value == null ? new int[0] : (int[])value.Clone(); RecalculateBounds(); }
        }
        public Bounds bounds { get; set; }

        // Read without copying by the stand-in's own physics.
        internal Vector3[] VertexData => vertexArray;
        internal int[] TriangleData => triangleArray;

        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0) { bounds = default; return; }
            Vector3 lo = vertexArray[0], hi = vertexArray[0];
            foreach (var v in vertexArray)
            {
                if (v.x < lo.x) lo.x = v.x; if (v.y < lo.y) lo.y = v.y; if (v.z < lo.z) lo.z = v.z;
                if (v.x > hi.x) hi.x = v.x; if (v.y > hi.y) hi.y = v.y; if (v.z > hi.z) hi.z = v.z;
            }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        /// <summary>
        /// Does nothing in this stub; Unity computes tangents from the normals and uv and stores
        /// them on the mesh.
        /// </summary>
        public void RecalculateTangents() { }
        /// <summary>
        /// Only sets a flag here; in Unity this is a hint for how the mesh's buffers are kept for
        /// frequent updates.
        /// </summary>
        public void MarkDynamic() { dynamic = true; }
    }

    public class Shader : Object
    {
        // The built-in shaders the scripts ask for by name.
        private static readonly string[] builtIn =
        {
            "Universal Render Pipeline/Lit", "Universal Render Pipeline/Particles/Unlit", "Standard",
        };
        private static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static bool resourcesScanned;

        internal Shader(string name) { this.name = name; }

        // Shaders in the build: the built-in ones and those under Resources (found by their own name).
        public static Shader Find(string name)
        {
            if (name == null) return null;
            lock (byName)
            {
                if (byName.TryGetValue(name, out var shader) && shader != null) return shader;
                if (Array.IndexOf(builtIn, name) >= 0) return byName[name] = new Shader(name);
                if (!resourcesScanned)
                {
                    resourcesScanned = true;
                    var dir = Path.Combine(AppContext.BaseDirectory, "Resources");
                    if (Directory.Exists(dir))
                        foreach (var file in Directory.GetFiles(dir, "*.shader", SearchOption.AllDirectories))
                            FromFile(file);
                    if (byName.TryGetValue(name, out shader) && shader != null) return shader;
                }
                return null;
            }
        }

        internal static Shader FromFile(string file)
        {
            string shaderName = Path.GetFileNameWithoutExtension(file);
            foreach (var line in File.ReadLines(file))
            {
                var trimmed = line.TrimStart();
                if (!trimmed.StartsWith("Shader ")) continue;
                int open = trimmed.IndexOf('"'), close = trimmed.IndexOf('"', open + 1);
                if (open >= 0 && close > open) shaderName = trimmed.Substring(open + 1, close - open - 1);
                break;
            }
            lock (byName)
            {
                if (byName.TryGetValue(shaderName, out var shader) && shader != null) return shader;
                return byName[shaderName] = new Shader(shaderName);
            }
        }

        // The same name gives the same id for the whole run.
        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
                return id;
            }
        }
    }

    public class Material : Object
    {
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        internal readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        internal readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }

        public Shader shader { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        // The main colour: _BaseColor on URP shaders, _Color on the rest.
        private string MainColor => shader != null && shader.name.StartsWith("Universal Render Pipeline") ? "_BaseColor" : "_Color";
        public Color color { get => GetColor(MainColor); set => SetColor(MainColor, value); }

        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) =>
            colors.TryGetValue(name, out var c) ? c : name == "_Color" || name == "_BaseColor" ? Color.white : default;
        public void SetFloat(string name, float value) => floats[name] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out var f) ? f : 0f;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);

        private static Material defaultMaterial;
        internal static Material Default =>
            defaultMaterial != null ? defaultMaterial
                : defaultMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Lit" };
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        internal readonly Dictionary<int, float> floats = new Dictionary<int, float>();

        public void SetColor(int nameID, Color value) => colors[nameID] = value;
        public void SetFloat(int nameID, float value) => floats[nameID] = value;
    }

    public class Texture : Object
    {
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public class Texture2D : Texture
    {
        internal readonly int texWidth, texHeight;
        internal readonly TextureFormat format;
        internal Color32[] pixels;

        /// <summary>
        /// The mip chain argument is ignored here; in Unity, true gives the texture mipmap levels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            texWidth = width;
            texHeight = height;
            format = textureFormat;
            pixels = new Color32[width * height];
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != pixels.Length)
                throw new ArgumentException("SetPixels32: the array's size does not match the texture's.");
            Array.Copy(colors, pixels, colors.Length);
        }

        /// <summary>
        /// Empty here; Unity uploads the pixels set so far to the graphics card, and until then
        /// they are not drawn.
        /// </summary>
        public void Apply() { }
    }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
    }

    public static class RenderSettings
    {
        static RenderSettings()
        {
            Reset();
            Engine.Cleared += Reset;
        }

        public static bool fog { get; set; }
        public static Color fogColor { get; set; }
        public static float fogDensity { get; set; }
        public static FogMode fogMode { get; set; }
        public static float fogEndDistance { get; set; }
        public static Color ambientLight { get; set; }
        public static AmbientMode ambientMode { get; set; }
        public static Light sun { get; set; }

        // Unity's values for a new scene.
        internal static void Reset()
        {
            fog = false;
            fogColor = new Color(0.5f, 0.5f, 0.5f, 1f);
            fogDensity = 0.01f;
            fogMode = FogMode.ExponentialSquared;
            fogEndDistance = 300f;
            ambientLight = new Color(0.212f, 0.227f, 0.259f, 1f);
            ambientMode = AmbientMode.Skybox;
            sun = null;
        }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, Font> fonts = new Dictionary<string, Font>();
        // The placeholder assets the host puts under Resources (Host.Resource).
        internal static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        // The shaders under Resources exist here (copied beside the build), and the placeholders the
        // host adds; other prefab and animator controller loads give null, as Unity does without the
        // asset.
        public static T Load<T>(string path) where T : Object
        {
            if (path == null) return null;
            if (assets.TryGetValue(path, out var asset) && asset is T placeholder) return placeholder;
            if (typeof(T) != typeof(Shader)) return null;
            lock (shaders)
            {
                if (shaders.TryGetValue(path, out var cached) && cached != null) return (T)(Object)cached;
                var file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".shader");
                if (!File.Exists(file)) return null;
                var shader = Shader.FromFile(file);
                shaders[path] = shader;
                return (T)(Object)shader;
            }
        }

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) != typeof(Font)) return null;
            lock (fonts)
            {
                // Any path gives a font here, made on first request and then reused; Unity only
                // has its own built-in resources.
                if (!fonts.TryGetValue(path, out var font) || font == null) fonts[path] = font = new Font(path);
                return (T)(Object)font;
            }
        }
    }

    public sealed partial class GameObject
    {
        private static readonly Dictionary<PrimitiveType, Mesh> primitiveMeshes = new Dictionary<PrimitiveType, Mesh>();

        // Named as Unity names them, with a shared mesh of the primitive's true size, a renderer with
        // the default material and the matching collider.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = PrimitiveMesh(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = Material.Default;
            switch (type)
            {
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    var capsule = go.AddComponent<CapsuleCollider>();
                    capsule.radius = 0.5f;
                    capsule.height = 2f;
                    break;
                case PrimitiveType.Plane:
                case PrimitiveType.Quad:
                    go.AddComponent<MeshCollider>().sharedMesh = PrimitiveMesh(type);
                    break;
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>().size = Vector3.one;
                    break;
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>().radius = 0.5f;
                    break;
            }
            return go;
        }

        private static Mesh PrimitiveMesh(PrimitiveType type)
        {
            if (primitiveMeshes.TryGetValue(type, out var mesh) && mesh != null) return mesh;
            mesh = new Mesh { name = type.ToString() };
            switch (type)
            {
                case PrimitiveType.Plane: // 10 x 10 in XZ, facing up
                    mesh.vertices = new[] { new Vector3(-5f, 0f, -5f), new Vector3(5f, 0f, -5f), new Vector3(-5f, 0f, 5f), new Vector3(5f, 0f, 5f) };
                    mesh.normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
                    mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
                    mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
                    break;
                case PrimitiveType.Quad: // 1 x 1 in XY, facing -Z
                    mesh.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) };
                    mesh.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
                    mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
                    mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    // Capsule, cylinder, cube and sphere get bounds only, with no vertices or
                    // triangles; Unity's primitive meshes carry their full geometry.
                    mesh.bounds = new Bounds(Vector3.zero, new Vector3(1f, 2f, 1f));
                    break;
                default: // cube and sphere
                    mesh.bounds = new Bounds(Vector3.zero, Vector3.one);
                    break;
            }
            return primitiveMeshes[type] = mesh;
        }
    }
}
