/*
 * Puts a weak starting fire near the player and lets it die once they leave. Start finds the
 * player, optionally moves this object onto the ground in front of them, then Build adds a copy of
 * the logs and a scaled-down Campfire child with reduced Strength. Update then counts how long the
 * player stays beyond leaveDistance and, after goOutDelay seconds, calls BurnOut once and disables
 * itself.
 */
using UnityEngine;

// Bonfire near the player at the very beginning, so it's easier to find the way back to it.
// We reuse the campfire prefab from later in the world, but strip its own Campfire component.
public class StartCampfire : MonoBehaviour
{
    [Header("Placement")]
    [Tooltip("On = appears in front of the player at the start. Off = stays where this object is.")]
    [SerializeField] private bool placeNearPlayer = true;
    [Tooltip("Distance in front of the player, meters (closer than the torch's Light Distance, so the prompt shows at once).")]
    [SerializeField, Min(0.5f)] private float distanceInFront = 2.2f;

    [Header("A dying fire")]
    [Tooltip("1 = normal campfire. Lower = dimmer, shorter, more nervous light and quieter crackle.")]
    [SerializeField, Range(0.05f, 1f)] private float strength = 0.35f;
    [Tooltip("Size of the flames compared to a normal campfire.")]
    [SerializeField, Range(0.1f, 1f)] private float flameScale = 0.55f;
    [Tooltip("Logs model. Empty = the one ChunkWorld uses for its campfires (or no logs if there is none).")]
    [SerializeField] private GameObject logsPrefab;

    [Header("Going out")]
    [Tooltip("The fire goes out once the player is farther than this, meters.")]
    [SerializeField, Min(1f)] private float leaveDistance = 12f;
    [Tooltip("...and has stayed that far for this many seconds.")]
    [SerializeField, Min(0f)] private float goOutDelay = 3f;
    [Tooltip("Seconds for the last flames and light to fade away.")]
    [SerializeField, Min(0f)] private float fadeTime = 6f;

    private const float CampfireFlameHeight = 0.15f; // Campfire's FlamePoint y inside the prefab

    private Transform player;
    /// <summary>
    /// Seconds the player has been continuously beyond leaveDistance; any frame back inside resets
    /// it to zero.
    /// </summary>
    private float farFor;

    public Campfire Fire { get; private set; }

    private void Start()
    {
        PlayerMovement playerMovement = FindAnyObjectByType<PlayerMovement>();
        player = playerMovement != null ? playerMovement.transform : null;

        if (placeNearPlayer && player != null) { PlaceInFrontOf(player); }
        Build();
    }

    private void Update()
    {
        // The IsBurningOut check keeps a fire that is already fading from being told to burn out
        // again; nothing happens without a player.
        if (Fire == null || player == null || Fire.IsBurningOut) { return; }

        Vector3 offset = player.position - transform.position;
        offset.y = 0f;
        // Squared horizontal distance is compared with the squared limit, so 12 m becomes 144; one
        // frame back inside resets the count.
        farFor = offset.sqrMagnitude > leaveDistance * leaveDistance ? farFor + Time.deltaTime : 0f;
        if (farFor < goOutDelay) { return; }

        Fire.BurnOut(fadeTime);
        // Disabling stops Update, so BurnOut is requested only once.
        enabled = false;
    }

    private void Build()
    {
        ChunkWorld world = FindAnyObjectByType<ChunkWorld>();
        // The Inspector prefab comes first, then ChunkWorld's campfire prefab; with neither, the
        // fire has no logs.
        GameObject layout = logsPrefab != null ? logsPrefab : world != null ? world.CampfirePrefab : null;
        if (layout != null)
        {
            GameObject logs = Instantiate(layout, transform, false);
            logs.transform.localPosition = Vector3.zero;
            logs.transform.localRotation = Quaternion.identity;
            // The copy's own Campfire is removed so the only fire here is the weaker one added
            // below.
            if (logs.TryGetComponent(out Campfire chainCampfire)) { Destroy(chainCampfire); }
        }

        GameObject flameObject = new GameObject("Fire");
        flameObject.transform.SetParent(transform, false);
        // Keep the flame point where it usually is in the campfire prefab, whatever the scale.
        flameObject.transform.localPosition = Vector3.up * (CampfireFlameHeight * (1f - flameScale));
        // Example: flameScale 0.55 raises this object by 0.15 × 0.45 = 0.0675 m, and the flame
        // point inside, scaled to 0.15 × 0.55 = 0.0825 m, adds up to the usual 0.15 m.
        flameObject.transform.localScale = Vector3.one * flameScale;

        Fire = flameObject.AddComponent<Campfire>();
        Fire.Strength = strength;
        if (world != null) { Fire.SetSound(world.CampfireSound); }
    }

    private void PlaceInFrontOf(Transform target)
    {
        Vector3 ahead = target.forward;
        ahead.y = 0f;
        // Looking almost straight up or down leaves almost no horizontal forward, so world forward
        // is used instead.
        ahead = ahead.sqrMagnitude > 0.001f ? ahead.normalized : Vector3.forward;

        Vector3 point = target.position + ahead * distanceInFront;
        point.y = GroundHeight(point, target);
        transform.SetPositionAndRotation(point, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
    }

    // Surface height below the point: from the real terrain/road colliders, never from the
    // player's own colliders.
    private static float GroundHeight(Vector3 point, Transform playerRoot)
    {
        // Casts 20 m down from 1.5 m above the point, on all layers and skipping triggers, and
        // keeps the highest hit that is not part of the player.
        float height = float.NegativeInfinity;
        foreach (RaycastHit hit in Physics.RaycastAll(
            point + Vector3.up * 1.5f, Vector3.down, 20f, ~0, QueryTriggerInteraction.Ignore))
        {
            if (!hit.transform.IsChildOf(playerRoot) && hit.point.y > height)
            {
                height = hit.point.y;
            }
        }

        if (!float.IsNegativeInfinity(height)) { return height; }
        // With no hit, falls back to the bottom of the first collider found on the player, or to
        // the player's position if it has none.
        Collider playerCollider = playerRoot.GetComponentInChildren<Collider>();
        return playerCollider != null ? playerCollider.bounds.min.y : playerRoot.position.y;
    }
}
