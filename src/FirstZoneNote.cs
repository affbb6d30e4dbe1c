/*
 * Puts a readable note into the first safe zone that ChunkWorld spawns at runtime and shows it
 * through a screen overlay. Awake finds the world and player if none are set, and OnEnable
 * subscribes to the zone-spawn event. The first spawn lays a paper quad in that zone and
 * unsubscribes. Start builds the prompt and the sheet UI once, both hidden. Each frame Update
 * either closes an open sheet on E or Esc, or shows the prompt while the player is close to and
 * facing the paper and opens the sheet on E, optionally stopping player movement while it is open.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;

/// <summary>
/// A note in the first safe zone: a sheet of paper lies on the ground, the player approaches,
/// presses "E" — and reads. The text, title and paper position are set in the inspector.
///
/// The zone is built at runtime by <see cref="ChunkWorld"/>, so the note cannot be a ready prefab:
/// it watches for zone spawn, builds the paper and the UI itself, and shows the prompt only when
/// the player looks at the paper from close up.
/// </summary>
public class FirstZoneNote : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private ChunkWorld world;
    [SerializeField] private PlayerMovement player;

    [Header("Text")]
    [Tooltip("Title at the top of the note. Empty = no title.")]
    [SerializeField] private string title = "Записка";
    [TextArea(6, 20)]
    [SerializeField] private string text = "Напиши здесь свой текст.\n\nЕго можно поменять в инспекторе: объект World → First Zone Note → Text.";
    [Tooltip("Text of the prompt when the player is near the note.")]
    [SerializeField] private string readPrompt = "<b>E</b> — прочитать";
    [SerializeField] private string closePrompt = "<b>E</b> / <b>Esc</b> — закрыть";

    [Header("Paper on the ground")]
    [Tooltip("Where the paper lies, relative to the zone center (the campfire is in the center), meters.")]
    [SerializeField] private Vector3 offsetFromCenter = new Vector3(1.6f, 0f, 0.8f);
    [Tooltip("Turn of the paper around the vertical axis, degrees.")]
    [SerializeField] private float rotation = 25f;
    [Tooltip("Paper size, meters (width, length).")]
    [SerializeField] private Vector2 paperSize = new Vector2(0.3f, 0.4f);
    [SerializeField] private Color paperColor = new Color(0.93f, 0.89f, 0.78f);
    [Tooltip("A little self-glow so the paper is noticeable at night. 0 = none.")]
    [SerializeField] [Range(0f, 1f)] private float paperGlow = 0.15f;

    [Header("Reading")]
    [Tooltip("The prompt appears when the player is closer than this, meters.")]
    [SerializeField] private float interactDistance = 2.5f;
    [Tooltip("...and looks at the paper within this angle, degrees.")]
    [SerializeField] [Range(1f, 180f)] private float interactAngle = 60f;
    [Tooltip("Stop the player while the note is open.")]
    [SerializeField] private bool freezePlayerWhileReading = true;
    [SerializeField] private int titleSize = 46;
    [SerializeField] private int textSize = 32;
    [SerializeField] private Color inkColor = new Color(0.15f, 0.12f, 0.10f);
    [Tooltip("Size of the opened sheet on screen (in 1920x1080 units).")]
    [SerializeField] private Vector2 sheetSize = new Vector2(820f, 960f);
    [Header("Look of the opened note")]
    [Tooltip("Empty = Unity's built-in font.")]
    [SerializeField] private Font font;

    /// <summary>
    /// Stays null until the first zone spawns, and Update shows no prompt while it is null.
    /// </summary>
    private Transform paper;
    private GameObject promptObject;
    private GameObject sheetObject;
    private Text promptLabel;
    private Text titleLabel;
    private Text textLabel;
    /// <summary>
    /// Used only to clear the player's horizontal velocity when reading starts.
    /// </summary>
    private Rigidbody playerBody;

    /// <summary>The prompt from this component is shown right now.</summary>
    public bool IsPromptShown => promptObject != null && promptObject.activeSelf;

    public bool IsReading { get; private set; }
    /// <summary>
    /// Set on the first Open and never cleared.
    /// </summary>
    public bool WasRead { get; private set; }

    private void Awake()
    {
        if (world == null) world = FindAnyObjectByType<ChunkWorld>();
        if (player == null) player = FindAnyObjectByType<PlayerMovement>();
        if (player != null) playerBody = player.GetComponent<Rigidbody>();
    }

    private void OnEnable()
    {
        // The handler is attached only while the component is enabled. If no ChunkWorld was found,
        // nothing subscribes and no paper is ever created.
        if (world != null) world.SafeZoneSpawned += OnZoneSpawned;
    }

    private void OnDisable()
    {
        if (world != null) world.SafeZoneSpawned -= OnZoneSpawned;
    }

    /// <summary>
    /// BuildUI runs in Start, before the first Update, which needs promptObject to exist.
    /// </summary>
    private void Start() => BuildUI();

    private void OnZoneSpawned(SafeZone zone)
    {
        // Only the first spawned zone gets a note, and the handler removes itself once the paper
        // exists.
        if (paper != null) return;
        world.SafeZoneSpawned -= OnZoneSpawned;
        CreatePaper(zone.transform);
    }

    private void Update()
    {
        // While paused, no key is read and the prompt and sheet keep whatever state they had.
        if (PauseMenu.IsPaused) return;

        var kb = Keyboard.current;
        bool actionPressed = kb != null && kb.eKey.wasPressedThisFrame;
        bool closePressed = kb != null && kb.escapeKey.wasPressedThisFrame;

        // This branch returns early, so the E press that opens the sheet cannot also close it in
        // the same frame.
        if (IsReading)
        {
            if (actionPressed || closePressed) Close();
            return;
        }

        // activeInHierarchy hides the prompt while the zone holding the paper is inactive.
        bool canRead = paper != null && paper.gameObject.activeInHierarchy && PlayerCanRead();
        promptObject.SetActive(canRead);
        if (canRead && actionPressed) Open();
    }

    private bool PlayerCanRead()
    {
        if (player == null) return false;

        // Distance is measured flat, ignoring height. A paper 2 m away across and 1 m below still
        // counts as 2 m against the 2.5 m default.
        var toNote = paper.position - player.transform.position;
        toNote.y = 0f;
        if (toNote.magnitude > interactDistance) return false;

        var cam = Camera.main;
        // Falls back to the player's own facing when there is no main camera.
        var look = cam != null ? cam.transform.forward : player.transform.forward;
        look.y = 0f;
        // When the player stands almost on the paper (under 0.1 m) or looks nearly straight up or
        // down, there is no usable direction, so the angle test is skipped and reading is allowed.
        if (toNote.sqrMagnitude < 0.01f || look.sqrMagnitude < 0.001f) return true;

        // Vector3.Angle returns 0 to 180 degrees, so an interactAngle of 180 accepts any
        // direction.
        return Vector3.Angle(look, toNote) <= interactAngle;
    }

    // ----------- reading -----------

    private void Open()
    {
        IsReading = true;
        WasRead = true;
        // The prompt stays hidden while reading, because Update returns before setting it.
        promptObject.SetActive(false);

        titleLabel.text = title;
        // Hiding an empty title's label takes it out of the VerticalLayoutGroup, so its space goes
        // to the text.
        titleLabel.gameObject.SetActive(!string.IsNullOrEmpty(title));
        textLabel.text = text;
        sheetObject.SetActive(true);

        if (freezePlayerWhileReading && player != null)
        {
            // Disabling the PlayerMovement component stops its own updates. Close re-enables it
            // under the same condition.
            player.enabled = false;
            // Only horizontal velocity is cleared, so a player caught mid-jump still falls under
            // gravity.
            if (playerBody != null) playerBody.linearVelocity = new Vector3(0f, playerBody.linearVelocity.y, 0f);
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }
    }

    private void Close()
    {
        IsReading = false;
        sheetObject.SetActive(false);

        if (freezePlayerWhileReading && player != null)
            player.enabled = true;
    }

    // ----------- world -----------

    private void CreatePaper(Transform zone)
    {
        // A Quad primitive stands upright in its local XY plane. The 90 degree X turn below lays
        // it flat, and rotation then spins it around the vertical.
        var geo = GameObject.CreatePrimitive(PrimitiveType.Quad);
        geo.name = "Note";
        // the note is read through the UI, it needs no collider
        Destroy(geo.GetComponent<Collider>());
        paper = geo.transform;
        paper.SetParent(zone, false);
        float floorTop = world != null ? world.SafeZoneFloorTop : 0.05f;
        // The paper sits 1 cm above the zone floor top so it is drawn on the floor, not into it.
        // Without a world, the floor top is taken as 0.05 m.
        paper.localPosition = offsetFromCenter + Vector3.up * (floorTop + 0.01f);
        paper.localRotation = Quaternion.Euler(90f, rotation, 0f);
        // x and y give width and length, for example 0.3 by 0.4 m. z stays 1 because the quad has
        // no depth.
        paper.localScale = new Vector3(paperSize.x, paperSize.y, 1f);

        var renderer = geo.GetComponent<MeshRenderer>();
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        // our own material with its own color
        var shader = Shader.Find("Universal Render Pipeline/Lit");
        // Falls back to the primitive's default shader when the URP Lit shader is not found. The
        // property names set below are those of URP Lit.
        var material = new Material(shader != null ? shader : renderer.sharedMaterial.shader)
        {
            name = "Note Paper"
        };
        material.SetColor("_BaseColor", paperColor);
        material.SetFloat("_Smoothness", 0.05f);
        if (paperGlow > 0f)
        {
            material.EnableKeyword("_EMISSION");
            // Emission is the paper color scaled by paperGlow, so 0.15 gives 15 percent of it.
            // With no GI flags, it brightens the paper itself without feeding global illumination.
            material.SetColor("_EmissionColor", paperColor * paperGlow);
            material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
        }
        // A new material is assigned, so the primitive's shared default material is left
        // unmodified.
        renderer.sharedMaterial = material;
    }

    // ----------- UI -----------

    private void BuildUI()
    {
        var f = font != null ? font : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

        var canvasGO = new GameObject("NoteUI");
        canvasGO.transform.SetParent(transform, false);
        var canvas = canvasGO.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Sorting order 110 draws this overlay above overlay canvases with a lower order.
        canvas.sortingOrder = 110;
        var scaler = canvasGO.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        // Weighting width and height equally keeps the 1920x1080 layout sizes in proportion on
        // other aspect ratios.
        scaler.matchWidthOrHeight = 0.5f;

        // prompt a little below the screen center
        promptObject = Panel(canvasGO.transform, "Prompt", new Vector2(0.5f, 0.5f),
            new Vector2(0f, -140f), new Color(0f, 0f, 0f, 0.5f), fit: true);
        promptLabel = Label(promptObject.transform, f, 34, Color.white, TextAnchor.MiddleCenter);
        promptLabel.text = readPrompt;
        // The fitter needs this layout group to report a preferred size. The dark box then wraps
        // the label with 30 px of padding left and right and 14 px top and bottom.
        var box = promptObject.AddComponent<HorizontalLayoutGroup>();
        box.padding = new RectOffset(30, 30, 14, 14);
        promptObject.SetActive(false);

        // the opened note — over a dimmed background
        sheetObject = new GameObject("Sheet", typeof(RectTransform));
        sheetObject.transform.SetParent(canvasGO.transform, false);
        // The dim layer fills the whole canvas behind the paper.
        Stretch((RectTransform)sheetObject.transform);
        sheetObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);

        var sheet = Panel(sheetObject.transform, "Paper", new Vector2(0.5f, 0.5f),
            Vector2.zero, paperColor, fit: false);
        var sheetRect = (RectTransform)sheet.transform;
        // This panel has no fitter, so its size comes from sheetSize in reference units.
        sheetRect.sizeDelta = sheetSize;
        var col = sheet.AddComponent<VerticalLayoutGroup>();
        col.padding = new RectOffset(70, 70, 60, 50);
        col.spacing = 28f;
        // The column stretches each label to the sheet width and sizes it to its text height,
        // without sharing out leftover height equally.
        col.childControlWidth = true;
        col.childControlHeight = true;
        col.childForceExpandHeight = false;

        titleLabel = Label(sheet.transform, f, titleSize, inkColor, TextAnchor.UpperCenter);
        titleLabel.fontStyle = FontStyle.Bold;

        textLabel = Label(sheet.transform, f, textSize, inkColor, TextAnchor.UpperLeft);
        // Only the body text wraps at the sheet width. The title and hint keep Label's Overflow
        // setting.
        textLabel.horizontalOverflow = HorizontalWrapMode.Wrap;
        // all the free space goes to the text — otherwise the hint sits right in its middle
        textLabel.gameObject.AddComponent<LayoutElement>().flexibleHeight = 1f;

        var hint = Label(sheet.transform, f, 24, new Color(inkColor.r, inkColor.g, inkColor.b, 0.6f), TextAnchor.LowerCenter);
        hint.text = closePrompt;

        sheetObject.SetActive(false);
    }

    /// <summary>
    /// Builds a centered image panel that takes no pointer hits. With fit set, it resizes to the
    /// preferred size that a layout group on it reports.
    /// </summary>
    private static GameObject Panel(Transform parent, string name, Vector2 anchor, Vector2 position, Color color, bool fit)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rect = (RectTransform)go.transform;
        rect.anchorMin = rect.anchorMax = anchor;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = position;
        var image = go.AddComponent<Image>();
        image.color = color;
        image.raycastTarget = false;
        if (fit)
        {
            var fitter = go.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        }
        return go;
    }

    /// <summary>
    /// Every label starts overflowing in both directions, and callers switch on wrapping where they
    /// need it.
    /// </summary>
    private static Text Label(Transform parent, Font font, int size, Color color, TextAnchor alignment)
    {
        var go = new GameObject("Text", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var t = go.AddComponent<Text>();
        t.font = font;
        t.fontSize = size;
        t.color = color;
        t.alignment = alignment;
        // Rich text lets the <b> tags in the prompts render as bold.
        t.supportRichText = true;
        t.lineSpacing = 1.15f;
        t.horizontalOverflow = HorizontalWrapMode.Overflow;
        t.verticalOverflow = VerticalWrapMode.Overflow;
        t.raycastTarget = false;
        return t;
    }

    /// <summary>
    /// Anchors to the parent's corners with zero offsets, so the rect exactly fills its parent.
    /// </summary>
    private static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
    }
}
