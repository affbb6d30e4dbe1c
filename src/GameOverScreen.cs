using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

// Game over screen: shown when GameFlow reports that the player is caught.
// Covers the screen, stops time (Time.timeScale = 0, AudioListener.pause, so audio too),
// unlocks the cursor and offers restart / quit. Also plays a short one-shot sound.
//
// Restart reloads the active scene - put the game scene in File -> Build Profiles ->
// Scene List (if it is not the one starting the build). The menu button needs the
// menu scene ("MainMenu" by default) in the same list.
public class GameOverScreen : MonoBehaviour
{
    [Header("Sound")]
    [Tooltip("Plays once at the moment of being caught (e.g. a scream). Empty = silence.")]
    [SerializeField] private AudioClip caughtSound;

    [Header("Text")]
    [SerializeField] private string title = "ТЕБЯ ПОЙМАЛИ";
    [Tooltip("Shown under the title. {time} = how long the player survived (m:ss). Empty = nothing.")]
    [SerializeField] private string subtitle = "Ты продержался {time}";

    [Header("Look")]
    [SerializeField] private Color flashColor = new Color(0.6f, 0f, 0f, 0.85f);
    [SerializeField] private Color backgroundColor = new Color(0.02f, 0f, 0f, 0.92f);
    [SerializeField] private Color titleColor = new Color(0.85f, 0.12f, 0.1f);
    [Tooltip("Seconds of the red flash."), Min(0f)]
    [SerializeField] private float flashTime = 0.25f;
    [Tooltip("Seconds for the text and buttons to appear."), Min(0f)]
    [SerializeField] private float fadeTime = 1.2f;

    [Header("Darkness closing in")]
    [Tooltip("The screen darkens from all edges towards the center before the game over text.")]
    [SerializeField] private bool closingDarkness = true;
    [Tooltip("Seconds for the darkness to close from the edges to the center."), Min(0.05f)]
    [SerializeField] private float closeTime = 1.8f;
    [Tooltip("Color of the darkness (black, or a very dark red).")]
    [SerializeField] private Color darknessColor = new Color(0.03f, 0f, 0f, 1f);
    [Tooltip("How soft the edge of the darkness is (0 = sharp circle, 1 = very blurry)."), Range(0.05f, 1f)]
    [SerializeField] private float edgeSoftness = 0.6f;
    [Tooltip("Pause on the full darkness before the text appears, seconds."), Min(0f)]
    [SerializeField] private float holdDark = 0.4f;
    [Range(0f, 1f)] [SerializeField] private float caughtVolume = 1f;

    [Header("Buttons")]
    [Tooltip("Main menu scene (must be in File → Build Profiles → Scene List).")]
    [SerializeField] private string menuScene = "MainMenu";

    private GameFlow flow;
    private PlayerMovement player;
    private GameObject root;
    private Image overlay;
    private RawImage vignette;
    private Texture2D holeTexture;
    private CanvasGroup content;
    private Text subtitleLabel;
    private float startTime;

    // One instance only; reset when entering play mode without a domain reload.
    public static bool IsShown { get; private set; }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics() => IsShown = false;

    private void Awake()
    {
        flow = FindAnyObjectByType<GameFlow>();
        player = FindAnyObjectByType<PlayerMovement>();
        // The survived time is measured from this component's Awake, not from the scene load.
        startTime = Time.time;
    }

    private void OnEnable()
    {
        // flow is found in Awake, which runs before OnEnable. The matching unsubscribe in
        // OnDisable keeps GameFlow from calling a disabled or destroyed screen.
        if (flow != null) flow.PlayerCaught += Show;
    }

    private void OnDisable()
    {
        if (flow != null) flow.PlayerCaught -= Show;
    }

    private void Start() => BuildUI();

