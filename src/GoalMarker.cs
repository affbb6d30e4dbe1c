/*
 * Draws a screen-space marker for one target, which is set through SetTarget: a pulsing dot over
 * the target, or a dot pinned to an inset screen border plus a rotated arrow when the target is
 * off-screen or behind the camera. Start finds the player and calls Build, which creates an
 * overlay canvas with generated textures and a distance label. LateUpdate then works out
 * visibility and horizontal distance each frame, fades a shared CanvasGroup, and positions the
 * elements in raw screen pixels. Sizes are authored for 1080p and multiplied by Screen.height /
 * 1080, because the canvas has no CanvasScaler.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// HUD marker pointing at a target: a glowing dot on the screen (or an edge
/// arrow when the target is behind/outside the view) with the distance in meters.
/// Hides while the target is near.
/// </summary>
public class GoalMarker : MonoBehaviour
{
    /// <summary>
    /// Base tint for both dot and arrow; its alpha is further multiplied by the pulse each frame.
    /// </summary>
    [SerializeField] private Color color = new Color(1f, 0.6f, 0.25f, 0.85f);
    [Tooltip("The marker hides when the player is closer than this to the target, meters.")]
    [Min(0f)]
    [SerializeField] private float hideWithin = 6f;
    [Tooltip("Show the distance in meters under the marker.")]
    [SerializeField] private bool showDistance = true;
    [Tooltip("Marker size at 1080p, pixels.")]
    [Min(4f)]
    [SerializeField] private float size = 22f;
    [Tooltip("Distance of the edge arrow from the screen border at 1080p, pixels.")]
    [Min(0f)]
    [SerializeField] private float edgeMargin = 60f;
    [Tooltip("The target point is this high above the target's pivot, meters.")]
    [SerializeField] private float height = 1.5f;

    /// <summary>
    /// Null or inactive in the hierarchy makes LateUpdate fade the marker out; nothing else needs
    /// resetting when it changes.
    /// </summary>
    private Transform target;
    /// <summary>
    /// Resolved once in Start; if no PlayerMovement exists then, the marker never becomes visible.
    /// </summary>
    private Transform player;
    private RectTransform dot;
    private RectTransform arrow;
    private RectTransform label;
    private RawImage dotImage;
    private RawImage arrowImage;
    private Text distanceText;
    /// <summary>
    /// Controls the whole marker's fade; it also stands for "UI built", since LateUpdate does
    /// nothing until Build has assigned it.
    /// </summary>
    private CanvasGroup group;

    /// <summary>Points the marker at a new target (or <c>null</c> to hide it).</summary>
    public void SetTarget(Transform newTarget)
    {
        target = newTarget;
    }

    private void Start()
    {
        // The lookup happens only once, so a player spawned after this Start is not picked up.
        PlayerMovement playerMovement = FindAnyObjectByType<PlayerMovement>();
        player = playerMovement != null ? playerMovement.transform : null;
        Build();
    }

    private void LateUpdate()
    {
        if (group == null) return;
        Camera cam = Camera.main;
        // Every full-screen overlay hides the marker, and so does missing data; when any check
        // fails, distance stays 0 and only the fade-out runs.
        bool visible = target != null && target.gameObject.activeInHierarchy && cam != null && player != null
                       && !PauseMenu.IsPaused && !GameOverScreen.IsShown && !EndingScreen.IsShown;

        float distance = 0f;
        if (visible)
        {
            Vector3 toTarget = target.position - player.position;
            // Flattening the offset makes the distance, and so the hide check and the label,
            // ignore height difference.
            toTarget.y = 0f;
            distance = toTarget.magnitude;
            visible = distance > hideWithin;
        }
        // Unscaled time keeps the fade running while Time.timeScale is 0; at a rate of 3 per
        // second a full fade takes about 0.33 s.
        group.alpha = Mathf.MoveTowards(group.alpha, visible ? 1f : 0f, Time.unscaledDeltaTime * 3f);
        if (!visible) return;

        float scale = Screen.height / 1080f;
        Vector2 screen = new Vector2(Screen.width, Screen.height);
        // Projects a point lifted by height above the pivot; viewport x/y are 0..1 across the
        // screen and z is depth, which is negative behind the camera.
        Vector3 viewport = cam.WorldToViewportPoint(target.position + Vector3.up * height);
        // A 3% inset on every side pushes targets that hug the edge into arrow mode, so the dot is
        // not half-clipped.
        bool onScreen = viewport.z > 0f && viewport.x > 0.03f && viewport.x < 0.97f
                                         && viewport.y > 0.03f && viewport.y < 0.97f;
        Vector2 dotPos;
        if (onScreen)
        {
            // Anchors are at the bottom-left corner, so viewport fractions times screen size give
            // anchoredPosition directly in pixels.
            dotPos = new Vector2(viewport.x * screen.x, viewport.y * screen.y);
            arrow.gameObject.SetActive(false);
        }
        else
        {
            Vector2 dir = new Vector2(viewport.x - 0.5f, viewport.y - 0.5f);
            // Projection mirrors points behind the camera through the centre, so negating the
            // offset makes the arrow point toward the side the target is actually on.
            if (viewport.z < 0f) dir = -dir; // behind the camera: flip to point behind
            // A target straight ahead or behind would give a near-zero direction that cannot be
            // normalized; it falls back to pointing down.
            if (dir.sqrMagnitude < 0.0001f) dir = Vector2.down;
            dir.Normalize();
            // intersection of the ray from the screen center along dir with the inset border
            Vector2 half = screen * 0.5f - Vector2.one * (edgeMargin * scale);
            // Scales dir until it reaches the nearer of the inset vertical or horizontal border.
            // At 1920x1080 with margin 60, half is (900, 480); for dir (1, 0), t = min(900,
            // 480/0.0001) = 900, giving dotPos (1860, 540). The 0.0001 floor avoids division by
            // zero on axis-aligned directions.
            float t = Mathf.Min(Mathf.Abs(half.x / Mathf.Max(Mathf.Abs(dir.x), 0.0001f)),
                                Mathf.Abs(half.y / Mathf.Max(Mathf.Abs(dir.y), 0.0001f)));
            dotPos = screen * 0.5f + dir * t;
            arrow.gameObject.SetActive(true);
            // The arrow sits one arrow-size further out along dir than the border dot, which keeps
            // the two from overlapping.
            arrow.anchoredPosition = dotPos + dir * (size * 0.9f * scale);
            // the texture points up (+Y); rotate it toward the target
            arrow.localEulerAngles = new Vector3(0f, 0f, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg - 90f);
            // Arrow size is set every frame so it follows resolution changes.
            arrow.sizeDelta = Vector2.one * (size * 0.9f * scale);
        }

        // The alpha multiplier swings between 0.7 and 1.0 with a period of about 2.1 s, on
        // unscaled time.
        float pulse = 0.85f + 0.15f * Mathf.Sin(Time.unscaledTime * 3f);
        Color c = color;
        c.a *= pulse;
        dotImage.color = arrowImage.color = c;
        dot.anchoredPosition = dotPos;
        dot.sizeDelta = Vector2.one * (size * scale);
        label.gameObject.SetActive(showDistance);
        // The label pivot is top-centre, so this hangs the text just below the dot, whichever mode
        // the dot is in.
        label.anchoredPosition = dotPos + Vector2.down * (size * 1.1f * scale);
        distanceText.fontSize = Mathf.RoundToInt(22f * scale);
        // The "0" format rounds to whole metres, so 12.6 m shows as 13.
        distanceText.text = $"{distance:0} м";
    }

    private void Build()
    {
        GameObject canvasObject = new GameObject("GoalMarkerUI");
        canvasObject.transform.SetParent(transform, false);
        Canvas canvas = canvasObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Higher sortingOrder draws on top, so the subtitle (120) and pause (150) canvases cover
        // this one.
        canvas.sortingOrder = 85; // below the captions and the pause menu

        group = canvasObject.AddComponent<CanvasGroup>();
        group.alpha = 0f;
        // The marker must never swallow clicks meant for the UI underneath it.
        group.interactable = group.blocksRaycasts = false;

        // Both elements are created once and reused; the arrow is shown or hidden per frame, never
        // rebuilt.
        dot = Element(canvasObject.transform, "Dot", out dotImage, CreateDot());
        arrow = Element(canvasObject.transform, "Arrow", out arrowImage, CreateArrow());

        GameObject labelObject = new GameObject("Distance", typeof(RectTransform));
        labelObject.transform.SetParent(canvasObject.transform, false);
        label = (RectTransform)labelObject.transform;
        label.anchorMin = label.anchorMax = Vector2.zero;
        label.pivot = new Vector2(0.5f, 1f);
        // The fixed 200x40 box is wide enough for a few digits and the unit; text beyond it is
        // clipped by Text's default overflow.
        label.sizeDelta = new Vector2(200f, 40f);
        distanceText = labelObject.AddComponent<Text>();
        distanceText.font = UIKit.Font;
        distanceText.alignment = TextAnchor.UpperCenter;
        distanceText.color = new Color(1f, 0.9f, 0.8f, 0.75f);
        distanceText.raycastTarget = false;
        Shadow shadow = labelObject.AddComponent<Shadow>();
        shadow.effectColor = new Color(0f, 0f, 0f, 0.7f);
    }

    /// <summary>
    /// Creates a bottom-left-anchored, centre-pivoted RawImage, so anchoredPosition is the image
    /// centre in screen pixels; it returns the RectTransform and hands the image back through the
    /// out parameter.
    /// </summary>
    private static RectTransform Element(Transform parent, string name, out RawImage image, Texture2D texture)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        RectTransform rect = (RectTransform)go.transform;
        rect.anchorMin = rect.anchorMax = Vector2.zero;
        rect.pivot = new Vector2(0.5f, 0.5f);
        image = go.AddComponent<RawImage>();
        image.texture = texture;
        image.raycastTarget = false;
        return rect;
    }

    private static Texture2D CreateDot()
    {
        Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            name = "GoalDot"
        };
        Color32[] pixels = new Color32[64 * 64];
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                // Maps pixel centres into -1..1 so r is the distance from the texture centre, with
                // 1 at the edge midpoints.
                float dx = (x + 0.5f) / 64f * 2f - 1f;
                float dy = (y + 0.5f) / 64f * 2f - 1f;
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                // The core is opaque up to r 0.25 and fades smoothly to zero by r 0.4.
                float core = 1f - Mathf.SmoothStep(0.25f, 0.4f, r);
                // A quadratic halo adds up to 0.5 alpha, so the centre clamps to full alpha (1 +
                // 0.5 → 1) and alpha reaches 0 at r = 1.
                float glow = Mathf.Pow(Mathf.Clamp01(1f - r), 2f) * 0.5f;
                pixels[y * 64 + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(core + glow) * 255f));
            }
        tex.SetPixels32(pixels);
        tex.Apply();
        return tex;
    }

    /// <summary>
    /// Builds a white triangle with its tip at the top, so LateUpdate rotates it by the direction
    /// angle minus 90°.
    /// </summary>
    private static Texture2D CreateArrow()
    {
        Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            name = "GoalArrow"
        };
        Color32[] pixels = new Color32[64 * 64];
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                float ux = (x + 0.5f) / 64f; // 0..1, points up
                float uy = (y + 0.5f) / 64f;
                // triangle: tapers toward the tip, wide at the base
                float halfWidth = (1f - uy) * 0.45f;
                // Scaling by 32 turns the signed distance to the slanted edge into a roughly
                // two-pixel antialiasing ramp.
                float a = Mathf.Clamp01((halfWidth - Mathf.Abs(ux - 0.5f)) * 64f * 0.5f);
                // Clears the bottom 10% of rows, giving the base a flat cut a little above the
                // texture edge.
                float cut = uy > 0.1f ? 1f : 0f;
                pixels[y * 64 + x] = new Color32(255, 255, 255, (byte)(a * cut * 255f));
            }
        tex.SetPixels32(pixels);
        tex.Apply();
        return tex;
    }
}
