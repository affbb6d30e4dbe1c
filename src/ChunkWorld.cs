using System;
using System.Collections.Generic;
using UnityEngine;

public class ChunkWorld : MonoBehaviour
{
    [Header("Player")]
    [SerializeField] private Transform player;

    [Header("Start")]
    [Tooltip("On = the forest is generated right away. Off = it waits for StartGeneration() (e.g. from a WorldStartTrigger).")]
    [SerializeField] private bool generateOnStart;
    [Tooltip("Optional: collider covering your hand-made start location. The generated forest leaves it flat and empty, with its ground a bit below the bottom of this collider so it doesn't poke through your floor.")]
    [SerializeField] private Collider startArea;
    [Tooltip("How far below the start area's bottom the generated ground goes, meters.")]
    [SerializeField] private float startAreaGroundOffset = 0.1f;
    [Tooltip("While the player is closer than this to the start location (to the Start Area's edge, or to the spawn point if there is no Start Area), no new chunks load and no campfires spawn. If the forest hasn't started yet, it starts by itself once the player goes farther. 0 = off.")]
    [SerializeField] private float startLeaveDistance = 10f;

    [Header("Chunks")]
    [Tooltip("Side of one chunk in meters.")]
    [SerializeField] private float chunkSize = 32f;
    [Tooltip("How many chunks around the player are kept loaded.")]
    [SerializeField] private int viewRadius = 3;
    [Tooltip("Extra chunks before unloading, so walking back and forth on a border doesn't rebuild chunks.")]
    [SerializeField] private int unloadPadding = 1;
    [Tooltip("How many objects may be spawned per frame. Lower = smoother, but slower filling.")]
    [SerializeField] private int spawnBudgetPerFrame = 60;
    [Tooltip("How much chunks in front of the player are preferred over chunks behind.")]
    [SerializeField] private float forwardPriority = 1.5f;

    [Header("Ground")]
    [SerializeField] private Material groundMaterial;
    [SerializeField] private int worldSeed = 12345;
    [Tooltip("How many meters one repeat of the ground texture covers.")]
    [SerializeField] private float groundTextureSize = 4f;
    [Tooltip("Quads per chunk side. More = smoother hills, but heavier.")]
    [SerializeField] private int groundResolution = 16;
    [Tooltip("Height of the big gentle hills, meters (up and down).")]
    [SerializeField] private float hillHeight = 1.2f;
    [Tooltip("Width of one big hill, meters.")]
    [SerializeField] private float hillSize = 25f;
    [Tooltip("Height of the small bumps, meters.")]
    [SerializeField] private float bumpHeight = 0.25f;
    [Tooltip("Width of one small bump, meters.")]
    [SerializeField] private float bumpSize = 5f;

    [Header("Trees")]
    [SerializeField] private GameObject[] treePrefabs;
    [Tooltip("Trees are placed one per grid cell of this size, so they never stand closer than ~this.")]
    [SerializeField] private float treeSpacing = 7f;
    [Range(0f, 1f)]
    [SerializeField] private float treeDensity = 0.6f;
    [SerializeField] private Vector2 treeScale = new Vector2(0.8f, 1.5f);
    [SerializeField] private float maxTreeTilt = 4f;
    [Tooltip("No trees within this radius of the player's start position.")]
    [SerializeField] private float spawnClearingRadius = 6f;

    [Header("Bushes")]
    [Tooltip("Leafy undergrowth (e.g. JP Environmental Asset Pack/Prefabs/Foliage 1-3). Colliders are removed, the player walks through.")]
    [SerializeField] private GameObject[] bushPrefabs;
    [SerializeField] private int bushesPerChunk = 30;
    [SerializeField] private Vector2 bushScale = new Vector2(0.8f, 1.4f);
    [Tooltip("Bushes don't grow closer than this to a tree trunk, meters.")]
    [SerializeField] private float bushTreeDistance = 1.2f;
    [Tooltip("How far bushes stay from safe zones and the start clearing, meters.")]
    [SerializeField] private float bushMargin = 0.5f;

    [Header("Grass")]
    [SerializeField] private GameObject[] grassPrefabs;
    [SerializeField] private int grassPerChunk = 60;
    [SerializeField] private Vector2 grassScale = new Vector2(0.7f, 1.3f);

    [Header("Safe Zones")]
    [SerializeField] private bool spawnSafeZones = true;
    [Tooltip("Safe zones don't appear until the player first goes farther than this from the spawn point, meters. The zone timer starts only after that. 0 = off. Shown as a green circle in the Scene view.")]
    [Min(0f)]
    [SerializeField] private float safeZoneStartRadius = 40f;
    [Tooltip("Seconds between two safe zones.")]
    [SerializeField] private float safeZoneInterval = 60f;
    [Tooltip("How far ahead of the player a new safe zone appears, meters. Keep it inside the fog.")]
    [SerializeField] private float safeZoneDistance = 90f;
    [Tooltip("A new safe zone is never closer than this to another zone or the start, meters. Bigger than the loaded area (~110 m) => running in circles never spawns a second campfire nearby.")]
    [SerializeField] private float safeZoneMinSpacing = 150f;
    [Tooltip("Random turn left/right from the look direction, degrees.")]
    [SerializeField] private float safeZoneSpread = 30f;
    [Tooltip("Safe zone radius, meters: the zone is the circle inside the 2x radius square floor (6 => 12x12 m floor).")]
    [SerializeField] private float safeZoneHalfSize = 6f;
    [Tooltip("How far the floor's top sticks out above the ground, meters.")]
    [SerializeField] private float safeZoneFloorRaise = 0.05f;
    [Tooltip("Floor model of the safe zone (e.g. Camping Low Poly Pack Lite/Prefabs/Ground). It is scaled to fit the zone's square. Empty = gray plane.")]
    [SerializeField] private GameObject safeZoneFloorPrefab;
    [Tooltip("Material of the gray plane used when there is no floor prefab. Empty = plain gray.")]
    [SerializeField] private Material safeZoneMaterial;
    [SerializeField] private bool spawnCampfire = true;
    [Tooltip("Logs model for the campfire (Camping Low Poly Pack Lite/Prefabs/Campfire). Empty = fire without logs.")]
    [SerializeField] private GameObject campfirePrefab;
    [Tooltip("Sound of all spawned campfires and how much quieter music/footsteps get near them. Can be changed during Play — fires update immediately.")]
    [SerializeField] private CampfireSoundSettings campfireSound = new CampfireSoundSettings();
    [Tooltip("How long a campfire burns, seconds. After that it goes out and the zone is no longer safe. 0 = forever.")]
    [Min(0f)]
    [SerializeField] private float campfireBurnTime = 45f;
    [Tooltip("On = the countdown starts when the player first enters the zone. Off = as soon as the zone appears.")]
    [SerializeField] private bool burnTimeStartsOnEnter = true;
    [Tooltip("Seconds for the fire to die down at the end.")]
    [Min(0f)]
    [SerializeField] private float campfireBurnOutTime = 4f;
    [Tooltip("Faint circle of firelight on the ground at the zone's border. Can be tuned during Play.")]
    [SerializeField] private SafeZoneGlowSettings safeZoneGlow = new SafeZoneGlowSettings();

