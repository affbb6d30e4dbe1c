using UnityEngine;

// Shows the torch in the player's hand: the prop stays in the hand all the time, and the fire
// (the same prefab as the campfire) burns only while the torch is lit.
public class TorchVisual : MonoBehaviour
{
    [SerializeField] private Transform flamePoint;     // where the flame sits; empty = this object's own point
    [SerializeField] private GameObject flamePrefab;   // e.g. Assets/Prefabs/Campfire.prefab
    /// <summary>
    /// Min keeps the scale positive so the flame never vanishes or flips.
    /// </summary>
    [SerializeField, Min(0.01f)] private float flameScale = 0.25f; // torch-sized fire (a campfire flame is 1)
    private GameObject flame;

    public Transform FlamePoint => flamePoint != null ? flamePoint : transform;

    public void SetBurning(bool burning)
    {
        // The flame is created once on first lighting and then only toggled, never rebuilt.
        if (burning && flame == null && flamePrefab != null)
        {
            // Parented to the flame point so it follows the hand.
            flame = Instantiate(flamePrefab, FlamePoint, false);
            flame.transform.localPosition = Vector3.zero;
            flame.transform.localRotation = Quaternion.identity;
            flame.transform.localScale = Vector3.one * flameScale;
            // The player's own light is the torch's cone: use the prefab as flame visuals and sound only.
            foreach (Light childLight in flame.GetComponentsInChildren<Light>(true)) { childLight.enabled = false; }
            // Nor is the flame a fire that lights or tops up the torch it burns on.
            foreach (Campfire fire in flame.GetComponentsInChildren<Campfire>(true)) { fire.CanLightTorch = false; }
            // Particles follow the scale of the whole hierarchy, so the flame matches the torch's size.
            foreach (ParticleSystem particles in flame.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = particles.main;
                // Hierarchy scaling makes the particles shrink with the 0.25 scale; with local
                // scaling they would stay campfire-sized.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }
        }

        // activeSelf check avoids calling SetActive every time the state has not changed.
        if (flame != null && flame.activeSelf != burning) { flame.SetActive(burning); }
    }
}
