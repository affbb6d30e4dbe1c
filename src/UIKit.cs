using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Builds the plain uGUI of the menus and screens at run time: an overlay canvas, centred columns
/// that size themselves to their children, labels, buttons, sliders and toggles in one look.
/// </summary>
public static class UIKit
{
    /// <summary>Off-white body text, easy on the eyes against the near-black screens.</summary>
    public static readonly Color TextColor = new Color(0.92f, 0.9f, 0.86f);
    /// <summary>Grey for secondary text: subtitles, the controls list, slider values.</summary>
    public static readonly Color DimText = new Color(0.62f, 0.62f, 0.64f);
    /// <summary>The warm orange of the torch bar and the goal marker.</summary>
    public static readonly Color Accent = new Color(1f, 0.58f, 0.2f);
    /// <summary>Dark translucent backing for menu columns; the game stays faintly visible through it.</summary>
    public static readonly Color PanelColor = new Color(0.04f, 0.045f, 0.05f, 0.92f);

    private static readonly Color ButtonColor = new Color(0.16f, 0.17f, 0.18f, 0.95f);
    /// <summary>The same faint white as the empty part of the torch and stamina bars.</summary>
    private static readonly Color TrackColor = new Color(1f, 1f, 1f, 0.12f);

    private static Font font;

    /// <summary>Unity's built-in font, loaded once; the game ships no UI font of its own.</summary>
    public static Font Font
    {
        get
        {
            if (font == null) font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            return font;
        }
    }

