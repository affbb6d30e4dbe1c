/*
 * Moves and tilts the head transform in a step rhythm whenever the Rigidbody moves across the
 * ground. Each Update reads velocity and PlayerMovement's run flag and eases two blend factors
 * toward them. It then advances a shared phase and offsets the head from the local position
 * recorded in Awake. The tilt is multiplied onto the rotation PlayerMovement writes, and execution
 * order 50 runs this Update after default-order scripts. All of this is skipped while
 * PlayerMovement reports that the camera follows the animated head.
 */
using UnityEngine;

/// <summary>
/// Walking/running camera shake 
/// </summary>
[DefaultExecutionOrder(50)]
[RequireComponent(typeof(Rigidbody))]
public class HeadBob : MonoBehaviour
{
    [Tooltip("The object the camera follows (Head).")]
    [SerializeField] private Transform head;
    [Tooltip("Off = no shake at all.")]
    [SerializeField] private bool enableBob = true;

    [Header("Walking")]
    [Tooltip("Up/down, meters.")]
    [SerializeField] private float walkVertical = 0.035f;
    [Tooltip("Left/right, meters.")]
    [SerializeField] private float walkSideways = 0.020f;
    [Tooltip("Head tilt, degrees.")]
    [SerializeField] private float walkTilt = 0.5f;
    [Tooltip("Steps per second.")]
    [SerializeField] private float walkStepRate = 1.9f;

    [Header("Running")]
    [SerializeField] private float runVertical = 0.08f;
    [SerializeField] private float runSideways = 0.045f;
    [SerializeField] private float runTilt = 1.3f;
    [SerializeField] private float runStepRate = 2.7f;

    [Header("Feel")]
    [Tooltip("How fast the shake changes between standing / walking / running.")]
    [SerializeField] private float blendSpeed = 6f;
    [Tooltip("Slower than this (m/s) counts as standing.")]
    [SerializeField] private float minSpeed = 0.5f;

    private Rigidbody rb;
    private PlayerMovement movement;
    private Vector3 headBase;
    private float phase;
    private float moveBlend;
    private float runBlend;

    private void Awake()
    {
        rb = GetComponent<Rigidbody>();
        movement = GetComponent<PlayerMovement>();
        // Base pose measured once; every later offset is added to it, and OnDisable returns the
        // head to it.
        if (head != null) headBase = head.localPosition;
    }

    private void Update()
    {
        if (head == null) return;
        // PlayerMovement positions the pivot itself in this mode, so writing here would fight it.
        if (movement != null && movement.IsFollowingAnimatedHead) return;  // animation moves the head

        Vector3 v = rb.linearVelocity;
        // Vertical speed of 2 m/s or more counts as airborne; with enableBob off this is false, so
        // the shake fades out instead of snapping off.
        bool moving = enableBob && new Vector2(v.x, v.z).magnitude > minSpeed
                                && Mathf.Abs(v.y) < 2f;
        bool running = movement != null && movement.IsRunning;

        // Frame-rate independent smoothing: at 6 and dt 1/60, k ≈ 0.095 per frame, and about 95%
        // of the change is done after 0.5 s.
        float k = 1f - Mathf.Exp(-blendSpeed * Time.deltaTime);
        moveBlend = Mathf.Lerp(moveBlend, moving ? 1f : 0f, k);
        runBlend = Mathf.Lerp(runBlend, running ? 1f : 0f, k);

        float stepRate = Mathf.Lerp(walkStepRate, runStepRate, runBlend);
        // |sin| repeats every π, so each π of phase is one step (1.9 dips per second walking),
        // while cos sways left and right once per two steps.
        phase += stepRate * Mathf.PI * Time.deltaTime;
        // Once nearly still, the rhythm restarts from phase 0, where the vertical offset is zero.
        if (moveBlend < 0.001f) phase = 0f;

        // Amplitudes shrink with moveBlend, so starting and stopping fade the bob in and out.
        float vertical = Mathf.Lerp(walkVertical, runVertical, runBlend) * moveBlend;
        float sideways = Mathf.Lerp(walkSideways, runSideways, runBlend) * moveBlend;
        float tilt = Mathf.Lerp(walkTilt, runTilt, runBlend) * moveBlend;

        // Always zero or below: the head only dips under its base, touching it at each step
        // boundary.
        float up = -Mathf.Abs(Mathf.Sin(phase));
        head.localPosition = headBase + new Vector3(Mathf.Cos(phase) * sideways, up * vertical, 0f);

        // tilt on top of the controller's look rotation, which it sets again every frame
        if (movement != null && movement.isActiveAndEnabled)
            head.localRotation *= Quaternion.Euler(0f, 0f, Mathf.Cos(phase) * tilt);
    }

    private void OnDisable()
    {
        if (head == null) return;
        // While the animated head is followed, PlayerMovement owns the pivot position, so it is
        // left alone.
        if (movement == null || !movement.IsFollowingAnimatedHead)
            head.localPosition = headBase;  // back to the measured base pose
    }
}
