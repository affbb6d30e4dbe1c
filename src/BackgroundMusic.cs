using UnityEngine;

/// <summary>
/// The forest's looping nature sounds (or music), playing from the start of the scene. GameFlow
/// fades it out when the player leaves the first zone and back in later; the music setting and
/// the ducking near fires apply on top of the fade.
/// </summary>
public class BackgroundMusic : MonoBehaviour
{
    [Tooltip("Looping nature sounds or music, e.g. Assets/_Assets/Sounds/forest-night.mp3. Empty = silence.")]
    [SerializeField] private AudioClip clip;
    [Tooltip("Own volume, before the music setting, the fades and the quieting near fires.")]
    [Range(0f, 1f)]
    [SerializeField] private float volume = 0.5f;

    private AudioSource source;
    /// <summary>0 = silent, 1 = full; moves towards <see cref="fadeTarget"/> at <see cref="fadeSpeed"/> per second.</summary>
    private float fade = 1f;
    private float fadeTarget = 1f;
    private float fadeSpeed;

    private void Start()
    {
        if (clip == null) return;
        source = gameObject.AddComponent<AudioSource>();
        source.clip = clip;
        source.loop = true;
        // 2D: heard the same wherever the player walks.
        source.spatialBlend = 0f;
        source.volume = Loudness();
        source.Play();
    }

    private void Update()
    {
        // Scaled time, so a fade holds while the game is paused.
        fade = Mathf.MoveTowards(fade, fadeTarget, fadeSpeed * Time.deltaTime);
        // Applied each frame so the settings slider and the nearness of fires are heard right away.
        if (source != null) source.volume = Loudness();
    }

    /// <summary>Fades to silence over <paramref name="seconds"/> (0 = at once); the clip keeps playing unheard.</summary>
    public void FadeOut(float seconds) => FadeTo(0f, seconds);

    /// <summary>Fades back to full loudness over <paramref name="seconds"/> (0 = at once).</summary>
    public void FadeIn(float seconds) => FadeTo(1f, seconds);

    private void FadeTo(float target, float seconds)
    {
        fadeTarget = target;
        // The speed covers the remaining distance in exactly that time: from 0.4, a 2 s fade-in
        // moves 0.3 per second.
        if (seconds > 0f) fadeSpeed = Mathf.Abs(target - fade) / seconds;
        else fade = target;
    }

    /// <summary>
    /// E.g. volume 0.5 x half faded 0.5 x music setting 0.8 x 0.3 at a fire = 0.06.
    /// </summary>
    private float Loudness() => volume * fade * GameSettings.MusicVolume * Campfire.OtherSoundsVolume;
}
