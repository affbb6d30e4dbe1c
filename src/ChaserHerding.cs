using UnityEngine;

/// Herding settings for a chaser: instead of running straight at the player it keeps
/// about Keep Distance from them. If the player stands still for long enough, it
/// lunges at them instead.
[System.Serializable]
public class ChaserHerding
{
    [Tooltip("Off = normal chase (it just runs at its Speed).")]
    public bool enabled = true;
    [Tooltip("While the player moves, it stays about this far from them, meters.")]
    [Min(1f)] public float keepDistance = 8f;
    /// <summary>
    /// For example, 0.8 with a 5 m gap adds 4 m/s, still limited by maxSpeed.
    /// </summary>
    [Tooltip("How hard it closes the gap when farther than Keep Distance (extra m/s per meter of gap).")]
    [Min(0f)] public float catchUpRate = 0.8f;
    [Tooltip("Top speed while herding, m/s (to close in from the fog even while the player runs).")]
    [Min(0f)] public float maxSpeed = 9f;
    [Tooltip("Player slower than this (m/s) counts as standing still.")]
    [Min(0f)] public float standingSpeed = 0.6f;
    /// <summary>
    /// With a standingTime of 0, it lunges as soon as the player is slower than standingSpeed.
    /// </summary>
    [Tooltip("After the player has stood still this many seconds, it lunges.")]
    [Min(0f)] public float standingTime = 1f;
    [Tooltip("Lunge speed, m/s (faster than running — standing still is deadly).")]
    [Min(0f)] public float lungeSpeed = 11f;
}

/// Random short breaks while herding: it falls back farther than Keep Distance
/// for a while.
[System.Serializable]
public class ChaserHerdingBreaks
{
    [Tooltip("Off = no breaks, it always keeps close.")]
    public bool enabled = true;
    [Tooltip("Seconds between breaks (random between min and max).")]
    public Vector2 interval = new Vector2(8f, 16f);
    [Tooltip("How long a break lasts, seconds (random between min and max).")]
    public Vector2 duration = new Vector2(2f, 3f);
    [Tooltip("During a break it wants to be this many meters farther than Keep Distance.")]
    [Min(0f)] public float extraDistance = 12f;
    [Tooltip("How fast it may step back (away from the player) during a break, m/s.")]
    [Min(0f)] public float retreatSpeed = 3f;
}

/// Optional lag while herding: instead of always keeping exactly at Keep Distance it
/// trails the player, a little slower than them, up to Max Behind meters.
[System.Serializable]
public class ChaserHerdingLag
{
    [Tooltip("Off = it keeps exactly at Keep Distance like in stage 2.")]
    public bool enabled = true;
    [Tooltip("Its speed as a part of the player's speed while falling behind. 0.92 = 8% slower.")]
    [Range(0.5f, 1f)] public float speedFactor = 0.92f;
    [Tooltip("It never falls farther behind than this, meters.")]
    [Min(1f)] public float maxBehind = 25f;
}
