/*
 * Tracks a running budget and draws it as a vertical bar on its own overlay canvas. Each Update
 * reads PlayerMovement's IsRunning flag: running drains Fill, while not running counts time and
 * refills after a delay. CanRun feeds back into PlayerMovement's decision to run. Emptying the bar
 * latches IsExhausted until Fill climbs back to recoverAt. The UI is built in Start, before the
 * first Update uses it, and fades out after staying full for a while.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Stamina for running.
///     On empty player is out of stamina until it refills to recover threshold.
///
/// Every value is editable on the prefab. Needs PlayerMovement (it reads
/// its IsRunning flag).
///
/// How to use:
/// Put on the Player prefab.
/// </summary>
[RequireComponent(typeof(PlayerMovement))]
public class PlayerStamina : MonoBehaviour
{
    [Header("Stamina")]
    [Tooltip("Seconds of running on a full bar.")]
    [Min(0.1f)][SerializeField] private float runTime = 5f;
    [Tooltip("Seconds to refill from empty to full.")]
    [Min(0.1f)][SerializeField] private float refillTime = 4f;
    [Tooltip("After running stops, refilling starts after this many seconds.")]
    [Min(0f)][SerializeField] private float refillDelay = 1f;
    [Tooltip("After running out completely, running is possible again only from this fill (0..1).")]
    [Range(0f, 1f)][SerializeField] private float recoverAt = 0.3f;
    [Tooltip("Off = endless running, no bar.")]
    [SerializeField] private bool useStamina = true;

    [Header("Bar")]
    [SerializeField] private Color barColor = new Color(1f, 1f, 1f, 0.9f);
    [Tooltip("Bar color while exhausted (can't run).")]
    [SerializeField] private Color exhaustedColor = new Color(1f, 1f, 1f, 0.35f);
    [SerializeField] private Color backColor = new Color(1f, 1f, 1f, 0.12f);
    [Tooltip("Bar size in 1920x1080 units (width, height).")]
    [SerializeField] private Vector2 barSize = new Vector2(8f, 260f);
    [Tooltip("Distance from the right edge of the screen.")]
    [SerializeField] private float rightOffset = 60f;
    [Tooltip("The bar hides after being full for this many seconds.")]
    [Min(0f)][SerializeField] private float hideWhenFullAfter = 1.5f;
    [Min(0.01f)][SerializeField] private float fadeTime = 0.3f;
    
    /// <summary>1 - full stamina, 0 - no stamina.</summary> 
    public float Fill { get; private set; } = 1f;   

    /// <summary>Out of stamina.</summary>
    public bool IsExhausted { get; private set; }

    /// <summary>Movement asks this: running allowed right now.</summary>
    public bool CanRun => !useStamina || (!IsExhausted && Fill > 0f);

    private PlayerMovement movement;
    /// <summary>
    /// Seconds since the last running frame; refilling waits until it reaches refillDelay.
    /// </summary>
    private float sinceRun;
    /// <summary>
    /// Seconds the bar has stayed full; drives hiding.
    /// </summary>
    private float fullFor;
    private CanvasGroup group;
    private RectTransform fill;
    private Image fillImage;

    private void Awake()
    {
        movement = GetComponent<PlayerMovement>();
    }

    private void Start()
    {
        BuildUI();
    }

    private void Update()
    {
        if (!useStamina)
        {
            Fill = 1f;
            IsExhausted = false;
            // With stamina off, the bar stays invisible and running is never limited.
            group.alpha = 0f;
            return;
        }

        if (movement.IsRunning)
        {
            sinceRun = 0f;
            Fill = Mathf.Max(0f, Fill - Time.deltaTime / runTime);
            // Latches; only the refill branch below can clear it.
            if (Fill <= 0f) IsExhausted = true;
        }
        else
        {
            sinceRun += Time.deltaTime;
            if (sinceRun >= refillDelay)
                Fill = Mathf.Min(1f, Fill + Time.deltaTime / refillTime);
            // Cleared only once the refill reaches the threshold, even if the player stops running
            // early.
            if (IsExhausted && Fill >= recoverAt) IsExhausted = false;
        }

        UpdateBar();
    }

    private void UpdateBar()
    {
        // The fill stretches over the holder, so the top anchor at Fill sets its height from the
        // bottom; 0.5 shows the lower half.
        fill.anchorMax = new Vector2(1f, Fill);
        fillImage.color = IsExhausted ? exhaustedColor : barColor;

        // Any frame below full resets the timer, so the bar reappears the moment stamina is spent.
        fullFor = Fill >= 1f ? fullFor + Time.deltaTime : 0f;
        float target = fullFor >= hideWhenFullAfter ? 0f : 1f;
        // Alpha changes at 1/fadeTime per second, so 0.3 fades fully in or out in 0.3 s.
        group.alpha = Mathf.MoveTowards(group.alpha, target, Time.deltaTime / fadeTime);
    }

    private void BuildUI()
    {
        var ui = new GameObject("StaminaUI");
        ui.transform.SetParent(transform, false);
        var canvas = ui.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 90;
        var scaler = ui.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        // 0.5 scales evenly between width and height against the 1920x1080 reference.
        scaler.matchWidthOrHeight = 0.5f;

        var holder = new GameObject("Stamina", typeof(RectTransform));
        holder.transform.SetParent(ui.transform, false);
        RectTransform rt = holder.transform as RectTransform;
        // Anchor and pivot on the right edge, so the negative x offset puts the bar's right side
        // rightOffset units in from the screen edge.
        rt.anchorMin = rt.anchorMax = new Vector2(1f, 0.5f);
        rt.pivot = new Vector2(1f, 0.5f);
        rt.anchoredPosition = new Vector2(-rightOffset, 0f);
        rt.sizeDelta = barSize;

        var back = holder.AddComponent<Image>();
        back.color = backColor;
        back.raycastTarget = false;
        group = holder.AddComponent<CanvasGroup>();
        group.alpha = 0f;
        // Starts as if already full long enough, so a full bar stays hidden from the first frame.
        fullFor = hideWhenFullAfter;
        group.interactable = false;
        group.blocksRaycasts = false;

        var f = new GameObject("Fill", typeof(RectTransform));
        f.transform.SetParent(holder.transform, false);
        fill = f.transform as RectTransform;
        fill.anchorMin = Vector2.zero;
        fill.anchorMax = Vector2.one;
        // Zero offsets make the fill match the holder exactly; UpdateBar then changes only its top
        // anchor.
        fill.offsetMin = fill.offsetMax = Vector2.zero;
        fillImage = f.AddComponent<Image>();
        fillImage.color = barColor;
        fillImage.raycastTarget = false;
    }
}
