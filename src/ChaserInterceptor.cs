/*
 * A plain serializable settings holder for the interceptor; it has no behavior of its own. Its
 * fields are grouped by phase: approach, warning stop, charge, and recovery with the run around
 * the player. The Min and Range attributes only limit what the Inspector accepts.
 */
using System;
using UnityEngine;

/// Settings for the interceptor: it runs to get in front of the player, stops and roars
/// when close, then charges. After a miss it stands stunned, then runs around the
/// player to get ahead of them again.
[System.Serializable]
public class ChaserInterceptor
{
    /// <summary>
    /// The side for going around the player after a miss.
    /// </summary>
    public enum FlankSide { Alternate, Random, Left, Right }

    [Tooltip("Running speed while getting in front of the player, m/s. Player runs at 8.5.")]
    [Min(0f)] public float speed = 9.2f;
    [Tooltip("How far ahead (in seconds of the player's movement) it aims. Higher = cuts the player off earlier.")]
    [Min(0f)] public float maxLead = 1.5f;

    [Header("Warning before the charge")]
    [Tooltip("It stops and roars when this close to the player, meters.")]
    [Min(1f)] public float warnDistance = 14f;
    [Tooltip("Seconds it stands roaring: the player's chance to change direction.")]
    [Min(0f)] public float warnTime = 0.6f;
    [Tooltip("Roar / scream at the start of the warning (3D). Empty = silent warning.")]
    public AudioClip warnSound;
    [Tooltip("Play from this second of the clip.")]
    [Min(0f)] public float warnStart = 0f;
    [Tooltip("How many seconds to play. 0 = to the end of the clip.")]
    [Min(0f)] public float warnLength = 0f;
    [Range(0f, 1f)] public float warnVolume = 1f;
    [Tooltip("Seconds of fade-out at the end of the cut.")]
    [Min(0f)] public float warnFadeOut = 0.3f;

    [Header("Charge")]
    [Tooltip("Charge speed, m/s.")]
    [Min(0f)] public float chargeSpeed = 11f;
    [Tooltip("How fast it can turn during the charge, degrees per second. Low = easy to dodge with a sidestep.")]
    [Min(0f)] public float chargeTurnSpeed = 25f;

    [Header("After a miss: going around")]
    [Tooltip("Seconds it stands stunned after missing.")]
    [Min(0f)] public float recoverTime = 1.5f;
    [Tooltip("Which side it goes around on.")]
    public FlankSide flankSide = FlankSide.Alternate;
    [Tooltip("Speed while running around the player, m/s. Must be faster than the player runs (8.5) to overtake them.")]
    [Min(0f)] public float flankSpeed = 12f;
    [Tooltip("How far to the side of the player it runs while going around, meters (keeps out of reach).")]
    [Min(2f)] public float flankSideDistance = 16f;
    [Tooltip("How far in front of the player it aims to get before turning in to attack again, meters.")]
    [Min(5f)] public float flankAheadDistance = 22f;
    [Tooltip("If it has fallen behind beyond the fog (can't be seen), skip the run and appear on the side ahead, also beyond the fog. Without fog it always runs around for real.")]
    public bool shortcutBeyondFog = true;
    [Tooltip("On = the arc goes out of sight: at least as far as the fog hides things (or Hide Distance without fog), even if Side / Ahead Distance are smaller.")]
    public bool flankOutOfSight = true;
    [Tooltip("Without fog: how far away counts as out of sight, meters.")]
    [Min(5f)] public float hideDistance = 60f;
    [Tooltip("Speed while out of sight (farther than the fog / Hide Distance), m/s. Nobody sees it, so it can hurry.")]
    [Min(0f)] public float flankSpeedHidden = 20f;
}