    /// <summary>
    /// A screen-space overlay canvas under <paramref name="parent"/>, scaled like the game's other
    /// canvases, with a GraphicRaycaster so its buttons receive clicks.
    /// </summary>
    public static Canvas Canvas(string name, int sortingOrder, Transform parent)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        Canvas canvas = go.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = sortingOrder;
        CanvasScaler scaler = go.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        // Halfway between width and height matching, so a 900-unit panel keeps its proportions on
        // other aspect ratios.
        scaler.matchWidthOrHeight = 0.5f;
        go.AddComponent<GraphicRaycaster>();
        return canvas;
    }

    /// <summary>An image stretched over the whole of its parent.</summary>
    public static Image FullScreen(Transform parent, string name, Color color)
    {
        RectTransform rect = Rect(parent, name);
        Stretch(rect);
        Image image = rect.gameObject.AddComponent<Image>();
        image.color = color;
        return image;
    }

    /// <summary>
    /// A column centred in its parent: fixed <paramref name="width"/>, its height fitted to the
    /// children stacked inside. No background colour means a transparent one.
    /// </summary>
    public static RectTransform Panel(Transform parent, string name, float width = 700f,
        Color? background = null, int padding = 40, float spacing = 18f)
    {
        RectTransform rect = Rect(parent, name);
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = new Vector2(width, 0f);
        Image image = rect.gameObject.AddComponent<Image>();
        image.color = background ?? new Color(0f, 0f, 0f, 0f);
        // Only the buttons inside should catch clicks, not the backing.
        image.raycastTarget = false;

        VerticalLayoutGroup column = rect.gameObject.AddComponent<VerticalLayoutGroup>();
        column.padding = new RectOffset(padding, padding, padding, padding);
        column.spacing = spacing;
        column.childAlignment = TextAnchor.UpperCenter;
        // Children span the full inner width (900 - 2 x 50 = 800 on the settings panel) and take
        // their preferred heights, so a wrapped label grows the column instead of overlapping.
        column.childControlWidth = true;
        column.childControlHeight = true;
        column.childForceExpandWidth = true;
        column.childForceExpandHeight = false;

        ContentSizeFitter fitter = rect.gameObject.AddComponent<ContentSizeFitter>();
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        return rect;
    }

    /// <summary>A rich-text label (so &lt;b&gt; works) that wraps within its column.</summary>
    public static Text Label(Transform parent, string text, int fontSize, Color color,
        TextAnchor alignment, FontStyle style = FontStyle.Normal)
    {
        RectTransform rect = Rect(parent, "Text");
        Text label = rect.gameObject.AddComponent<Text>();
        label.font = Font;
        label.fontSize = fontSize;
        label.fontStyle = style;
        label.color = color;
        label.alignment = alignment;
        label.supportRichText = true;
        label.horizontalOverflow = HorizontalWrapMode.Wrap;
        label.verticalOverflow = VerticalWrapMode.Overflow;
        label.raycastTarget = false;
        label.text = text;
        return label;
    }

    /// <summary>Empty vertical space in a column.</summary>
    public static void Spacer(Transform parent, float height = 24f)
    {
        Rect(parent, "Spacer").gameObject.AddComponent<LayoutElement>().preferredHeight = height;
    }

    /// <summary>A button with its label as a child Text; <paramref name="onClick"/> runs on each click.</summary>
    public static Button Button(Transform parent, string label, UnityAction onClick,
        float height = 64f, int fontSize = 30)
    {
        RectTransform rect = Rect(parent, label);
        Image image = rect.gameObject.AddComponent<Image>();
        image.color = ButtonColor;
        Button button = rect.gameObject.AddComponent<Button>();
        // The default colour tint multiplies this image, so it lightens on hover and darkens on press.
        button.targetGraphic = image;
        button.onClick.AddListener(onClick);
        rect.gameObject.AddComponent<LayoutElement>().preferredHeight = height;

        Text text = Label(rect, label, fontSize, TextColor, TextAnchor.MiddleCenter);
        Stretch(text.rectTransform);
        return button;
    }

    /// <summary>
    /// A row of the label, a slider from <paramref name="min"/> to <paramref name="max"/> and its
    /// value as <paramref name="format"/> writes it; <paramref name="onChanged"/> gets each new value.
    /// </summary>
    public static Slider Slider(Transform parent, string label, float min, float max, float value,
        System.Func<float, string> format, System.Action<float> onChanged)
    {
        RectTransform row = Row(parent, 48f, 20f);
        // A fixed label width lines the sliders up under each other; 360 fits "Чувствительность мыши"
        // at 28 pt.
        Label(row, label, 28, TextColor, TextAnchor.MiddleLeft).gameObject
            .AddComponent<LayoutElement>().preferredWidth = 360f;

        RectTransform sliderRect = Rect(row, "Slider");
        // The slider takes whatever width the label and the value leave: 800 - 360 - 110 - 2 x 20 =
        // 290 on the settings panel.
        sliderRect.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;

        RectTransform background = Rect(sliderRect, "Background");
        Band(background, 0.25f, 0.75f, 0f);
        background.gameObject.AddComponent<Image>().color = TrackColor;

        // Both areas are inset by half the handle's width, so the handle's centre, not its edge,
        // stops at the ends and the fill ends under it.
        RectTransform fillArea = Rect(sliderRect, "Fill Area");
        Band(fillArea, 0.25f, 0.75f, 10f);
        RectTransform fill = Rect(fillArea, "Fill");
        fill.sizeDelta = Vector2.zero;
        Image fillImage = fill.gameObject.AddComponent<Image>();
        fillImage.color = Accent;
        fillImage.raycastTarget = false;

        RectTransform handleArea = Rect(sliderRect, "Handle Slide Area");
        Band(handleArea, 0f, 1f, 10f);
        RectTransform handle = Rect(handleArea, "Handle");
        // The slider sets the handle's anchors; sizeDelta only gives it its 20-unit width.
        handle.sizeDelta = new Vector2(20f, 0f);
        Image handleImage = handle.gameObject.AddComponent<Image>();
        handleImage.color = TextColor;

        Slider slider = sliderRect.gameObject.AddComponent<Slider>();
        slider.fillRect = fill;
        slider.handleRect = handle;
        slider.targetGraphic = handleImage;
        slider.minValue = min;
        slider.maxValue = max;
        slider.value = value;

        Text valueText = Label(row, format(slider.value), 28, DimText, TextAnchor.MiddleRight);
        valueText.gameObject.AddComponent<LayoutElement>().preferredWidth = 110f;
        // Subscribed only after the start value is set, so building the row changes no setting.
        slider.onValueChanged.AddListener(v =>
        {
            valueText.text = format(v);
            onChanged.Invoke(v);
        });
        return slider;
    }

    /// <summary>A check box with its label to the right; <paramref name="onChanged"/> gets each new state.</summary>
    public static Toggle Toggle(Transform parent, string label, bool value, System.Action<bool> onChanged)
    {
        RectTransform rect = Rect(parent, label);
        rect.gameObject.AddComponent<LayoutElement>().preferredHeight = 48f;

        RectTransform box = Rect(rect, "Background");
        box.anchorMin = box.anchorMax = box.pivot = new Vector2(0f, 0.5f);
        box.sizeDelta = new Vector2(36f, 36f);
        Image boxImage = box.gameObject.AddComponent<Image>();
        boxImage.color = TrackColor;

        RectTransform check = Rect(box, "Checkmark");
        Stretch(check);
        // A 6-unit margin leaves a 24-unit square mark inside the 36-unit box.
        check.offsetMin = new Vector2(6f, 6f);
        check.offsetMax = new Vector2(-6f, -6f);
        Image checkImage = check.gameObject.AddComponent<Image>();
        checkImage.color = Accent;
        checkImage.raycastTarget = false;

        Text text = Label(rect, label, 28, TextColor, TextAnchor.MiddleLeft);
        Stretch(text.rectTransform);
        // Clear of the 36-unit box plus a 20-unit gap.
        text.rectTransform.offsetMin = new Vector2(56f, 0f);

        Toggle toggle = rect.gameObject.AddComponent<Toggle>();
        toggle.targetGraphic = boxImage;
        toggle.graphic = checkImage;
        toggle.isOn = value;
        toggle.onValueChanged.AddListener(v => onChanged.Invoke(v));
        return toggle;
    }

    /// <summary>
    /// A row of fixed <paramref name="height"/> laying its children side by side at their preferred
    /// widths; a caller wanting equal shares sets childForceExpandWidth on its HorizontalLayoutGroup.
    /// </summary>
    public static RectTransform Row(Transform parent, float height, float spacing)
    {
        RectTransform rect = Rect(parent, "Row");
        rect.gameObject.AddComponent<LayoutElement>().preferredHeight = height;
        HorizontalLayoutGroup row = rect.gameObject.AddComponent<HorizontalLayoutGroup>();
        row.spacing = spacing;
        row.childAlignment = TextAnchor.MiddleCenter;
        row.childControlWidth = true;
        row.childControlHeight = true;
        row.childForceExpandWidth = false;
        row.childForceExpandHeight = true;
        return rect;
    }

    /// <summary>An empty UI object under <paramref name="parent"/>.</summary>
    public static RectTransform Rect(Transform parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    /// <summary>Makes <paramref name="rect"/> cover its parent exactly.</summary>
    public static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Spans the parent's width, inset by <paramref name="inset"/> at each end, between the heights
    /// <paramref name="bottom"/> and <paramref name="top"/> (fractions of the parent).
    /// </summary>
    private static void Band(RectTransform rect, float bottom, float top, float inset)
    {
        rect.anchorMin = new Vector2(0f, bottom);
        rect.anchorMax = new Vector2(1f, top);
        rect.offsetMin = new Vector2(inset, 0f);
        rect.offsetMax = new Vector2(-inset, 0f);
    }
}