    [Header("Atmosphere")]
    [SerializeField] private bool applyFog = true;
    [SerializeField] private Color fogColor = new Color(0.04f, 0.05f, 0.055f);
    [Tooltip("Exponential squared fog. 0.03 hides everything past ~60 m — the chunk border is never visible.")]
    [SerializeField] private float fogDensity = 0.03f;

    private readonly Dictionary<Vector2Int, Chunk> chunks = new Dictionary<Vector2Int, Chunk>();
    private readonly List<Chunk> pending = new List<Chunk>();
    private readonly Stack<Chunk> freeChunks = new Stack<Chunk>();
    private readonly Stack<Ground> freeGrounds = new Stack<Ground>();
    private readonly List<Ground> allGrounds = new List<Ground>();
    private readonly Dictionary<GameObject, Stack<GameObject>> pool = new Dictionary<GameObject, Stack<GameObject>>();
    private readonly List<Vector2Int> toUnload = new List<Vector2Int>();
    private readonly List<FlatArea> flatAreas = new List<FlatArea>();
    private readonly List<SafeZone> safeZones = new List<SafeZone>();

    private Transform objectsRoot;
    private int[] groundTriangles;
    /// <summary>
    /// The sentinel can never equal a real chunk coordinate, so the first UpdateChunks call always
    /// runs, even without force.
    /// </summary>
    private Vector2Int currentChunk = new Vector2Int(int.MinValue, int.MinValue);
    private Vector2 noiseOffset;
    private float safeZoneTimer;
    private bool ownsSafeZoneMaterial;

    /// <summary>Raised when a new safe zone appears ahead of the player. Nobody needs to subscribe.</summary>
    public event Action<SafeZone> SafeZoneSpawned;

    /// <summary>Whether safe zones spawn by themselves on the timer.</summary>
    public bool AutoSpawnSafeZones { get; set; } = true;

    /// <summary>Glow settings given to every new safe zone.</summary>
    public SafeZoneGlowSettings ZoneGlow => safeZoneGlow;

    /// <summary>Zone radius, meters.</summary>
    public float SafeZoneRadius => safeZoneHalfSize;

    /// <summary>How far ahead of the player a new safe zone spawns, meters.</summary>
    public float SafeZoneDistance => safeZoneDistance;

    /// <summary>Max turn left/right from the look direction, degrees.</summary>
    public float SafeZoneSpread => safeZoneSpread;

    /// <summary>Campfire burn settings of the next zones.</summary>
    public float CampfireBurnTime => campfireBurnTime;
    public bool BurnTimeStartsOnEnter => burnTimeStartsOnEnter;
    public float CampfireBurnOutTime => campfireBurnOutTime;

    /// <summary>
    /// Reserves a flat, empty circle at the ground height of its center and returns that height.
    /// The area is only registered once the forest is generating; loaded chunks are rebuilt to match it.
    /// </summary>
    public float ReserveFlatArea(Vector3 center, float radius)
    {
        var area = new FlatArea { Center = new Vector2(center.x, center.z), Radius = radius, Height = GetHeight(center.x, center.z) };
        // Before generation starts, nothing is registered. The caller still gets the height at the
        // center, which is the noise height plus any areas that are already stored.
        if (!generating)
            return area.Height;
        flatAreas.Add(area);
        ApplyFlatAreaToLoadedChunks(area);
        return area.Height;
    }

    /// <summary>The campfire model the safe zones use.</summary>
    public GameObject CampfirePrefab => campfirePrefab;

    /// <summary>Sound of all fires.</summary>
    public CampfireSoundSettings CampfireSound => campfireSound;

    /// <summary>Height of the floor's top above the ground — the offset at which the fire is placed.</summary>
    public float SafeZoneFloorTop => safeZoneFloorRaise;

    /// <summary>Changes the rhythm of safe zones: the radius before the first spawn, the interval and the
    /// distance ahead of the player.</summary>
    public void SetSafeZoneTiming(float startRadius, float interval, float distance)
    {
        safeZoneStartRadius = Mathf.Max(0f, startRadius);
        safeZoneInterval = Mathf.Max(0f, interval);
        // The distance is kept at least the zone's diameter, so a new zone never centers inside
        // the square around the player.
        safeZoneDistance = Mathf.Max(safeZoneHalfSize * 2f, distance);
    }

    /// <summary>Is the forest already there? False until <see cref="StartGeneration"/> has been called.</summary>
    public bool IsGenerating => generating;