    // Soft hole: alpha 0 inside the inner radius (view clear), ramps to 1 towards the
    // outer radius (half the texture size) and stays 1 beyond it.
    private Texture2D CreateHoleTexture(float softness)
    {
        const int size = 256;
        holeTexture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        // Clamp makes UVs outside 0..1 repeat the edge pixels, which are at or near full darkness.
        // This is what fills the screen around the shrinking hole.
        holeTexture.wrapMode = TextureWrapMode.Clamp;
        holeTexture.filterMode = FilterMode.Bilinear;
        holeTexture.name = "DarknessHole";

        float outer = 0.5f;                 // fully dark beyond
        // Radius where darkening starts. Softness 0.6 gives 0.48 - 0.43 * 0.6 = 0.222, so the ramp
        // runs from 0.222 to 0.5. Softness 1 gives 0.05, the widest ramp.
        float inner = Mathf.Lerp(0.48f, 0.05f, softness);
        var pixels = new Color32[size * size];
        for (int y = 0; y < size; y++)
        for (int x = 0; x < size; x++)
        {
            // Pixel centres mapped to -0.5..0.5, so d is the distance from the texture centre.
            float nx = (x + 0.5f) / size - 0.5f;   // -0.5..0.5
            float ny = (y + 0.5f) / size - 0.5f;   // -0.5..0.5
            float d = Mathf.Sqrt(nx * nx + ny * ny);
            // 0 inside inner, ramp 0->1 between inner and outer, 1 beyond outer
            float dark = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(inner, outer, d));
            // White RGB lets vignette.color tint the texture; only alpha carries the darkness.
            pixels[y * size + x] = new Color32(255, 255, 255, (byte)(dark * 255));
        }
        holeTexture.SetPixels32(pixels);
        holeTexture.Apply();
        return holeTexture;
    }

    // Darkness amount 0 = none, 1 = full. Opaque edge, clear from the hole to the center.
    private void SetDarkness(float amount)
    {
        // uvRect width in texture units. At 0.55 the hole is magnified past the screen edges. At 9
        // the texture shrinks to 1/9 of the screen and clamped dark pixels cover the rest.
        float targetHalf = Mathf.Lerp(0.55f, 9f, amount);   // 0.55 = the hole fills the screen
        // Scaling the UV height by the aspect keeps the hole round. 0.5625 is 1080/1920, used if
        // Screen.width reads 0.
        float aspect = Screen.width > 0 ? (float)Screen.height / Screen.width : 0.5625f;
        float w = targetHalf;
        float h = targetHalf * aspect;
        vignette.uvRect = new Rect(0.5f - w * 0.5f, 0.5f - h * 0.5f, w, h);
        vignette.color = new Color(darknessColor.r, darknessColor.g, darknessColor.b,
                                   darknessColor.a * Mathf.Clamp01(amount * 4f));
    }

    private void OnDestroy()
    {
        if (holeTexture != null) Destroy(holeTexture);
        if (!IsShown) return;
        IsShown = false;
        // In case the scene unloads while paused (restart, menu) - don't leave time/audio stopped.
        Time.timeScale = 1f;
        AudioListener.pause = false;
    }

    // Called by GameFlow on PlayerCaught.
    public void Show()
    {
        if (IsShown) return;
        IsShown = true;

        float survived = Time.time - startTime; // Time.time still ticks: timeScale = 0 comes after.

        Time.timeScale = 0f;        // stops physics, animations, player movement
        AudioListener.pause = true; // stops all audio

        if (caughtSound != null)
        {
            // ignoreListenerPause so the "caught" sound plays despite AudioListener.pause.
            var src = gameObject.AddComponent<AudioSource>();
            src.ignoreListenerPause = true;
            src.spatialBlend = 0f;
            src.PlayOneShot(caughtSound, caughtVolume * GameSettings.EffectsVolume);
        }

        if (player != null) player.enabled = false;

        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;

        subtitleLabel.text = subtitle.Replace("{time}", FormatTime(survived));
        // An empty subtitle hides the label instead of leaving a blank line.
        subtitleLabel.gameObject.SetActive(!string.IsNullOrEmpty(subtitle));

        root.SetActive(true);
        StartCoroutine(Animate());
    }

    private IEnumerator Animate()
    {
        content.alpha = 0f;
        content.interactable = false;
        content.blocksRaycasts = false;

        var clear = new Color(flashColor.r, flashColor.g, flashColor.b, 0f);

        if (closingDarkness)
        {
            vignette.gameObject.SetActive(true);

            // Darkness closes in from the edges while the red flash fades away.
            float t;
            for (t = 0; t < closeTime; t += Time.unscaledDeltaTime)
            {
                float k = t / closeTime;
                // Lerp clamps, so the flash is fully clear after flashTime and stays clear. A
                // flashTime of 0 skips the flash.
                overlay.color = Color.Lerp(flashColor, clear, flashTime > 0f ? t / flashTime : 1f);
                // Squared progress: halfway through closeTime gives 0.25 darkness.
                SetDarkness(k * k);          // accelerates towards the end
                yield return null;
            }
            SetDarkness(1f);
            // The overlay takes the darkness colour before the vignette is hidden, so the screen
            // stays dark with no one-frame gap.
            overlay.color = darknessColor;
            vignette.gameObject.SetActive(false);

            // Realtime, because scaled time is frozen.
            yield return new WaitForSecondsRealtime(holdDark);

            // Darkness opens up, game over text in
            for (t = 0; t < fadeTime; t += Time.unscaledDeltaTime)
            {
                float k = t / fadeTime;
                overlay.color = Color.Lerp(darknessColor, backgroundColor, k);
                content.alpha = k;
                yield return null;
            }
        }
        else
        {
            // Red flash over the reddish overlay...
            overlay.color = flashColor;
            yield return new WaitForSecondsRealtime(flashTime);

            // ...then the reddish overlay fades to the background, buttons fade in too.
            for (float t = 0; t < fadeTime; t += Time.unscaledDeltaTime)
            {
                float k = t / fadeTime;
                overlay.color = Color.Lerp(flashColor, backgroundColor, k);
                content.alpha = k;
                yield return null;
            }
        }

        // The loops exit before k reaches 1, so the final values are set here.
        overlay.color = backgroundColor;
        content.alpha = 1f;
        content.interactable = true;
        content.blocksRaycasts = true;
    }

    private void Restart()
    {
        Unfreeze();
        SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
    }

    private void ToMenu()
    {
        Unfreeze();
        SceneManager.LoadScene(menuScene);
    }

    private static void Unfreeze()
    {
        IsShown = false;
        Time.timeScale = 1f;
        AudioListener.pause = false;
        GameSettings.Save();
    }

    private static string FormatTime(float seconds)
    {
        int t = Mathf.Max(0, Mathf.FloorToInt(seconds));
        return $"{t / 60}:{t % 60:00}";
    }

    private void BuildUI()
    {
        // Overlay canvas with a high sortingOrder so it stays above the other UI.
        var canvas = UIKit.Canvas("GameOverUI", 300, transform);

        root = canvas.gameObject;

        overlay = UIKit.FullScreen(canvas.transform, "Overlay", backgroundColor);
        overlay.raycastTarget = false;

        // Darkness from the edges: RawImage with a texture that is only visible outside.
        var vignetteGO = UIKit.Rect(canvas.transform, "Darkness");
        UIKit.Stretch(vignetteGO);
        vignette = vignetteGO.gameObject.AddComponent<RawImage>();
        vignette.texture = CreateHoleTexture(edgeSoftness);
        vignette.color = darknessColor;
        vignette.raycastTarget = false;
        vignette.gameObject.SetActive(false); // only shown during the close-in animation

        var panel = UIKit.Panel(canvas.transform, "GameOver");

        content = panel.gameObject.AddComponent<CanvasGroup>(); // text + buttons fade in against the dark

        UIKit.Label(panel, title, 76, titleColor, TextAnchor.MiddleCenter, FontStyle.Bold);
        subtitleLabel = UIKit.Label(panel, "", 30, UIKit.DimText, TextAnchor.MiddleCenter);
        UIKit.Spacer(panel);

        UIKit.Button(panel, "Начать заново", Restart);
        UIKit.Button(panel, "В главное меню", ToMenu);
        // Read only when the UI is built in Start; changing the flag later adds or removes
        // nothing.
        if (showQuitButton) UIKit.Button(panel, "Выйти из игры", MainMenu.Quit);

        root.SetActive(false);
    }

    [SerializeField] private bool showQuitButton = true;
}
