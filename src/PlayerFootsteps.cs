/*
 * Plays one looping walk clip on an AudioSource that this component adds to its GameObject. Each
 * frame, horizontal and vertical velocity decide whether the player is stepping. The volume then
 * slides toward the scaled target at a fixed rate, and the pitch eases toward the walk or run
 * value. Playback pauses only after the volume has faded to zero, so the loop resumes where it
 * left off.
 */
using UnityEngine;

/// <summary>
/// Plays a looping walk sound while the player moves and stops when standing still.
/// </summary>
[RequireComponent(typeof(Rigidbody))]
public class PlayerFootsteps : MonoBehaviour
{
    [Tooltip("Looping walk sound (e.g. Assets/Sounds/Walk for glass.mp3).")]
    [SerializeField] private AudioClip stepsLoop;
    [Range(0f, 1f)][SerializeField] private float volume = 0.6f;
    [SerializeField] private float walkPitch = 1f;
    [SerializeField] private float runPitch = 1.35f;
    [Tooltip("Slower than this (m/s) counts as standing still.")]
    [SerializeField] private float minSpeed = 0.5f;
    [Tooltip("Faster vertical speed than this (m/s) means falling/jumping — no steps.")]
    [SerializeField] private float maxVerticalSpeed = 2f;
    [Tooltip("Seconds to fade in or out.")]
    [SerializeField] private float fadeTime = 0.15f;

    private Rigidbody rb;
    private PlayerMovement movement;
    private AudioSource source;

    private void Awake()
    {
        rb = GetComponent<Rigidbody>();
        movement = GetComponent<PlayerMovement>();
        // Volume starts at 0, so the first playback fades in.
        source = gameObject.AddComponent<AudioSource>();
        source.clip = stepsLoop;
        source.loop = true;
        source.playOnAwake = false;
        // Fully 2D: heard the same regardless of listener position.
        source.spatialBlend = 0f;  
        source.volume = 0f;
    }

    private void Update()
    {
        if (stepsLoop == null) return;

        Vector3 v = rb.linearVelocity;
        bool moving = new Vector2(v.x, v.z).magnitude > minSpeed
                      && Mathf.Abs(v.y) < maxVerticalSpeed;

        // Rate of volume per fadeTime: 0.6 over 0.15 s is 0.067 per frame at 60 fps; targets
        // lowered by the settings multipliers arrive sooner.
        float step = fadeTime > 0f ? volume * Time.deltaTime / fadeTime : volume;
        float target = moving ? volume * Campfire.OtherSoundsVolume * GameSettings.EffectsVolume : 0f;
        source.volume = Mathf.MoveTowards(source.volume, target, step);

        // quicker steps when running
        bool running = movement != null && movement.IsRunning;
        // Pitch moves 2 units per second, so walk to run (0.35) takes about 0.18 s.
        source.pitch = Mathf.MoveTowards(source.pitch, running ? runPitch : walkPitch,
                                         Time.deltaTime * 2f);

        // Pause instead of Stop keeps the clip position for the next step.
        if (moving && !source.isPlaying)
            source.Play();
        else if (!moving && source.isPlaying && source.volume <= 0f)
            source.Pause();
    }
}
