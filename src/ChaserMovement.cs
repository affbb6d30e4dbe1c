/*
 * A plain serializable settings holder for a pursuer's basic chase, catch and leave behavior. It
 * has no logic of its own, and the Inspector attributes only limit entered values.
 */
using UnityEngine;

/// How the pursuer runs, catches the player and leaves — tune in Inspector.
[System.Serializable]
public class ChaserMovement
{
    [Tooltip("Top speed, m/s. Player walks at 5, runs at 8.5.")]
    [Min(0f)] public float speed = 6.5f;
    [Tooltip("Seconds to reach top speed from standing. 0 = instantly.")]
    [Min(0f)] public float accelerationTime = 1.5f;
    [Tooltip("How fast it turns towards the player, degrees per second. Lower = wider, heavier turns (easier to dodge).")]
    [Min(1f)] public float turnSpeed = 180f;
    [Tooltip("After appearing it stands still and stares for this many seconds, then starts moving.")]
    [Min(0f)] public float startDelay = 1f;
    [Tooltip("It catches the player closer than this, meters.")]
    [Min(0.1f)] public float catchDistance = 1.2f;
    [Tooltip("If the player gets farther than this, it silently catches up to this distance (out of sight in the fog). 0 = off.")]
    [Min(0f)] public float maxLag = 40f;
    [Tooltip("Only when Leave When Safe is off: while the player is in a burning safe zone, it waits this far from them (outside the firelight), meters.")]
    [Min(0f)] public float waitDistance = 14f;

    [Header("When the player reaches a safe zone")]
    [Tooltip("On = it stares for a moment, then walks off into the forest and vanishes. Off = it waits outside the firelight until the fire goes out.")]
    public bool leaveWhenSafe = true;
    [Tooltip("Seconds it stands and stares at the player before leaving.")]
    [Min(0f)] public float leaveDelay = 1.5f;
    [Tooltip("Walking speed while leaving, m/s.")]
    [Min(0.1f)] public float leaveSpeed = 4f;
    [Tooltip("It vanishes once this far from the player (in the dark / fog), meters.")]
    [Min(1f)] public float vanishDistance = 30f;
    [Tooltip("...or after walking away this many seconds, whatever comes first.")]
    [Min(0.1f)] public float maxLeaveTime = 10f;
}