    /// <summary>Is the player still close to the start location: within <see cref="startLeaveDistance"/> of the
    /// Start Area's edge, or of the spawn point if there is no Start Area.</summary>
    public bool PlayerNearStart
    {
        get
        {
            if (startLeaveDistance <= 0f || player == null)
                return false;
            var playerPosition = player.position;
            float dx, dz;
            if (startArea != null)
            {
                var bounds = StartAreaBounds();
                // This is the distance from the box's edge on each axis. Inside the box it is 0,
                // so the player counts as near the whole time.
                dx = Mathf.Max(Mathf.Abs(playerPosition.x - bounds.center.x) - bounds.extents.x, 0f);
                dz = Mathf.Max(Mathf.Abs(playerPosition.z - bounds.center.z) - bounds.extents.z, 0f);
            }
            else
            {
                dx = playerPosition.x - startPoint.x;
                dz = playerPosition.z - startPoint.z;
            }
            // Comparing squared values avoids a square root. Only the horizontal distance counts;
            // height is ignored.
            return dx * dx + dz * dz < startLeaveDistance * startLeaveDistance;
        }
    }

    /// <summary>
    /// World bounds of the start area. A disabled collider has empty bounds,
    /// so for a disabled BoxCollider they are computed from its size.
    /// </summary>
    private Bounds StartAreaBounds()
    {
        if (startArea.enabled && startArea.gameObject.activeInHierarchy)
            return startArea.bounds;
        if (startArea is BoxCollider box)
        {
            var tr = box.transform;
            var s = Vector3.Scale(box.size, tr.lossyScale);
            // A negative scale mirrors the box. Bounds need positive sizes, so the signs are
            // dropped.
            s = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
            return new Bounds(tr.TransformPoint(box.center), s);
        }
        Debug.LogWarning($"[{nameof(ChunkWorld)}] Start Area collider is disabled — enable it (as a trigger) or use a Box Collider.", this);
        return startArea.bounds;
    }

    private void Awake()
    {
        if (player == null)
        {
            var movement = FindAnyObjectByType<PlayerMovement>();
            if (movement != null)
                player = movement.transform;
        }
        if (player == null)
        {
            Debug.LogError($"[{nameof(ChunkWorld)}] Player is not assigned.", this);
            enabled = false;
            return;
        }

        var random = new System.Random(worldSeed);
        // The seed picks where in Perlin space the world samples, so different seeds give
        // different hills. The same generator then drives nothing else.
        noiseOffset = new Vector2(Range(random, 100f, 1000f), Range(random, 100f, 1000f));
        groundTriangles = BuildTriangles(groundResolution);

        objectsRoot = new GameObject(ObjectsRootName).transform;
        objectsRoot.SetParent(transform, false);

        // The spawn point is taken here, before generation. Later distance checks for the start
        // and for unlocking safe zones measure from this point.
        startPoint = player.position;

        if (applyFog)
            ApplyAtmosphere();

        if (safeZoneMaterial == null)
            CreateDefaultSafeZoneMaterial();

        if (generateOnStart)
            StartGeneration(instant: true);
    }

    /// <summary>
    /// Default material of the gray safe zone plane: URP Lit, or the ground's shader as a fallback.
    /// </summary>
    private void CreateDefaultSafeZoneMaterial()
    {
        var shader = Shader.Find(UrpLitShaderName);
        if (shader == null && groundMaterial != null)
            shader = groundMaterial.shader;
        if (shader == null)
            return;
        safeZoneMaterial = new Material(shader) { name = SafeZoneMaterialName };
        var color = new Color(0.45f, 0.45f, 0.45f);
        // Both _BaseColor and the legacy main color are set, so the gray shows with URP Lit and
        // with the ground's fallback shader.
        safeZoneMaterial.SetColor("_BaseColor", color);
        safeZoneMaterial.color = color;
        ownsSafeZoneMaterial = true;
    }

    /// <summary>
    /// Starts the forest: reserves the start clearing, loads the chunks around the player, and if instant,
    /// spawns everything planned right away. Before that, no chunks load at all. Generation starts here if
    /// Generate On Start is set, or the first time the player goes farther than the Start Leave Distance.
    /// </summary>
    public void StartGeneration(bool instant = false)
    {
        // Calling this more than once does nothing after the first successful start.
        if (generating || player == null)
            return;
        // A disabled script (e.g. no player found in Awake) doesn't generate.
        if (!enabled)
            return;
        generating = true;
        // The start area stays flat and empty, with its ground a bit below the collider's bottom;
        // the spawn clearing takes the height there, otherwise the world's base height.
        bool useStartArea = startArea != null;
        if (useStartArea)
        {
            var bounds = StartAreaBounds();
            flatAreas.Add(new FlatArea
            {
                Center = new Vector2(bounds.center.x, bounds.center.z),
                Radius = new Vector2(bounds.extents.x, bounds.extents.z).magnitude,
                Height = bounds.min.y - startAreaGroundOffset,
            });
        }
        var spawn = new Vector2(player.position.x, player.position.z);
        // Without a start area, the spawn clearing sits at the transform's height. That is the
        // middle of the noise range, because both noise terms are centered on 0.
        flatAreas.Add(new FlatArea { Center = spawn, Radius = spawnClearingRadius, Height = useStartArea ? GetHeight(spawn.x, spawn.y) : transform.position.y });

        // Force loads the chunks around the player even if currentChunk already matches.
        UpdateChunks(force: true);

        if (instant)
        {
            // With an unlimited budget each pass empties the chunk at the front of the queue. The
            // loop ends once every planned object is placed.
            while (pending.Count > 0)
                SpawnPending(int.MaxValue);
        }
    }

    private bool generating;
    private Vector3 startPoint;

    private void Update()
    {
        var nearStart = PlayerNearStart;
        // While the player is near the start, no new chunks load and no safe zones spawn. If the forest
        // hasn't started yet, going farther than the Start Leave Distance starts it.
        if (!generating)
        {
            // When startLeaveDistance is 0, the forest never starts by itself and waits for
            // StartGeneration.
            if (startLeaveDistance > 0f && !nearStart)
                StartGeneration();
            return;
        }
        // Near the start no chunks are added or removed, but spawning from already queued chunks
        // goes on.
        if (!nearStart)
            UpdateChunks(force: false);

        SpawnPending(spawnBudgetPerFrame);
        UpdateSafeZones(nearStart);
    }

