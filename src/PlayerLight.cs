/*
 * Creates a child object holding a point light at a set height above the player. ApplySettings
 * copies the serialized fields to the light, at Awake and again from OnValidate when values change
 * in the editor. Update rewrites intensity every frame, either steady or lowered by Perlin noise
 * when flicker is on.
 */
using UnityEngine;

/// <summary>
/// A point light above the player that can flicker like a fireplace.
/// Put Add Component -> PlayerLight on (player) object
/// </summary>
public class PlayerLight : MonoBehaviour
{
    [SerializeField] private float height = 3f;
    [SerializeField] private Color color = new Color(1f, 0.85f, 0.65f);
    [SerializeField] private float intensity = 4f;
    [Tooltip("How far the light reaches, in meters.")]
    [SerializeField] private float range = 12f;
    [SerializeField] private LightShadows shadows = LightShadows.Soft;

    [Header("Flicker")]
    [SerializeField] private bool flicker;
    [Tooltip("How much the brightness can drop, 0..1.")]
    [Range(0f, 1f)][SerializeField] private float flickerAmount = 0.3f;
    [SerializeField] private float flickerSpeed = 8f;

    private Light lightSource;
    /// <summary>
    /// Random row of the noise field, so separate instances flicker out of step.
    /// </summary>
    private float noiseOffset;

    private void Awake()
    {
        var container = new GameObject("PlayerLight");
        container.transform.SetParent(transform, false);
        container.transform.localPosition = Vector3.up * height;

        lightSource = container.AddComponent<Light>();
        lightSource.type = LightType.Point;
        lightSource.shadows = shadows;
        ApplySettings();
        noiseOffset = Random.value * 100f;
    }

    private void Update()
    {
        // Rewriting intensity every frame also restores full brightness as soon as flicker is
        // switched off.
        if (!flicker)
        {
            lightSource.intensity = intensity;
            return;
        }

        // Uneven flicker instead of smooth sine
        float noise = Mathf.PerlinNoise(noiseOffset, Time.time * flickerSpeed);
        // Noise runs from roughly 0 to 1, so with 4 and 0.3 intensity varies between about 2.8 and
        // 4.
        lightSource.intensity = intensity * (1f - flickerAmount * noise);
    }
    
    private void OnValidate()
    {
        // OnValidate can run before Awake has created the light, so nothing is applied then.
        if (lightSource != null) ApplySettings();
    }

    private void ApplySettings()
    {
        lightSource.transform.localPosition = Vector3.up * height;
        lightSource.color = color;
        lightSource.intensity = intensity;
        lightSource.range = range;
        lightSource.shadows = shadows;
    }
}
