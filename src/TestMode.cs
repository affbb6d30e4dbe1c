using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

// Quick-start mode from the Inspector, for your own testing. For a release build it should be off.
// What it changes while test mode is on:
//   - no tutorial, the first safe zone appears almost right away;
//   - the forest generation can be turned off (empty field);
//   - pursuers run through you and can't catch you (each would-be catch is logged);
//   - chases can be started/stopped by hotkeys and the game can be started directly on any chase.
// Nothing here runs while the checkbox is off.
[DefaultExecutionOrder(-100)] // before ChunkWorld and the others, so it changes things before they look at settings
public class TestMode : MonoBehaviour
{
    /// <summary>
    /// Stage2Chase and Stage3Chase map to chases 2 and 3; the other values have their own entry
    /// points.
    /// </summary>
    public enum StartAt { Normal, Stage2Chase, Stage3Chase, Stage4, Finale }

    [Tooltip("On = skip the tutorial and get to the first safe zone fast.")]
    [SerializeField] private bool testMode;
    [Header("What test mode changes")]
    [SerializeField] private bool skipTutorial = true;
    [Tooltip("Seconds before the (first) safe zone appears while testing.")]
    [SerializeField, Min(0f)] private float safeZoneInterval = 3f;
    [Tooltip("Safe Zone Start Radius while testing, meters. 0 = zones may appear right away.")]
    [SerializeField, Min(0f)] private float safeZoneStartRadius;
    [Tooltip("How far ahead the zone appears while testing, meters.")]
    [SerializeField, Min(0f)] private float safeZoneDistance = 25f;

    [Header("Chase testing")]
    [Tooltip("Normal = the game as usual. Stage 2 / 3 Chase = the chase of that stage starts right after the game starts.")]
    [SerializeField] private StartAt startAt = StartAt.Normal;
    [Tooltip("Seconds after the start before that chase begins.")]
    [SerializeField, Min(0f)] private float startAtDelay = 1f;
    [Tooltip("Turn off the forest generation (for a hand-made empty test field). Pursuers then stand on any collider.")]
    [SerializeField] private bool disableForest;
    [Tooltip("F5 = stage 2 chase, F6 = stage 3 chase, F7 = stop the chase, F8 = stage 4, F9 = finale (signal fire 25 m ahead). Only while test mode is on.")]
    [SerializeField] private bool chaseHotkeys = true;
    [Tooltip("Pursuers can't kill you: they run through you. Each would-be catch is written to the Console.")]
    [SerializeField] private bool invincible = true;
    [Tooltip("Glowing outline of every pursuer in its color (red = herder, blue = interceptor), seen through trees and fog from anywhere on the map.")]
    [SerializeField] private bool chaserXRay = true;

    [Header("References (found automatically if empty)")]
    [SerializeField] private ChunkWorld world;
    [SerializeField] private TutorialHints tutorial;
    [SerializeField] private GameFlow flow;

    public bool IsOn => testMode;

    /// <summary>
    /// Runs before other scripts' Awake because of the execution order, so settings are changed
    /// before they are read.
    /// </summary>
    private void Awake()
    {
        // With the checkbox off nothing is touched, including the static Chaser flags.
        if (!testMode) { return; }

        if (world == null) { world = FindAnyObjectByType<ChunkWorld>(); }
        if (tutorial == null) { tutorial = FindAnyObjectByType<TutorialHints>(); }
        if (flow == null) { flow = FindAnyObjectByType<GameFlow>(); }

        // Forest off before ChunkWorld's own Awake (lower in the script order, so ours ran first).
        if (disableForest && world != null) { world.enabled = false; }

        // These are static, so they keep their value until something resets them.
        Chaser.CatchDisabled = invincible;
        Chaser.ShowXRay = chaserXRay;

        if (skipTutorial && tutorial != null) { tutorial.ShowTutorial = false; }
        // Passed as radius, interval, distance; the order must match the method's parameters.
        if (world != null) { world.SetSafeZoneTiming(safeZoneStartRadius, safeZoneInterval, safeZoneDistance); }

        Debug.LogWarning("[TestMode] TEST MODE is ON — tutorial skipped, fast safe zones. " +
                         "Turn it off before a release.", this);
        ShowBadge();
    }

    // Start-at option: kick the chase off once the flow has initialised (after our Awake).
    private IEnumerator Start()
    {
        if (!testMode || startAt == StartAt.Normal || flow == null) { yield break; }

        yield return new WaitForSeconds(startAtDelay);
        switch (startAt)
        {
            case StartAt.Stage4: flow.DebugStartStage4(); break;
            case StartAt.Finale: flow.DebugStartFinale(); break;
            // Any value other than Stage4 or Finale lands here; only Stage3Chase gives 3, the rest
            // 2.
            default: flow.DebugStartChase(startAt == StartAt.Stage3Chase ? 3 : 2); break;
        }
    }

    private void Update()
    {
        // Hotkeys are ignored while paused so they cannot change the game behind the menu.
        if (!testMode || !chaseHotkeys || flow == null || PauseMenu.IsPaused) { return; }

        Keyboard keyboard = Keyboard.current;
        if (keyboard == null) { return; }

        if (keyboard.f5Key.wasPressedThisFrame) { flow.DebugStartChase(2); }
        if (keyboard.f6Key.wasPressedThisFrame) { flow.DebugStartChase(3); }
        if (keyboard.f7Key.wasPressedThisFrame) { flow.DebugStopChase(); }
        if (keyboard.f8Key.wasPressedThisFrame) { flow.DebugStartStage4(); }
        if (keyboard.f9Key.wasPressedThisFrame) { flow.DebugStartFinale(); }
    }

    // Small on-screen label so it's obvious you're not in the real game. The dev must turn off
    // TestMode before a release — it never auto-disables.
    private void ShowBadge()
    {
        GameObject canvasObject = new GameObject("TestModeBadge");
        canvasObject.transform.SetParent(transform, false);
        Canvas canvas = canvasObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Above the pyre prompt's 105 so the badge always stays visible.
        canvas.sortingOrder = 200;
        var scaler = canvasObject.AddComponent<UnityEngine.UI.CanvasScaler>();
        scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);

        var textObject = new GameObject("Text", typeof(RectTransform));
        textObject.transform.SetParent(canvasObject.transform, false);
        var rect = textObject.GetComponent<RectTransform>();
        rect.pivot = new Vector2(0f, 1f);
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(20f, -16f);
        rect.sizeDelta = new Vector2(1300f, 40f);

        var text = textObject.AddComponent<Text>();
        // Uses the built-in font so the badge works without the game's own UI font.
        text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        text.fontSize = 26;
        text.fontStyle = FontStyle.Bold;
        text.color = new Color(1f, 0.35f, 0.2f, 0.9f);
        text.raycastTarget = false;
        text.text = "TEST MODE";
    }
}