    /// <summary>World height at a horizontal position — the exact value used for terrain and placement.</summary>
    public float GetHeight(float x, float z)
    {
        var height = transform.position.y
                     + (Mathf.PerlinNoise(x / hillSize + noiseOffset.x, z / hillSize + noiseOffset.y) - 0.5f) * 2f * hillHeight
                     + (Mathf.PerlinNoise(x / bumpSize + noiseOffset.y, z / bumpSize + noiseOffset.x) - 0.5f) * 2f * bumpHeight;

        // Reserved areas — the spawn clearing and the safe zones — are flat. At the edge the terrain
        // smoothly returns to the hills over FlatBlend meters, so there are no vertical steps.
        foreach (var area in flatAreas)
        {
            var dx = x - area.Center.x;
            var dz = z - area.Center.y;
            var distance = Mathf.Sqrt(dx * dx + dz * dz);
            if (distance >= area.Radius + FlatBlend)
                continue;

            // SmoothStep clamps its input to 0..1. Inside the radius the input is negative, so the
            // weight is 0 and the height is exactly the area height. From Radius + FlatBlend
            // outward the weight is 1 and the noise height is untouched.
            var weight = Mathf.SmoothStep(0f, 1f, (distance - area.Radius) / FlatBlend);
            // Areas are applied in list order. Where two areas overlap, a later area blends from
            // the height the earlier ones already produced.
            height = Mathf.Lerp(area.Height, height, weight);
        }

        return height;
    }

    /// <summary>The point is on a reserved flat area — where no trees and bushes may grow; margin is the minimum distance to it.</summary>
    private bool InFlatArea(Vector3 position, float margin)
    {
        foreach (var area in flatAreas)
        {
            var dx = position.x - area.Center.x;
            var dz = position.z - area.Center.y;
            var radius = area.Radius + margin;
            if (dx * dx + dz * dz < radius * radius)
                return true;
        }
        return false;
    }

    private Vector2Int ChunkCoordAt(Vector3 position)
    {
        return new Vector2Int(
            Mathf.FloorToInt(position.x / chunkSize),
            Mathf.FloorToInt(position.z / chunkSize));
    }

    private void UpdateChunks(bool force)
    {
        var center = ChunkCoordAt(player.position);
        if (!force && center == currentChunk)
            return;
        currentChunk = center;

        for (var dx = -viewRadius; dx <= viewRadius; dx++)
        {
            for (var dz = -viewRadius; dz <= viewRadius; dz++)
            {
                // The corner cut tests dx² + dz² against r² + r instead of r². For viewRadius 3
                // the limit is 12: offset (3,1) gives 10 and loads, offset (3,2) gives 13 and is
                // skipped. The loaded area is a rounded disk, not a square.
                if (dx * dx + dz * dz > viewRadius * viewRadius + viewRadius)
                    continue; // cut the corners, so chunks form a circle instead of a square
                var coord = new Vector2Int(center.x + dx, center.y + dz);
                if (!chunks.ContainsKey(coord))
                    LoadChunk(coord);
            }
        }

        var unloadRadius = viewRadius + unloadPadding;
        toUnload.Clear();
        foreach (var chunk in chunks)
        {
            var offset = chunk.Key - center;
            // This uses the same rounded-disk test as loading, but with the padded radius. For
            // viewRadius 3 and padding 1 the limit is 20, so a chunk loaded at the edge stays
            // until the player has moved at least one chunk away.
            if (offset.x * offset.x + offset.y * offset.y > unloadRadius * unloadRadius + unloadRadius)
                toUnload.Add(chunk.Key);
        }
        foreach (var coord in toUnload)
            UnloadChunk(coord);
    }

    private void LoadChunk(Vector2Int coord)
    {
        // Chunk and Ground objects are reused from the free stacks. Their lists and arrays are
        // reset or overwritten here, not reallocated.
        var chunk = freeChunks.Count > 0 ? freeChunks.Pop() : new Chunk();
        chunk.Coord = coord;
        chunk.NextToSpawn = 0;
        chunk.Plan.Clear();
        chunk.Ground = freeGrounds.Count > 0 ? freeGrounds.Pop() : CreateGround();
        chunk.Ground.Object.name = $"Chunk {coord.x},{coord.y}";
        chunk.Ground.Object.SetActive(true);

        BuildGround(chunk);
        PlanVegetation(chunk);

        chunks.Add(coord, chunk);
        pending.Add(chunk);
    }

    private void UnloadChunk(Vector2Int coord)
    {
        var chunk = chunks[coord];
        chunks.Remove(coord);
        // Removing the chunk from the queue stops a half-spawned chunk from being continued after
        // its objects are released.
        pending.Remove(chunk);

        foreach (var spawned in chunk.Spawned)
            Release(spawned.Prefab, spawned.Instance);
        chunk.Spawned.Clear();

        chunk.Ground.Object.SetActive(false);
        freeGrounds.Push(chunk.Ground);
        chunk.Ground = null;

        freeChunks.Push(chunk);
    }

