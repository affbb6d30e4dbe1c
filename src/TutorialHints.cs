/*
 * Shows a hint panel near the bottom of the screen that teaches walking and looking, then
 * optionally running. Start builds the panel and then starts one coroutine, Run. Run waits on the
 * player's input flags. Update sets playerHasRun whenever IsRunning is true, and Run reads and
 * clears that flag. Show and Hide both go through Fade, which moves one shared CanvasGroup alpha.
 * BuildUI must run before Run, because Show writes to label and Fade reads group.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

// First few hints that teach the controls, shown at the start of a run.
//
// The hint UI is built in code, so no Inspector wiring is needed:
//   - the control hint (WASD / mouse) appears after a few seconds;
//   - once the player has started moving or turning the camera, it stays for a bit
//     and then fades out by itself;
//   - the running hint (Shift) follows after a while, but is skipped if the player
//     has already run on their own; otherwise it stays until they run or until
//     runHintMaxTime has passed.
public class TutorialHints : MonoBehaviour
{
    [SerializeField] private PlayerMovement player; // auto-found if empty
    [Tooltip("Off = no tutorial hints at all (handy for quick testing).")]
    [SerializeField] private bool showTutorial = true;
    public bool ShowTutorial { get => showTutorial; set => showTutorial = value; }

    [Header("Controls hint")]
    [TextArea(2, 4)]
    [SerializeField] private string controlsText = "<b>WASD</b> — идти\n<b>Мышь</b> — осматриваться";
    [Tooltip("Seconds after the game starts before the hint appears."), Min(0f)]
    [SerializeField] private float controlsShowDelay = 5f;
    [Tooltip("After the player moves or turns the camera, the hint stays this many seconds, then fades."), Min(0f)]
    [SerializeField] private float controlsHideAfterAction = 5f;

    [Header("Run hint")]
    [SerializeField] private bool showRunHint = true;
    [TextArea(1, 3)]
    [SerializeField] private string runText = "<b>Shift</b> — бежать";
    [Tooltip("Seconds after the controls hint has gone before the run hint appears."), Min(0f)]
    [SerializeField] private float runHintDelay = 15f;
    [Tooltip("After the player starts running, the hint stays this many seconds, then fades."), Min(0f)]
    [SerializeField] private float runHideAfterAction = 2f;

    [Tooltip("The run hint fades by itself after this many seconds even if the player never runs. 0 = stays until they run."), Min(0f)]
    [SerializeField] private float runHintMaxTime = 10f;

    [Tooltip("Don't show the run hint if the player has already run by themselves.")]
    [SerializeField] private bool skipRunHintIfAlreadyRan = true;

    [SerializeField] private int fontSize = 40;
    [SerializeField] private Color textColor = new Color(1f, 1f, 1f, 0.95f);
    [SerializeField] private Color backgroundColor = new Color(0, 0, 0, 0.45f);
    [Tooltip("Distance of the hint from the bottom of the screen (in 1920x1080 units).")]
    [SerializeField] private float bottomOffset = 160f;
    [Header("Look")]
    [Tooltip("Empty = Unity's built-in font.")]
    [SerializeField] private Font font;
    [Tooltip("Seconds to fade in / out."), Min(0f)]
    [SerializeField] private float fadeTime = 0.5f;

    private CanvasGroup group;
    private Text label;
    private bool playerHasRun;

    private void Start()
    {
        // Disabling the component also stops Update, and no UI is built.
        if (!showTutorial) { enabled = false; return; }
        if (player == null) player = FindAnyObjectByType<PlayerMovement>();
        BuildUI();
        StartCoroutine(Run());
    }

    // Remember that the player has run at least once.
    private void Update()
    {
        if (player != null && player.IsRunning) playerHasRun = true;
    }

    private IEnumerator Run()
    {
        // With no player, the panel stays built but at alpha 0, and no hint ever shows.
        if (player == null) yield break;

        // WaitForSeconds counts scaled time, so these delays pause while Time.timeScale is 0.
        yield return new WaitForSeconds(controlsShowDelay);
        yield return Show(controlsText);
        // The hint stays up until the first frame with move or look input.
        yield return new WaitUntil(() => player.IsMoveInput || player.IsLookInput);
        yield return new WaitForSeconds(controlsHideAfterAction);
        yield return Hide();

        if (!showRunHint) yield break;
        yield return new WaitForSeconds(runHintDelay);
        // This flag covers any run since the component started, because Update sets it every
        // frame.
        if (skipRunHintIfAlreadyRan && playerHasRun) yield break;

        // The flag is cleared so that only a run after this point ends the hint. When skipping is
        // off, an earlier run would otherwise close the hint at once.
        playerHasRun = false;
        yield return Show(runText);
        // shownAt is taken after the fade-in, so with runHintMaxTime = 10 the hint stays fully
        // visible for 10 seconds if the player never runs. A value of 0 turns the timeout off.
        float shownAt = Time.time;
        yield return new WaitUntil(() => playerHasRun
                                         || (runHintMaxTime > 0f && Time.time - shownAt >= runHintMaxTime));
        // The extra delay applies only when running ended the wait, not on timeout.
        if (playerHasRun) yield return new WaitForSeconds(runHideAfterAction);
        yield return Hide();
    }

    private IEnumerator Show(string text)
    {
        label.text = text;
        yield return Fade(1f);
    }

    private IEnumerator Hide()
    {
        // Hide is not an iterator and only hands back Fade's enumerator, so nothing happens until
        // the caller yields it.
        return Fade(0f);
    }

    private IEnumerator Fade(float target)
    {
        // With fadeTime = 0.5, speed is 2 alpha per second, so a fade from 0 to 1 takes 0.5 s.
        // With fadeTime = 0, the first step reaches the target.
        float speed = fadeTime > 0f ? 1f / fadeTime : float.MaxValue;
        // If alpha is already at the target, the fade ends without waiting a frame. Because it
        // uses Time.deltaTime, it stalls while timeScale is 0.
        while (!Mathf.Approximately(group.alpha, target))
        {
            group.alpha = Mathf.MoveTowards(group.alpha, target, speed * Time.deltaTime);
            yield return null;
        }
    }

    private void BuildUI()
    {
        var root = new GameObject("TutorialHintsUI");
        root.transform.SetParent(transform, false);
        var canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 100;
        var scaler = root.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        // A value of 0.5 blends width and height scaling, so bottomOffset and fontSize stay in
        // 1920x1080 units at any resolution.
        scaler.matchWidthOrHeight = 0.5f;

        var panel = new GameObject("Hint", typeof(RectTransform));
        panel.transform.SetParent(root.transform, false);
        var rect = (RectTransform)panel.transform;
        // The anchor and pivot sit at the bottom center, so anchoredPosition.y lifts the panel's
        // bottom edge bottomOffset units above the screen's bottom.
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0f);
        rect.pivot = new Vector2(0.5f, 0f);
        rect.anchoredPosition = new Vector2(0f, bottomOffset);

        var bg = panel.AddComponent<Image>();
        bg.color = backgroundColor;
        bg.raycastTarget = false;

        // The layout group and the fitter size the panel to the text plus padding: 40 units on the
        // left and right, 20 on the top and bottom.
        var layout = panel.AddComponent<HorizontalLayoutGroup>();
        layout.padding = new RectOffset(40, 40, 20, 20);
        layout.childAlignment = TextAnchor.MiddleCenter;
        var fitter = panel.AddComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        // Fading this group fades the background and the text together. It starts hidden and never
        // blocks clicks.
        group = panel.AddComponent<CanvasGroup>();
        group.alpha = 0f;
        group.interactable = false;
        group.blocksRaycasts = false;

        var textGO = new GameObject("Text", typeof(RectTransform));
        textGO.transform.SetParent(panel.transform, false);
        label = textGO.AddComponent<Text>();
        label.font = font != null ? font : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        label.fontSize = fontSize;
        label.color = textColor;
        label.alignment = TextAnchor.MiddleCenter;
        label.supportRichText = true;
        label.lineSpacing = 1.15f;
        // The text is never wrapped or clipped, so the panel grows with it. Line breaks come only
        // from explicit \n.
        label.horizontalOverflow = HorizontalWrapMode.Overflow;
        label.verticalOverflow = VerticalWrapMode.Overflow;
        label.raycastTarget = false;
        var shadow = textGO.AddComponent<Shadow>();
        shadow.effectColor = new Color(0, 0, 0, 0.6f);
        shadow.effectDistance = new Vector2(2f, -2f);
    }
}
