using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A firepit in the first zone: it smolders as embers until it is lit,
/// then it burns as a full campfire.
/// </summary>
public class Firepit : MonoBehaviour
{
    /// <summary>
    /// Registry of enabled pits, kept by OnEnable and OnDisable, used by NearestUnlit.
    /// </summary>
    private static readonly List<Firepit> all = new List<Firepit>();

    /// <summary>
    /// Clears the static list when play starts even with domain reload turned off, so pits from an
    /// earlier session are not kept.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics() => all.Clear();

    private float lightDistance = 3f;
    private Transform fireObject;

    /// <summary>Raised when the pit is lit.</summary>
    public event Action<Firepit> Lit;

    public bool IsLit { get; private set; }

    /// <summary>The fire of this pit.</summary>
    public Campfire Fire { get; private set; }

    /// <summary>
    /// Must be called before Ignite: Ignite uses fireObject and Fire, which are only set here.
    /// </summary>
    public void Init(GameObject logs, CampfireSoundSettings sound, float interactDistance)
    {
        lightDistance = interactDistance;

        if (logs != null)
        {
            var clone = Instantiate(logs, transform, false);
            clone.transform.localPosition = Vector3.zero;
            clone.transform.localRotation = Quaternion.identity;
            // decorative logs only: the pit has its own fire
            if (clone.TryGetComponent<Campfire>(out var prefabFire))
                Destroy(prefabFire);
        }

        var emberGeo = new GameObject("Embers");
        emberGeo.transform.SetParent(transform, false);
        emberGeo.transform.localPosition = Vector3.up * 0.1125f;
        // Embers are a quarter-scale fire raised slightly; Ignite restores scale 1 and position
        // zero.
        emberGeo.transform.localScale = Vector3.one * 0.25f;      // embers
        fireObject = emberGeo.transform;

        Fire = emberGeo.AddComponent<Campfire>();
        Fire.Strength = 0.2f;             // embers
        Fire.FarGlowStrength = 1f;
        Fire.CanLightTorch = false;       // embers do not light the torch
        if (sound != null) Fire.SetSound(sound);
    }

    private void OnEnable() => all.Add(this);
    private void OnDisable() => all.Remove(this);

    /// <summary>The nearest unlit pit within the light radius — for the torch.</summary>
    public static Firepit NearestUnlit(Vector3 point)
    {
        Firepit nearest = null;
        float best = float.MaxValue;
        foreach (var pit in all)
        {
            // Lit pits are skipped, so a torch never targets one twice.
            if (pit.IsLit) continue;
            var d = pit.transform.position - point;
            // Distance is measured flat, ignoring height.
            d.y = 0f;
            var sq = d.sqrMagnitude;
            // Each pit uses its own radius; with radius 3, a pit at squared distance 9 still
            // qualifies but 9.01 does not.
            if (sq > pit.lightDistance * pit.lightDistance || sq >= best) continue;
            nearest = pit;
            best = sq;
        }
        return nearest;
    }

    /// <summary>Lights the pit: the embers grow into a full fire.</summary>
    public void Ignite()
    {
        // Lighting twice does nothing and raises Lit only once.
        if (IsLit) return;
        IsLit = true;

        fireObject.localScale = Vector3.one;
        fireObject.localPosition = Vector3.zero;
        Fire.Strength = 1f;
        // Passed as -1 here, while the embers used 1.
        Fire.FarGlowStrength = -1f;
        Fire.CanLightTorch = true;

        Lit?.Invoke(this);
    }
}