    private void SpawnPending(int budget)
    {
        if (pending.Count == 0)
            return;

        var forward = player.forward;
        forward.y = 0f;
        forward.Normalize();

        // The queue is re-sorted on every call because the player turns and moves. The lowest
        // priority value is spawned first.
        pending.Sort((a, b) => Priority(a, forward).CompareTo(Priority(b, forward)));

        while (budget > 0 && pending.Count > 0)
        {
            var chunk = pending[0];
            while (budget > 0 && !chunk.Done)
            {
                // The index moves forward before the flat-area check. A skipped placement is still
                // used up and is never retried.
                var placement = chunk.Plan[chunk.NextToSpawn++];
                if (InFlatArea(placement.Position, placement.Margin))
                    continue; // a flat area was reserved here after the chunk was planned

                var position = placement.Position;
                position.y = GetHeight(position.x, position.z);

                var instance = Get(placement.Prefab);
                instance.transform.SetPositionAndRotation(position, placement.Rotation);
                instance.transform.localScale = Vector3.one * placement.Scale;
                chunk.Spawned.Add(new SpawnedObject { Prefab = placement.Prefab, Instance = instance, Margin = placement.Margin });
                budget--;
            }

            if (chunk.Done)
                pending.RemoveAt(0);
        }
    }

    private float Priority(Chunk chunk, Vector3 forward)
    {
        var center = new Vector3((chunk.Coord.x + 0.5f) * chunkSize, 0f, (chunk.Coord.y + 0.5f) * chunkSize) - player.position;
        center.y = 0f;
        var distance = center.magnitude / chunkSize;
        // When the player stands at the chunk's center, the direction is undefined, so the chunk
        // counts as straight ahead.
        var ahead = distance > 0.01f ? Vector3.Dot(center / (distance * chunkSize), forward) : 1f;
        // The priority is the distance in chunks minus the facing times forwardPriority. With
        // forwardPriority 1.5, a chunk 2 ahead scores 2 − 1.5 = 0.5 and a chunk 1 behind scores 1
        // + 1.5 = 2.5, so the farther chunk ahead fills first.
        return distance - ahead * forwardPriority;
    }

    private void PlanVegetation(Chunk chunk)
    {
        // The plan is a pure function of the coordinate and seed: an unloaded chunk reappears unchanged
        var random = new System.Random(ChunkSeed(chunk.Coord));
        var origin = new Vector3(chunk.Coord.x * chunkSize, 0f, chunk.Coord.y * chunkSize);

        // Trees are placed one per grid cell at a random jittered position. Such grid guarantees a
        // minimum gap between trees, while the random offset keeps the forest naturally irregular.
        var cellCount = Mathf.Max(1, Mathf.RoundToInt(chunkSize / treeSpacing));
        var cellSize = chunkSize / cellCount;
        if (treePrefabs != null && treePrefabs.Length > 0)
        {
            for (var cx = 0; cx < cellCount; cx++)
            {
                for (var cz = 0; cz < cellCount; cz++)
                {
                    // Each cell holds a tree with probability treeDensity. The draw is made even
                    // for empty cells, so the stream stays aligned.
                    if (random.NextDouble() > treeDensity)
                        continue;

                    // The jitter stays within 15–85 % of the cell, so two trees are at least 0.3
                    // cell apart, about 1.9 m with 6.4 m cells.
                    var jitterX = (cx + Range(random, 0.15f, 0.85f)) * cellSize;
                    var jitterZ = (cz + Range(random, 0.15f, 0.85f)) * cellSize;
                    var position = origin + new Vector3(jitterX, 0f, jitterZ);
                    var rotation = Quaternion.Euler(Range(random, -maxTreeTilt, maxTreeTilt), Range(random, 0f, 360f), Range(random, -maxTreeTilt, maxTreeTilt));
                    var scale = Range(random, treeScale.x, treeScale.y);
                    var prefab = treePrefabs[random.Next(treePrefabs.Length)];
                    if (prefab == null || InFlatArea(position, TreeCrownMargin))
                        continue; // all values are drawn first, so skipping keeps the rest of the plan unchanged

                    chunk.Plan.Add(new Placement { Prefab = prefab, Position = position, Rotation = rotation, Scale = scale, Margin = TreeCrownMargin });
                }
            }
        }

        if (grassPrefabs != null && grassPrefabs.Length > 0)
        {
            for (var i = 0; i < grassPerChunk; i++)
            {
                var position = origin + new Vector3(Range(random, 0f, chunkSize), 0f, Range(random, 0f, chunkSize));
                var rotation = Quaternion.Euler(0f, Range(random, 0f, 360f), 0f);
                var scale = Range(random, grassScale.x, grassScale.y);
                var prefab = grassPrefabs[random.Next(grassPrefabs.Length)];
                if (prefab == null || InFlatArea(position, 0f))
                    continue;

                chunk.Plan.Add(new Placement { Prefab = prefab, Position = position, Rotation = rotation, Scale = scale, Margin = 0f });
            }
        }

        if (bushPrefabs != null && bushPrefabs.Length > 0)
        {
            // bushes use their own random stream
            var bushRandom = new System.Random(ChunkSeed(chunk.Coord) ^ 1597463007);
            var minDistanceSqr = bushTreeDistance * bushTreeDistance;
            bool NearTree(Vector3 pos)
            {
                // Only the trees planned in this chunk are checked
                foreach (var other in chunk.Plan)
                {
                    // A tree is recognised only by its margin being equal to TreeCrownMargin.
                    // Trees are planned before bushes, so only trees and grass are in the plan
                    // here.
                    if (other.Margin != TreeCrownMargin)
                        continue;
                    var dx = other.Position.x - pos.x;
                    var dz = other.Position.z - pos.z;
                    if (dx * dx + dz * dz < minDistanceSqr)
                        return true;
                }
                return false;
            }
            for (var i = 0; i < bushesPerChunk; i++)
            {
                var position = origin + new Vector3(Range(bushRandom, 0f, chunkSize), 0f, Range(bushRandom, 0f, chunkSize));
                var rotation = Quaternion.Euler(0f, Range(bushRandom, 0f, 360f), 0f);
                var scale = Range(bushRandom, bushScale.x, bushScale.y);
                var prefab = bushPrefabs[bushRandom.Next(bushPrefabs.Length)];
                if (prefab == null || InFlatArea(position, bushMargin) || NearTree(position))
                    continue;

                chunk.Plan.Add(new Placement { Prefab = prefab, Position = position, Rotation = rotation, Scale = scale, Margin = bushMargin });
            }
        }
    }

