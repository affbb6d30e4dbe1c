/*
 * Shows one caption line at the bottom of the screen through the static Show. The first call
 * creates a Subtitles object with its own scaled overlay canvas, and later calls reuse it. Each
 * Show replaces the current text and deadline, and Update fades the line in or out around that
 * deadline.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Captions at the bottom of the screen: one shared Canvas, lazily created the
/// first time <see cref="Show"/> is called.
/// </summary>
public class Subtitles : MonoBehaviour
{
    /// <summary>
    /// Unity's overloaded null check treats a destroyed instance as null, so Show rebuilds the UI
    /// after the object is gone.
    /// </summary>
    private static Subtitles instance;
    private Text label;
    private CanvasGroup group;
    private float hideAt;

    public static void Show(string text, float seconds, Color color)
    {
        // Empty text is ignored and leaves any current caption as it is.
        if (string.IsNullOrEmpty(text)) return;
        if (instance == null)
        {
            GameObject go = new GameObject("Subtitles");
            instance = go.AddComponent<Subtitles>();
            instance.Build();
        }
        instance.label.text = text;
        instance.label.color = color;
        // Uses scaled time, so while Time.timeScale is 0 the deadline does not approach. A seconds
        // value of 0 or less sets a deadline already passed, so nothing fades in.
        instance.hideAt = Time.time + seconds;
    }

    private void Update()
    {
        float target = Time.time < hideAt ? 1f : 0f;
        // The fade takes 0.25 s from full to hidden; Time.deltaTime is 0 at time scale 0, so the
        // fade freezes during pause.
        group.alpha = Mathf.MoveTowards(group.alpha, target, Time.deltaTime / 0.25f);
    }

    private void Build()
    {
        Canvas canvas = gameObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Sits above the goal marker (85) and below the pause menu (150).
        canvas.sortingOrder = 120;
        CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        // Scales the UI against 1920x1080, blending width and height equally, so the 38-pt text
        // keeps its proportions across resolutions.
        scaler.matchWidthOrHeight = 0.5f;

        RectTransform root = UIKit.Rect(transform, "Line");
        // The strip spans the middle 80% of the width, starts 90 units above the bottom and is 120
        // units tall; text is bottom-aligned inside it.
        root.anchorMin = new Vector2(0.1f, 0f);
        root.anchorMax = new Vector2(0.9f, 0f);
        root.pivot = new Vector2(0.5f, 0f);
        root.anchoredPosition = new Vector2(0f, 90f);
        root.sizeDelta = new Vector2(0f, 120f);
        group = root.gameObject.AddComponent<CanvasGroup>();
        group.alpha = 0f;
        group.blocksRaycasts = false;

        label = UIKit.Label(root, "", 38, Color.white, TextAnchor.LowerCenter, FontStyle.Italic);
        UIKit.Stretch(label.rectTransform);
        Shadow shadow = label.gameObject.AddComponent<Shadow>();
        shadow.effectColor = new Color(0f, 0f, 0f, 0.8f);
        shadow.effectDistance = new Vector2(2f, -2f);
    }
}
