using UnityEngine;

/// <summary>
/// Rigidbody player controller using the new Input System.
/// </summary>
[RequireComponent(typeof(Rigidbody))]
public class PlayerMovement : MonoBehaviour
{
    [Header("Movement")]
    [SerializeField] private float speed = 5f;
    [Tooltip("Speed while holding Sprint (Left Shift).")]
    [SerializeField] private float runSpeed = 8.5f;
    [Tooltip("Run only when moving forward (not sideways or backwards).")]
    [SerializeField] private bool runOnlyForward = true;

    [Header("Look")]
    [Tooltip("Object the camera follows (Head). Pitch is applied to it, yaw to the Player itself.")]
    [SerializeField] private Transform cameraPivot;
    [SerializeField] private float mouseSensitivity = 0.1f;
    [SerializeField] private float minPitch = -85f;
    [SerializeField] private float maxPitch = 85f;

    [Header("Camera follows animated head")]
    [Tooltip("Follow the head bone's position without inheriting animation tilt. Keeps mouse look.")]
    [SerializeField] private bool followAnimatedHead = true;
    [Tooltip("Offset from the head bone in meters, relative to the player's facing direction, not the bone's rotation.")]
    [SerializeField] private Vector3 headCameraOffset = new Vector3(0f, 0.08f, 0.08f);
    [Tooltip("Optional. If empty, finds the Head bone of a child Humanoid Animator automatically. Keep Camera Pivot separate from the skeleton.")]
    [SerializeField] private Transform headBone;

    private float nextHeadSearch;
    private InputSystem_Actions inputDirection;
    private Rigidbody rb;
    private PlayerStamina stamina;

    private Vector2 moveInput;
    private float pitch;

    public bool IsRunning { get; private set; }
    public float RunSpeed => runSpeed;
    public bool IsMoveInput => moveInput.sqrMagnitude > 0.01f;
    public bool IsLookInput { get; private set; }

    /// <summary>
    /// True while the camera pivot follows a separate head bone.
    /// Other camera effects should yield to this pose instead of writing a second one.
    /// </summary>
    public bool IsFollowingAnimatedHead =>
        followAnimatedHead && cameraPivot != null && headBone != null &&
        cameraPivot != transform && !headBone.IsChildOf(cameraPivot);

    private void Awake()
    {
        inputDirection = new InputSystem_Actions();
        // The wrapper is owned here and disposed in OnDestroy.
        inputDirection.Player.Enable();

        rb = GetComponent<Rigidbody>();

        if (GetComponent<CharacterAnimation>() == null)
            gameObject.AddComponent<CharacterAnimation>();

        // one Player prefab may lack some components, so we check for them and add if needed
        stamina = GetComponent<PlayerStamina>();
        if (stamina == null) stamina = gameObject.AddComponent<PlayerStamina>();
        if (GetComponent<PlayerTorch>() == null) gameObject.AddComponent<PlayerTorch>();

        // rotate player himself only through yaw, player rotation is made by Look()
        // torch and light attached to the player inherit his rotation
        rb.freezeRotation = true;
    }

    private void OnEnable()
    {
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }

    private void OnDisable()
    {
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    private void OnDestroy()
    {
        if (inputDirection == null) return;
        inputDirection.Player.Disable();
        inputDirection.Dispose();
        inputDirection = null;
    }

    private void Update()
    {
        moveInput = inputDirection.Player.Move.ReadValue<Vector2>();
        bool sprintHeld = inputDirection.Player.Sprint.IsPressed();
        // Any stick value above 0.1 forward is enough to sprint; strafe values do not block it.
        bool hasMoveInput = runOnlyForward ? moveInput.y > 0.1f : moveInput.sqrMagnitude > 0.01f;
        // Read in Update and used in FixedUpdate, so IsRunning holds the last frame's input.
        IsRunning = sprintHeld && hasMoveInput && (stamina == null || stamina.CanRun);

        Look();
    }

    private void FixedUpdate()
    {
        Move();
    }

    private void LateUpdate()
    {
        if (!followAnimatedHead || cameraPivot == null) return;

        // Lazy discovery works for instantiated prefabs and imported Humanoid skeletons;
        // retries are rate-limited so a missing head never scans on every frame.
        if (headBone == null && Time.unscaledTime >= nextHeadSearch)
        {
            // Unscaled time keeps the search going while the game is paused with timeScale 0.
            nextHeadSearch = Time.unscaledTime + 1f;
            foreach (Animator animator in GetComponentsInChildren<Animator>())
            {
                if (!animator.isHuman || !animator.isInitialized) continue;
                Transform head = animator.GetBoneTransform(HumanBodyBones.Head);
                if (head == null || head.IsChildOf(cameraPivot)) continue; // never orbit ourselves
                headBone = head;
                break;
            }
        }
        if (!IsFollowingAnimatedHead) return;

        // only the head bone's position is taken; rotation comes from yaw and pitch,
        // so animation tilt does not shake the camera.
        cameraPivot.SetPositionAndRotation(
            headBone.position + transform.rotation * headCameraOffset,
            transform.rotation * Quaternion.Euler(pitch, 0f, 0f));
    }

    private void Move()
    {
        // clamp so diagonal movement isn't faster
        Vector3 direction = transform.forward * moveInput.y + transform.right * moveInput.x;
        // Without clamping, a diagonal input like (1,1) would be about 1.41 long, 41% faster.
        direction = Vector3.ClampMagnitude(direction, 1f);
        Vector3 velocity = direction * (IsRunning ? runSpeed : speed);
        velocity.y = rb.linearVelocity.y;   // keep gravity/jumping untouched
        // Setting velocity directly means each physics step replaces any horizontal push from
        // collisions.
        rb.linearVelocity = velocity;
    }

    private void Look()
    {
        // Mouse delta is already per frame, so there is no deltaTime here.
        Vector2 look = inputDirection.Player.Look.ReadValue<Vector2>() * (mouseSensitivity * GameSettings.MouseSensitivity);
        if (GameSettings.InvertY) look.y = -look.y;
        IsLookInput = look.sqrMagnitude > 0.0001f;

        // Whole player turns left/right, camera only looks up/down so movement stays in the direction you face.
        transform.Rotate(Vector3.up * look.x);

        // Subtracted because positive X-axis rotation tilts the view down, so moving the mouse up
        // raises the view.
        pitch = Mathf.Clamp(pitch - look.y, minPitch, maxPitch);
        if (cameraPivot != null)
            cameraPivot.localRotation = Quaternion.Euler(pitch, 0f, 0f);
    }
}