    private int ChunkSeed(Vector2Int coord)
    {
        // The arithmetic wraps on int overflow, because C# is unchecked by default. The same seed
        // and coordinate always give the same value, so an unloaded chunk comes back with an
        // identical plan.
        return (worldSeed * 73856093 ^ coord.x * 19349663) * 83492791 ^ coord.y * 50331653;
    }

    /// <summary>No safe zones until the player has gone this far from the spawn point.</summary>
    public bool SafeZonesUnlocked { get; private set; }

    private void UpdateSafeZones(bool playerNearStart)
    {
        // Safe zones unlock once the player first gets far enough from the spawn point.
        if (!SafeZonesUnlocked)
        {
            var flat = player.position - startPoint;
            flat.y = 0f;
            // This is recomputed until it first becomes true and is never reset. A radius of 0
            // unlocks zones on the first frame.
            SafeZonesUnlocked = flat.sqrMagnitude >= safeZoneStartRadius * safeZoneStartRadius;
        }
        // The timer does not run while the player is near the start.
        if (spawnSafeZones && AutoSpawnSafeZones && SafeZonesUnlocked && !playerNearStart)
        {
            safeZoneTimer += Time.deltaTime;
            // After a failed attempt the timer stays above the interval, so a new direction is
            // tried every frame until one fits.
            if (safeZoneTimer >= safeZoneInterval && SpawnSafeZoneAhead())
                safeZoneTimer = 0f; // otherwise (planned area nearby) it retries next frame
        }

        // Zones are hidden a bit earlier than the border of chunk loading, so a flat area isn't left without a chunk
        var visible = (viewRadius + 0.5f) * chunkSize;
        foreach (var zone in safeZones)
        {
            var offset = zone.transform.position - player.position;
            offset.y = 0f;
            var near = offset.sqrMagnitude < visible * visible;
            if (zone.gameObject.activeSelf != near)
                zone.gameObject.SetActive(near);
        }
    }

    /// <summary>
    /// Spawns a campfire zone right away. False if generation hasn't started yet or
    /// it couldn't find a free spot in front of the player.
    /// </summary>
    public bool TrySpawnSafeZoneNow()
    {
        if (!generating || player == null)
            return false;
        if (!SpawnSafeZoneAhead())
            return false;
        safeZoneTimer = 0f;
        return true;
    }

    private bool SpawnSafeZoneAhead()
    {
        var heading = player.forward;
        heading.y = 0f;
        if (heading.sqrMagnitude < 0.001f)
            heading = Vector3.forward;

        var direction = Quaternion.Euler(0f, UnityEngine.Random.Range(-safeZoneSpread, safeZoneSpread), 0f) * heading.normalized;
        var center = player.position + direction * safeZoneDistance;

        // The flat area reaches past the zone, so no trees grow right next to the campfire
        var flatRadius = safeZoneHalfSize * TreeCrownMargin;
        foreach (var area in flatAreas)
        {
            // Keep clear of every other flat area, including its blend ring
            var lowered = Mathf.Max(safeZoneMinSpacing, area.Radius + flatRadius + 5f);
            if (Vector2.Distance(area.Center, new Vector2(center.x, center.z)) < lowered)
                return false;
        }

        // The height is sampled before the area is added, so the zone sits at the ground height
        // the player saw there.
        var flat = new FlatArea { Center = new Vector2(center.x, center.z), Radius = flatRadius, Height = GetHeight(center.x, center.z) };
        flatAreas.Add(flat);
        ApplyFlatAreaToLoadedChunks(flat);

        var zoneObject = new GameObject("SafeZone");
        zoneObject.transform.SetParent(transform, worldPositionStays: true);
        zoneObject.transform.position = new Vector3(center.x, flat.Height, center.z);

        var floorTop = CreateZoneFloor(zoneObject.transform);

        var fire = spawnCampfire ? SpawnCampfire(zoneObject.transform, floorTop) : null;

        var zone = zoneObject.AddComponent<SafeZone>();
        zone.Init(player, safeZoneHalfSize);
        zone.SetFire(fire, fire != null ? campfireBurnTime : 0f, burnTimeStartsOnEnter, campfireBurnOutTime);
        if (safeZoneGlow.enabled)
            zoneObject.AddComponent<SafeZoneGlow>().Init(safeZoneGlow, fire, safeZoneHalfSize, floorTop);
        safeZones.Add(zone);
        SafeZoneSpawned?.Invoke(zone);
        return true;
    }

    /// <summary>
    /// Safe zone floor, raised above the surroundings: prefab from the asset (scaled to the zone's square) or gray plane.
    /// Returns the floor level above the terrain, meters.
    /// </summary>
    private float CreateZoneFloor(Transform zone)
    {
        var side = safeZoneHalfSize * 2f;
        if (safeZoneFloorPrefab != null)
        {
            var floor = Instantiate(safeZoneFloorPrefab, zone);
            floor.name = "Floor";
            floor.transform.localPosition = Vector3.zero;
            floor.transform.localRotation = Quaternion.identity;

            // Fit the model to the square: each horizontal axis separately, the height by the smaller factor.
            if (TryGetRendererBounds(floor, out var bounds) && bounds.size.x > 0.01f && bounds.size.z > 0.01f)
            {
                var scaleX = side / bounds.size.x;
                var scaleZ = side / bounds.size.z;
                var scale = floor.transform.localScale;
                // The height uses the smaller horizontal factor, so a model that is squashed along
                // one axis does not get stretched tall. For example, factors 2 and 3 scale the
                // height by 2.
                floor.transform.localScale = new Vector3(scale.x * scaleX, scale.y * Mathf.Min(scaleX, scaleZ), scale.z * scaleZ);

                // Center it on the zone with its top safeZoneFloorRaise above the terrain
                TryGetRendererBounds(floor, out bounds);
                var desired = zone.position + Vector3.up * safeZoneFloorRaise;
                // This aligns the model's rendered top, not its pivot, with the raised floor
                // level.
                floor.transform.position += new Vector3(desired.x - bounds.center.x, desired.y - bounds.max.y, desired.z - bounds.center.z);
            }
            return safeZoneFloorRaise;
        }

        // Fallback: a gray plane just above the terrain.
        var plane = GameObject.CreatePrimitive(PrimitiveType.Plane);
        Destroy(plane.GetComponent<Collider>());
        plane.name = "Floor";
        plane.transform.SetParent(zone, false);
        // The plane is lifted 3 cm above the flat ground to avoid z-fighting. Callers are told 0,
        // so the fire stands on the terrain.
        plane.transform.localPosition = Vector3.up * 0.03f;
        // Unity's built-in plane is 10 × 10 units, so a 12 m side needs a scale of 1.2.
        plane.transform.localScale = new Vector3(side / 10f, 1f, side / 10f);
        plane.GetComponent<MeshRenderer>().sharedMaterial = safeZoneMaterial;
        return 0f;
    }

