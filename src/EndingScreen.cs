using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

// Win screen: a pale overlay fades in over the running game, then time stops and
// the title, the length of the night and the buttons fade in.
// "Начать заново" reloads the active scene, the menu button loads menuScene
// (both must be in the build's scene list).
public class EndingScreen : MonoBehaviour
{
    [SerializeField] private string title = "ТЫ ДОЖИЛ ДО РАССВЕТА";
    [Tooltip("{time} = the run time (m:ss).")]
    [SerializeField] private string subtitle = "Ночь длилась {time}";

    [SerializeField] private Color backgroundColor = new Color(0.62f, 0.65f, 0.70f, 0.94f);
    [SerializeField] private Color titleColor = new Color(0.12f, 0.12f, 0.14f);
    [SerializeField] private Color textColor = new Color(0.12f, 0.12f, 0.14f, 0.75f);
    [Tooltip("Seconds of the fade to the morning color."), Min(0.1f)]
    [SerializeField] private float fadeTime = 3f;

    [Tooltip("Main menu scene (must be in the build's scene list).")]
    [SerializeField] private string menuScene = "MainMenu";

    /// <summary>
    /// Static so that other code can check it without holding a reference. It is reset at
    /// SubsystemRegistration so a play session without a domain reload starts with it false.
    /// </summary>
    public static bool IsShown { get; private set; }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics() => IsShown = false;

    private GameObject root;
    private Image overlay;
    private CanvasGroup content;
    private Text subtitleLabel;

    private void Start() => BuildUI();

    private void OnDestroy()
    {
        // Time is only unfrozen if this screen froze it; unloading the scene while the screen is
        // shown would otherwise leave timeScale at 0.
        if (!IsShown) return;
        IsShown = false;
        Time.timeScale = 1f;
    }

    // Shows the screen once; does nothing before the UI has been built.
    public void Show()
    {
        // root is null until Start has built the UI. An earlier call is ignored and does not set
        // IsShown, so a later call can still show the screen.
        if (IsShown || root == null) return;
        IsShown = true;

        var player = FindAnyObjectByType<PlayerMovement>();
        if (player != null) player.enabled = false;

        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;

        // Seconds since the scene loaded; for example 125 becomes "2:05".
        int t = Mathf.Max(0, Mathf.FloorToInt(Time.timeSinceLevelLoad));
        subtitleLabel.text = subtitle.Replace("{time}", $"{t / 60}:{t % 60:00}");

        root.SetActive(true);
        StartCoroutine(Animate());
    }

    private IEnumerator Animate()
    {
        var clear = new Color(backgroundColor.r, backgroundColor.g, backgroundColor.b, 0f);
        content.alpha = 0f;
        content.interactable = content.blocksRaycasts = false;

        // Fade in from nothing (the game is still running, so Time.timeScale stays 1).
        for (float t = 0; t < fadeTime; t += Time.unscaledDeltaTime)
        {
            overlay.color = Color.Lerp(clear, backgroundColor, t / fadeTime);
            yield return null;
        }
        overlay.color = backgroundColor;

        // Now time stops.
        Time.timeScale = 0f;

        // And the words and buttons fade in right after.
        for (float t = 0; t < 1.2f; t += Time.unscaledDeltaTime)
        {
            // timeScale is 0 here, so only unscaled time advances this loop.
            content.alpha = t / 1.2f;
            yield return null;
        }
        content.alpha = 1f;
        // Buttons react only after the fade has finished.
        content.interactable = content.blocksRaycasts = true;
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
        // Setters only write PlayerPrefs in memory; this writes them to disk before the scene
        // changes.
        GameSettings.Save();
    }

    private void BuildUI()
    {
        // Overlay canvas with a high sortingOrder so it stays above the other UI.
        var canvas = UIKit.Canvas("EndingUI", 300, transform);

        root = canvas.gameObject;

        overlay = UIKit.FullScreen(canvas.transform, "Overlay", backgroundColor);
        overlay.raycastTarget = false;

        var panel = UIKit.Panel(canvas.transform, "Ending", 700f);

        content = panel.gameObject.AddComponent<CanvasGroup>();

        UIKit.Label(panel, title, 70, titleColor, TextAnchor.MiddleCenter, FontStyle.Bold);
        subtitleLabel = UIKit.Label(panel, "", 30, textColor, TextAnchor.MiddleCenter);
        UIKit.Spacer(panel);

        UIKit.Button(panel, "Начать заново", Restart);
        UIKit.Button(panel, "В главное меню", ToMenu);
        UIKit.Button(panel, "Выйти из игры", MainMenu.Quit);

        // Built hidden; Show activates it.
        root.SetActive(false);
    }
}
