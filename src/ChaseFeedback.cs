/*
 * Drives two chase effects, a screen-edge tint and a heartbeat, from one shared strength value.
 * Each frame Update asks TargetStrength for a goal from the flat distance to the nearest entry in
 * Chaser.Active, eases strength toward it, then feeds it to UpdateHeart and UpdateTint.
 * TargetStrength also stores closeness, which sets the heartbeat tempo, and UpdateHeart sets
 * beatPulse, which brightens the tint for a moment on each beat. Start must run first: it finds
 * the player, adds the AudioSource, makes a fallback clip if none is assigned, and builds the
 * overlay.
 */
using UnityEngine;
using UnityEngine.UI;

/// Two feedback effects for the chase: a red tint at the screen edges and a heartbeat
/// sound. Both strengthen as the nearest pursuer gets closer, and fade in / out over
/// Fade Time. They are off while no pursuer is active or the player is in a safe zone.
/// The tint is a vignette drawn on a UI overlay (visible even without post-processing).
public class ChaseFeedback : MonoBehaviour
{
    [Header("Strength")]
    [Tooltip("Strength while a chase goes on but the pursuers are far (0..1).")]
    [Range(0f, 1f)] [SerializeField] float baseStrength = 0.35f;
    [Tooltip("Farther than this the pursuer adds nothing, meters.")]
    [Min(1f)] [SerializeField] float farDistance = 45f;
    [Tooltip("Closer than this — full strength, meters.")]
    [Min(0f)] [SerializeField] float nearDistance = 6f;
    [Tooltip("Seconds to fade in / out.")]
    [Min(0.01f)] [SerializeField] float fadeTime = 1.5f;

    [Header("Red tint")]
    [SerializeField] bool redTint = true;
    [SerializeField] Color tintColor = new Color(0.55f, 0f, 0f);
    [Tooltip("Opacity of the tint at the screen edges at full strength. Keep it low.")]
    [Range(0f, 1f)] [SerializeField] float maxTint = 0.35f;
    [Tooltip("How much of the screen center stays clean (0..1).")]
    [Range(0f, 1f)] [SerializeField] float clearCenter = 0.45f;
    [Tooltip("The tint pulses a little with each heartbeat (0 = no pulse).")]
    [Range(0f, 1f)] [SerializeField] float pulse = 0.25f;

    [Header("Heartbeat")]
    [SerializeField] bool heartbeat = true;
    [Tooltip("One heartbeat ('lub-dub'). Empty = a soft built-in heartbeat.")]
    [SerializeField] AudioClip heartbeatClip;
    [Tooltip("Volume at full strength. Keep it quiet.")]
    [Range(0f, 1f)] [SerializeField] float heartVolume = 0.35f;
    [Tooltip("Beats per minute when the pursuers are far.")]
    [Min(20f)] [SerializeField] float calmBpm = 80f;
    [Tooltip("Beats per minute when a pursuer is very close.")]
    [Min(20f)] [SerializeField] float panicBpm = 130f;

    /// <summary>
    /// Eased value in 0..1 that scales both tint opacity and heartbeat volume.
    /// </summary>
    float strength;
    /// <summary>
    /// Kept from the last frame a pursuer was active, because TargetStrength does not update it
    /// when it returns 0 early.
    /// </summary>
    float closeness;
    float beatTimer;
    /// <summary>
    /// Set to 1 on each beat and decayed back to 0 by UpdateHeart.
    /// </summary>
    float beatPulse;
    AudioSource heartSource;

    RawImage tintImage;
    Transform player;

    void Start()
    {
        var movement = FindAnyObjectByType<PlayerMovement>();
        // With no PlayerMovement in the scene, player stays null and the target strength is always
        // 0.
        player = movement != null ? movement.transform : null;

        heartSource = gameObject.AddComponent<AudioSource>();
        heartSource.playOnAwake = false;
        heartSource.spatialBlend = 0f;

        if (heartbeatClip == null) heartbeatClip = CreateHeartbeat();

        BuildTint();
    }

    void Update()
    {
        float target = TargetStrength();
        // The step is deltaTime / fadeTime, so a full 0 to 1 swing takes fadeTime seconds; with
        // 1.5 s, rising from 0.35 to 1 takes about 1 s.
        strength = Mathf.MoveTowards(strength, target, Time.deltaTime / fadeTime);

        UpdateHeart();
        UpdateTint();
    }

