/*
 * Scatters tree and grass prefab instances over a rectangle centered on this object when the scene
 * starts. For each sample it picks a random x and z, casts a ray down from 500 m above, and keeps
 * the hit only if it lands on acceptable ground. Trees must also stay out of the clearing, away
 * from earlier trunks and clear of foreign colliders. All helpers draw from the one System.Random
 * that Generate passes down, so the order of calls fixes which numbers each placement gets.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Fills the area with random tree prefabs and grass.
/// The clearing in the middle is left free — the player spawns there.
/// </summary>
public class ForestGenerator : MonoBehaviour
{
    private const string TreesRootName = "Trees";
    private const string GrassRootName = "Grass";

    [Header("Prefabs")]
    [SerializeField] private GameObject[] treePrefabs;
    [SerializeField] private GameObject[] grassPrefabs;

    [Header("Area")]
    [Tooltip("Size of the forest in meters, centered on this object.")]
    [SerializeField] private Vector2 areaSize = new Vector2(200f, 200f);
    [Tooltip("Collider trees are placed on (the Plane). Empty = anything below.")]
    [SerializeField] private Collider ground;
    [Tooltip("No trees inside this radius around the clearing center (player spawn).")]
    [SerializeField] private float clearingRadius = 6f;
    [Tooltip("Center of the clearing. Empty = this object's position.")]
    [SerializeField] private Transform clearingCenter;
    [SerializeField] private int seed = 12345;

    [Header("Trees")]
    [SerializeField] private int treeCount = 700;
    [Tooltip("Minimum distance between two trunks.")]
    [SerializeField] private float minTreeSpacing = 3.5f;
    [SerializeField] private Vector2 treeScale = new Vector2(0.8f, 1.5f);
    [Tooltip("Max tilt in degrees — slightly crooked trees look creepier.")]
    [SerializeField] private float maxTreeTilt = 4f;

    [Header("Grass")]
    [SerializeField] private int grassCount = 2500;
    [SerializeField] private Vector2 grassScale = new Vector2(0.7f, 1.3f);

    public GameObject[] TreePrefabs => treePrefabs;
    public GameObject[] GrassPrefabs => grassPrefabs;

    private void Start() => Generate();

    /// <summary>
    /// Places up to treeCount trees, then up to grassCount tufts, under the two roots. A sample
    /// that misses the ground or breaks a rule is skipped, not retried, and every choice comes from
    /// one generator seeded with <see cref="seed"/>, so the same seed gives the same forest.
    /// </summary>
    private void Generate()
    {
        var random = new System.Random(seed);
        var treesRoot = new GameObject(TreesRootName).transform;
        treesRoot.SetParent(transform, false);
        var grassRoot = new GameObject(GrassRootName).transform;
        grassRoot.SetParent(transform, false);
        // Positions accepted so far. Each new sample is checked against all of them, so the cost
        // grows with the number of trees already placed.
        var trunks = new List<Vector3>();
        for (int i = 0; i < treeCount; i++)
        {
            // Other colliders must be half the trunk spacing away: 1.75 m with the default 3.5 m.
            if (!TryGetGroundPoint(random, out var point) || IsInClearing(point)
                || IsTooClose(point, trunks, minTreeSpacing) || HasObstacle(point, minTreeSpacing * 0.5f)) continue;
            var prefab = Pick(treePrefabs, random);
            if (prefab == null) continue;
            // Euler turns Z, then X, then Y, so the tilt is applied before the random heading.
            var tree = Instantiate(prefab, point, Quaternion.Euler(Range(random, -maxTreeTilt, maxTreeTilt),
                Range(random, 0f, 360f), Range(random, -maxTreeTilt, maxTreeTilt)));
            // Keeping world position preserves the spawn point and rotation after moving the tree
            // under the root.
            tree.transform.SetParent(treesRoot, true);
            // The factor multiplies the prefab's own scale. With the defaults it is drawn between
            // 0.8 and 1.5.
            tree.transform.localScale *= Range(random, treeScale.x, treeScale.y);
            trunks.Add(point);
        }
        for (int i = 0; i < grassCount; i++)
        {
            // Grass skips the clearing, spacing and obstacle checks, so tufts can land in the
            // clearing and between trunks.
            if (!TryGetGroundPoint(random, out var point)) continue;
            var prefab = Pick(grassPrefabs, random);
            if (prefab == null) continue;
            var tuft = Instantiate(prefab, point, Quaternion.Euler(0f, Range(random, 0f, 360f), 0f));
            tuft.transform.SetParent(grassRoot, true);
            tuft.transform.localScale *= Range(random, grassScale.x, grassScale.y);
        }
    }

    private bool TryGetGroundPoint(System.Random random, out Vector3 point)
    {
        var center = transform.position;
        float x = center.x + Range(random, -areaSize.x * 0.5f, areaSize.x * 0.5f);
        float z = center.z + Range(random, -areaSize.y * 0.5f, areaSize.y * 0.5f);
        // The ray starts 500 m above this object and is 1000 m long, so ground up to 500 m below
        // it is still found.
        var worldPoint = new Vector3(x, center.y + 500f, z);

        var ray = new Ray(worldPoint, Vector3.down);
        if (ground != null)
        {
            // With a ground collider set, only that collider is tested and any slope is accepted.
            bool hitGround = ground.Raycast(ray, out var hit, 1000f);
            point = hit.point;
            return hitGround;
        }

        bool hitAny = Physics.Raycast(ray, out var anyHit, 1000f);
        point = anyHit.point;
        // Without one, the first collider hit counts, but only when its normal's y exceeds 0.7,
        // which means slopes under about 45.6 degrees.
        return hitAny && anyHit.normal.y > 0.7f;
    }

    private bool IsInClearing(Vector3 point)
    {
        var c = clearingCenter != null ? clearingCenter.position : transform.position;
        var flat = new Vector2(point.x - c.x, point.z - c.z);
        return flat.sqrMagnitude < clearingRadius * clearingRadius;
    }

    private static bool IsTooClose(Vector3 point, List<Vector3> others, float spacing)
    {
        float spacingSq = spacing * spacing;
        foreach (var other in others)
        {
            float dx = point.x - other.x;
            float dz = point.z - other.z;
            // Squared flat distances are compared. Trunks 3 m apart give 9, which is under 12.25
            // for the 3.5 m default, so the sample is rejected.
            if (dx * dx + dz * dz < spacingSq) return true;
        }
        return false;
    }

    private bool HasObstacle(Vector3 point, float radius)
    {
        // The sphere is lifted by its radius plus 5 cm, so its bottom stays just above flat ground
        // at the sample point.
        var hits = Physics.OverlapSphere(point + Vector3.up * (radius + 0.05f), radius);
        foreach (var hit in hits)
        {
            if (hit == ground) continue;
            // Colliders outside this generator count as obstacles, as do any directly under it.
            // Colliders on placed trees sit deeper, under a root, and are ignored, because trunk
            // spacing already covers them.
            if (!hit.transform.IsChildOf(transform) || hit.transform.parent == transform)
                return true;
        }
        return false;
    }

    private static GameObject Pick(GameObject[] prefabs, System.Random random)
    {
        if (prefabs == null || prefabs.Length == 0) return null;
        // Next(n) returns 0 to n-1, so each prefab has an equal chance.
        return prefabs[random.Next(prefabs.Length)];
    }

    private static float Range(System.Random random, float min, float max)
    {
        // NextDouble lies in [0, 1), so the result lies in [min, max). For example, min 0.8, max
        // 1.5 and a draw of 0.5 give 1.15.
        return min + (float)random.NextDouble() * (max - min);
    }
}