    private static bool TryGetRendererBounds(GameObject root, out Bounds bounds)
    {
        bounds = default;
        var found = false;
        var renderers = root.GetComponentsInChildren<Renderer>();
        foreach (var renderer in renderers)
        {
            if (!found)
            {
                bounds = renderer.bounds;
                found = true;
            }
            else
                bounds.Encapsulate(renderer.bounds);
        }
        return found;
    }

    /// <summary>
    /// Campfire of the zone: the logs prefab if there is one, otherwise an empty object,
    /// with a <see cref="Campfire"/> component on it.
    /// </summary>
    private Campfire SpawnCampfire(Transform zone, float floorTop)
    {
        // The prefab is created unparented and then attached with local coordinates, so its
        // transform is relative to the zone.
        var fire = campfirePrefab != null ? Instantiate(campfirePrefab) : new GameObject("Campfire");
        fire.transform.SetParent(zone, false);
        fire.transform.localPosition = Vector3.up * floorTop;
        fire.transform.localRotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
        // The campfire component plays the sounds, whatever is in the prefab
        if (!fire.TryGetComponent(out Campfire campfire))
            campfire = fire.AddComponent<Campfire>();
        // Zone always gets the current settings — you can change the asset in the Inspector in Play
        campfire.SetSound(campfireSound);
        return campfire;
    }

    /// <summary>
    /// Applies a new flat area to the chunks already loaded: rebuilds their ground, removes objects
    /// that now stand inside it and puts the rest back on the ground.
    /// </summary>
    private void ApplyFlatAreaToLoadedChunks(FlatArea area)
    {
        var reach = area.Radius + FlatBlend;
        foreach (var chunk in chunks.Values)
        {
            // Does the area even reach the square of this chunk? At the edge the terrain is blended again over FlatBlend.
            var minX = chunk.Coord.x * chunkSize;
            var minZ = chunk.Coord.y * chunkSize;
            var nearestX = Mathf.Clamp(area.Center.x, minX, minX + chunkSize);
            var nearestZ = Mathf.Clamp(area.Center.y, minZ, minZ + chunkSize);
            var near = new Vector2(area.Center.x - nearestX, area.Center.y - nearestZ);
            if (near.sqrMagnitude > reach * reach)
                continue;

            BuildGround(chunk);

            // The loop runs backward so RemoveAt does not skip the next element.
            for (var i = chunk.Spawned.Count - 1; i >= 0; i--)
            {
                var spawned = chunk.Spawned[i];
                var pos = spawned.Instance.transform.position;
                if (InFlatArea(pos, spawned.Margin))
                {
                    Release(spawned.Prefab, spawned.Instance);
                    chunk.Spawned.RemoveAt(i);
                }
                else
                {
                    // Objects that stay are snapped to the new height, because the blend ring
                    // changes the ground under them.
                    pos.y = GetHeight(pos.x, pos.z);
                    spawned.Instance.transform.position = pos;
                }
            }
        }
    }

    private GameObject Get(GameObject prefab)
    {
        // The pool is keyed by prefab, so an instance only ever returns as the same prefab it was
        // made from.
        if (pool.TryGetValue(prefab, out var stack) && stack.Count > 0)
        {
            var instance = stack.Pop();
            instance.SetActive(true);
            return instance;
        }

        var created = Instantiate(prefab, objectsRoot);

        // Bushes and grass - ground decor: the player must walk through it, not get stuck in leaves or a patch of grass.
        // Pooled instances already lost their colliders, so only new ones are cleared.
        if ((bushPrefabs != null && Array.IndexOf(bushPrefabs, prefab) >= 0)
            || (grassPrefabs != null && Array.IndexOf(grassPrefabs, prefab) >= 0))
        {
            foreach (var collider in created.GetComponentsInChildren<Collider>(true))
                Destroy(collider);
        }

        return created;
    }

    private void Release(GameObject prefab, GameObject instance)
    {
        instance.SetActive(false);
        if (!pool.TryGetValue(prefab, out var stack))
        {
            stack = new Stack<GameObject>();
            pool.Add(prefab, stack);
        }
        stack.Push(instance);
    }

    private Ground CreateGround()
    {
        // A 16-quad side needs 17 × 17 = 289 shared vertices.
        var vertexCount = (groundResolution + 1) * (groundResolution + 1);
        var ground = new Ground
        {
            Object = new GameObject("Chunk"),
            Mesh = new Mesh { name = "ChunkGround" },
            Vertices = new Vector3[vertexCount],
            Normals = new Vector3[vertexCount],
            Uvs = new Vector2[vertexCount],
        };
        ground.Object.transform.SetParent(transform, false);
        ground.Mesh.MarkDynamic();
        ground.Object.AddComponent<MeshFilter>().sharedMesh = ground.Mesh;
        ground.Object.AddComponent<MeshRenderer>().sharedMaterial = groundMaterial;
        ground.Collider = ground.Object.AddComponent<MeshCollider>();
        allGrounds.Add(ground);
        return ground;
    }