    float TargetStrength()
    {
        if (player == null || Chaser.Active.Count == 0 || SafeZone.PlayerIsSafe)
            return 0f;

        float nearest = float.MaxValue;
        foreach (var c in Chaser.Active)
        {
            Vector3 d = c.transform.position - player.position;
            // Height is dropped so only ground distance counts.
            d.y = 0f;
            nearest = Mathf.Min(nearest, d.magnitude);
        }

        // farDistance is passed as the start, so 45 m maps to 0 and 6 m maps to 1. At 25.5 m, (45
        // - 25.5) / 39 = 0.5, SmoothStep keeps 0.5, and the strength becomes Lerp(0.35, 1, 0.5) =
        // 0.675.
        closeness = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(farDistance, nearDistance, nearest));
        return Mathf.Lerp(baseStrength, 1f, closeness);
    }

    void UpdateHeart()
    {
        // It decays at 3 per second, so each beat's flash fades in about a third of a second.
        beatPulse = Mathf.MoveTowards(beatPulse, 0f, Time.deltaTime * 3f);

        if (!heartbeat || strength < 0.03f || heartbeatClip == null)
        {
            // Setting the timer to zero makes the first beat play right away once strength rises
            // again.
            beatTimer = 0f;
            return;
        }

        beatTimer -= Time.deltaTime;
        if (beatTimer > 0f) return;

        float bpm = Mathf.Lerp(calmBpm, panicBpm, closeness);
        // Seconds per beat: 80 bpm gives 0.75 s, and 130 bpm gives about 0.46 s.
        beatTimer = 60f / Mathf.Max(bpm, 1f);
        heartSource.PlayOneShot(heartbeatClip, heartVolume * strength * GameSettings.EffectsVolume);
        beatPulse = 1f;
    }

    void UpdateTint()
    {
        if (tintImage == null) return;

        // The pulse factor runs from 1 - pulse/2 between beats to 1 + pulse/2 on a beat. With a
        // pulse of 0.25 that is 0.875 to 1.125 times maxTint * strength.
        float alpha = redTint ? maxTint * strength * (1f - pulse * 0.5f + pulse * beatPulse) : 0f;
        // The overlay covers the whole screen — keep it disabled while it's invisible.
        tintImage.enabled = alpha > 0.002f;
        var c = tintColor;
        c.a = Mathf.Clamp01(alpha);
        tintImage.color = c;
    }

    void BuildTint()
    {
        var canvasGo = new GameObject("ChaseTintUI");
        canvasGo.transform.SetParent(transform, false);
        var canvas = canvasGo.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A higher sortingOrder draws this overlay canvas above overlay canvases that have lower
        // values.
        canvas.sortingOrder = 80;

        var go = new GameObject("Tint", typeof(RectTransform));
        go.transform.SetParent(canvasGo.transform, false);
        var rt = (RectTransform)go.transform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;

        tintImage = go.AddComponent<RawImage>();
        // The vignette is baked once from clearCenter, so changing clearCenter later has no
        // effect.
        tintImage.texture = CreateVignette(clearCenter);
        // With raycastTarget off, the full-screen image does not catch pointer input meant for
        // other UI.
        tintImage.raycastTarget = false;
        tintImage.enabled = false;
    }

    static Texture2D CreateVignette(float clear)
    {
        const int SIZE = 128;
        var tex = new Texture2D(SIZE, SIZE, TextureFormat.RGBA32, false) { name = "ChaseVignette", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        var px = new Color32[SIZE * SIZE];
        for (int y = 0; y < SIZE; y++)
            for (int x = 0; x < SIZE; x++)
            {
                float u = ((x + 0.5f) / SIZE) * 2f - 1f;
                float v = ((y + 0.5f) / SIZE) * 2f - 1f;
                // Dividing by √2 makes the corners come out at 1.
                float dist = Mathf.Sqrt(u * u + v * v) / 1.4142f; // 0 center .. 1 corner
                // The texture stays fully clear out to clear * 0.7 of the distance, which is 0.315
                // with the default 0.45, then fades in smoothly to opaque at the corners.
                float a = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(clear * 0.7f, 1f, dist));
                // The texture is white so that the RawImage color alone sets the hue.
                px[y * SIZE + x] = new Color32(255, 255, 255, (byte)(a * 255));
            }
        tex.SetPixels32(px);
        tex.Apply();
        return tex;
    }

    // --- built-in heartbeat sound: two low thumps ("lub-dub") ---

    static AudioClip CreateHeartbeat()
    {
        const int RATE = 44100;
        // The clip is 0.6 s long, which is 26,460 mono samples.
        int n = (int)(RATE * 0.6f);
        var data = new float[n];
        AddThump(data, RATE, 0f, 1f);
        // A second, weaker thump 0.22 s later forms the "dub".
        AddThump(data, RATE, 0.22f, 0.7f);

        // The small floor avoids dividing by zero, and the buffer is then scaled so its loudest
        // sample is 0.9.
        float peak = 0.0001f;
        foreach (var s in data) peak = Mathf.Max(peak, Mathf.Abs(s));
        for (int i = 0; i < n; i++) data[i] = data[i] / peak * 0.9f;

        var clip = AudioClip.Create("Heartbeat", n, 1, RATE, false);
        clip.SetData(data, 0);
        return clip;
    }

    static void AddThump(float[] data, int rate, float start, float amplitude)
    {
        int begin = (int)(start * rate);
        float phase = 0f;
        // Each thump is written to the end of the buffer and added to what is already there, and
        // its decaying envelope keeps the tail near zero.
        for (int i = begin; i < data.Length; i++)
        {
            float t = (i - begin) / (float)rate;
            // Frequency starts at 70 Hz and settles toward 38 Hz.
            float freq = 38f + 32f * Mathf.Exp(-t * 30f); // quick pitch drop
            // Phase is summed step by step rather than computed as freq * t, so the falling pitch
            // causes no jumps in the waveform.
            phase += 2 * Mathf.PI * freq / rate;
            float env = (1f - Mathf.Exp(-t * 300f)) * Mathf.Exp(-t * 16f); // fast attack, fast decay
            data[i] += Mathf.Sin(phase) * env * amplitude;
        }
    }
}
