/*
 * Eases the scene from its current night look toward the serialized morning values: fog color and
 * density, the ambient color, the main camera's background and one directional light. Begin takes
 * a snapshot of the starting values and finds the sun once. After that, Update advances Progress
 * by frame time and blends from that snapshot. Nothing changes until Begin has run.
 */
using UnityEngine;

/// <summary>
/// A slow morning: over <see cref="duration"/> seconds it makes the night a little
/// brighter — the fog thins and lightens, the ambient light and the sun warm up.
/// Starts when <see cref="Begin"/> is called.
/// </summary>
public class Dawn : MonoBehaviour
{
    [Tooltip("Seconds from night to morning.")]
    [SerializeField] [Min(0.1f)] private float duration = 20f;

    [Tooltip("Fog color in the morning (also the sky color).")]
    [SerializeField] private Color morningFog = new Color(0.52f, 0.56f, 0.62f);

    [Tooltip("Fog density in the morning, as a part of the night density.")]
    [SerializeField] [Range(0f, 1f)] private float fogLeft = 0.3f;

    [SerializeField] private Color morningAmbient = new Color(0.45f, 0.47f, 0.52f);

    [Tooltip("Sun (directional light) intensity in the morning.")]
    [SerializeField] [Min(0f)] private float sunIntensity = 1.1f;

    [SerializeField] private Color sunColor = new Color(1f, 0.85f, 0.7f);

    public float Progress { get; private set; }
    public bool IsRunning { get; private set; }

    private Color startFog, startAmbient, startSunColor, startBackground;
    private float startDensity, startSun;
    private Light sun;
    private Camera cam;

    public void Begin()
    {
        // A second call is ignored even after the morning is reached, because IsRunning is never
        // cleared, so the snapshot from the first call is kept.
        if (IsRunning) return;
        IsRunning = true;
        Progress = 0f;

        startFog = RenderSettings.fogColor;
        startDensity = RenderSettings.fogDensity;
        startAmbient = RenderSettings.ambientLight;

        sun = RenderSettings.sun;
        // If no light is set as the render-settings sun, the first directional light found is
        // used. If there is none, only fog, ambient light and background change.
        if (sun == null)
        {
            foreach (var l in FindObjectsByType<Light>(FindObjectsSortMode.None))
                if (l.type == LightType.Directional) { sun = l; break; }
        }
        if (sun != null)
        {
            startSun = sun.intensity;
            startSunColor = sun.color;
            sun.enabled = true;
        }

        cam = Camera.main;
        if (cam != null) startBackground = cam.backgroundColor;
    }

    private void Update()
    {
        if (!IsRunning || Progress >= 1f) return;
        // Progress grows linearly with frame time. With a 20 s duration at 60 fps it adds about
        // 0.00083 per frame. The clamp to 1 makes the last frame land exactly on the morning
        // values.
        Progress = Mathf.Min(1f, Progress + Time.deltaTime / duration);
        // SmoothStep eases both ends of the blend: Progress 0.25 gives t ≈ 0.156, and 0.5 gives
        // 0.5.
        float t = Mathf.SmoothStep(0f, 1f, Progress);

        RenderSettings.fogColor = Color.Lerp(startFog, morningFog, t);
        // Density ends as a fraction of its starting value. For example, 0.02 with fogLeft 0.3
        // ends at 0.006.
        RenderSettings.fogDensity = Mathf.Lerp(startDensity, startDensity * fogLeft, t);
        // Flat mode is forced so that the ambientLight color is what the scene uses.
        RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
        RenderSettings.ambientLight = Color.Lerp(startAmbient, morningAmbient, t);
        if (cam != null) cam.backgroundColor = Color.Lerp(startBackground, morningFog, t);

        if (sun != null)
        {
            sun.intensity = Mathf.Lerp(startSun, sunIntensity, t);
            sun.color = Color.Lerp(startSunColor, sunColor, t);
        }
    }
}
