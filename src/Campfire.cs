/*
 * Builds a whole campfire in code during Awake: flame, spark and glow particle systems, a
 * flickering point light and an optional camera-facing far-glow quad, each a child object kept in
 * a list so that removing the component removes them too. Update fades Life during a burn-out,
 * animates the light and refreshes the crackle AudioSource every frame. LateUpdate places and
 * tints the far glow after cameras have moved. Life and Strength scale the light, sound and far
 * glow together. A static list of enabled fires feeds OtherSoundsVolume, a per-frame cached volume
 * multiplier for background sounds, while materials and the quad mesh are static and shared by
 * every fire.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Procedural campfire: flames + embers + glow + light + crackle sound.
/// Add the component to a pile of logs; everything else is created in code.
///
/// All materials are made at runtime from the shader "Resources/FireAdditiveNoFog",
/// tinted per material here.
///
/// The far glow is a camera-facing quad drawn a little in front of the fire, kept at a
/// minimum angular size so a distant fire still shows as a dot of light between trees.
/// </summary>
public class Campfire : MonoBehaviour
{
    /// <summary>
    /// flameHeight offsets every part built here (flames, sparks, glow, light, far glow) along
    /// local up, and size scales their offsets, speeds and particle sizes.
    /// </summary>
    [Header("Fire")]
    [Tooltip("Height of the flame base above this object's pivot (top of the logs).")]
    [SerializeField]
    private float flameHeight = 0.15f;
    [Tooltip("Overall size of the fire.")]
    [SerializeField]
    private float size = 1f;
    /// <summary>
    /// Multiplied into the shared flame, spark and glow material colors once, when the first
    /// campfire creates them, and into the far glow tint every frame.
    /// </summary>
    [Tooltip("Brightness of flames and glow. Above ~1 they shine through bloom.")]
    [SerializeField]
    private float brightness = 1f;
    [Header("Light")]
    [SerializeField]
    private Color lightColor = new Color(1f, 0.55f, 0.2f);
    [SerializeField]
    private float lightIntensity = 18f;
    [SerializeField]
    private float lightRange = 40f;
    [Tooltip("Tree shadows from the fire look great, but each shadowed point light "
             + "costs 6 extra shadow renders.")]
    [SerializeField]
    private LightShadows lightShadows = LightShadows.Hard;
    /// <summary>
    /// At full Life and Strength the light swings by ±flickerAmount around its intensity; as Life *
    /// Strength falls the swing grows toward twice this, capped at 1.
    /// </summary>
    [Range(0f, 1f)]
    [SerializeField]
    private float flickerAmount = 0.35f;
    [SerializeField]
    private float flickerSpeed = 6f;
    [Header("Far glow (visible between trees from far away)")]
    [SerializeField]
    private bool farGlow = true;
    [Tooltip("Size of the glow spot at the fire, meters.")]
    [SerializeField]
    private float farGlowSize = 3f;
    [Tooltip("The spot never looks smaller than this, degrees — so a far fire is still a "
             + "clear dot of light.")]
    [SerializeField]
    private float farGlowMinAngle = 3f;
    /// <summary>
    /// With the default 30 the far glow is invisible within 30 m of the camera and reaches full
    /// strength at 50 m.
    /// </summary>
    [Tooltip("The far glow fades in between this distance and +20 m (closer, the normal "
             + "flames are enough).")]
    [SerializeField]
    private float farGlowFadeStart = 30f;
    [SerializeField]
    private Color farGlowColor = new Color(3f, 1.3f, 0.35f);
    [Header("Sound")]
    [Tooltip("Campfires spawned by ChunkWorld use ChunkWorld's Campfire Sound settings "
             + "instead of these.")]
    [SerializeField]
    private CampfireSoundSettings sound = new CampfireSoundSettings();

    /// <summary>
    /// Shared by all fires and searched for again only when it is missing or inactive, so the scene
    /// is not scanned every frame.
    /// </summary>
    static AudioListener cachedListener;

    AudioSource crackleSource;

    /// <summary>0..1 — 1 until a burn-out starts, then falls to 0.</summary>
    public float Life { get; private set; } = 1f;

    /// <summary>Whether this fire may light a torch.</summary>
    public bool CanLightTorch { get; set; } = true;

    /// <summary>True while the fire is lit and not burning out.</summary>
    public bool IsBurning => !IsBurningOut && Life > 0f;
    public bool IsBurningOut { get; private set; }

    /// <summary>0..1 — scales the light, the sound and the far glow.</summary>
    public float Strength {
        get => strength;
        set => strength = Mathf.Clamp01(value);
    }
    float strength = 1f;

    /// <summary>Override for the far glow — -1 = use Strength.</summary>
    public float FarGlowStrength { get; set; } = -1f;

    /// <summary>Multiplier for the light sphere only (range and intensity) — no effect on
    /// any other visuals (flames, embers, far glow, sound).</summary>
    public float LightScale { get; set; } = 1f;

    /// <summary>
    /// Life lost per second, set by BurnOut and read only while IsBurningOut is true.
    /// </summary>
    float burnOutSpeed;

    /// <summary>Life 1→0 over this many seconds. The particles stop emitting at once;
    /// light, sound and far glow fade with Life, and the light and sound switch off
    /// when it reaches 0. Calling it again while burning out does nothing.</summary>
    public void BurnOut(float seconds)
    {
        if (IsBurningOut) return;
        IsBurningOut = true;
        // BurnOut(4) gives 0.25 per second, so Life goes from 1 to 0 in 4 s; a zero or negative
        // duration empties Life on the next Update.
        burnOutSpeed = seconds > 0f ? 1f / seconds : float.MaxValue;
        // Only emission stops, so particles already alive finish their lifetimes instead of
        // vanishing.
        foreach (var system in GetComponentsInChildren<ParticleSystem>())
            system.Stop(true, ParticleSystemStopBehavior.StopEmitting);
    }
    /// <summary>
    /// Created once by the first campfire's Awake and reused by every later one, so the brightness
    /// baked into them comes from that first fire.
    /// </summary>
    static Material flameMaterial, sparkMaterial, glowMaterial, farGlowMaterial;
    static Mesh quadMesh;
    Transform farGlowQuad;
    MeshRenderer farGlowRenderer;
    /// <summary>
    /// The far glow tint goes through a property block, so all fires share farGlowMaterial while
    /// each sets its own fade and flicker.
    /// </summary>
    MaterialPropertyBlock farGlowBlock;
    static readonly int ColorId = Shader.PropertyToID("_Color");
    Light fireLight;
    // Everything Awake built, so a stripped campfire takes it along (see OnDestroy).
    readonly List<GameObject> parts = new List<GameObject>();
    Vector3 lightBasePosition;
    float noiseOffset;

    static readonly List<Campfire> active = new List<Campfire>();

    /// <summary>
    /// Runs before scene load on each play start, clearing static state that would otherwise
    /// survive between runs when domain reload is off.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        active.Clear();
        duckFrame = -1;
        duckValue = 1f;
        cachedListener = null;
    }

    /// <summary>All enabled campfires.</summary>
    public static IReadOnlyList<Campfire> Active => active;

    /// <summary>0..1 background volume multiplier next to this campfire.</summary>
    public static float OtherSoundsVolume {
        get {
            // Computed at most once per frame; later reads in the same frame return the cached
            // value.
            if (duckFrame == Time.frameCount) return duckValue;
            duckFrame = Time.frameCount;
            duckValue = 1f;
            if (cachedListener == null || !cachedListener.isActiveAndEnabled)
                cachedListener = FindAnyObjectByType<AudioListener>();
            if (cachedListener == null) return duckValue;
            Vector3 listener = cachedListener.transform.position;
            // Each fire proposes its own multiplier and the lowest one wins, so overlapping fires
            // do not stack their ducking.
            foreach (var fire in active) {
                float distance = Vector3.Distance(listener, fire.transform.position);
                // With duckStartDistance 18, duckFullDistance 4 and a listener 11 m away,
                // InverseLerp gives 0.5 and SmoothStep keeps 0.5; at full Life and Strength with
                // otherSoundsAtFire 0.3 the result is Lerp(1, 0.3, 0.5) = 0.65.
                float near = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(
                    fire.sound.duckStartDistance, fire.sound.duckFullDistance, distance));
                duckValue = Mathf.Min(duckValue, Mathf.Lerp(1f, fire.sound.otherSoundsAtFire,
                    near * fire.Life * fire.Strength));
            }
            return duckValue;
        }
    }
    static int duckFrame = -1;
    static float duckValue = 1f;

    /// <summary>
    /// World point 0.4 * size above the flame base, inside the flame column.
    /// </summary>
    public Vector3 FlamePosition
        => transform.position + Vector3.up * (flameHeight + 0.4f * size);

    void Awake()
    {
        // Must run first because CreateFlames, CreateSparks, CreateGlow and CreateFarGlow read the
        // static materials it fills.
        CreateMaterials();
        CreateFlames();
        CreateSparks();
        CreateGlow();
        CreateLight();
        if (farGlow) CreateFarGlow();
        // Random offset into Perlin noise, so fires do not flicker in unison.
        noiseOffset = Random.value * 100f;
    }

    void OnEnable() => active.Add(this);
    void OnDisable() => active.Remove(this);

    /// <summary>
    /// StartCampfire and Firepit strip the Campfire off their copy of the logs prefab after its
    /// Awake has already built a full fire; removing the component removes that fire too.
    /// </summary>
    void OnDestroy()
    {
        // The parts are children, so they would only go with the whole GameObject; this takes them
        // when just the component is removed.
        foreach (var part in parts) if (part != null) Destroy(part);
    }

    void Start()
    {
        // The null check keeps a second AudioSource from being added if SetSound has already
        // created one.
        if (sound.clip != null && crackleSource == null) CreateSound();
    }

    /// <summary>Applies settings from ChunkWorld (its Campfire Sound section) instead of
    /// the inspector ones; if Start already ran, the sound is created right away.</summary>
    public void SetSound(CampfireSoundSettings settings)
    {
        // Null settings fall back to defaults, whose clip is empty, which gives a silent fire.
        sound = settings ?? new CampfireSoundSettings();
        // Before Start has run, Start creates the sound; after it, nothing else would, so it is
        // created here.
        if (crackleSource == null && sound.clip != null && didStart)
            CreateSound();
    }

    void CreateSound()
    {
        crackleSource = gameObject.AddComponent<AudioSource>();
        crackleSource.loop = true;
        crackleSource.playOnAwake = false;
        // Fully 3D with linear rolloff: full volume inside minDistance, silent beyond maxDistance,
        // and no pitch shift from camera motion.
        crackleSource.spatialBlend = 1f;
        crackleSource.rolloffMode = AudioRolloffMode.Linear;
        crackleSource.dopplerLevel = 0f;
        ApplySound();
        // Starts at a random point in the loop, so fires created together do not crackle in step.
        crackleSource.time = Random.value * sound.clip.length;
        crackleSource.Play();
    }

    void ApplySound()
    {
        if (crackleSource == null) return;
        // Assigning a clip stops playback, so a changed clip is restarted here.
        if (crackleSource.clip != sound.clip)
        {
            crackleSource.clip = sound.clip;
            if (sound.clip != null) crackleSource.Play();
        }
        // Recomputed every frame from Update; for example volume 1, effects volume 0.8, Life 0.5
        // and Strength 1 give 0.4.
        crackleSource.volume = sound.volume * GameSettings.EffectsVolume * Life * Strength;
        crackleSource.minDistance = Mathf.Max(0.1f, sound.fullDistance);
        // maxDistance is kept at least 0.1 above minDistance, since the linear rolloff needs a
        // range to fall over.
        crackleSource.maxDistance = Mathf.Max(crackleSource.minDistance + 0.1f, sound.hearDistance);
    }

    void LateUpdate()
    {
        // The quad exists only if farGlow was on during Awake; toggling it later has no effect.
        if (farGlowQuad == null) return;
        var cam = Camera.main;
        if (cam == null) { farGlowRenderer.enabled = false; return; }
        Vector3 camPosition = cam.transform.position;
        // Aims at a point size higher than the flame base, near the centre of the glow.
        Vector3 target = transform.position + Vector3.up * (flameHeight + 1f * size);
        Vector3 toFire = target - camPosition;
        float distance = toFire.magnitude;
        // Distance 40 m with fade start 30 gives (40 − 30) / 20 = 0.5, SmoothStep 0.5, then scaled
        // by Life and by FarGlowStrength, or by Strength when the override is negative.
        float visibility = Mathf.SmoothStep(0f, 1f,
            (distance - farGlowFadeStart) / 20f)
            * Life * (FarGlowStrength >= 0f ? FarGlowStrength : Strength);
        farGlowRenderer.enabled = visibility > 0.001f;
        if (!farGlowRenderer.enabled) return;

        // The quad sits 2 m in front of the fire on the camera line, so nearby trees and ground do
        // not cut into it, and within 90 % of the far clip plane so it is not clipped.
        float d = Mathf.Min(distance - 2f, cam.farClipPlane * 0.9f);
        // Scaling by d / distance gives the closer quad the same apparent size that a
        // farGlowSize-wide spot would have at the fire itself.
        float width = farGlowSize * size * d / distance;
        // Minimum width for farGlowMinAngle at distance d: at 200 m (d = 198) the natural width is
        // 2.97 m, but 3° needs about 10.4 m, so the larger wins.
        width = Mathf.Max(width, 2f * d * Mathf.Tan(farGlowMinAngle * 0.5f * Mathf.Deg2Rad));
        farGlowQuad.SetPositionAndRotation(camPosition + toFire / distance * d,
            cam.transform.rotation);
        // The quad is a child, so its local scale is divided by the parent scale to get the wanted
        // world width; the floor avoids dividing by zero.
        float parentScale = Mathf.Max(0.0001f, transform.lossyScale.x);
        farGlowQuad.localScale = Vector3.one * (width / parentScale);

        // A separate noise channel from the light's, varying the glow between 0.85 and 1.15.
        float flicker = 0.85f + 0.3f * Mathf.PerlinNoise(noiseOffset + 3f, Time.time * flickerSpeed);
        farGlowBlock.SetColor(ColorId, farGlowColor * (brightness * visibility * flicker));
        farGlowRenderer.SetPropertyBlock(farGlowBlock);
    }

    void CreateFarGlow()
    {
        var go = new GameObject("FarGlow");
        go.transform.SetParent(transform, false);
        parts.Add(go);
        farGlowQuad = go.transform;
        go.AddComponent<MeshFilter>().sharedMesh = QuadMesh();
        farGlowRenderer = go.AddComponent<MeshRenderer>();
        farGlowRenderer.sharedMaterial = farGlowMaterial;
        farGlowRenderer.shadowCastingMode = ShadowCastingMode.Off;
        farGlowRenderer.receiveShadows = false;
        farGlowRenderer.lightProbeUsage = LightProbeUsage.Off;
        farGlowRenderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
        farGlowBlock = new MaterialPropertyBlock();
    }

    static Mesh QuadMesh()
    {
        // Built lazily once and shared by every far glow.
        if (quadMesh != null) return quadMesh;
        quadMesh = new Mesh { name = "FireGlowQuad" };
        quadMesh.vertices = new[] {
            new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
            new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) };
        quadMesh.uv = new[] {
            new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
        quadMesh.colors32 = new[] {
            new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255),
            new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255) };
        // Both triangles wind clockwise seen from local −Z, Unity's front face, so with the
        // camera's rotation the quad faces the camera.
        quadMesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
        quadMesh.RecalculateBounds();
        return quadMesh;
    }

    void Update()
    {
        if (IsBurningOut && Life > 0f)
        {
            Life = Mathf.MoveTowards(Life, 0f, burnOutSpeed * Time.deltaTime);
            // At zero Life the light and sound are switched off outright rather than left at zero
            // intensity and volume.
            if (Life <= 0f)
            {
                fireLight.enabled = false;
                if (crackleSource != null) crackleSource.Stop();
            }
        }
        ApplySound();
        float t = Time.time * flickerSpeed;
        float noise = Mathf.PerlinNoise(noiseOffset, t);
        // With flickerAmount 0.35 the swing is 0.35 at full Life * Strength and rises to 0.7 as
        // Life * Strength nears 0.
        float flicker = Mathf.Lerp(Mathf.Min(1f, flickerAmount * 2f), flickerAmount, Life * Strength);
        // The factor 1 − f + 2f * noise spans 1 − f to 1 + f for noise in 0..1, so the average
        // intensity stays near the base value.
        fireLight.intensity = lightIntensity * LightScale * Life * Strength
            * (1f - flicker + flicker * 2f * noise);
        // Range shrinks only to 30 % at zero Strength, while intensity goes all the way to 0.
        fireLight.range = lightRange * LightScale * Mathf.Lerp(0.3f, 1f, Strength);
        // Moves the light up to ±0.04 * size on X and Z around its base, so shadows sway with the
        // flicker.
        fireLight.transform.localPosition = lightBasePosition
            + 0.08f * size * new Vector3(Mathf.PerlinNoise(t, noiseOffset) - 0.5f, 0f,
                Mathf.PerlinNoise(noiseOffset + 7f, t) - 0.5f);
    }

    void CreateFlames()
    {
        var ps = CreateSystem("Flames", flameMaterial, Vector3.up * flameHeight);
        var main = ps.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 1.0f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.8f * size, 1.6f * size);
        main.startSize = new ParticleSystem.MinMaxCurve(0.6f * size, 1.1f * size);
        // Start rotation is in radians here, so this is a full random turn.
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, 2f * Mathf.PI);
        main.maxParticles = 150;
        var emission = ps.emission;
        emission.rateOverTime = 45f;
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 10f;
        shape.radius = 0.25f * size;
        // The cone emits along its local Z; turning it −90° about X makes it emit upward.
        shape.rotation = new Vector3(-90f, 0f, 0f);
        var color = ps.colorOverLifetime;
        color.enabled = true;
        // Hot yellow at birth cooling to dark red, fading in over the first tenth of life and out
        // by the end.
        color.color = Gradient(
            new[] {
                (new Color(1f, 0.95f, 0.7f), 0f),
                (new Color(1f, 0.6f, 0.15f), 0.35f),
                (new Color(0.8f, 0.15f, 0.02f), 1f)},
            new[] { (0f, 0f), (1f, 0.1f), (0.7f, 0.6f), (0f, 1f) });
        var sizeOverLifetime = ps.sizeOverLifetime;
        sizeOverLifetime.enabled = true;
        sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
            new Keyframe(0f, 0.7f), new Keyframe(0.3f, 1f), new Keyframe(1f, 0.15f)));
        ps.Play();
    }

    void CreateSparks()
    {
        var ps = CreateSystem("Sparks", sparkMaterial, Vector3.up * (flameHeight + 0.2f * size));
        var main = ps.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(1.5f, 3.0f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f * size, 3.5f * size);
        main.startSize = new ParticleSystem.MinMaxCurve(0.05f * size, 0.1f * size);
        // Slight negative gravity makes sparks keep drifting upward after their start speed.
        main.gravityModifier = -0.05f;
        main.maxParticles = 60;
        var emission = ps.emission;
        emission.rateOverTime = 10f;
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 15f;
        shape.radius = 0.2f * size;
        shape.rotation = new Vector3(-90f, 0f, 0f);
        // Noise makes the sparks wander sideways instead of rising in straight lines.
        var noise = ps.noise;
        noise.enabled = true;
        noise.strength = 0.8f;
        noise.frequency = 0.8f;
        var color = ps.colorOverLifetime;
        color.enabled = true;
        color.color = Gradient(
            new[] { (new Color(1f, 0.8f, 0.4f), 0f), (new Color(1f, 0.35f, 0.05f), 1f) },
            new[] { (1f, 0f), (1f, 0.6f), (0f, 1f) });
        ps.Play();
    }

    void CreateGlow()
    {
        // Speed 0 and a disabled shape keep every glow particle at the emitter point; at 3 per
        // second with 1.5 s lifetimes about 4 to 5 overlap, each fading in and out with peak alpha
        // 0.5.
        var ps = CreateSystem("Glow", glowMaterial, Vector3.up * (flameHeight + 1.1f * size));
        var main = ps.main;
        main.startLifetime = 1.5f;
        main.startSpeed = 0f;
        main.startSize = new ParticleSystem.MinMaxCurve(3.2f * size, 4f * size);
        main.maxParticles = 10;
        var emission = ps.emission;
        emission.rateOverTime = 3f;
        var shape = ps.shape;
        shape.enabled = false;
        var color = ps.colorOverLifetime;
        color.enabled = true;
        color.color = Gradient(
            new[] { (Color.white, 0f), (Color.white, 1f) },
            new[] { (0f, 0f), (0.5f, 0.5f), (0f, 1f) });
        ps.Play();
    }

    void CreateLight()
    {
        var go = new GameObject("FireLight");
        go.transform.SetParent(transform, false);
        parts.Add(go);
        lightBasePosition = Vector3.up * (flameHeight + 0.8f * size);
        go.transform.localPosition = lightBasePosition;
        fireLight = go.AddComponent<Light>();
        fireLight.type = LightType.Point;
        fireLight.color = lightColor;
        fireLight.intensity = lightIntensity;
        fireLight.range = lightRange;
        fireLight.shadows = lightShadows;
    }

    ParticleSystem CreateSystem(string objectName, Material material, Vector3 localPosition)
    {
        var go = new GameObject(objectName);
        go.transform.SetParent(transform, false);
        parts.Add(go);
        go.transform.localPosition = localPosition;
        var ps = go.AddComponent<ParticleSystem>();
        // The new system is stopped and cleared so each Create method configures it before calling
        // Play itself.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.loop = true;
        main.playOnAwake = true;
        // World simulation leaves particles where they were emitted if the fire moves.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // Hierarchy scaling lets the campfire's transform scale shrink or grow the particles too.
        main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        // White start color leaves the tint to the material color and the color-over-lifetime
        // gradient.
        main.startColor = Color.white;
        var renderer = go.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = material;
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return ps;
    }

    void CreateMaterials()
    {
        // Materials are static, so only the first campfire builds them.
        if (flameMaterial != null) return;
        var shader = Resources.Load<Shader>("FireAdditiveNoFog");
        if (shader == null)
        {
            Debug.LogError("[Campfire] Shader Resources/FireAdditiveNoFog not found.", this);
            // Falls back to a built-in particle shader so the fire still renders, though without
            // this tinting.
            shader = Shader.Find(
                "Universal Render Pipeline/Particles/Unlit"); // pink, but not a crash
        }
        flameMaterial = MakeMaterial(shader, "Fire Flames",
            new Color(5.0f, 2.6f, 0.9f) * brightness, 1.6f);
        sparkMaterial = MakeMaterial(shader, "Fire Sparks",
            new Color(8.0f, 3.5f, 1.0f) * brightness, 1.2f);
        glowMaterial = MakeMaterial(shader, "Fire Glow",
            new Color(1.6f, 0.6f, 0.15f) * brightness, 2.5f);
        // Its color is replaced per fire through the property block in LateUpdate.
        farGlowMaterial = MakeMaterial(shader, "Fire Far Glow", farGlowColor, 2f);
    }

    static Material MakeMaterial(Shader shader, string materialName, Color color,
        float softness)
    {
        var material = new Material(shader) { name = materialName };
        material.SetColor("_Color", color);
        material.SetFloat("_Softness", softness);
        return material;
    }

    /// <summary>
    /// Turns (color, time) and (alpha, time) tuples into gradient keys, keeping the gradients above
    /// compact.
    /// </summary>
    static Gradient Gradient(
        (Color color, float time)[] colors, (float alpha, float time)[] alphas)
    {
        var colors_ = new GradientColorKey[colors.Length];
        for (int i = 0; i < colors.Length; i++)
            colors_[i] = new GradientColorKey(colors[i].color, colors[i].time);
        var alphas_ = new GradientAlphaKey[alphas.Length];
        for (int i = 0; i < alphas.Length; i++)
            alphas_[i] = new GradientAlphaKey(alphas[i].alpha, alphas[i].time);
        var gradient = new Gradient();
        gradient.SetKeys(colors_, alphas_);
        return gradient;
    }
}

/// <summary>Campfire sound fading with distance: close to the flame the sound plays at
/// full volume, then falls off linearly to silence.</summary>
[System.Serializable]
public class CampfireSoundSettings
{
    [Tooltip("Looping crackle (e.g. Assets/_Assets/Sounds/котер.mp3). "
             + "Empty = silent fire.")]
    public AudioClip clip;
    [Tooltip("Volume of the fire itself.")]
    [Range(0f, 1f)]
    public float volume = 1f;
    [Tooltip("Closer than this the fire is at full volume, meters.")]
    [Min(0.1f)]
    public float fullDistance = 3f;
    [Tooltip("Farther than this the fire is silent, meters.")]
    [Min(0.2f)]
    public float hearDistance = 25f;
    [Header("Other sounds near the fire")]
    [Tooltip("Music and footsteps volume when standing right at the fire. 1 = they don't "
             + "get quieter, 0 = silent.")]
    [Range(0f, 1f)]
    public float otherSoundsAtFire = 0.3f;
    /// <summary>
    /// Ducking starts at this distance and deepens toward duckFullDistance, so this should be the
    /// larger value, e.g. 18 m and 4 m.
    /// </summary>
    [Tooltip("Music and footsteps start getting quieter closer than this, meters.")]
    [Min(0)]
    public float duckStartDistance = 18f;
    [Tooltip("Music and footsteps are quietest closer than this, meters.")]
    [Min(0)]
    public float duckFullDistance = 4f;
}