    private void BuildGround(Chunk chunk)
    {
        var ground = chunk.Ground;
        var origin = new Vector3(chunk.Coord.x * chunkSize, 0f, chunk.Coord.y * chunkSize);
        ground.Object.transform.position = origin;
        ground.Object.transform.rotation = Quaternion.identity;

        var steps = groundResolution;
        var cell = chunkSize / steps;
        var index = 0;
        for (var z = 0; z <= steps; z++)
        {
            for (var x = 0; x <= steps; x++)
            {
                var worldX = origin.x + x * cell;
                var worldZ = origin.z + z * cell;
                ground.Vertices[index] = new Vector3(x * cell, GetHeight(worldX, worldZ), z * cell);
                // The normal comes from height differences across 1 m on each axis. It follows
                // GetHeight, so it matches the neighbouring chunks at the seams.
                var slopeX = GetHeight(worldX - 0.5f, worldZ) - GetHeight(worldX + 0.5f, worldZ);
                var slopeZ = GetHeight(worldX, worldZ - 0.5f) - GetHeight(worldX, worldZ + 0.5f);
                ground.Normals[index] = new Vector3(slopeX, 1f, slopeZ).normalized;
                // The UVs come from world position, so the texture runs on across chunk borders
                // without a seam.
                ground.Uvs[index] = new Vector2(worldX, worldZ) / Mathf.Max(0.01f, groundTextureSize);
                index++;
            }
        }

        var mesh = ground.Mesh;
        mesh.vertices = ground.Vertices;
        mesh.normals = ground.Normals;
        mesh.uv = ground.Uvs;
        // Triangles are set only when the mesh has none yet, which is for a new ground. Assigning
        // vertices first keeps the indices in range when they are set.
        if (mesh.triangles.Length != groundTriangles.Length)
            mesh.triangles = groundTriangles;
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();

        // Clearing the mesh and setting it again makes the MeshCollider rebuild from the changed
        // vertices.
        ground.Collider.sharedMesh = null;
        ground.Collider.sharedMesh = mesh;
    }

    private static int[] BuildTriangles(int resolution)
    {
        var triangles = new int[resolution * resolution * 6];
        var t = 0;
        for (var z = 0; z < resolution; z++)
        {
            for (var x = 0; x < resolution; x++)
            {
                // Rows have resolution + 1 vertices, so the vertex above i is at i + resolution +
                // 1. Each quad becomes two triangles.
                var i = z * (resolution + 1) + x;
                triangles[t++] = i;
                triangles[t++] = i + resolution + 1;
                triangles[t++] = i + resolution + 2;
                triangles[t++] = i;
                triangles[t++] = i + resolution + 2;
                triangles[t++] = i + 1;
            }
        }
        return triangles;
    }

    private void ApplyAtmosphere()
    {
        RenderSettings.fog = true;
        RenderSettings.fogMode = FogMode.ExponentialSquared;
        RenderSettings.fogColor = fogColor;
        RenderSettings.fogDensity = fogDensity;

        var camera = Camera.main;
        if (camera != null)
        {
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = fogColor;

            // Far clip where the fog is nearly opaque: e^-(2.2)^2 ≈ 0.8% of the scene still shows through.
            camera.farClipPlane = 2.2f / fogDensity;
        }
    }

    private static float Range(System.Random random, float min, float max) => min + (float)random.NextDouble() * (max - min);

    private void OnDestroy()
    {
        // Meshes created at runtime are not freed with their GameObjects, so they are destroyed
        // here.
        foreach (var ground in allGrounds)
        {
            if (ground.Mesh != null)
                Destroy(ground.Mesh);
        }
        // Only a material made by CreateDefaultSafeZoneMaterial is destroyed. An assigned asset is
        // left alone.
        if (ownsSafeZoneMaterial && safeZoneMaterial != null)
            Destroy(safeZoneMaterial);
    }

    private const string ObjectsRootName = "ChunkObjects";
    private const string UrpLitShaderName = "Universal Render Pipeline/Lit";
    private const string SafeZoneMaterialName = "SafeZone (Gray)";

    // Width of the ring over which a flat area blends back into the hills, meters.
    private const float FlatBlend = 5f;

    // Flat-area margin of trees; also marks tree placements in a plan.
    private const float TreeCrownMargin = 1.5f;

    /// <summary>
    /// Holds one ground mesh, its collider and reusable vertex buffers. It is recycled between
    /// chunks through freeGrounds.
    /// </summary>
    private class Ground
    {
        public GameObject Object;
        public Mesh Mesh;
        public MeshCollider Collider;
        public Vector3[] Vertices;
        public Vector3[] Normals;
        public Vector2[] Uvs;
    }

    /// <summary>
    /// A loaded chunk: its plan is built once at load, and NextToSpawn marks how much of it has
    /// been placed.
    /// </summary>
    private class Chunk
    {
        public Vector2Int Coord;
        public Ground Ground;
        public readonly List<Placement> Plan = new List<Placement>();
        public readonly List<SpawnedObject> Spawned = new List<SpawnedObject>();
        public int NextToSpawn;
        public bool Done => NextToSpawn >= Plan.Count;
    }

    private struct SpawnedObject
    {
        public GameObject Prefab;
        public GameObject Instance;
        public float Margin; // flat-area margin of the placement
    }

    private struct Placement
    {
        public GameObject Prefab;
        public Vector3 Position;
        public Quaternion Rotation;
        public float Scale;
        public float Margin; // flat-area margin: trees 1.5, bushes bushMargin, grass 0
    }

    /// <summary>
    /// A circle that the terrain is flattened to. Height is fixed when the area is created.
    /// </summary>
    private struct FlatArea
    {
        public Vector2 Center;
        public float Radius;
        public float Height;
    }
}
