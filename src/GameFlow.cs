/*
 * Runs one level as a state machine over Stage. Update advances the timed stages by stageTimer,
 * which SetStage resets to zero. The static SafeZone events and the world's SafeZoneSpawned event
 * switch stages when the player enters, leaves or outlasts a zone. Every pursuer is made by
 * SpawnChaser and kept in one shared list, and its Caught event leads into a single guarded
 * game-over handler. Two 2D AudioSources made in Awake carry the scream and the chase music, which
 * UpdateChaseMusic loops and fades each frame. In stage 4, firepits and then the signal fire are
 * placed along a stored path while the fog thickens until dawn.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// The level story as a chain of stages:
/// stage 1 — the player walks to the first safe zone.
/// Stage 2 — after leaving it, the nature sounds fade out, then silence, the witch scream and silence again;
/// then a pursuer chases the player until the next safe zone appears. If that zone's fire goes out,
/// the pursuer comes back.
/// Stage 3 — leaving the second zone: calm with forest sounds, then a herder from behind and an
/// interceptor from ahead, until the third zone appears.
/// Stage 4 — leaving the third zone: thicker fog, witch screams that drain the torch, cold firepits
/// that are lit one by one.
/// Finale — the signal fire is lit by holding E while shadows come from all sides; its light burns
/// the pursuers away, dawn comes and the ending screen opens.
/// The chase music plays during the chases and fades out when a zone is reached.
/// Exposes world-events; the UnityEvents below are for inspector hookups.
/// </summary>
public class GameFlow : MonoBehaviour
{
    /// <summary>
    /// Stages are only ever compared for equality, never by order, so their declared order has no
    /// effect on the code. InStage4 lists which of them count as stage 4.
    /// </summary>
    public enum Stage
    {
        Learning,        // the player runs to the first safe zone
        AtFirstZone,     // the player is in the first safe zone
        NatureFading,    // nature sounds are fading out (a delay after leaving the zone)
        Silence,         // absolute silence
        WitchScream,     // the scream is playing
        /// <summary>
        /// The pause of silenceAfterScream seconds between the end of the scream and the first
        /// pursuer.
        /// </summary>
        SilenceBeforeChase,
        Chase,           // the pursuit (stage 2)
        RunToNextZone,   // the player runs to the next safe zone
        AtSecondZone,    // the player is in the next safe zone (pursuer 1 waits outside)
        FireOut,         // that zone's fire is out — the pursuer comes for the player
        Stage3Calm,      // stage 3 start: quiet walk in the new zone (forest sounds)
        Stage3Chase,     // stage 3: a pursuer comes from behind / ahead
        RunToThirdZone,  // the player runs to the third safe zone
        AtThirdZone,     // the player is in the third safe zone
        ThirdFireOut,    // the third zone's fire is out — the pursuer comes for the player
        Stage4,          // stage 4: the fire in the hand — firepits and the signal fire
        AtFirepit,       // the player lit a firepit and waits out the wanderer
        FinaleRun,       // the signal fire is far away — run to it
        FinaleHold,      // lighting the signal fire with E, shadows come at the player
        DawnEnding       // the signal fire is lit — light burns away the forest, dawn
    }

    /// <summary>
    /// Starts at Learning, the enum's default value. Only SetStage writes it, and SetStage also
    /// resets stageTimer.
    /// </summary>
    public Stage CurrentStage { get; private set; }

    // ------------------------------------------------------------------ inspector

    [Header("References (found automatically if empty)")]
    [SerializeField] private Transform player;
    /// <summary>
    /// When this is null or disabled, story zones are placed by hand in TrySpawnStoryZone, and
    /// ground height comes from raycasts in GroundUnder.
    /// </summary>
    [SerializeField] private ChunkWorld world;
    [Tooltip("Nature sounds / music that go quiet in stage 2.")]
    [SerializeField] private BackgroundMusic natureSounds;

    /// <summary>
    /// With the defaults, the first pursuer appears about 47 s after the first zone is lost: 10 s
    /// of nature plus a 3 s fade, 10 s of silence, a 4 s scream, then 20 s of silence.
    /// </summary>
    [Header("Stage 2: leaving the first safe zone")]
    [Tooltip("How far from the first zone's edge the player must go for it to count as left behind (\"lost\"), meters. 0 = as soon as they step out of it.")]
    [SerializeField, Min(0f)] private float zoneLostDistance = 20f;
    [Tooltip("Nature sounds keep playing this many seconds after the zone is lost.")]
    [SerializeField, Min(0f)] private float natureKeepTime = 10f;
    [Tooltip("Seconds for nature sounds to fade to silence.")]
    [SerializeField, Min(0f)] private float natureFadeTime = 3f;
    [Tooltip("Seconds the player walks in full silence after nature has gone quiet (before the scream).")]
    [SerializeField, Min(0f)] private float silenceTime = 10f;

    [Header("Stage 2: witch scream")]
    [SerializeField] private AudioClip witchScream;
    [SerializeField, Range(0f, 1f)] private float screamVolume = 1f;
    [Tooltip("Play the scream from this second of the clip.")]
    [SerializeField, Min(0f)] private float screamStart = 0f;
    [Tooltip("How many seconds of the scream to play. 0 = the whole clip.")]
    [SerializeField, Min(0f)] private float screamLength = 4f;
    [Tooltip("Seconds of fade-out at the end of the scream.")]
    [SerializeField, Min(0f)] private float screamFadeOut = 1.2f;

    [Tooltip("Seconds of silence after the scream has finished, before the chase.")]
    [SerializeField, Min(0f)] private float silenceAfterScream = 20f;

    [Header("Stage 2: chase")]
    [Tooltip("Model of the pursuer. Empty = dark capsule placeholder.")]
    [SerializeField] private GameObject chaserPrefab;
    [Tooltip("Red pursuer model. Empty = use Chaser Prefab or the placeholder.")]
    [SerializeField] private GameObject redMonsterPrefab;
    [Tooltip("Blue interceptor model. Empty = use Chaser Prefab or the placeholder.")]
    [SerializeField] private GameObject blueMonsterPrefab;
    [Tooltip("Overrides the controller on the red monster prefab when assigned.")]
    [SerializeField] private RuntimeAnimatorController redMonsterController;
    [Tooltip("Overrides the controller on the blue monster prefab when assigned.")]
    [SerializeField] private RuntimeAnimatorController blueMonsterController;
    [SerializeField, Min(0.01f)] private float redMonsterScale = 1f;
    [SerializeField, Min(0.01f)] private float blueMonsterScale = 1f;
    [Header("Fallback clips (used when no Animator Controller is assigned)")]
    [SerializeField] private MonsterAnimationSettings redMonsterAnimations = new MonsterAnimationSettings();
    [SerializeField] private MonsterAnimationSettings blueMonsterAnimations = new MonsterAnimationSettings();
    [Tooltip("Seconds of chase before the next safe zone appears ahead.")]
    [SerializeField, Min(0f)] private float chaseTime = 35f;
    [Tooltip("Color of the placeholder capsule of the herder (stage 2 pursuer and stage 3 pursuer 1).")]
    [SerializeField] private Color herderColor = new Color(0.55f, 0.06f, 0.05f);
    [Tooltip("Color of the placeholder capsule of the stage 3 interceptor (comes from ahead).")]
    [SerializeField] private Color interceptorColor = new Color(0.10f, 0.25f, 0.65f);
    [Tooltip("Self-glow of the placeholder capsules, so their color is seen at night. 0 = none.")]
    [SerializeField, Range(0f, 2f)] private float placeholderGlow = 0.6f;
    [Tooltip("On = appear just beyond the fog, distance is calculated from fog density, run speed and Start Delay (see the Console when the chase starts). Off = use Chaser Spawn Distance.")]
    [SerializeField] private bool chaserSpawnBeyondFog = true;
    [Tooltip("Extra meters on top of the calculated beyond-fog distance.")]
    [SerializeField, Min(0f)] private float chaserFogMargin = 5f;
    [Tooltip("How far from the player it appears, meters (only when Spawn Beyond Fog is off).")]
    [SerializeField, Min(0f)] private float chaserSpawnDistance = 35f;
    [Tooltip("Where the pursuer appears relative to where the player is looking (stage 2).")]
    [SerializeField] private ChaserSpawnSide chaserSpawnSide;
    [Tooltip("Random turn of the spawn point left/right, degrees (0 = exactly on that side).")]
    [SerializeField, Range(0f, 90f)] private float chaserSpawnSpread = 15f;

    [Tooltip("How the pursuers move (all stages). Can be changed during Play — applies at once.")]
    [SerializeField] private ChaserMovement chaserMovement = new ChaserMovement();

    [Tooltip("Sounds the pursuers make when they get close (growls). Drag clips into Lines → Clip.")]
    [SerializeField] private ChaserVoice chaserVoice = new ChaserVoice();

    [Tooltip("Stage 2: while the torch burns, the pursuer keeps a few meters behind a moving player. It lunges when the torch goes out or the player stands still. Can be changed during Play.")]
    [SerializeField] private ChaserHerding stage2Herding = new ChaserHerding();

    [Header("Chase music")]
    [Tooltip("Optional looping music during the chase (e.g. Assets/_Assets/Sounds/1минстрашные звку.mp3). Empty = none.")]
    [SerializeField] private AudioClip chaseMusic;
    [SerializeField, Range(0f, 1f)] private float chaseMusicVolume = 0.6f;
    [Tooltip("Chase music plays from this second...")]
    [SerializeField, Min(0f)] private float chaseMusicStart = 18f;
    [Tooltip("...to this second, then loops back to the start. 0 = to the end of the clip.")]
    [SerializeField, Min(0f)] private float chaseMusicEnd = 57f;
    [Tooltip("Footsteps of the pursuer (looping, 3D — comes from it). Empty = silent.")]
    [SerializeField] private AudioClip chaserSteps;
    [SerializeField, Range(0f, 1f)] private float chaserStepsVolume = 1f;
    [Tooltip("Closer than this the steps are at full volume, meters.")]
    [SerializeField, Min(0.1f)] private float chaserStepsFullDistance = 3f;
    [Tooltip("Farther than this the steps are silent, meters.")]
    [SerializeField, Min(0.2f)] private float chaserStepsHearDistance = 35f;
    [Tooltip("Steps loop only the part of the clip from this second...")]
    [SerializeField, Min(0f)] private float chaserStepsStart = 0f;
    [Tooltip("...to this second. 0 = to the end of the clip.")]
    [SerializeField, Min(0f)] private float chaserStepsEnd = 0f;
    [Tooltip("Seconds for the chase music to fade out after reaching the zone.")]
    [SerializeField, Min(0f)] private float chaseMusicFadeOut = 3f;

    [Header("Stage 3: after leaving the second zone")]
    [Tooltip("Seconds for the forest sounds to come back when the player leaves the second zone.")]
    [SerializeField, Min(0f)] private float stage3NatureFadeIn = 2f;
    [Tooltip("Seconds of calm (forest sounds) before the chase starts.")]
    [SerializeField, Min(0f)] private float stage3CalmTime = 10f;
    [Tooltip("Fade the forest sounds out when the chase starts. Off = they keep playing under the chase music.")]
    [SerializeField] private bool stage3NatureOffOnChase = true;
    [Tooltip("Pursuer 1 (herder) comes from behind and drives the player like in stage 2 (uses Stage 2 Herding).")]
    [SerializeField] private bool stage3Herder = true;
    [Tooltip("Stage 3 only: the herder runs a little slower than the player and slowly falls behind (up to Max Behind).")]
    [SerializeField] private ChaserHerdingLag stage3HerderLag = new ChaserHerdingLag();
    [Tooltip("Stage 3 only: now and then the herder backs off for a couple of seconds, then comes back.")]
    [SerializeField] private ChaserHerdingBreaks stage3HerderBreaks = new ChaserHerdingBreaks();
    [Tooltip("Pursuer 2 (interceptor) comes from ahead and tries to cut the player off. Before each charge it stops and roars: turn or sidestep then and it misses. Can be changed during Play.")]
    [SerializeField] private bool stage3UseInterceptor = true;
    /// <summary>
    /// Stage 4 reuses this same settings object for its interceptor.
    /// </summary>
    [SerializeField] private ChaserInterceptor stage3Interceptor = new ChaserInterceptor();
    [Tooltip("Seconds of chase before the third safe zone appears ahead.")]
    [SerializeField, Min(0f)] private float stage3ChaseTime = 35f;

    [Header("Events (hook anything here in the inspector)")]
    [SerializeField] private UnityEvent onFirstZoneReached;
    [SerializeField] private UnityEvent onFirstZoneLost;
    [SerializeField] private UnityEvent onNatureSilent;
    [SerializeField] private UnityEvent onSilenceEnded;
    [SerializeField] private UnityEvent onChaseStarted;
    [SerializeField] private UnityEvent onNextZoneAppeared;
    [Tooltip("The player reached the next zone (the pursuer now waits outside the firelight).")]
    [SerializeField] private UnityEvent onChaseEnded;
    [Tooltip("The next zone's fire went out — the pursuer comes for the player.")]
    [SerializeField] private UnityEvent onSecondFireOut;
    [Tooltip("The player left the second zone — stage 3 begins.")]
    [SerializeField] private UnityEvent onStage3Started;
    [SerializeField] private UnityEvent onStage3ChaseStarted;
    [SerializeField] private UnityEvent onThirdZoneAppeared;
    [SerializeField] private UnityEvent onThirdZoneReached;
    [SerializeField] private UnityEvent onThirdFireOut;
    [Tooltip("A pursuer reached the player (the game over screen opens by itself; hook extra things here).")]
    [SerializeField] private UnityEvent onPlayerCaught;
    /// <summary>
    /// Set by the first Caught from any pursuer. Later catches are ignored until it is cleared.
    /// </summary>
    private bool caughtFired;

    /// <summary>
    /// Code-side twin of onPlayerCaught. It is raised right after the inspector event.
    /// </summary>
    public event System.Action PlayerCaught;

    [Header("Debug")]
    [Tooltip("Write stage changes to the Console.")]
    [SerializeField] private bool logStages = true;

    // ------------------------------------------------------------------ runtime

    private SafeZone firstZone;
    /// <summary>
    /// Taken by OnZoneSpawned from the first zone that appears during Chase. It stays until a debug
    /// start clears it.
    /// </summary>
    private SafeZone secondZone;
    /// <summary>
    /// Taken by OnZoneSpawned from the first zone that appears during Stage3Chase.
    /// </summary>
    private SafeZone thirdZone;
    /// <summary>
    /// Shared by every stage. Entries become null once Unity destroys a pursuer, so the code drops
    /// nulls with RemoveAll before it counts.
    /// </summary>
    private readonly List<Chaser> chasers = new List<Chaser>();
    /// <summary>
    /// Makes sure the world-less fallback in Learning places only one zone.
    /// </summary>
    private bool firstZonePlaced;
    /// <summary>
    /// Seconds since the last SetStage. Every timed stage in Update and the stage 4 chase delay
    /// compare against it.
    /// </summary>
    private float stageTimer;
    /// <summary>
    /// One non-looping 2D source, shared by the stage 2 scream and the stage 4 witch screams. A new
    /// scream therefore cuts off any scream still playing.
    /// </summary>
    private AudioSource screamSource;
    /// <summary>
    /// Created looping. StartChaseMusic then switches the loop off whenever a manual loop end is
    /// set.
    /// </summary>
    private AudioSource chaseSource;
    /// <summary>
    /// While true, UpdateChaseMusic lowers the volume each frame instead of resetting it to the
    /// settings level.
    /// </summary>
    private bool fadingChaseMusic;

    [Header("Stage 4 / finale events")]
    [SerializeField] private UnityEvent onStage4Started;
    [SerializeField] private UnityEvent onFirepitLit;
    [SerializeField] private UnityEvent onPyreAppeared;
    [SerializeField] private UnityEvent onFinaleStarted;
    [SerializeField] private UnityEvent onPyreLit;
    [SerializeField] private UnityEvent onEnding;

    [Header("Stage 4: fire in the hand")]
    [Tooltip("How many cold firepits must be lit before the signal fire appears.")]
    [SerializeField, Range(1, 6)] private int stage4Firepits = 3;
    [Tooltip("How far ahead a firepit appears, meters (beyond the fog — find it by its faint glow).")]
    [SerializeField, Min(10f)] private float firepitDistance = 90f;
    [Tooltip("Random turn of the firepit's place left/right from the look direction, degrees.")]
    [SerializeField, Range(0f, 90f)] private float firepitSpread = 35f;
    [Tooltip("The player must be this close to light a firepit, meters.")]
    [SerializeField, Min(0.5f)] private float firepitReach = 3f;
    [Tooltip("A lit firepit is a safe zone of this radius, meters...")]
    [SerializeField, Min(1f)] private float firepitZoneRadius = 6f;
    [Tooltip("...for this many seconds, then it dies down.")]
    [SerializeField, Min(1f)] private float firepitBurnTime = 20f;
    [Tooltip("Fog gets this many times thicker in stage 4.")]
    [SerializeField, Range(1f, 3f)] private float stage4FogMultiplier = 1.4f;
    [Tooltip("Seconds without pursuers after leaving a zone (and at the start of stage 4).")]
    [SerializeField, Min(0f)] private float stage4ChaseDelay = 6f;
    [SerializeField] private bool stage4Herder = true;
    [Tooltip("Stage 4 herder (also the finale's shadows): slower than in stage 2/3. Can be changed during Play.")]
    [SerializeField] private ChaserHerding stage4Herding = new ChaserHerding { keepDistance = 10f, catchUpRate = 0.5f, maxSpeed = 7.5f };
    [Tooltip("Stage 4 herder runs this much slower than the player, so it slowly falls behind.")]
    [SerializeField] private ChaserHerdingLag stage4HerderLag = new ChaserHerdingLag { speedFactor = 0.85f, maxBehind = 100f };
    [Tooltip("When the stage 4 herder falls farther behind than this, it just reappears closer behind the player, meters.")]
    [SerializeField, Min(5f)] private float stage4RespawnBeyond = 35f;
    [Tooltip("...this far behind the player (in the dark, outside the torch light), meters.")]
    [SerializeField, Min(2f)] private float stage4RespawnAt = 22f;
    [Tooltip("Uses the Stage 3 Interceptor settings.")]
    [SerializeField] private bool stage4Interceptor = true;

    [Header("Stage 4: the witch")]
    [Tooltip("Seconds between the witch's screams (random). Uses the Witch Scream clip and its cut.")]
    [SerializeField] private Vector2 witchInterval = new Vector2(25f, 40f);
    [Tooltip("Part of the torch fuel each scream takes (0..1).")]
    [SerializeField, Range(0f, 1f)] private float witchDrain = 0.15f;
    [SerializeField, Range(0f, 1f)] private float witchVolume = 0.6f;

    [Header("Finale: the signal fire")]
    [Tooltip("How far ahead the signal fire appears, meters.")]
    [SerializeField, Min(10f)] private float pyreDistance = 90f;
    [Tooltip("Radius of the empty field around it (trees and bushes removed), meters. Pursuers never step onto the field: they stay at the forest edge and watch.")]
    [SerializeField, Min(4f)] private float pyreClearing = 60f;
    [Tooltip("Seconds of holding E to light it.")]
    [SerializeField, Min(0.5f)] private float pyreHoldTime = 8f;
    /// <summary>
    /// Together with the hold time and reach, this goes unchanged to SignalPyre.Init.
    /// </summary>
    [Tooltip("Progress lost per second while E is not held (0..1).")]
    [SerializeField, Range(0f, 1f)] private float pyreLossPerSecond = 0.15f;
    [SerializeField, Min(1f)] private float pyreReach = 4.5f;
    [Tooltip("Extra pursuers (herders) that come from all sides when the lighting starts.")]
    [SerializeField, Range(0, 8)] private int finaleShadows = 3;
    [Tooltip("The torch burns this many times faster while lighting the signal fire.")]
    [SerializeField, Range(1f, 5f)] private float finaleBurnRate = 2f;
    [Tooltip("Seconds between the witch's screams during the finale.")]
    [SerializeField] private Vector2 finaleWitchInterval = new Vector2(10f, 16f);
    [Tooltip("Speed of the light wave that burns the pursuers away, m/s.")]
    [SerializeField, Min(1f)] private float lightWaveSpeed = 30f;
    [Tooltip("Show where to run (a dot over the next firepit / the signal fire, an arrow at the screen edge).")]
    [SerializeField] private bool showGoalMarker = true;
    [Tooltip("Seconds of sunrise before the ending screen.")]
    [SerializeField, Min(0f)] private float endingDelay = 14f;

    /// <summary>
    /// Reset to 0 in BeginStage4 and raised by each lit pit. The debug finale sets it straight to
    /// stage4Firepits.
    /// </summary>
    private int firepitsLit;
    private Firepit currentPit;
    /// <summary>
    /// The SafeZone added to the most recently lit pit. Leaving it or its expiry ends AtFirepit
    /// through LeavePit.
    /// </summary>
    private SafeZone pitZone;
    private SignalPyre pyre;
    private float witchTimer;
    /// <summary>
    /// The Time.time at which the current witch scream is cut, or -1 when none is due. Setting it
    /// to 0 cuts a playing scream on the next frame.
    /// </summary>
    private float witchStopAt = -1f;
    /// <summary>
    /// The fog density captured at the start of stage 4. It is the base both for the thicker target
    /// and for the easing speed.
    /// </summary>
    private float nightFogDensity;
    /// <summary>
    /// While above 0, UpdateStage4 eases the fog toward it. OnPyreLit sets it to 0, and outside
    /// stage 4 the easing does not run at all.
    /// </summary>
    private float fogTarget;
    private Dawn dawn;
    private EndingScreen ending;
    private GoalMarker marker;
    /// <summary>
    /// Start point and heading from which the next firepit or the signal fire is placed. Each lit
    /// pit moves and turns them.
    /// </summary>
    private Vector3 pathFrom;
    private Vector3 pathDirection;

    private void Awake()
    {
        // Missing references are searched for once here. Because Awake runs before OnEnable, a
        // world found here is the one whose event gets subscribed.
        if (player == null)
        {
            var movement = FindAnyObjectByType<PlayerMovement>();
            if (movement != null) player = movement.transform;
        }
        if (world == null) world = FindAnyObjectByType<ChunkWorld>();
        if (natureSounds == null) natureSounds = FindAnyObjectByType<BackgroundMusic>();
        // The sources are created before any handler can fire, so later code uses screamSource and
        // chaseSource without null checks.
        screamSource = CreateSource(false);
        chaseSource = CreateSource(true);
        // The game-over screen and chase feedback are added to this object only when none exists
        // in the scene.
        if (FindAnyObjectByType<GameOverScreen>() == null) gameObject.AddComponent<GameOverScreen>();
        if (FindAnyObjectByType<ChaseFeedback>() == null) gameObject.AddComponent<ChaseFeedback>();
    }

    private void OnEnable()
    {
        // These SafeZone events are static, so every zone reports here and each handler decides by
        // stage and by zone reference.
        SafeZone.PlayerEntered += OnZoneEntered;
        SafeZone.PlayerExited += OnZoneExited;
        SafeZone.Expired += OnZoneExpired;
        // Zones that TrySpawnStoryZone places by hand are registered through a direct
        // OnZoneSpawned call instead of this event.
        if (world != null) world.SafeZoneSpawned += OnZoneSpawned;
    }

    private void OnDisable()
    {
        // Mirrors OnEnable, so the static events stop calling a disabled GameFlow.
        SafeZone.PlayerEntered -= OnZoneEntered;
        SafeZone.PlayerExited -= OnZoneExited;
        SafeZone.Expired -= OnZoneExpired;
        if (world != null) world.SafeZoneSpawned -= OnZoneSpawned;
    }

    private void OnZoneEntered(SafeZone zone)
    {
        // In Learning, any zone entered becomes the first zone. Later stages react only to the
        // zone they stored.
        if (CurrentStage == Stage.Learning)
        {
            firstZone = zone;
            // From here on, new zones come only from story placement.
            if (world != null) world.AutoSpawnSafeZones = false;
            SetStage(Stage.AtFirstZone);
            onFirstZoneReached?.Invoke();
        }
        else if (CurrentStage == Stage.RunToNextZone && zone == secondZone)
        {
            // The pursuers are left in place and only the music fades, so they wait outside. A
            // fire-out can then resume with them.
            FadeOutChaseMusic();
            SetStage(Stage.AtSecondZone);
            onChaseEnded?.Invoke();
        }
        else if (CurrentStage == Stage.RunToThirdZone && zone == thirdZone)
        {
            FadeOutChaseMusic();
            SetStage(Stage.AtThirdZone);
            onThirdZoneReached?.Invoke();
        }
    }

    private void OnZoneExited(SafeZone zone)
    {
        // The stage 4 checks run first, because leaving the third zone or a lit pit is handled
        // there.
        if (Stage4ZoneExited(zone)) return;
        // Stage 3 starts when the player leaves the second zone, whether or not its fire is still
        // burning.
        if (zone != secondZone || (CurrentStage != Stage.AtSecondZone && CurrentStage != Stage.FireOut)) return;
        // The stage 2 pursuers are destroyed, so stage 3 starts from a calm walk with no one
        // following.
        RemoveChasers();
        FadeOutChaseMusic();
        if (natureSounds != null) natureSounds.FadeIn(stage3NatureFadeIn);
        SetStage(Stage.Stage3Calm);
        onStage3Started?.Invoke();
    }

    private void OnZoneExpired(SafeZone zone)
    {
        // A zone expires when its fire goes out. Pit zones are handled by the stage 4 check before
        // this.
        if (Stage4ZoneExpired(zone)) return;
        if (zone == secondZone && CurrentStage == Stage.AtSecondZone)
        {
            SetStage(Stage.FireOut);
            onSecondFireOut?.Invoke();
            // ResumeChase restarts only the music when stage 2 pursuers are still alive. If none
            // are left, it spawns a new one.
            ResumeChase(() => StartChase(1, Stage2Herding));
        }
        else if (zone == thirdZone && CurrentStage == Stage.AtThirdZone)
        {
            SetStage(Stage.ThirdFireOut);
            onThirdFireOut?.Invoke();
            // If no pursuers survive, a full stage 3 pair is spawned: a herder from behind and an
            // interceptor from ahead.
            ResumeChase(StartStage3Chase);
        }
    }

    private void OnZoneSpawned(SafeZone zone)
    {
        // The first zone that appears during the matching chase is claimed. Zones appearing in
        // other stages are ignored.
        if (CurrentStage == Stage.Chase && secondZone == null)
            secondZone = zone;
        else if (CurrentStage == Stage.Stage3Chase && thirdZone == null)
            thirdZone = zone;
    }

    private void Update()
    {
        // Counts up in every stage, including the ones only events end, so SetStage's reset marks
        // where each stage begins.
        stageTimer += Time.deltaTime;

        switch (CurrentStage)
        {
            case Stage.Learning:
                // With an active world, Learning waits here only for OnZoneEntered. Without one,
                // after 10 s a single zone is placed ahead by hand.
                bool noWorld = world == null || !world.isActiveAndEnabled;
                if (noWorld && !firstZonePlaced && stageTimer >= 10f && TrySpawnStoryZone())
                    firstZonePlaced = true;
                break;

            case Stage.AtFirstZone:
                // A destroyed zone counts as lost. With zoneLostDistance at 0, the zone's own
                // IsPlayerInside flag is checked as well, because the edge distance can still read
                // 0 just outside.
                if (firstZone == null || DistanceFromZoneEdge(firstZone) > zoneLostDistance
                    || (zoneLostDistance <= 0f && !firstZone.IsPlayerInside))
                {
                    SetStage(Stage.NatureFading);
                    onFirstZoneLost?.Invoke();
                }
                break;

            case Stage.NatureFading:
                // Crossed is true on one frame only, so FadeOut starts once when the keep time has
                // passed.
                if (Crossed(natureKeepTime) && natureSounds != null)
                    natureSounds.FadeOut(natureFadeTime);
                // Silence begins only once the fade time has also run out, which is 13 s with the
                // defaults.
                if (stageTimer >= natureKeepTime + natureFadeTime)
                {
                    SetStage(Stage.Silence);
                    onNatureSilent?.Invoke();
                }
                break;

            case Stage.Silence:
                if (stageTimer >= silenceTime)
                {
                    onSilenceEnded?.Invoke();
                    SetStage(Stage.WitchScream);
                    PlayScream();
                }
                break;

            case Stage.WitchScream:
                // Without a clip the limit is 0 and PlayScream played nothing, so the stage moves
                // on during its first frame.
                float screamLimit = ScreamDuration();
                if (screamSource.isPlaying)
                {
                    float screamRemaining = screamLimit - stageTimer;
                    // tail goes from 1 to 0 over the last screamFadeOut seconds. With 1.2 s and
                    // 0.3 s remaining it is 0.25.
                    float tail = screamFadeOut > 0f ? Mathf.Clamp01(screamRemaining / screamFadeOut) : 1f;
                    screamSource.volume = screamVolume * GameSettings.EffectsVolume * tail;
                }
                if (stageTimer >= screamLimit)
                {
                    // Stopped explicitly because the clip can run past the cut length.
                    screamSource.Stop();
                    SetStage(Stage.SilenceBeforeChase);
                }
                break;

            case Stage.SilenceBeforeChase:
                if (stageTimer >= silenceAfterScream)
                {
                    // One red pursuer is spawned on the Chaser Spawn Side, and the chase music
                    // starts.
                    StartChase(1, Stage2Herding);
                    SetStage(Stage.Chase);
                    onChaseStarted?.Invoke();
                }
                break;

            case Stage.Chase:
                // TrySpawnStoryZone returns false when it cannot place a zone, for example with no
                // player. In that case the check runs again next frame.
                if (stageTimer >= chaseTime && TrySpawnStoryZone())
                {
                    SetStage(Stage.RunToNextZone);
                    onNextZoneAppeared?.Invoke();
                }
                break;

            case Stage.Stage3Calm:
                if (stageTimer >= stage3CalmTime)
                {
                    // Uses natureFadeTime, the same fade as in stage 2.
                    if (stage3NatureOffOnChase && natureSounds != null) natureSounds.FadeOut(natureFadeTime);
                    StartStage3Chase();
                    SetStage(Stage.Stage3Chase);
                    onStage3ChaseStarted?.Invoke();
                }
                break;

            case Stage.Stage3Chase:
                if (stageTimer >= stage3ChaseTime && TrySpawnStoryZone())
                {
                    SetStage(Stage.RunToThirdZone);
                    onThirdZoneAppeared?.Invoke();
                }
                break;
        }

        // Both run every frame in any stage. UpdateStage4 also cuts witch screams after the stage
        // 4 stages end, and the music fade can finish in any stage.
        UpdateStage4();
        UpdateChaseMusic();
    }

    // ------------------------------------------------------------------ chase

    /// <summary>
    /// Debug: starts a stage 2 chase (or stage 3 for stage >= 3) right away.
    /// </summary>
    public void DebugStartChase(int stage)
    {
        // Any stage number below 3 starts the stage 2 chase. The reset below clears earlier
        // pursuers, zones, the scream and the caught flag.
        if (player == null)
        {
            Debug.LogWarning("[GameFlow] No player — can't start a test chase.", this);
            return;
        }
        RemoveChasers();
        screamSource.Stop();
        caughtFired = false;
        // Clearing both zones lets OnZoneSpawned claim the next zones placed in this chase.
        secondZone = thirdZone = null;
        if (world != null) world.AutoSpawnSafeZones = false;
        if (natureSounds != null) natureSounds.FadeOut(natureFadeTime);
        if (stage >= 3)
        {
            StartStage3Chase();
            SetStage(Stage.Stage3Chase);
        }
        else
        {
            StartChase(1, Stage2Herding);
            SetStage(Stage.Chase);
        }
        Debug.LogWarning($"[GameFlow] TEST: stage {(stage >= 3 ? 3 : 2)} chase started by hand.", this);
    }

    /// <summary>
    /// Debug: removes the pursuers, fades the chase music and returns to the first stage.
    /// </summary>
    public void DebugStopChase()
    {
        // The stage goes back to Learning, so the next zone entered becomes firstZone again.
        RemoveChasers();
        FadeOutChaseMusic();
        SetStage(Stage.Learning);
        Debug.LogWarning("[GameFlow] TEST: chase stopped by hand.", this);
    }

    /// <summary>
    /// One access point for the stage 2 settings, shared by the stage 2 chase, its restart after a
    /// fire-out, and the stage 3 herder.
    /// </summary>
    private ChaserHerding Stage2Herding => stage2Herding;

    /// <summary>
    /// Spawns count pursuers on the Chaser Spawn Side of the player and starts the chase music.
    /// </summary>
    private void StartChase(int count, ChaserHerding herding)
    {
        if (player == null) return;
        // The fog distance is measured once, so every pursuer in the batch spawns at the same
        // distance, each at its own random angle.
        float fog = FogHiddenDistance();
        float distance = SpawnDistance(fog);
        // With beyond-fog spawning off, 0 is passed to each pursuer as its hidden distance.
        float fogDistance = chaserSpawnBeyondFog ? fog : 0f;
        for (int i = 0; i < count; i++)
        {
            float angle = SideAngle(chaserSpawnSide) + Random.Range(-chaserSpawnSpread, chaserSpawnSpread);
            var chaser = SpawnChaser(player.position + DirectionAt(angle) * distance, fogDistance, herding);
            // Set only on pursuers made here, meaning stage 2 and its restart after a fire-out.
            chaser.ChaseWhenTorchOut = true;
        }
        if (logStages) Debug.Log($"[GameFlow] {count} chaser(s) appear {distance:0} m away (fog hides things past ~{fog:0} m)", this);
        StartChaseMusic();
    }

    /// <summary>
    /// Stage 3: pursuer 1 (herder) from behind, pursuer 2 (interceptor) from ahead.
    /// </summary>
    private void StartStage3Chase()
    {
        if (player == null) return;
        float fog = FogHiddenDistance();
        float distance = SpawnDistance(fog);
        float fogDistance = chaserSpawnBeyondFog ? fog : 0f;
        if (stage3Herder)
        {
            // 180° is straight behind the player's flat facing, and the interceptor below is
            // centred on 0°, straight ahead.
            float angle = 180f + Random.Range(-chaserSpawnSpread, chaserSpawnSpread);
            var herder = SpawnChaser(player.position + DirectionAt(angle) * distance, fogDistance, Stage2Herding);
            herder.SetHerdingBreaks(stage3HerderBreaks);
            herder.SetHerdingLag(stage3HerderLag);
        }
        if (stage3UseInterceptor)
        {
            float angle = Random.Range(-chaserSpawnSpread, chaserSpawnSpread);
            // No herding settings are given, so this pursuer only intercepts and gets the blue
            // model and colour.
            SpawnChaser(player.position + DirectionAt(angle) * distance, fogDistance, null, stage3Interceptor);
        }
        if (logStages)
            Debug.Log($"[GameFlow] Stage 3 chase: herder {(stage3Herder ? "behind" : "off")}, " +
                      $"interceptor {(stage3UseInterceptor ? "ahead" : "off")}, {distance:0} m away", this);
        StartChaseMusic();
    }

    /// <summary>
    /// Either the distance computed past the fog or the fixed Chaser Spawn Distance.
    /// </summary>
    private float SpawnDistance(float hidden)
        => chaserSpawnBeyondFog ? BeyondFogSpawnDistance(hidden) : chaserSpawnDistance;

    private void ResumeChase(System.Action spawn)
    {
        // Destroyed pursuers are dropped first, so a list holding only destroyed ones counts as
        // empty.
        chasers.RemoveAll(c => c == null);
        // Live pursuers are still waiting outside the zone, so only the music comes back.
        // Otherwise the given spawn step runs.
        if (chasers.Count == 0) spawn();
        else StartChaseMusic();
    }

    /// <summary>
    /// Creates a pursuer at the given point: the red or blue model (or a glowing capsule placeholder),
    /// with its movement, footsteps, voice, herding or interceptor settings and animation.
    /// </summary>
    private Chaser SpawnChaser(Vector3 spawn, float hidden, ChaserHerding herding, ChaserInterceptor interceptor = null)
    {
        // meshLift is how far the placeholder's centre sits above its feet. It is 0 for a prefab.
        GameObject chaser;
        float meshLift;
        var prefab = interceptor != null ? blueMonsterPrefab : redMonsterPrefab;
        if (prefab == null) prefab = chaserPrefab;
        bool usedRuntimeController = false;
        if (prefab != null)
        {
            // The prefab is placed with no rotation. Its facing is left to the Chaser component.
            chaser = Instantiate(prefab, spawn, Quaternion.identity);
            meshLift = 0f;
        }
        else
        {
            chaser = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            Destroy(chaser.GetComponent<Collider>());
            chaser.transform.position = spawn;
            chaser.transform.localScale = new Vector3(0.9f, 1.1f, 0.9f);
            // Unity's capsule is 2 units tall with its pivot at the centre, so a Y scale of 1.1
            // puts its feet 1.1 units below the pivot.
            meshLift = 1.1f;
            // When the URP Lit shader is not found, the primitive's current shader is reused.
            var shader = Shader.Find("Universal Render Pipeline/Lit");
            var mesh = chaser.GetComponent<MeshRenderer>();
            var material = new Material(shader != null ? shader : mesh.sharedMaterial.shader) { name = "Chaser" };
            var color = interceptor != null ? interceptorColor : herderColor;
            // _BaseColor and _EmissionColor are the URP Lit colour properties.
            material.SetColor("_BaseColor", color);
            if (placeholderGlow > 0f)
            {
                material.EnableKeyword("_EMISSION");
                material.SetColor("_EmissionColor", color * placeholderGlow);
                // This keeps the glow from being baked into global illumination. It only tints the
                // capsule itself.
                material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            }
            mesh.sharedMaterial = material;
        }
        // The count includes every pursuer in the list, interceptors too, so numbers may skip.
        chaser.name = interceptor != null ? "Interceptor" : $"Chaser {chasers.Count + 1}";
        float scale = interceptor != null ? blueMonsterScale : redMonsterScale;
        // This multiplies the prefab's or capsule's own scale. With a scale of 2, the capsule's
        // 1.1 lift below becomes 2.2.
        chaser.transform.localScale *= Mathf.Max(0.01f, scale);
        meshLift *= Mathf.Max(0.01f, scale);
        // A Chaser already on the prefab is reused. Otherwise one is added.
        var moveToPlayer = chaser.GetComponent<Chaser>();
        if (moveToPlayer == null) moveToPlayer = chaser.AddComponent<Chaser>();
        moveToPlayer.Init(player, world, chaserMovement, meshLift, hidden);
        moveToPlayer.SetFootsteps(chaserSteps, chaserStepsVolume, chaserStepsFullDistance, chaserStepsHearDistance, chaserStepsStart, chaserStepsEnd);
        moveToPlayer.SetVoice(chaserVoice);
        moveToPlayer.SetHerding(herding);
        moveToPlayer.SetInterceptor(interceptor);
        // The Animator can sit on any child of the model. A capsule has none and gets no animation
        // at all.
        var animator = chaser.GetComponentInChildren<Animator>();
        if (animator != null)
        {
            var controller = interceptor != null ? blueMonsterController : redMonsterController;
            if (controller != null) animator.runtimeAnimatorController = controller;
            // After any override, fallback clips are used only if the Animator still has no
            // controller.
            usedRuntimeController = animator.runtimeAnimatorController != null;
            if (!usedRuntimeController)
            {
                var animation = chaser.GetComponent<MonsterAnimation>();
                if (animation == null) animation = chaser.AddComponent<MonsterAnimation>();
                animation.Configure(moveToPlayer, interceptor != null ? blueMonsterAnimations : redMonsterAnimations);
            }
        }
        moveToPlayer.MarkerColor = interceptor != null ? interceptorColor : herderColor;
        // The handler is removed again in RemoveChasers and OnPyreLit, so destroyed or dissolving
        // pursuers cannot report a catch.
        moveToPlayer.Caught += OnCaught;
        chasers.Add(moveToPlayer);
        return moveToPlayer;
    }

    /// <summary>
    /// Each handler is removed before its pursuer is destroyed. Entries that are already destroyed
    /// are skipped, and then the list is emptied.
    /// </summary>
    private void RemoveChasers()
    {
        foreach (var chaser in chasers)
        {
            if (chaser == null) continue;
            chaser.Caught -= OnCaught;
            Destroy(chaser.gameObject);
        }
        chasers.Clear();
    }

    private void OnCaught()
    {
        // Only the first catch counts. Several pursuers reaching the player in one frame still
        // raise the game-over events once.
        if (caughtFired) return;
        caughtFired = true;
        if (logStages) Debug.Log("[GameFlow] The player was caught!", this);
        onPlayerCaught?.Invoke();
        PlayerCaught?.Invoke();
    }

    private void StartChaseMusic()
    {
        if (chaseMusic == null) return;
        // Calling this during a fade cancels the fade and returns the volume to the settings level
        // without restarting the track.
        fadingChaseMusic = false;
        chaseSource.volume = chaseMusicVolume * GameSettings.MusicVolume;
        // Music that is already playing keeps its position, so a second chase start does not jump
        // back to the loop start.
        if (chaseSource.isPlaying && chaseSource.clip == chaseMusic) return;
        chaseSource.clip = chaseMusic;
        // With a loop end set, the source stops looping, and UpdateChaseMusic jumps back before
        // the end is reached.
        chaseSource.loop = chaseMusicEnd <= 0f;
        chaseSource.time = MusicStart();
        chaseSource.Play();
    }

    private void FadeOutChaseMusic()
    {
        if (chaseSource.isPlaying) fadingChaseMusic = true;
    }

    private void UpdateChaseMusic()
    {
        if (chaseSource.isPlaying && !fadingChaseMusic)
            chaseSource.volume = chaseMusicVolume * GameSettings.MusicVolume;
        // loop the marked piece: jump back to the start of the phrase at its end
        if (chaseSource.isPlaying && chaseSource.clip != null)
        {
            // The loop end is capped by the clip's length. The jump happens 0.02 s early, so with
            // an end of 57 it fires at 56.98 and returns to MusicStart.
            float to = chaseMusicEnd > 0f ? Mathf.Min(chaseMusicEnd, chaseSource.clip.length) : chaseSource.clip.length;
            if (chaseSource.time >= to - 0.02f) chaseSource.time = MusicStart();
        }
        if (!fadingChaseMusic) return;
        // The step is scaled by chaseMusicVolume, not by the current volume. The fade time is
        // floored at 0.01 s so that 0 does not divide by zero.
        chaseSource.volume = Mathf.MoveTowards(chaseSource.volume, 0f, chaseMusicVolume * Time.deltaTime / Mathf.Max(chaseMusicFadeOut, 0.01f));
        // Stopping at silence means isPlaying is false, so the next FadeOutChaseMusic does nothing
        // and StartChaseMusic restarts the clip.
        if (chaseSource.volume <= 0f)
        {
            chaseSource.Stop();
            fadingChaseMusic = false;
        }
    }

    private float MusicStart()
    {
        if (chaseSource.clip == null) return 0f;
        return Mathf.Min(chaseMusicStart, Mathf.Max(0f, chaseSource.clip.length - 1f));
    }

    /// <summary>
    /// Distance at which the fog has already hidden ~98% of things, meters
    /// (the colour is ~2% of the object there); the camera's far clip plane caps it.
    /// 0 when fog is off.
    /// </summary>
    private static float FogHiddenDistance()
    {
        if (!RenderSettings.fog) return 0f;
        // The density is floored so the division below stays finite.
        float density = Mathf.Max(RenderSettings.fogDensity, 0.0001f);
        // k = -ln 0.02 ≈ 3.912. Exponential fog leaves e^(-density·d) of the object's colour,
        // which drops to 0.02 at d = k / density. Density 0.03 gives about 130 m.
        float k = -Mathf.Log(0.02f);
        float distance;
        switch (RenderSettings.fogMode)
        {
            case FogMode.Linear: distance = RenderSettings.fogEndDistance; break;
            case FogMode.Exponential: distance = k / density; break;
            // Squared exponential fog leaves e^(-(density·d)²), so d = √k / density ≈ 1.978 /
            // density. That is about 66 m at density 0.03.
            default: distance = Mathf.Sqrt(k) / density; break;
        }
        var cameraRef = Camera.main;
        return cameraRef != null ? Mathf.Min(distance, cameraRef.farClipPlane) : distance;
    }

    /// <summary>
    /// Spawn distance beyond the fog: the hidden distance plus what the player runs
    /// during Start Delay, plus the fog margin.
    /// </summary>
    private float BeyondFogSpawnDistance(float hidden)
    {
        var movement = player.GetComponent<PlayerMovement>();
        // Without PlayerMovement, 8.5 m/s is assumed as the run speed.
        float speed = movement != null ? movement.RunSpeed : 8.5f;
        return hidden + speed * chaserMovement.startDelay + chaserFogMargin;
    }

    /// <summary>
    /// Angles turn clockwise around Y from the player's flat facing, so 90° is to the right. Any
    /// other value picks a random direction.
    /// </summary>
    private static float SideAngle(ChaserSpawnSide side) => side switch
    {
        ChaserSpawnSide.Ahead => 0f,
        ChaserSpawnSide.Right => 90f,
        ChaserSpawnSide.Behind => 180f,
        ChaserSpawnSide.Left => -90f,
        _ => Random.Range(0f, 360f),
    };

    private Vector3 DirectionAt(float angle)
    {
        // The facing is flattened so spawn points stay level. When the player looks straight up or
        // down, world forward is used instead.
        var forward = player.forward;
        forward.y = 0f;
        if (forward.sqrMagnitude < 0.001f) forward = Vector3.forward;
        return Quaternion.Euler(0f, angle, 0f) * forward.normalized;
    }

    // ------------------------------------------------------------------ timeline

    private void PlayScream()
    {
        if (witchScream == null) return;
        screamSource.clip = witchScream;
        screamSource.volume = screamVolume * GameSettings.EffectsVolume;
        // The start is clamped 0.1 s before the clip's end, so Play always begins inside the clip.
        screamSource.time = Mathf.Min(screamStart, Mathf.Max(0f, witchScream.length - 0.1f));
        screamSource.Play();
    }

    /// <summary>Seconds of the scream to play (then it fades out).</summary>
    private float ScreamDuration()
    {
        // Example: for a 6 s clip with a start of 3, the remaining 3 s cap a length of 4 to 3. A
        // length of 0 also gives 3.
        if (witchScream == null) return 0f;
        float remains = Mathf.Max(0f, witchScream.length - screamStart);
        return screamLength > 0f ? Mathf.Min(screamLength, remains) : remains;
    }

    /// <summary>True on the single frame when stageTimer crosses the given moment.</summary>
    private bool Crossed(float time)
    {
        // This is true for exactly one frame. The previous frame's timer was below the time and
        // this one is at or past it. SetStage resets the timer to 0, so the first frame of a stage
        // (the timer is one frame then) also triggers Crossed(0).
        return stageTimer >= time && (stageTimer - Time.deltaTime < time || stageTimer <= Time.deltaTime);
    }

    private AudioSource CreateSource(bool loop)
    {
        // Both sources live on this object and are fully 2D, so the scream and the music sound the
        // same wherever the player is.
        var source = gameObject.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = loop;
        source.spatialBlend = 0f;
        return source;
    }

    /// <summary>
    /// How far the player is from the zone's edge, meters (0 = still inside the firelight).
    /// </summary>
    private float DistanceFromZoneEdge(SafeZone zone)
    {
        // Without a player the distance is 0, so AtFirstZone never advances by distance.
        if (player == null) return 0f;
        var offset = player.position - zone.transform.position;
        offset.y = 0f;
        // A player standing inside the radius reads 0, never a negative value.
        return Mathf.Max(offset.magnitude - zone.HalfSize, 0f);
    }

    private void SetStage(Stage stage)
    {
        // Resetting the timer here is what lets every timed stage in Update and the stage 4 chase
        // delay count from the stage's start.
        CurrentStage = stage;
        stageTimer = 0f;
        if (logStages) Debug.Log($"[GameFlow] Stage: {stage}", this);
    }

    // ------------------------------------------------------------------ stage 4: fire in the hand

    private bool InStage4 =>
        CurrentStage == Stage.Stage4 || CurrentStage == Stage.AtFirepit
        || CurrentStage == Stage.FinaleRun || CurrentStage == Stage.FinaleHold;

    /// <summary>
    /// SetStage runs before the third zone expires. If that expiry comes back through
    /// OnZoneExpired, the stage is no longer AtThirdZone, so no fire-out chase starts.
    /// </summary>
    private void BeginStage4()
    {
        SetStage(Stage.Stage4);
        // the third zone's fire goes out
        if (thirdZone != null) thirdZone.Expire();
        RemoveChasers();
        FadeOutChaseMusic();
        if (natureSounds != null) natureSounds.FadeOut(natureFadeTime);
        PlayerTorch.WardActive = true;
        // The current density is captured as the night baseline before the thicker target is
        // computed from it.
        nightFogDensity = RenderSettings.fogDensity;
        fogTarget = nightFogDensity * stage4FogMultiplier;
        firepitsLit = 0;
        // Clears any no-go area left from an earlier signal fire, so pursuers may go anywhere
        // again.
        Chaser.ClearNoGoArea();
        pathFrom = player != null ? player.position : Vector3.zero;
        Vector3 away = thirdZone != null && player != null ? player.position - thirdZone.transform.position : Vector3.zero;
        away.y = 0f;
        // When the player stands within 1 m of the third zone's centre, "away" is too short to
        // use, so the player's facing is taken instead.
        if (away.sqrMagnitude < 1f && player != null) away = player.forward;
        away.y = 0f;
        pathDirection = away.sqrMagnitude > 0.0001f ? away.normalized : Vector3.forward;
        if (player != null) PlaceFirepit(firepitDistance);
        witchTimer = RandomBetween(witchInterval);
        stageTimer = 0f;
        onStage4Started?.Invoke();
    }

    private void UpdateStage4()
    {
        // This runs before the stage check, so a scream cut that was set during the finale still
        // finishes after the stage moves to DawnEnding.
        UpdateWitchCut();
        if (!InStage4) return;
        if (fogTarget > 0f)
            RenderSettings.fogDensity = Mathf.MoveTowards(RenderSettings.fogDensity, fogTarget, nightFogDensity * 0.1f * Time.deltaTime);
        chasers.RemoveAll(c => c == null);
        // AtFirepit is excluded, so no pursuers spawn and no screams come while the player rests
        // by a lit pit.
        bool hunting = CurrentStage == Stage.Stage4 || CurrentStage == Stage.FinaleRun || CurrentStage == Stage.FinaleHold;
        // New pursuers come only when none are alive, the grace delay has passed, and the player
        // is outside every safe zone.
        if (hunting && chasers.Count == 0 && stageTimer >= stage4ChaseDelay && !SafeZone.PlayerIsSafe)
            StartStage4Chase();
        if (hunting)
        {
            witchTimer -= Time.deltaTime;
            if (witchTimer <= 0f)
            {
                // During FinaleHold the shorter finale interval is drawn, so screams, and the
                // torch drain with them, come more often.
                witchTimer = RandomBetween(CurrentStage == Stage.FinaleHold ? finaleWitchInterval : witchInterval);
                WitchScreams();
            }
        }
    }

    private void StartStage4Chase()
    {
        if (player == null) return;
        float fog = FogHiddenDistance();
        float distance = SpawnDistance(fog);
        float fogDistance = chaserSpawnBeyondFog ? fog : 0f;
        if (stage4Herder)
            SpawnStage4Herder(player.position + DirectionAt(180f + Random.Range(-chaserSpawnSpread, chaserSpawnSpread)) * distance, fogDistance);
        if (stage4Interceptor)
            SpawnChaser(player.position + DirectionAt(Random.Range(-chaserSpawnSpread, chaserSpawnSpread)) * distance,
                fogDistance, null, stage3Interceptor);
        StartChaseMusic();
        if (logStages) Debug.Log($"[GameFlow] Stage 4 pursuers appear {distance:0} m away", this);
    }

    private Chaser SpawnStage4Herder(Vector3 position, float hidden)
    {
        // The herder gets the slower stage 4 settings, the lag, and the respawn distances, which
        // pull it back closer once it falls too far behind.
        var herder = SpawnChaser(position, hidden, stage4Herding);
        herder.SetHerdingLag(stage4HerderLag);
        herder.SetRespawn(stage4RespawnBeyond, stage4RespawnAt);
        return herder;
    }

    private void PlaceFirepit(float distance)
    {
        // The spot is taken along the stored path, not in front of the player, and a flat area 1.3
        // times the pit's zone radius is reserved around it.
        Vector3 flat = PlaceOnPath(distance, firepitSpread, firepitZoneRadius * 1.3f);
        var pitObject = new GameObject($"Firepit {firepitsLit + 1}");
        pitObject.transform.SetPositionAndRotation(flat, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
        currentPit = pitObject.AddComponent<Firepit>();
        // The world's campfire prefab and sound are passed in, or null without a world.
        currentPit.Init(world != null ? world.CampfirePrefab : null,
            world != null ? world.CampfireSound : null, firepitReach);
        // Handled once, because OnFirepitLit removes this subscription.
        currentPit.Lit += OnFirepitLit;
        PointTo(currentPit.transform);
        if (logStages) Debug.Log($"[GameFlow] Firepit {firepitsLit + 1}/{stage4Firepits} is {distance:0} m ahead", this);
    }

    private void OnFirepitLit(Firepit pit)
    {
        firepitsLit++;
        pit.Lit -= OnFirepitLit;
        // the lit fire is a safe zone for FirepitZoneRadius meters
        pitZone = pit.gameObject.AddComponent<SafeZone>();
        pitZone.Init(player, firepitZoneRadius);
        // Without a world, the burn-out time defaults to 4 s, matching TrySpawnStoryZone.
        pitZone.SetFire(pit.Fire, firepitBurnTime, false, world != null ? world.CampfireBurnOutTime : 4f);
        pit.gameObject.AddComponent<SafeZoneGlow>().Init(world != null ? world.ZoneGlow : null, pit.Fire, firepitZoneRadius, 0f);
        SetStage(Stage.AtFirepit);
        Vector3 along = pit.transform.position - pathFrom;
        along.y = 0f;
        // The path turns toward the pit just lit. A pit that drifted to the left sends the next
        // one further along that new heading. The path keeps its old heading when the pit lies
        // within 1 m of pathFrom.
        if (along.sqrMagnitude > 1f) pathDirection = along.normalized;
        pathFrom = pit.transform.position;
        // The next target is placed straight away, so the marker points to it while the player is
        // still at the pit.
        if (firepitsLit < stage4Firepits) PlaceFirepit(firepitDistance);
        else PlacePyre(pyreDistance);
        // The music fades at each lighting. LeavePit brings it back if pursuers are still alive.
        FadeOutChaseMusic();
        onFirepitLit?.Invoke();
        if (logStages) Debug.Log($"[GameFlow] Firepit lit ({firepitsLit}/{stage4Firepits})", this);
    }

    private bool Stage4ZoneExited(SafeZone zone)
    {
        // Leaving the third zone starts stage 4, whether or not its fire had already gone out.
        if (zone == thirdZone && (CurrentStage == Stage.AtThirdZone || CurrentStage == Stage.ThirdFireOut))
        {
            BeginStage4();
            return true;
        }
        if (zone == pitZone && CurrentStage == Stage.AtFirepit)
        {
            LeavePit();
            return true;
        }
        return false;
    }

    private bool Stage4ZoneExpired(SafeZone zone)
    {
        // A pit's fire dying out ends the rest just as leaving it does.
        if (zone != pitZone || CurrentStage != Stage.AtFirepit) return false;
        LeavePit();
        return true;
    }

    private void LeavePit()
    {
        bool allLit = firepitsLit >= stage4Firepits;
        // Once the count reaches stage4Firepits, leaving the last pit means running to the signal
        // fire.
        SetStage(allLit ? Stage.FinaleRun : Stage.Stage4);
        // Pursuers still alive outside the pit hunt on, so the music faded at the lighting comes
        // back; with none left, the respawn after the grace delay starts it.
        if (chasers.Exists(c => c != null)) StartChaseMusic();
    }

    private void PlacePyre(float distance)
    {
        // The spread is half that of the firepits, and the reserved flat area is the clearing plus
        // 5 m.
        Vector3 flat = PlaceOnPath(distance, firepitSpread * 0.5f, pyreClearing + 5f);
        var pyreObject = new GameObject("SignalPyre");
        pyreObject.transform.SetPositionAndRotation(flat, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
        pyre = pyreObject.AddComponent<SignalPyre>();
        pyre.Init(player, world != null ? world.CampfirePrefab : null,
            world != null ? world.CampfireSound : null, pyreHoldTime, pyreLossPerSecond, pyreReach);
        pyre.Started += OnPyreStarted;
        pyre.Lit += OnPyreLit;
        // The no-go area matches the clearing radius, so pursuers stop at the field's edge.
        Chaser.SetNoGoArea(flat, pyreClearing); // the pyre field: no pursuer goes in
        PointTo(pyre.transform);
        onPyreAppeared?.Invoke();
        if (logStages) Debug.Log($"[GameFlow] The signal fire is {distance:0} m ahead", this);
    }

    private void OnPyreStarted()
    {
        // The torch burns faster and the witch interval shortens from this point on.
        SetStage(Stage.FinaleHold);
        var torch = PlayerTorch.Instance;
        if (torch != null) torch.BurnRate = finaleBurnRate;
        witchTimer = RandomBetween(finaleWitchInterval);
        chasers.RemoveAll(c => c == null);
        // A normal stage 4 pair is spawned first if none are alive, and the shadows are added on
        // top.
        if (chasers.Count == 0) StartStage4Chase();
        float fog = FogHiddenDistance();
        // The shadows spawn at the plain fog distance, without the beyond-fog extras. With fog off
        // they use Chaser Spawn Distance.
        float distance = fog > 0f ? fog : chaserSpawnDistance;
        float start = Random.Range(0f, 360f);
        for (int i = 0; i < finaleShadows; i++)
        {
            // Example: start 40° with 3 shadows gives 40°, 160° and 280°, each moved by up to
            // ±15°.
            float angle = start + 360f * i / Mathf.Max(1, finaleShadows) + Random.Range(-15f, 15f);
            SpawnStage4Herder(player.position + DirectionAt(angle) * distance, fog);
        }
        StartChaseMusic();
        onFinaleStarted?.Invoke();
    }

    private void OnPyreLit()
    {
        // DawnEnding is outside InStage4, so fog easing, respawns and screams stop from here on.
        SetStage(Stage.DawnEnding);
        var torch = PlayerTorch.Instance;
        if (torch != null) torch.BurnRate = 1f; // normal burn rate again
        PlayerTorch.WardActive = false;
        fogTarget = 0f;
        PointTo(null);
        // Setting this to 0 cuts any witch scream that is playing on the next frame.
        witchStopAt = 0f;
        // the light wave: the nearest shadows burn away first, the farthest last
        foreach (var chaser in chasers)
        {
            if (chaser == null) continue;
            chaser.Caught -= OnCaught;
            // The delay is the pursuer's distance to the signal fire divided by the wave speed, so
            // nearer pursuers burn away sooner.
            float delay = Vector3.Distance(chaser.transform.position, pyre.transform.position) / lightWaveSpeed;
            StartCoroutine(DissolveAfter(chaser, delay));
        }
        // The list is cleared right away. The pursuers live on only in their coroutines until they
        // dissolve.
        chasers.Clear();
        Chaser.ClearNoGoArea();
        FadeOutChaseMusic();
        // The Dawn component is added only once, even if the ending runs again.
        if (dawn == null) dawn = gameObject.AddComponent<Dawn>();
        dawn.Begin();
        if (natureSounds != null) natureSounds.FadeIn(6f);
        StartCoroutine(ShowEnding());
        onPyreLit?.Invoke();
    }

    private static IEnumerator DissolveAfter(Chaser chaser, float delay)
    {
        // The pursuer may be destroyed during the wait, so it is checked again before it
        // dissolves.
        yield return new WaitForSeconds(delay);
        if (chaser != null) chaser.Dissolve();
    }

    private IEnumerator ShowEnding()
    {
        yield return new WaitForSeconds(endingDelay);
        // An EndingScreen already in the scene is preferred. One is created here only when none is
        // found.
        if (ending == null) ending = FindAnyObjectByType<EndingScreen>();
        if (ending == null)
        {
            ending = gameObject.AddComponent<EndingScreen>();
            yield return null; // give the new screen a frame to set up
        }
        onEnding?.Invoke();
        ending.Show();
    }

    /// <summary>The short witch scream during the chase: torch fuel and a part of the clip.</summary>
    private void WitchScreams()
    {
        var torch = PlayerTorch.Instance;
        // The torch is drained even when no clip is set. Only the sound depends on the clip.
        if (torch != null) torch.Drain(witchDrain, 0.05f);
        if (witchScream == null) return;
        // Stopping first restarts the shared source, so a new scream replaces any scream still
        // playing.
        screamSource.Stop();
        screamSource.clip = witchScream;
        screamSource.volume = witchVolume * GameSettings.EffectsVolume;
        screamSource.time = Mathf.Min(screamStart, Mathf.Max(0f, witchScream.length - 0.1f));
        screamSource.Play();
        // The cut time is fixed in real time, and UpdateWitchCut fades and stops the scream by it.
        witchStopAt = Time.time + ScreamDuration();
    }

    /// <summary>Fades the scream out at its end and cuts it.</summary>
    private void UpdateWitchCut()
    {
        if (witchStopAt < 0f) return;
        float left = witchStopAt - Time.time;
        if (left <= 0f) { screamSource.Stop(); witchStopAt = -1f; return; }
        // Example: with a 1.2 s fade and 0.6 s left, the volume is half of witchVolume. A fade of
        // 0 just cuts the scream at the end.
        if (screamFadeOut > 0f && left < screamFadeOut)
            screamSource.volume = witchVolume * GameSettings.EffectsVolume * (left / screamFadeOut);
    }

    /// <summary>
    /// Places a story safe zone ahead: through the chunk world while it generates, otherwise
    /// by hand with a campfire on the ground; the fire settings come from the world (defaults without one).
    /// </summary>
    private bool TrySpawnStoryZone()
    {
        // While the world is generating, placement is left to the world and its result is
        // returned.
        if (world != null && world.isActiveAndEnabled && world.IsGenerating)
            return world.TrySpawnSafeZoneNow();
        if (player == null) return false;
        // Without a world, the defaults are a 6 m radius, 50 m ahead and ±30° of spread. The flat
        // area reserved is 1.5 times the radius.
        float radius = world != null ? world.SafeZoneRadius : 6f;
        float distance = world != null ? world.SafeZoneDistance : 50f;
        float spread = world != null ? world.SafeZoneSpread : 30f;
        Vector3 position = PlaceAhead(distance, spread, radius * 1.5f);
        var zoneObject = new GameObject("SafeZone (no forest)");
        zoneObject.transform.position = position;
        var campfirePrefab = world != null ? world.CampfirePrefab : null;
        // Without a campfire prefab, an empty object named Campfire is used. A Campfire component
        // is added below if it is missing.
        var campfireObject = campfirePrefab != null
            ? Instantiate(campfirePrefab, zoneObject.transform, false)
            : new GameObject("Campfire");
        campfireObject.transform.SetParent(zoneObject.transform, false);
        campfireObject.transform.localPosition = Vector3.zero;
        if (!campfireObject.TryGetComponent<Campfire>(out var campfire)) campfire = campfireObject.AddComponent<Campfire>();
        if (world != null) campfire.SetSound(world.CampfireSound);
        var zone = zoneObject.AddComponent<SafeZone>();
        zone.Init(player, radius);
        // Without a world, the burn time is 45 s and the third argument is true.
        zone.SetFire(campfire, world != null ? world.CampfireBurnTime : 45f, world == null || world.BurnTimeStartsOnEnter,
            world != null ? world.CampfireBurnOutTime : 4f);
        zoneObject.AddComponent<SafeZoneGlow>().Init(world != null ? world.ZoneGlow : null, campfire, radius, 0f);
        // A hand-placed zone raises no world event, so it is registered here. During a chase it
        // then becomes secondZone or thirdZone.
        OnZoneSpawned(zone);
        if (logStages) Debug.Log($"[GameFlow] Story zone placed {distance:0} m ahead (no forest)", this);
        return true;
    }

    private void PointTo(Transform target)
    {
        if (!showGoalMarker) return;
        // The marker is added on first use. A null target, as at the ending, clears it.
        if (marker == null) marker = gameObject.AddComponent<GoalMarker>();
        marker.SetTarget(target);
    }

    private Vector3 PlaceOnPath(float distance, float spread, float clearRadius)
    {
        // The turn is around Y only, so the point stays level with pathFrom before PlaceAt sets
        // its height.
        Vector3 direction = Quaternion.Euler(0f, Random.Range(-spread, spread), 0f) * pathDirection;
        return PlaceAt(pathFrom + direction * distance, clearRadius);
    }

    private Vector3 PlaceAhead(float distance, float spread, float clearRadius)
    {
        // Unlike PlaceOnPath, this is measured from where the player stands and how they face.
        return PlaceAt(player.position + DirectionAt(Random.Range(-spread, spread)) * distance, clearRadius);
    }

    private Vector3 PlaceAt(Vector3 center, float clearRadius)
    {
        // While the world is generating, the world flattens an area and gives the height.
        // Otherwise the height comes from a raycast.
        if (world != null && world.isActiveAndEnabled && world.IsGenerating)
            center.y = world.ReserveFlatArea(center, clearRadius);
        else
            center.y = GroundUnder(center);
        return center;
    }

    private float GroundUnder(Vector3 point)
    {
        float best = float.NegativeInfinity;
        // The ray starts 50 m above the point and reaches 200 m down, covering heights from +50 to
        // -150 m. Trigger colliders are ignored, and the highest hit wins.
        foreach (var hit in Physics.RaycastAll(point + Vector3.up * 50f, Vector3.down, 200f, ~0, QueryTriggerInteraction.Ignore))
        {
            // Hits on the player's own colliders are skipped, so a zone is not set on top of the
            // player.
            if (hit.transform.IsChildOf(player)) continue;
            if (hit.point.y > best) best = hit.point.y;
        }
        if (!float.IsNegativeInfinity(best)) return best;
        var collider = player.GetComponentInChildren<Collider>();
        // With no hit at all, the height falls back to the bottom of the player's collider, or to
        // the player's position when there is no collider.
        return collider != null ? collider.bounds.min.y : player.position.y;
    }

    /// <summary>
    /// Ordered inside, so (40, 25) draws from the same 25–40 range as (25, 40).
    /// </summary>
    private static float RandomBetween(Vector2 range) => Random.Range(Mathf.Min(range.x, range.y), Mathf.Max(range.x, range.y));

    /// <summary>
    /// Debug: relights the torch and starts stage 4 (first firepit) right away.
    /// </summary>
    public void DebugStartStage4()
    {
        if (player == null) return;
        caughtFired = false;
        if (world != null) world.AutoSpawnSafeZones = false;
        PlayerTorch torch = PlayerTorch.Instance;
        // The torch is relit so stage 4 starts with fire in hand, even from a state where it had
        // gone out.
        if (torch != null) torch.Ignite();
        BeginStage4();
        Debug.LogWarning("[GameFlow] TEST: stage 4 started by hand.", this);
    }

    /// <summary>
    /// Debug: counts all firepits as lit and places the signal fire 25 m ahead.
    /// </summary>
    public void DebugStartFinale()
    {
        if (player == null) return;
        // If stage 4 is not running yet, it is started first, which also places the first pit.
        // That pit is then removed below if it is unlit.
        if (!InStage4) DebugStartStage4();
        // The count is set straight to the goal, so leaving a later pit state would lead to
        // FinaleRun.
        firepitsLit = stage4Firepits;
        if (currentPit != null && !currentPit.IsLit) Destroy(currentPit.gameObject);
        pathFrom = player.position;
        Vector3 forward = player.forward;
        forward.y = 0f;
        // The path now starts at the player and follows their flat facing, so the signal fire
        // appears 25 m straight ahead within its spread.
        pathDirection = forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;
        PlacePyre(25f);
        SetStage(Stage.FinaleRun);
        Debug.LogWarning("[GameFlow] TEST: finale started by hand.", this);
    }
}
