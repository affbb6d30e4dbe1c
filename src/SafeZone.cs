using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// An invisible circular zone. Entering and leaving raise static events.
/// A campfire zone can have a burn time: when it runs out, the zone is no longer safe
/// for good, the campfire burns out and <see cref="Expired"/> notifies the subscribers.
/// </summary>
public class SafeZone : MonoBehaviour
{
    public static event System.Action<SafeZone> PlayerEntered;
    public static event System.Action<SafeZone> PlayerExited;

    /// <summary>Fires once, when the burn time runs out.</summary>
    public static event System.Action<SafeZone> Expired;
    /// <summary>
    /// Zones add themselves while enabled; PlayerIsSafe scans this list.
    /// </summary>
    static readonly List<SafeZone> all = new List<SafeZone>();

    /// <summary>True while the player is inside any zone that is still safe.</summary>
    public static bool PlayerIsSafe
    {
        get
        {
            foreach (SafeZone zone in all)
            {
                if (zone.IsPlayerInside && zone.IsSafe)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>Seconds of fire left before this zone stops being safe. -1 = no cap.</summary>
    public float FireTimeLeft => burnTime <= 0f ? -1f : Mathf.Max(0f, burnTime - burnTimer);

    float burnTime;
    bool burnStartsOnEnter;
    float burnOutFade;
    float burnTimer;
    bool burnTimerRunning;
    Campfire campfire;

    public bool IsPlayerInside { get; private set; }

    /// <summary>False once the zone's fire has burnt out; it stays false.</summary>
    public bool IsSafe { get; private set; } = true;

    Transform player;
    float halfSize;

    /// <summary>Radius of the zone.</summary>
    public float HalfSize => halfSize;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        all.Clear();
        PlayerEntered = null;
        PlayerExited = null;
        // Subscribers from the last play session are dropped when the domain is not reloaded.
        Expired = null;
    }

    /// <summary>Set the player to watch and the zone radius.</summary>
    public void Init(Transform playerTransform, float zoneHalfSize)
    {
        player = playerTransform;
        halfSize = zoneHalfSize;
    }

    /// <summary>Campfire only: set the fire and its burn time. <paramref name="burnSeconds"/> of 0 or less = no cap.</summary>
    public void SetFire(Campfire fire, float burnSeconds, bool startsOnEnter, float fadeSeconds)
    {
        campfire = fire;
        burnTime = burnSeconds;
        burnStartsOnEnter = startsOnEnter;
        burnOutFade = fadeSeconds;
        burnTimer = 0f;
        // A start-on-enter timer waits until the player first steps in; with no cap it never runs.
        burnTimerRunning = burnTime > 0f && !startsOnEnter;
    }

    void OnEnable()
    {
        all.Add(this);
    }

    void UpdateFire()
    {
        // Once unsafe the zone stops here, so Expired fires only once.
        if (!burnTimerRunning || !IsSafe)
        {
            return;
        }
        burnTimer += Time.deltaTime;
        if (burnTimer < burnTime)
        {
            return;
        }

        IsSafe = false; // for good
        if (campfire != null)
        {
            campfire.BurnOut(burnOutFade);
        }
        Debug.Log("[SafeZone] The fire went out — this zone is no longer safe", this);
        Expired?.Invoke(this);
    }

    /// <summary>Let the fire burn out now.</summary>
    public void Expire()
    {
        if (!IsSafe)
        {
            return;
        }
        burnTimerRunning = true;
        // Setting the timer to the full burn time makes UpdateFire expire the zone at once; the
        // tiny minimum keeps a no-cap zone from counting 0 < 0 as not due.
        burnTimer = Mathf.Max(burnTime, 0.0001f);
        if (burnTime <= 0f)
        {
            burnTime = 0.0001f; // make the timer expire
        }
        UpdateFire();
    }

    void Update()
    {
        UpdateFire();

        if (player == null)
        {
            return;
        }

        Vector3 d = player.position - transform.position;
        d.y = 0f;
        // Horizontal distance only, inclusive of the border.
        bool inside = d.sqrMagnitude <= halfSize * halfSize;
        if (inside == IsPlayerInside)
        {
            return;
        }

        IsPlayerInside = inside;
        if (inside)
        {
            if (burnTime > 0f && burnStartsOnEnter)
            {
                // Only the first entry matters: the timer never stops again, even after the player
                // leaves.
                burnTimerRunning = true;
            }
            Debug.Log("[SafeZone] Player entered a safe zone", this);
            PlayerEntered?.Invoke(this);
        }
        else
        {
            Debug.Log("[SafeZone] Player left a safe zone", this);
            PlayerExited?.Invoke(this);
        }
    }

    void OnDisable()
    {
        all.Remove(this);
        // Raises a final exit, so listeners are never left thinking the player is still in a
        // disabled zone.
        if (IsPlayerInside)
        {
            IsPlayerInside = false;
            PlayerExited?.Invoke(this);
        }
    }
}
