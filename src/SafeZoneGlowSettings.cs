using UnityEngine;

/// <summary>
/// Appearance of the safe zone border glow (gentle orange glow around the camp),
/// with the defaults below.
/// </summary>
[System.Serializable]
public class SafeZoneGlowSettings
{
    /// <summary>
    /// Init and Apply do not read this flag.
    /// </summary>
    [Tooltip("Off = no circle on the ground.")]
    public bool enabled = true;

    /// <summary>
    /// HDR colour, so brightness can scale it above 1.
    /// </summary>
    [ColorUsage(false, true)]
    public Color color = new Color(1f, 0.5f, 0.15f);

    [Tooltip("Overall brightness. Keep it low — the circle should be barely visible.")]
    [Range(0f, 2f)]
    public float brightness = 0.25f;

    [Tooltip("Brightness of the area inside, compared to the rim line.")]
    [Range(0f, 1f)]
    public float fill = 0.25f;

    /// <summary>
    /// Read by the shader; the default 0.06 draws a rim 6% of the zone radius wide.
    /// </summary>
    [Tooltip("Width of the rim line, as a part of the zone radius.")]
    [Range(0.005f, 0.5f)]
    public float rimWidth = 0.06f;

    [Tooltip("Slow 'breathing' of the glow with the fire, 0..1.")]
    [Range(0f, 1f)]
    public float flicker = 0.12f;
}
