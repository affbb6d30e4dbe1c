using UnityEngine;

// Settings for the whole game: audio volumes, mouse sensitivity and Y inversion.
// Everything is stored in PlayerPrefs, so the settings survive restarts.
public static class GameSettings
{
    const string MasterKey = "settings.masterVolume";
    const string MusicKey = "settings.musicVolume";
    const string EffectsKey = "settings.effectsVolume";
    const string SensitivityKey = "settings.mouseSensitivity";

    // Raised whenever a value is changed or reset.
    public static event System.Action Changed;

    public static float MasterVolume
    {
        get => PlayerPrefs.GetFloat(MasterKey, 1f);
        // Only the master volume is applied here, through AudioListener.volume. Music and effects
        // volumes take effect only where other code reads them.
        set { PlayerPrefs.SetFloat(MasterKey, Mathf.Clamp01(value)); ApplyMaster(); Notify(); }
    }

    public static float MusicVolume
    {
        get => PlayerPrefs.GetFloat(MusicKey, 1f);
        set { PlayerPrefs.SetFloat(MusicKey, Mathf.Clamp01(value)); Notify(); }
    }

    public static float EffectsVolume
    {
        get => PlayerPrefs.GetFloat(EffectsKey, 1f);
        set { PlayerPrefs.SetFloat(EffectsKey, Mathf.Clamp01(value)); Notify(); }
    }

    public static float MouseSensitivity
    {
        get => PlayerPrefs.GetFloat(SensitivityKey, 1f);
        // Clamped to 0.1..5 on write; the default 1 applies while the key is absent.
        set { PlayerPrefs.SetFloat(SensitivityKey, Mathf.Clamp(value, 0.1f, 5f)); Notify(); }
    }

    public static bool InvertY
    {
        // PlayerPrefs has no bool, so the value is stored as 1 or 0.
        get => PlayerPrefs.GetInt(InvertYKey, 0) == 1;
        set { PlayerPrefs.SetInt(InvertYKey, value ? 1 : 0); Notify(); }
    }

    const string InvertYKey = "settings.invertY";

    // Back to the built-in values.
    public static void ResetToDefaults()
    {
        // With the keys deleted, the getters return their defaults: 1 for the volumes and
        // sensitivity, false for InvertY.
        PlayerPrefs.DeleteKey(MasterKey);
        PlayerPrefs.DeleteKey(MusicKey);
        PlayerPrefs.DeleteKey(EffectsKey);
        PlayerPrefs.DeleteKey(SensitivityKey);
        PlayerPrefs.DeleteKey(InvertYKey);
        ApplyMaster();
        Notify();
    }

    /// <summary>
    /// Setters don't flush to disk; values survive a crash only after Save.
    /// </summary>
    public static void Save() => PlayerPrefs.Save();

    // Without a domain reload the event would keep listeners from the previous run - reset before the first scene loads.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Init()
    {
        Changed = null;
        // Applies the stored master volume before any scene plays a sound.
        ApplyMaster();
    }

    private static void ApplyMaster() => AudioListener.volume = MasterVolume;

    private static void Notify() => Changed?.Invoke();
}
