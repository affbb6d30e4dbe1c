using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Safe-zone border glow. A flat quad is laid on the ground, and SafeZoneGlow.shader
/// paints the orange ring itself (fill area + rim), weakening with the fire.
/// A layer of noise is added: constant shimmer of the flames.
/// </summary>
public class SafeZoneGlow : MonoBehaviour
{
    /// <summary>
    /// IDs are cached once so Apply does not hash property names every frame.
    /// </summary>
    static readonly int ColorId = Shader.PropertyToID("_Color");
    static readonly int FillId = Shader.PropertyToID("_Fill");
    static readonly int RimWidthId = Shader.PropertyToID("_RimWidth");
    static readonly int EdgeRadiusId = Shader.PropertyToID("_EdgeRadius");

    /// <summary>Edge of the visible circle in quad units (SafeZoneGlow.shader).</summary>
    const float EdgeRadius = 0.9f;

    /// <summary>
    /// One material and one mesh are shared by all glows; per-zone values go through the property
    /// block.
    /// </summary>
    static Material sharedMaterial;
    static Mesh quad;

    SafeZoneGlowSettings settings;
    Campfire fire;
    MeshRenderer glowRenderer;
    MaterialPropertyBlock block;
    float noiseOffset;

    public void Init(SafeZoneGlowSettings glowSettings, Campfire campfire, float radius, float height)
    {
        settings = glowSettings ?? new SafeZoneGlowSettings();
        fire = campfire;
        noiseOffset = UnityEngine.Random.value * 100f;

        var go = new GameObject("BorderGlow");
        go.transform.SetParent(transform, false);
        // The extra 2 cm lifts the quad off the ground to avoid z-fighting.
        go.transform.localPosition = Vector3.up * (height + 0.02f);
        go.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        // The quad is exactly 1 m across, and the visible (filled) circle occupies ±EdgeRadius.
        float quadSize = radius * 2f / EdgeRadius;
        go.transform.localScale = Vector3.one * quadSize;

        go.AddComponent<MeshFilter>().sharedMesh = Quad();
        glowRenderer = go.AddComponent<MeshRenderer>();
        glowRenderer.sharedMaterial = Material();
        glowRenderer.shadowCastingMode = ShadowCastingMode.Off;
        glowRenderer.receiveShadows = false;
        glowRenderer.lightProbeUsage = LightProbeUsage.Off;
        glowRenderer.reflectionProbeUsage = ReflectionProbeUsage.Off;

        block = new MaterialPropertyBlock();
        Apply();
    }

    void Update()
    {
        if (glowRenderer != null)
        {
            Apply();
        }
    }

    void Apply()
    {
        // With no campfire the glow stays at full life.
        float life = fire != null ? fire.Life : 1f;
        // Flicker 0.12 scales the glow between 0.88x and 1.12x.
        float noise = 1f - settings.flicker + settings.flicker * 2f * Mathf.PerlinNoise(noiseOffset, Time.time * 1.5f);
        float intensity = settings.brightness * life * noise;

        // A burnt-out fire has life 0, which hides the renderer instead of drawing a black quad.
        glowRenderer.enabled = intensity > 0.0005f;
        if (!glowRenderer.enabled)
        {
            return; // nothing to draw
        }

        block.SetColor(ColorId, settings.color * intensity); // HDR: colour x brightness
        block.SetFloat(FillId, settings.fill);
        block.SetFloat(RimWidthId, settings.rimWidth);
        block.SetFloat(EdgeRadiusId, EdgeRadius);
        glowRenderer.SetPropertyBlock(block);
    }

    static Material Material()
    {
        if (sharedMaterial != null)
        {
            return sharedMaterial;
        }

        Shader shader = Resources.Load<Shader>("SafeZoneGlow");
        if (shader == null)
        {
            Debug.LogError("[SafeZoneGlow] Shader Resources/SafeZoneGlow not found.");
            // A fallback shader keeps the glow drawable, but without the ring.
            shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
        }

        sharedMaterial = new Material(shader) { name = "Safe Zone Glow" };
        return sharedMaterial;
    }

    /// <summary>1x1 quad centered at the origin, UV 0..1.</summary>
    static Mesh Quad()
    {
        if (quad != null)
        {
            return quad;
        }

        quad = new Mesh { name = "SafeZoneGlowQuad" };
        quad.vertices = new[]
        {
            new Vector3(-0.5f, -0.5f, 0f),
            new Vector3(0.5f, -0.5f, 0f),
            new Vector3(-0.5f, 0.5f, 0f),
            new Vector3(0.5f, 0.5f, 0f)
        };
        quad.uv = new[]
        {
            new Vector2(0f, 0f), new Vector2(1f, 0f),
            new Vector2(0f, 1f), new Vector2(1f, 1f)
        };
        // Winding is chosen so the face points up after Init's 90° tilt about X.
        quad.triangles = new[] { 0, 2, 1, 2, 3, 1 }; // front face upward (+Y)
        quad.RecalculateBounds();
        return quad;
    }
}
