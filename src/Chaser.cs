/*
 * Moves one enemy across the ground toward a player every frame and decides when it catches them.
 * Update takes the first case that applies, in this order: dissolving, no player or already
 * caught, leaving a safe zone, waiting beside a safe player, the start delay, the catch check,
 * watching from the no-go edge, the intercept state machine, the respawn, the lag clamp, and
 * finally herding or plain pursuit. Each new position goes through ApplyWard, then ApplyNoGo, then
 * Snap to the ground. Static fields are shared by all chasers: the active list, the no-go circle,
 * the voice gate, CatchDisabled and ShowXRay. Init must be called first, because with no player
 * Update does nothing; the Set methods switch on the optional behaviours.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

public class Chaser : MonoBehaviour
{
    private Transform player;
    private ChunkWorld world;
    private float heightOffset;
    /// <summary>
    /// Only ever set to true, and then Update stops all movement for good.
    /// </summary>
    private bool caught;
    /// <summary>
    /// Counts seconds against move.startDelay. Init and RespawnBehind reset it, so the delay
    /// applies again after a respawn.
    /// </summary>
    private float waitTimer;
    private float currentSpeed;
    private Vector3 heading;
    /// <summary>
    /// Comes from Init's minCatchUpDistance. It is the floor for the lag clamp, the base of
    /// SightDistance and the threshold for the fog shortcut.
    /// </summary>
    private float hiddenDistance;
    private Rigidbody playerBody;
    private ChaserHerding herding;
    /// <summary>
    /// Seconds the player has stayed below herding.standingSpeed; any faster frame sets it back to
    /// zero.
    /// </summary>
    private float standingTimer;
    private ChaserInterceptor intercept;
    private InterceptState interceptState;
    /// <summary>
    /// Seconds spent in the current intercept state. SetInterceptState zeroes it, so warnTime and
    /// recoverTime count from entering the state.
    /// </summary>
    private float interceptTimer;
    /// <summary>
    /// Distance covered in the current charge; the charge ends once this passes twice warnDistance.
    /// </summary>
    private float chargeTravelled;
    private AudioSource fxSource;
    /// <summary>
    /// Cleared at the top of every Update and set only on the intercept branch, so frames that
    /// return earlier report animation phase 0.
    /// </summary>
    private bool interceptorActive;
    private ChaserHerdingLag herdingLag;
    private ChaserHerdingBreaks breaks;
    /// <summary>
    /// Counts down to the next break. It is paused while a break runs, so each interval starts when
    /// the previous break ends.
    /// </summary>
    private float nextBreakIn;
    private float breakLeft;
    private AudioSource steps;
    private float stepsVolume;
    /// <summary>
    /// stepsStart and stepsEnd bound the looped part of the footstep clip in seconds; UpdateSteps
    /// wraps playback inside them.
    /// </summary>
    private float stepsStart;
    private float stepsEnd;
    private ChaserVoice voice;
    private AudioSource voiceSource;
    private float talkTimer;
    /// <summary>
    /// Static, so among all chasers only one voice line plays at a time, with half a second of
    /// silence after it.
    /// </summary>
    private static float nobodyTalksUntil;
    private static Vector3 noGoCenter;
    private static float noGoRadius;
    /// <summary>
    /// respawnBeyond of 0 disables respawning; it is only checked on the non-intercept path.
    /// </summary>
    private float respawnBeyond;
    private float respawnAt;
    private static Material xRayMaterial;
    private static Mesh capsuleMesh;
    private Transform xRay;
    private MeshRenderer xRayRenderer;
    private MaterialPropertyBlock xRayBlock;
    /// <summary>
    /// Latch so that WouldHaveCaught counts once per contact. It is released only beyond 1.5 times
    /// catchDistance, so hovering at the edge does not count again.
    /// </summary>
    private bool touchingPlayer;
    private float torchOutFor;
    private bool dissolving;
    private float dissolveTimer;
    private Vector3 dissolveScale;
    /// <summary>
    /// Seconds the player has been safe while leaveWhenSafe is on; reset on every frame that does
    /// not leave.
    /// </summary>
    private float safeTimer;
    private ChaserMovement move = new ChaserMovement();
    /// <summary>
    /// +1 flanks to the player's right, -1 to the left, because Cross(up, going) points right of
    /// the player's heading.
    /// </summary>
    private float flankSign = 1f;

    private static readonly List<Chaser> active = new List<Chaser>();
    /// <summary>
    /// Property id cached once, so setting the marker colour each frame needs no string lookup.
    /// </summary>
    private static readonly int XRayColorId = Shader.PropertyToID("_Color");

    /// <summary>Fired once when the chaser catches the player.</summary>
    public event Action Caught;

    /// <summary>When true the chaser attacks once the torch goes out (even if it is hidden), and runs the player down.</summary>
    public bool ChaseWhenTorchOut { get; set; }

    /// <summary>Current movement speed, for driving the body animation.</summary>
    public float AnimationSpeed { get; private set; }

    /// <summary>True during the committed charge.</summary>
    public bool IsCharging => intercept != null && interceptState == InterceptState.Charge;
    /// <summary>0 idle, 1 stalk, 2 attack.</summary>
    public int AnimationPhase
    {
        get
        {
            // Without an active interceptor this is always 0, so a herding-only chaser, or one
            // whose player is safe, reports idle.
            if (!interceptorActive)
            {
                return 0;
            }
            switch (interceptState)
            {
                case InterceptState.Approach:
                case InterceptState.Flank:
                    return 1;
                case InterceptState.Warn:
                case InterceptState.Charge:
                    return 2;
                default:
                    return 0;
            }
        }
    }
    public bool IsPreparingAttack => interceptorActive && interceptState == InterceptState.Warn;
    public bool IsRecovering => interceptorActive && interceptState == InterceptState.Recover;

    /// <summary>Enables the intercepting chase for play mode.</summary>
    public void SetInterceptor(ChaserInterceptor settings)
    {
        intercept = settings;
        interceptState = InterceptState.Approach;
        interceptTimer = 0f;
        // Null settings still reset the state to Approach. Repeated calls add the effects source
        // only once.
        if (intercept == null || fxSource != null)
        {
            return;
        }
        fxSource = gameObject.AddComponent<AudioSource>();
        fxSource.playOnAwake = false;
        // Fully 3D, linear fall-off from 3 m to 45 m, no Doppler shift.
        fxSource.spatialBlend = 1f;
        fxSource.rolloffMode = AudioRolloffMode.Linear;
        fxSource.minDistance = 3f;
        fxSource.maxDistance = 45f;
        fxSource.dopplerLevel = 0f;
    }

    /// <summary>True while visibly running at the player after standing still behind.</summary>
    public bool IsLunging { get; private set; }

    /// <summary>Enables character-speed maintenance of a fixed spawn distance.</summary>
    public void SetHerding(ChaserHerding settings)
    {
        herding = settings;
    }

    /// <summary>Optional allowance for the chaser to fall farther back than keepDistance.</summary>
    public void SetHerdingLag(ChaserHerdingLag settings)
    {
        herdingLag = settings;
    }

    /// <summary>True when the periodic backing-off break is active.</summary>
    public bool IsOnBreak => breakLeft > 0f;

    /// <summary>Enables the randomized pause by starting the first interval now.</summary>
    public void SetHerdingBreaks(ChaserHerdingBreaks settings)
    {
        breaks = settings;
        breakLeft = 0f;
        // The first break comes after one random interval, counted from this call.
        nextBreakIn = settings != null ? RandomBetween(settings.interval) : 0f;
    }

    private static float RandomBetween(Vector2 range)
    {
        // Sorting the ends lets a reversed range work: x = 5, y = 2 picks a value from 2 to 5.
        return UnityEngine.Random.Range(Mathf.Min(range.x, range.y), Mathf.Max(range.x, range.y));
    }

    /// <summary>
    /// Called only from HerdingSpeed, so break timers advance only on frames that reach the herding
    /// calculation.
    /// </summary>
    private void UpdateBreaks()
    {
        // Turning breaks off also ends any break that is running.
        if (breaks == null || !breaks.enabled)
        {
            breakLeft = 0f;
            return;
        }
        if (breakLeft > 0f)
        {
            breakLeft -= Time.deltaTime;
            return;
        }
        nextBreakIn -= Time.deltaTime;
        if (nextBreakIn > 0f)
        {
            return;
        }
        // Example: interval (10, 20) and duration (2, 4) give a wait of about 15 s, a break of
        // about 3 s, and then a new wait that starts only when the break ends.
        breakLeft = RandomBetween(breaks.duration);
        nextBreakIn = RandomBetween(breaks.interval);
    }

    /// <summary>Clears static state so a new playthrough starts as fresh as the first.</summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        // This runs at subsystem registration, before the first scene loads, so statics do not
        // carry over when the domain is not reloaded. noGoCenter and noGoRadius are left as they
        // are but go unused while NoGoActive is false.
        nobodyTalksUntil = 0f;
        lastLine = -1;
        CatchDisabled = false;
        ShowXRay = false;
        active.Clear();
        NoGoActive = false;
    }

    /// <summary>World-space sphere that no chaser may enter - the dream's visible boundary.</summary>
    public static bool NoGoActive { get; private set; }

    public static void SetNoGoArea(Vector3 center, float radius)
    {
        NoGoActive = true;
        noGoCenter = center;
        noGoRadius = radius;
    }

    public static void ClearNoGoArea()
    {
        NoGoActive = false;
    }

    private static bool InsideNoGo(Vector3 point, float margin = 0f)
    {
        // Only the horizontal distance counts, and squared values are compared. A point exactly on
        // the radius is outside: radius 10 and offset (6, 8) give 100 < 100, which is false.
        Vector3 offset = point - noGoCenter;
        offset.y = 0f;
        return offset.sqrMagnitude < (noGoRadius + margin) * (noGoRadius + margin);
    }

    /// <summary>Clamps a position back out of the boundary and stops an active dash into it.</summary>
    private Vector3 ApplyNoGo(Vector3 position)
    {
        if (!NoGoActive || !InsideNoGo(position, 0f))
        {
            return position;
        }
        Vector3 outward = position - noGoCenter;
        outward.y = 0f;
        // At the exact centre there is no outward direction, so the chaser is pushed out behind
        // its own facing.
        Vector3 direction = outward.sqrMagnitude > 0.0001f ? outward.normalized : -transform.forward;
        // A charge that reaches the boundary stops dead: it turns outward, its speed drops to zero
        // and it goes into Recover.
        if (IsCharging)
        {
            heading = direction;
            currentSpeed = 0f;
            SetInterceptState(InterceptState.Recover);
        }
        // Puts the point on the circle; Snap replaces the height afterwards.
        return noGoCenter + direction * noGoRadius;
    }

    /// <summary>Parks just outside the boundary facing the player, showing the edge is real.</summary>
    private void WatchFromEdge(Vector3 toPlayer)
    {
        Vector3 outward = transform.position - noGoCenter;
        outward.y = 0f;
        Vector3 direction = outward.sqrMagnitude > 0.0001f ? outward.normalized : -toPlayer;
        // Aims for a spot 1 m outside the radius along the chaser's current outward line, so it
        // settles just beyond the edge.
        Vector3 target = noGoCenter + direction * (noGoRadius + 1f) - transform.position;
        target.y = 0f;
        // Within 0.5 m of that spot it stands still and faces the player instead of moving.
        if (target.magnitude > 0.5f)
        {
            Vector3 desired = target.normalized;
            heading = Vector3.RotateTowards(heading == Vector3.zero ? desired : heading, desired,
                move.turnSpeed * Mathf.Deg2Rad * Time.deltaTime, 0f);
            // Speed is capped at twice the remaining distance, so it slows on arrival: with 1 m
            // left it can go at most 2 m/s.
            currentSpeed = Mathf.MoveTowards(currentSpeed, Mathf.Min(move.speed, target.magnitude * 2f),
                move.speed * Time.deltaTime);
            Snap(ApplyNoGo(transform.position + heading * (currentSpeed * Time.deltaTime)));
            if (heading != Vector3.zero)
            {
                transform.rotation = Quaternion.LookRotation(heading, Vector3.up);
            }
            UpdateSteps(currentSpeed > 0.5f);
        }
        else
        {
            currentSpeed = 0f;
            heading = toPlayer;
            if (toPlayer != Vector3.zero)
            {
                transform.rotation = Quaternion.LookRotation(toPlayer, Vector3.up);
            }
            UpdateSteps(false);
        }
        if (intercept != null)
        {
            // Watching drops any attack in progress, so the attack cycle starts again from
            // Approach afterwards.
            SetInterceptState(InterceptState.Approach);
        }
    }

    /// <summary>When the chaser strays this far from the player it reappears this close behind
    /// the player - so losing it is cheap and it stays watchable.</summary>
    public void SetRespawn(float beyond, float at)
    {
        respawnBeyond = beyond;
        // Keeps the landing spot inside the trigger distance, so a respawn cannot trigger again at
        // once: beyond 40 and at 50 give 36.
        respawnAt = Mathf.Min(at, beyond * 0.9f);
    }

    private void RespawnBehind()
    {
        // Uses the player's velocity if it is above 1 m/s, otherwise the player's facing, and
        // world forward if both are flat.
        Vector3 going = playerBody != null ? playerBody.linearVelocity : Vector3.zero;
        going.y = 0f;
        if (going.sqrMagnitude < 1f)
        {
            going = player.forward;
        }
        going.y = 0f;
        going = going.sqrMagnitude > 0.0001f ? going.normalized : Vector3.forward;
        // Roughly behind the player, with a little spread so it never returns on the same line.
        Vector3 behind = Quaternion.Euler(0f, UnityEngine.Random.Range(-30f, 30f), 0f) * -going;

        // behind points from the player to the chaser, so its negative faces the chaser toward the
        // player.
        heading = -behind;
        currentSpeed = 0f;
        waitTimer = 0f;
        // Respawn positions go through the same ward, boundary and ground pipeline as normal
        // movement.
        Snap(ApplyNoGo(ApplyWard(player.position + behind * respawnAt)));
        transform.rotation = Quaternion.LookRotation(heading, Vector3.up);
    }

    /// <summary>Every chaser in the scene, for drawing the X-ray view.</summary>
    public static IReadOnlyList<Chaser> Active => active;

    private void OnEnable()
    {
        active.Add(this);
    }

    private void OnDisable()
    {
        active.Remove(this);
    }

    /// <summary>Highlights every chaser through walls (dev only, off by default).</summary>
    public static bool ShowXRay { get; set; }

    /// <summary>Marker colour for the X-ray view; the level sets it from the chaser's identity.</summary>
    public Color MarkerColor { get; set; } = Color.red;

    private void LateUpdate()
    {
        // Turning the view off only hides the marker, which is kept for reuse.
        if (!ShowXRay)
        {
            if (xRayRenderer != null)
            {
                xRayRenderer.enabled = false;
            }
            return;
        }
        Camera cam = Camera.main;
        if (cam == null)
        {
            return;
        }
        if (xRay == null)
        {
            CreateXRay();
            // Without the shader no marker is made (and the X-ray is switched off).
            if (xRay == null)
            {
                return;
            }
        }
        // Subtracting heightOffset measures from ground level, so the marker sits about 1.1 m
        // above the ground.
        Vector3 worldTarget = transform.position + Vector3.up * (1.1f - heightOffset);
        Vector3 camPosition = cam.transform.position;
        Vector3 camDelta = worldTarget - camPosition;
        float realTarget = camDelta.magnitude;
        // Pulls the marker inside the far clip plane so it is not culled. Far plane 1000 and real
        // distance 1500 give 900, ratio 0.6.
        float shownDistance = Mathf.Min(realTarget, cam.farClipPlane * 0.9f);
        float ratio = realTarget > 0.01f ? shownDistance / realTarget : 1f;
        xRay.SetPositionAndRotation(camPosition + camDelta * ratio, Quaternion.identity);

        // World-space growth with distance projects to a constant on-screen size with depth.
        xRay.localScale = new Vector3(0.9f, 1.1f, 0.9f) * ratio * 1.05f;
        xRayRenderer.enabled = true;
        // Set through a property block, so each chaser has its own colour on the one shared
        // material.
        xRayBlock.SetColor(XRayColorId, MarkerColor * 1.5f);
        xRayRenderer.SetPropertyBlock(xRayBlock);
    }

    private void CreateXRay()
    {
        if (capsuleMesh == null)
        {
            // A temporary primitive supplies the built-in capsule mesh and is then destroyed. The
            // mesh is cached statically for every chaser.
            GameObject primitive = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            capsuleMesh = primitive.GetComponent<MeshFilter>().sharedMesh;
            UnityEngine.Object.Destroy(primitive);
        }
        if (xRayMaterial == null)
        {
            Shader shader = Resources.Load<Shader>("ChaserXRay");
            if (shader == null)
            {
                Debug.LogError("[Chaser] Shader Resources/ChaserXRay not found.");
                // Without the shader the X-ray view is switched off for all chasers, and
                // LateUpdate stops trying.
                ShowXRay = false;
                return;
            }
            xRayMaterial = new Material(shader) { name = "Chaser X-Ray" };
        }
        // The marker is a separate root object, not a child, so OnDestroy has to remove it.
        GameObject marker = new GameObject(name + " X-Ray");
        xRay = marker.transform;
        marker.AddComponent<MeshFilter>().sharedMesh = capsuleMesh;
        xRayRenderer = marker.AddComponent<MeshRenderer>();
        xRayRenderer.sharedMaterial = xRayMaterial;
        xRayRenderer.shadowCastingMode = ShadowCastingMode.Off;
        xRayRenderer.receiveShadows = false;
        xRayRenderer.lightProbeUsage = LightProbeUsage.Off;
        xRayRenderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
        xRayBlock = new MaterialPropertyBlock();
    }

    private void OnDestroy()
    {
        // Destroys the unparented marker, which would otherwise outlive the chaser.
        if (xRay != null)
        {
            UnityEngine.Object.Destroy(xRay.gameObject);
        }
    }

    /// <summary>Testing switch: true stops chasers from catching during playtests.</summary>
    public static bool CatchDisabled { get; set; }

    /// <summary>Catches that would have happened with CatchDisabled on; reset per playthrough.</summary>
    public int WouldHaveCaught { get; private set; }

    public void SetVoice(ChaserVoice settings)
    {
        voice = settings;
        if (voice == null)
        {
            return;
        }
        voiceSource = gameObject.AddComponent<AudioSource>();
        voiceSource.playOnAwake = false;
        voiceSource.spatialBlend = 1f;
        voiceSource.rolloffMode = AudioRolloffMode.Linear;
        voiceSource.minDistance = 3f;
        voiceSource.dopplerLevel = 0f;
        // The first line can come no sooner than 1 to 3 seconds after setup.
        talkTimer = UnityEngine.Random.Range(1f, 3f);
    }

    // Last spoken Lines index so the same one never plays twice in a row.
    private static readonly List<int> playable = new List<int>();
    private static int lastLine = -1;

    private void UpdateVoice(float distance, bool waiting)
    {
        if (voice == null || !voice.enabled || voice.lines == null || caught)
        {
            return;
        }
        // Out of range, or waiting in a safe zone without talkWhileWaiting, the talk timer does
        // not advance.
        if (distance > voice.talkDistance || (waiting && !voice.talkWhileWaiting))
        {
            return;
        }
        talkTimer -= Time.deltaTime;
        // Both this chaser's own timer and the shared static gate must have run out.
        if (talkTimer > 0f || Time.time < nobodyTalksUntil)
        {
            return;
        }
        // The static list is reused on every call, and only entries that have a clip are
        // candidates.
        playable.Clear();
        for (int i = 0; i < voice.lines.Count; i++)
        {
            if (voice.lines[i] != null && voice.lines[i].clip != null)
            {
                playable.Add(i);
            }
        }
        if (playable.Count == 0)
        {
            return;
        }
        int pick = UnityEngine.Random.Range(0, playable.Count);
        if (playable.Count > 1 && playable[pick] == lastLine)
        {
            pick = (pick + 1) % playable.Count;
        }
        int index = playable[pick];
        lastLine = index;
        VoiceLine line = voice.lines[index];
        // Keeps the range at least 0.1 m past minDistance, as AudioSource needs max above min.
        voiceSource.maxDistance = Mathf.Max(voiceSource.minDistance + 0.1f, voice.hearDistance);
        // heard is at least 1 s, so subtitles and the gaps after a very short cut still last a
        // second.
        float heard = Mathf.Max(voiceCut.Play(voiceSource, line.clip, line.start, line.length,
            line.fadeOut, voice.volume * GameSettings.EffectsVolume), 1f);
        if (voice.showSubtitles)
        {
            Subtitles.Show(line.subtitle, heard, voice.subtitleColor);
        }
        nobodyTalksUntil = Time.time + heard + 0.5f;
        // The next line is due after this one finishes plus a random pause taken from pauseBetween
        // in either order.
        talkTimer = heard + UnityEngine.Random.Range(Mathf.Min(voice.pauseBetween.x, voice.pauseBetween.y),
                                                     Mathf.Max(voice.pauseBetween.x, voice.pauseBetween.y));
    }

    public void Init(Transform target, ChunkWorld chunkWorld, ChaserMovement movement, float groundOffset,
        float minCatchUpDistance = 0f)
    {
        // minCatchUpDistance becomes hiddenDistance, the fog-edge distance used by the lag clamp,
        // the flank and the shortcut.
        hiddenDistance = minCatchUpDistance;
        player = target;
        if (GetComponent<CharacterAnimation>() == null)
        {
            gameObject.AddComponent<CharacterAnimation>();
        }
        playerBody = target != null ? target.GetComponent<Rigidbody>() : null;
        world = chunkWorld;
        // With null movement settings, a default ChaserMovement is used.
        move = movement ?? new ChaserMovement();
        heightOffset = groundOffset;
        waitTimer = 0f;
        currentSpeed = 0f;
        // A zero direction, when standing on the player, leaves the rotation unchanged.
        heading = FlatDirectionToPlayer();
        if (heading != Vector3.zero)
        {
            transform.rotation = Quaternion.LookRotation(heading, Vector3.up);
        }
        // Drops the chaser onto the ground at its spawn spot.
        Snap(transform.position);
    }

    /// <summary>Loops clip between loopStart and loopEnd (seconds), eerie and constant while moving.</summary>
    public void SetFootsteps(AudioClip clip, float volume, float fullDistance, float hearDistance,
        float loopStart = 0f, float loopEnd = 0f)
    {
        if (clip == null)
        {
            return;
        }
        // Keeps the loop start inside the clip with 0.1 s to spare.
        stepsStart = Mathf.Clamp(loopStart, 0f, Mathf.Max(0f, clip.length - 0.1f));
        // An end at or before the start means the clip's end. A 10 s clip with loopStart 2 and
        // loopEnd 0 loops from 2 to 10.
        stepsEnd = loopEnd > stepsStart ? Mathf.Min(loopEnd, clip.length) : clip.length;
        steps = gameObject.AddComponent<AudioSource>();
        steps.clip = clip;
        steps.loop = true;
        steps.playOnAwake = false;
        steps.spatialBlend = 1f;
        steps.rolloffMode = AudioRolloffMode.Linear;
        steps.minDistance = Mathf.Max(0.1f, fullDistance);
        steps.maxDistance = Mathf.Max(steps.minDistance + 0.1f, hearDistance);
        steps.dopplerLevel = 0f;
        // Starts silent; UpdateSteps fades it in while the chaser moves.
        steps.volume = 0f;
        // Starts at a random point in the first 95% of the loop, so several chasers do not step in
        // unison.
        steps.time = Mathf.Lerp(stepsStart, stepsEnd, UnityEngine.Random.value * 0.95f);
        stepsVolume = volume;
        steps.Play();
    }

    private void Update()
    {
        interceptorActive = false;
        // Sound cuts are ticked before any early return, so fades and stops still happen while
        // dissolving or after a catch.
        voiceCut.Tick();
        warnCut.Tick();

        if (dissolving)
        {
            UpdateDissolve();
            return;
        }
        if (player == null || caught)
        {
            UpdateSteps(false);
            return;
        }

        // All distances here are horizontal, so height differences never affect catching or
        // spacing.
        Vector3 toPlayer = player.position - transform.position;
        toPlayer.y = 0f;
        float distance = toPlayer.magnitude;
        // Standing on the player leaves no direction, so the chaser's own forward is used instead.
        Vector3 direction = distance > 0.001f ? toPlayer / distance : transform.forward;
        bool playerSafe = SafeZone.PlayerIsSafe;

        if (playerSafe && move.leaveWhenSafe)
        {
            Leave(distance, direction);
            return;
        }
        // Any frame that does not leave restarts the leave delay.
        safeTimer = 0f;

        // The waiting flag uses the same test as the waiting block below, so talkWhileWaiting
        // applies exactly while the chaser stands still.
        UpdateVoice(distance, playerSafe && distance <= move.waitDistance);

        if (playerSafe && distance <= move.waitDistance)
        {
            currentSpeed = 0f;
            heading = direction;
            transform.rotation = Quaternion.LookRotation(direction, Vector3.up);
            UpdateSteps(false);
            return;
        }

        // Counts until startDelay and keeps counting after it, so the delay holds only once per
        // Init or respawn.
        waitTimer += Time.deltaTime;
        if (waitTimer < move.startDelay)
        {
            currentSpeed = 0f;
            heading = direction;
            transform.rotation = Quaternion.LookRotation(direction, Vector3.up);
            UpdateSteps(false);
            return;
        }

        // A player in a safe zone can never be caught, however close.
        bool touching = !playerSafe && distance <= move.catchDistance;
        if (touching && CatchDisabled)
        {
            if (!touchingPlayer)
            {
                WouldHaveCaught++;
                Debug.Log($"[Chaser] TEST: {name} would have caught the player (x{WouldHaveCaught})", this);
            }
            touchingPlayer = true;
        }
        else if (distance > move.catchDistance * 1.5f)
        {
            touchingPlayer = false;
        }
        if (touching && !CatchDisabled)
        {
            // caught stops all later movement; the attack animation and the Caught event fire
            // once, on this frame.
            caught = true;
            UpdateSteps(false);
            GetComponent<CharacterAnimation>()?.PlayAttack();
            Caught?.Invoke();
            return;
        }

        // Standing inside the boundary: it will not cross it, so it stays out and watches.
        if (NoGoActive && InsideNoGo(player.position, 0f))
        {
            WatchFromEdge(direction);
            return;
        }

        // The intercept path takes over completely, so respawn, the lag clamp and herding never
        // run while an interceptor is set.
        if (intercept != null)
        {
            // False while the player is safe, so the chaser closes in showing animation phase 0.
            interceptorActive = !playerSafe;
            Vector3 position = ApplyNoGo(ApplyWard(InterceptMove(distance, direction, playerSafe)));
            Snap(position);
            if (heading != Vector3.zero)
            {
                transform.rotation = Quaternion.LookRotation(heading, Vector3.up);
            }
            UpdateSteps(Mathf.Abs(currentSpeed) > 0.5f);
            return;
        }

        // Too far behind: move back in behind the player.
        if (respawnBeyond > 0f && distance > respawnBeyond)
        {
            RespawnBehind();
            return;
        }

        Vector3 position2 = transform.position;
        // maxLag of 0 disables the clamp; otherwise it is at least hiddenDistance. maxLag 20 and
        // hidden 30 give 30, so at 45 m the chaser is placed 30 m from the player.
        float maxLag = move.maxLag > 0f ? Mathf.Max(move.maxLag, hiddenDistance) : 0f;
        if (maxLag > 0f && distance > maxLag)
        {
            // The jump keeps currentSpeed as it was and points the heading at the player.
            position2 = player.position - direction * maxLag;
            heading = direction;
        }
        else
        {
            // Herding matches - and is dragged by - the player's own speed; without it the
            // chaser keeps its own pace.
            bool herding = false;
            float herdingSpeed = HerdingSpeed(distance, out herding);
            float target = herding ? herdingSpeed : move.speed;

            // Reaches the larger of the base speed and the target within accelerationTime: speed 6
            // and time 0.5 give 12 m/s². A time of 0 means the speed changes instantly.
            float acceleration = move.accelerationTime > 0f ? Mathf.Max(move.speed, target) / move.accelerationTime : float.MaxValue;
            if (IsLunging)
            {
                // A lunge picks up speed three times as fast.
                acceleration *= 3f;
            }
            // During a break the herding target can be negative, and the chaser then backs away
            // along its heading.
            currentSpeed = Mathf.MoveTowards(currentSpeed, target, acceleration * Time.deltaTime);
            heading = Vector3.RotateTowards(heading == Vector3.zero ? direction : heading, direction,
                move.turnSpeed * Mathf.Deg2Rad * Time.deltaTime, 0f);
            heading.y = 0f;
            heading.Normalize();
            position2 += heading * (currentSpeed * Time.deltaTime);
        }

        // The ward is applied before the boundary, so the boundary wins wherever the two disagree.
        Snap(ApplyNoGo(ApplyWard(position2)));
        if (heading != Vector3.zero)
        {
            transform.rotation = Quaternion.LookRotation(heading, Vector3.up);
        }
        UpdateSteps(Mathf.Abs(currentSpeed) > 0.5f);
    }

    /// <summary>A lit torch keeps a standing circle from which the chaser is kept out; a charge
    /// through it is stopped and turned aside instead - the light refusing the charge.</summary>
    private Vector3 ApplyWard(Vector3 position)
    {
        PlayerTorch torch = PlayerTorch.Instance;
        // A missing torch, or a radius of 0, means no ward.
        float radius = torch != null ? torch.WardRadius : 0f;
        if (radius <= 0f || player == null)
        {
            return position;
        }
        // A charge passes through the circle unless the torch is set to stop charges.
        if (IsCharging && !torch.WardStopsCharge)
        {
            return position;
        }
        Vector3 flat = position - player.position;
        flat.y = 0f;
        if (flat.sqrMagnitude >= radius * radius)
        {
            return position;
        }
        Vector3 outward = flat.sqrMagnitude > 0.0001f ? flat.normalized : -transform.forward;
        // A stopped charge turns outward at 30% of charge speed and goes into Recover, which then
        // brakes it: charge speed 20 leaves it drifting out at 6 m/s.
        if (IsCharging)
        {
            heading = outward;
            currentSpeed = intercept.chargeSpeed * 0.3f;
            SetInterceptState(InterceptState.Recover);
        }
        // Puts the chaser on the edge of the circle, on the side it came from.
        return player.position + outward * radius;
    }

    /// <summary>Shadow stepped into the light: swell and thin to nothing, then go.</summary>
    public void Dissolve()
    {
        // Calling it again while dissolving does not restart the effect.
        if (dissolving)
        {
            return;
        }
        dissolving = true;
        dissolveTimer = 0f;
        // The starting scale is kept so each frame scales from it and not from the last frame.
        dissolveScale = transform.localScale;
        UpdateSteps(false);
        if (steps != null)
        {
            steps.Stop();
        }
    }

    private void UpdateDissolve()
    {
        dissolveTimer += Time.deltaTime;
        const float Duration = 0.9f;
        // Over 0.9 s the width grows by 60% and the height shrinks to zero. At t = 0.5 the scale
        // is (1.3, 0.5, 1.3) times the starting scale.
        float t = Mathf.Clamp01(dissolveTimer / Duration);
        transform.localScale = new Vector3(
            dissolveScale.x * (1f + t * 0.6f),
            dissolveScale.y * (1f - t),
            dissolveScale.z * (1f + t * 0.6f));
        if (t >= 1f)
        {
            // Destroying the object also removes the X-ray marker through OnDestroy.
            Destroy(gameObject);
        }
    }

    private void Leave(float distance, Vector3 toPlayer)
    {
        safeTimer += Time.deltaTime;
        // For the first leaveDelay seconds it brakes at 20 m/s² while still facing the player.
        if (safeTimer < move.leaveDelay)
        {
            currentSpeed = Mathf.MoveTowards(currentSpeed, 0f, 20f * Time.deltaTime);
            heading = toPlayer;
            Snap(transform.position + toPlayer * (currentSpeed * Time.deltaTime));
            transform.rotation = Quaternion.LookRotation(toPlayer, Vector3.up);
            UpdateSteps(currentSpeed > 0.5f);
            return;
        }

        // It vanishes once far enough away, or after maxLeaveTime past the delay, even if it is
        // still close.
        if (distance > move.vanishDistance || safeTimer > move.leaveDelay + move.maxLeaveTime)
        {
            Destroy(gameObject);
            return;
        }

        // Turns away gradually at turnSpeed, not in one step; leaving ignores the ward and the
        // boundary.
        Vector3 away = -toPlayer;
        heading = Vector3.RotateTowards(heading == Vector3.zero ? away : heading, away,
            move.turnSpeed * Mathf.Deg2Rad * Time.deltaTime, 0f);
        heading.y = 0f;
        heading.Normalize();
        // Accelerates to leaveSpeed within half a second.
        currentSpeed = Mathf.MoveTowards(currentSpeed, move.leaveSpeed, move.leaveSpeed * 2f * Time.deltaTime);
        Snap(transform.position + heading * (currentSpeed * Time.deltaTime));
        transform.rotation = Quaternion.LookRotation(heading, Vector3.up);
        UpdateSteps(currentSpeed > 0.5f);
    }

    /// <summary>Sensible play speed plus a readable flanking pass, telegraph and committed charge.</summary>
    private Vector3 InterceptMove(float distance, Vector3 toPlayer, bool playerSafe)
    {
        Vector3 position = transform.position;
        Vector3 playerVelocity = PlayerFlatVelocity();
        interceptTimer += Time.deltaTime;

        // While the player is safe any attack is dropped and the chaser simply closes in.
        if (playerSafe)
        {
            if (interceptState != InterceptState.Approach)
            {
                SetInterceptState(InterceptState.Approach);
            }
            return Run(position, toPlayer, intercept.speed, move.turnSpeed);
        }

        Vector3 playerGoing = PlayerGoing(playerVelocity);
        // Positive when the chaser is ahead of the player along their path and negative when
        // behind. The value is taken once, at the start of the frame.
        float directChargeProgress = Vector3.Dot(position - player.position, playerGoing);
        switch (interceptState)
        {
            case InterceptState.Approach:
                // Far behind the player it flanks instead of chasing; this frame it stays where it
                // is.
                if (directChargeProgress < 0f && distance > intercept.warnDistance + 5f)
                {
                    StartFlank(position);
                    return position;
                }
                // Lead time is the chaser's time to cover the gap, capped at maxLead. Distance 30
                // at speed 10 gives 3 s; maxLead 1.5 keeps it at 1.5 s ahead of the player.
                float lead = Mathf.Min(distance / Mathf.Max(intercept.speed, 0.1f), intercept.maxLead);
                Vector3 target = player.position + playerVelocity * lead - position;
                Vector3 desired = FlatDirection(target, toPlayer);
                position = Run(position, desired, intercept.speed, move.turnSpeed);
                if (distance <= intercept.warnDistance)
                {
                    StartWarning();
                }
                return position;

            case InterceptState.Warn:
                // Brakes to a stop in about 0.15 s while turning toward the player at up to 360°
                // per second.
                currentSpeed = Mathf.MoveTowards(currentSpeed, 0f, intercept.speed / 0.15f * Time.deltaTime);
                heading = Vector3.RotateTowards(heading, toPlayer, 2f * Mathf.PI * Time.deltaTime, 0f);
                position += heading * (currentSpeed * Time.deltaTime);
                if (interceptTimer >= intercept.warnTime)
                {
                    // When the warning ends, the charge aims at where the player will be, using
                    // the charge speed for the lead.
                    float chargeLead = distance / Mathf.Max(intercept.chargeSpeed, 0.1f);
                    heading = FlatDirection(player.position + playerVelocity * chargeLead - position, toPlayer);
                    chargeTravelled = 0f;
                    SetInterceptState(InterceptState.Charge);
                }
                return position;

            case InterceptState.Charge:
                // Steering during the charge is limited to chargeTurnSpeed, so a sidestep can make
                // it miss.
                heading = Vector3.RotateTowards(heading, toPlayer,
                    intercept.chargeTurnSpeed * Mathf.Deg2Rad * Time.deltaTime, 0f);
                heading.y = 0f;
                heading.Normalize();
                // Reaches full charge speed in 0.2 s.
                currentSpeed = Mathf.MoveTowards(currentSpeed, intercept.chargeSpeed,
                    intercept.chargeSpeed / 0.2f * Time.deltaTime);
                float step = currentSpeed * Time.deltaTime;
                chargeTravelled += step;
                position += heading * step;
                Vector3 missingForward = player.position - position;
                missingForward.y = 0f;
                // The charge ends once the player is behind its heading, an overshoot, or once it
                // has run twice warnDistance.
                if (Vector3.Dot(missingForward, heading) < 0f || chargeTravelled > intercept.warnDistance * 2f)
                {
                    SetInterceptState(InterceptState.Recover);
                }
                return position;

            case InterceptState.Recover:
                // Brakes to a stop in 0.5 s and turns back toward the player at 90° per second
                // only once stopped.
                currentSpeed = Mathf.MoveTowards(currentSpeed, 0f,
                    intercept.chargeSpeed / 0.5f * Time.deltaTime);
                position += heading * (currentSpeed * Time.deltaTime);
                if (currentSpeed <= 0f)
                {
                    heading = Vector3.RotateTowards(heading, toPlayer, 0.5f * Mathf.PI * Time.deltaTime, 0f);
                }
                // After recoverTime it always flanks and never charges again straight away.
                if (interceptTimer >= intercept.recoverTime)
                {
                    StartFlank(position);
                }
                return position;

            case InterceptState.Flank:
                // Swing out to one side of, and ahead of, where the player is heading.
                Vector3 going = PlayerGoing(playerVelocity);
                Vector3 sideways = Vector3.Cross(Vector3.up, going);
                float sight = SightDistance;
                // With flankOutOfSight, both offsets grow to at least the sight distance: side 8,
                // ahead 12 and sight 25 give 25 for both.
                float side = intercept.flankOutOfSight ? Mathf.Max(intercept.flankSideDistance, sight) : intercept.flankSideDistance;
                float ahead = intercept.flankOutOfSight ? Mathf.Max(intercept.flankAheadDistance, sight) : intercept.flankAheadDistance;
                Vector3 offset = sideways * (flankSign * side) + going * ahead;

                // Far beyond the fog the chaser skips the hidden part of the path and reappears
                // just past the fog edge on its flank line.
                if (intercept.shortcutBeyondFog && hiddenDistance > 0f && distance > hiddenDistance + 10f)
                {
                    // Lands facing back along the offset, toward the player, at full speed, and
                    // attacks from Approach.
                    heading = -FlatDirection(offset, going);
                    currentSpeed = intercept.speed;
                    SetInterceptState(InterceptState.Approach);
                    // The landing spot is hiddenDistance + 5 from the player along the offset
                    // direction; Update then applies the ward and the boundary to it.
                    Vector3 landing = player.position + offset.normalized * (hiddenDistance + 5f);
                    return landing;
                }

                Vector3 flankTarget = player.position + offset;
                // Out of sight the chaser may use the faster hidden flank speed.
                float flankSpeed = distance > sight
                    ? Mathf.Max(intercept.flankSpeed, intercept.flankSpeedHidden)
                    : intercept.flankSpeed;
                position = Run(position, FlatDirection(flankTarget - position, going), flankSpeed, move.turnSpeed);
                Vector3 missingFlank = flankTarget - position;
                missingFlank.y = 0f;
                // The flank ends once the chaser is ahead by half the ahead distance, or within 3
                // m of the flank target.
                if (directChargeProgress >= ahead * 0.5f || missingFlank.sqrMagnitude < 3f * 3f)
                {
                    SetInterceptState(InterceptState.Approach);
                }
                return position;

            default:
                return position;
        }
    }

    /// <summary>
    /// With a fog distance set, sight ends 5 m past it; otherwise the interceptor's hideDistance is
    /// used.
    /// </summary>
    private float SightDistance => hiddenDistance > 0f ? hiddenDistance + 5f : intercept.hideDistance;

    private void StartFlank(Vector3 position)
    {
        // A fixed side, a random one, or otherwise the opposite of the last flank.
        switch (intercept.flankSide)
        {
            case ChaserInterceptor.FlankSide.Left:
                flankSign = -1f;
                break;
            case ChaserInterceptor.FlankSide.Right:
                flankSign = 1f;
                break;
            case ChaserInterceptor.FlankSide.Random:
                flankSign = UnityEngine.Random.value < 0.5f ? -1f : 1f;
                break;
            default:
                // With no fixed side, each flank goes to the opposite side of the last one;
                // flankSign starts at +1.
                flankSign = -flankSign;
                break;
        }
        SetInterceptState(InterceptState.Flank);
    }

    private Vector3 PlayerGoing(Vector3 playerVelocity)
    {
        // Velocity counts only above 1 m/s; otherwise the player's facing is used, and world
        // forward if that is vertical.
        return FlatDirection(playerVelocity.sqrMagnitude > 1f ? playerVelocity : player.forward, Vector3.forward);
    }

    private void StartWarning()
    {
        SetInterceptState(InterceptState.Warn);
        // The warning state is entered even when there is no sound to play.
        if (fxSource != null && intercept.warnSound != null)
        {
            warnCut.Play(fxSource, intercept.warnSound, intercept.warnStart, intercept.warnLength, intercept.warnFadeOut,
                intercept.warnVolume * GameSettings.EffectsVolume);
        }
    }

    private readonly SoundCut voiceCut = new SoundCut();
    private readonly SoundCut warnCut = new SoundCut();

    /// <summary>Plays clip beginning at start, optionally stopped after length (0 = to the end).</summary>
    private sealed class SoundCut
    {
        /// <summary>
        /// Tracks one source at a time; stopAt below 0 means nothing is playing.
        /// </summary>
        private AudioSource source;
        private float stopAt = -1f, fade, volume;

        public float Play(AudioSource target, AudioClip clip, float start, float length, float fadeOut, float baseVolume)
        {
            source = target;
            // Keeps the start 0.05 s short of the clip's end.
            start = Mathf.Clamp(start, 0f, Mathf.Max(0f, clip.length - 0.05f));
            float available = clip.length - start;
            if (length > 0f)
            {
                available = Mathf.Min(length, available);
            }
            source.Stop();
            source.clip = clip;
            source.loop = false;
            source.volume = volume = baseVolume;
            source.time = start;
            source.Play();
            // The fade cannot be longer than what plays. A 4 s clip with start 1, length 0 and
            // fade 0.5 plays for 3 s and fades over the last 0.5 s.
            fade = Mathf.Min(fadeOut, available);
            stopAt = Time.time + available;
            return available;
        }

        public void Tick()
        {
            if (source == null || stopAt < 0f)
            {
                return;
            }
            float left = stopAt - Time.time;
            if (left <= 0f)
            {
                source.Stop();
                stopAt = -1f;
                return;
            }
            // Linear fade: with 0.25 s left of a 0.5 s fade, the volume is half.
            source.volume = fade > 0f && left < fade ? volume * left / fade : volume;
        }
    }

    private void SetInterceptState(InterceptState state)
    {
        interceptState = state;
        // Resetting the timer here is what lets every state measure its duration from entry.
        interceptTimer = 0f;
    }

    private Vector3 Run(Vector3 position, Vector3 direction, float speed, float turnSpeed)
    {
        // Reaches speed within accelerationTime, with 0 meaning instant. It writes currentSpeed
        // and heading but returns the new position without moving the transform.
        float acceleration = move.accelerationTime > 0f ? Mathf.Max(speed, 0.1f) / move.accelerationTime : float.MaxValue;
        currentSpeed = Mathf.MoveTowards(currentSpeed, speed, acceleration * Time.deltaTime);
        // Turning is limited to turnSpeed degrees per second.
        heading = Vector3.RotateTowards(heading == Vector3.zero ? direction : heading, direction,
            turnSpeed * Mathf.Deg2Rad * Time.deltaTime, 0f);
        heading.y = 0f;
        heading.Normalize();
        return position + heading * (currentSpeed * Time.deltaTime);
    }

    private Vector3 PlayerFlatVelocity()
    {
        if (playerBody == null)
        {
            return Vector3.zero;
        }
        Vector3 velocity = playerBody.linearVelocity;
        velocity.y = 0f;
        return velocity;
    }

    private static Vector3 FlatDirection(Vector3 v, Vector3 fallback)
    {
        v.y = 0f;
        // Vectors shorter than 0.01 count as zero and give the fallback.
        return v.sqrMagnitude > 0.0001f ? v.normalized : fallback;
    }

    /// <summary>
    /// The speed to record this frame when herding, keeping the chaser roughly
    /// keepDistance behind the player: it matches the player's speed while at the
    /// right distance and closes or drops back with the gap. Unpredictable breaks add
    /// slack and may make it step backward. After the player has stood still for
    /// standingTime, or the torch is out, it lunges.
    /// </summary>
    private float HerdingSpeed(float distance, out bool active)
    {
        PlayerTorch torch = PlayerTorch.Instance;
        // With the torch out and ChaseWhenTorchOut on, it lunges even without herding settings,
        // always at least 2.5 m/s faster than the player.
        if (ChaseWhenTorchOut && torch != null && !torch.IsLit)
        {
            active = true;
            IsLunging = true;
            return Mathf.Max(herding != null ? herding.lungeSpeed : move.speed, PlayerFlatVelocity().magnitude + 2.5f);
        }

        active = herding != null && herding.enabled;
        if (!active)
        {
            IsLunging = false;
            return 0f;
        }
        float playerSpeed = 0f;
        if (playerBody != null)
        {
            Vector3 v = playerBody.linearVelocity;
            playerSpeed = new Vector2(v.x, v.z).magnitude;
        }

        // Break timers advance only here, so they stand still while this method is not reached.
        UpdateBreaks();
        bool breaking = IsOnBreak;

        standingTimer = playerSpeed < herding.standingSpeed ? standingTimer + Time.deltaTime : 0f;
        // No lunge happens during a break.
        IsLunging = !breaking && standingTimer >= herding.standingTime;
        // While the ward is active, the torch replaces the standing rule, breaks included: it
        // lunges after the torch has been out for 1 s.
        if (PlayerTorch.WardActive)
        {
            torchOutFor = torch == null || !torch.IsLit ? torchOutFor + Time.deltaTime : 0f;
            IsLunging = torchOutFor >= 1f;
        }
        if (IsLunging)
        {
            return herding.lungeSpeed;
        }

        // A break widens the gap to keep by extraDistance.
        float distanceTarget = herding.keepDistance + (breaking ? breaks.extraDistance : 0f);

        // Never lets the boundary fall between the player and a chaser that pulled out early.
        if (torch != null && torch.WardRadius > 0f)
        {
            // The gap to keep is at least 1.5 m beyond the ward radius.
            distanceTarget = Mathf.Max(distanceTarget, torch.WardRadius + 1.5f);
        }
        // Closes in or drops back in proportion to the error. Player at 4 m/s, gap 12, target 10
        // and rate 0.5 give 5 m/s; a gap of 8 gives 3 m/s.
        float speed = playerSpeed + (distance - distanceTarget) * herding.catchUpRate;
        if (herdingLag != null && herdingLag.enabled && !breaking && distance >= herding.keepDistance)
        {
            // Holds back when well clear, closes back toward the player once it has given
            // enough space - so the gap still stays bounded instead of drifting apart.
            float closeBack = Mathf.Max(herdingLag.maxBehind, herding.keepDistance);
            // With keep 10, maxBehind 25, player at 4 m/s and factor 0.8: at 15 m it runs 3.2 m/s
            // and falls back; at 27 m it runs 4 + 2 × 0.5 = 5 m/s.
            speed = distance > closeBack ? playerSpeed + (distance - closeBack) * herding.catchUpRate : playerSpeed * herdingLag.speedFactor;
        }
        // Only during a break can the speed go negative, down to -retreatSpeed.
        float floor = breaking ? -breaks.retreatSpeed : 0f;
        // A negative maxSpeed is treated as 0.
        return Mathf.Clamp(speed, floor, Mathf.Max(herding.maxSpeed, 0f));
    }

    private void UpdateSteps(bool moving)
    {
        // The animation speed goes to 0 whenever the chaser is reported as not moving, even if
        // currentSpeed is not yet 0.
        AnimationSpeed = moving ? Mathf.Abs(currentSpeed) : 0f;
        if (steps == null)
        {
            return;
        }
        float target = moving ? stepsVolume * GameSettings.EffectsVolume : 0f;
        // Fades by up to 2 volume units per second, so full volume takes about half a second.
        steps.volume = Mathf.MoveTowards(steps.volume, target, Time.deltaTime * 2f);
        // Loops by hand: it jumps back to the start 0.02 s before the end, or when playback is
        // before the start.
        if (steps.time >= stepsEnd - 0.02f || steps.time < stepsStart)
        {
            steps.time = stepsStart;
        }
    }

    private Vector3 FlatDirectionToPlayer()
    {
        if (player == null)
        {
            return Vector3.zero;
        }
        Vector3 dir = player.position - transform.position;
        dir.y = 0f;
        // Returns zero when on top of the player, so callers leave the rotation alone.
        return dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.zero;
    }

    private void Snap(Vector3 position)
    {
        // The height always comes from the ground; heightOffset lifts the chaser above it.
        position.y = GroundHeight(position) + heightOffset;
        transform.position = position;
    }

    private float GroundHeight(Vector3 position)
    {
        // While the chunk world is generating, its height function is used, with no physics query.
        if (world != null && world.isActiveAndEnabled && world.IsGenerating)
        {
            return world.GetHeight(position.x, position.z);
        }
        // Otherwise the ground is read directly with a downward ray.
        // RaycastAll instead of Raycast: the chaser's own collider, or the player's body it is
        // chasing, may be overlapped and Raycast would hit that first.
        float best = float.NegativeInfinity;
        // Casts from 50 m above the point, 200 m down, through all layers, ignoring triggers.
        foreach (RaycastHit hit in Physics.RaycastAll(new Vector3(position.x, position.y + 50f, position.z), Vector3.down, 200f,
            ~0, QueryTriggerInteraction.Ignore))
        {
            if (hit.transform.IsChildOf(transform) || (player != null && hit.transform.IsChildOf(player)))
            {
                continue;
            }
            // Takes the highest hit, so the top surface is used when colliders are stacked.
            if (hit.point.y > best)
            {
                best = hit.point.y;
            }
        }
        // If nothing is hit, the chaser keeps its current ground height instead of falling.
        return float.IsNegativeInfinity(best) ? transform.position.y - heightOffset : best;
    }

    /// <summary>
    /// Normal cycle: Approach, Warn, Charge, Recover, Flank, then back to Approach. Approach can go
    /// straight to Flank, and the ward or the boundary can cut a charge short into Recover.
    /// </summary>
    private enum InterceptState
    {
        Approach = 0,
        Warn = 1,
        Charge = 2,
        Recover = 3,
        Flank = 4,
    }
}
