/*
 * Toggles a pause overlay with Esc. Pausing zeroes Time.timeScale, pauses the AudioListener,
 * disables the player component and frees the cursor. The static IsPaused flag is what other
 * scripts, such as the goal marker, check. The main and settings panels are swapped in place, and
 * every exit path (Resume, ExitToMenu, OnDestroy) restores the time scale and audio.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

/// <summary>
/// Esc pause: stops the game (Time.timeScale + muted listener + disabled player), shows a
/// dark menu with Resume / Settings / Exit to menu.
/// </summary>
[DefaultExecutionOrder(-50)]
public class PauseMenu : MonoBehaviour
{
    [Tooltip("Main menu scene (must be in File → Build Profiles → Scene List).")]
    [SerializeField] private string menuScene = "MainMenu";
    [Tooltip("Show the \"Quit game\" button too.")]
    [SerializeField] private bool showQuitButton = true;

    private GameObject root;
    private GameObject mainPanel;
    private GameObject settingsPanel;
    private PlayerMovement player;
    private FirstZoneNote note;
    /// <summary>
    /// Remembers whether the player was already disabled before pausing, so Resume does not enable
    /// a player that something else had turned off.
    /// </summary>
    private bool playerWasEnabled;

    public static bool IsPaused { get; private set; }

    /// <summary>
    /// Runs before any scene loads, so a stale IsPaused left over from a previous play session in
    /// the editor cannot survive when domain reload is skipped.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        IsPaused = false;
    }

    private void Start()
    {
        player = FindAnyObjectByType<PlayerMovement>();
        note = FindAnyObjectByType<FirstZoneNote>();
        BuildUI();
    }

    private void Update()
    {
        Keyboard keyboard = Keyboard.current;
        // Reacts only on the press frame; holding Esc does not toggle repeatedly.
        if (keyboard == null || !keyboard.escapeKey.wasPressedThisFrame) return;

        if (!IsPaused)
        {
            // don't stack onto another full-screen overlay
            if (GameOverScreen.IsShown || EndingScreen.IsShown) return;
            // Esc is left to the note reader while a note is open, so one press does not both
            // close the note and pause.
            if (note != null && note.IsReading) return;
            Pause();
        }
        else if (settingsPanel.activeSelf)
        {
            CloseSettings();
        }
        else
        {
            Resume();
        }
    }

    public void Pause()
    {
        IsPaused = true;
        Time.timeScale = 0f;
        AudioListener.pause = true;
        if (player != null)
        {
            playerWasEnabled = player.enabled;
            // Disabling the component stops its Update; the previous state was saved just above.
            player.enabled = false;
        }
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        root.SetActive(true);
        mainPanel.SetActive(true);
        // Always reopens on the main panel, even if settings were open when the menu was last
        // closed.
        settingsPanel.SetActive(false);
    }

    public void Resume()
    {
        IsPaused = false;
        Time.timeScale = 1f;
        AudioListener.pause = false;
        root.SetActive(false);
        // Settings changed from the pause menu are saved on every resume.
        GameSettings.Save();
        // An enabled player is given control back; otherwise, including when there is no player,
        // the cursor is re-locked here.
        if (player != null && playerWasEnabled) player.enabled = true;
        else
        {
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }
    }

    private void ExitToMenu()
    {
        IsPaused = false;
        Time.timeScale = 1f;
        AudioListener.pause = false;
        GameSettings.Save();
        // The time scale is reset first because LoadScene does not restore it and the menu would
        // otherwise start frozen.
        SceneManager.LoadScene(menuScene);
    }

    private void OnDestroy()
    {
        // Destroying this object while paused, for example on a scene change, would otherwise
        // leave time stopped and audio muted globally.
        if (IsPaused)
        {
            IsPaused = false;
            Time.timeScale = 1f;
            AudioListener.pause = false;
        }
    }

    private void BuildUI()
    {
        // Sorting 150 keeps the pause menu above the subtitles (120) and goal marker (85)
        // canvases.
        Canvas canvas = UIKit.Canvas("PauseMenuUI", 150, transform);
        root = canvas.gameObject;
        UIKit.FullScreen(canvas.transform, "Dim", new Color(0f, 0f, 0f, 0.65f));

        RectTransform main = UIKit.Panel(canvas.transform, "Pause", 560f, UIKit.PanelColor, 50, 18f);
        mainPanel = main.gameObject;
        UIKit.Label(main, "Пауза", 56, UIKit.TextColor, TextAnchor.MiddleCenter, FontStyle.Bold);
        UIKit.Spacer(main, 10f);
        UIKit.Button(main, "Продолжить", Resume, 70f, 32);
        UIKit.Button(main, "Настройки", OpenSettings, 70f, 32);
        UIKit.Button(main, "Выйти в меню", ExitToMenu, 70f, 32);
        if (showQuitButton) UIKit.Button(main, "Выйти из игры", MainMenu.Quit, 70f, 32);

        // The settings panel is created hidden under the same canvas, so hiding root hides it too.
        settingsPanel = SettingsPanel.Create(canvas.transform, CloseSettings);
        root.SetActive(false);
    }

    private void OpenSettings()
    {
        mainPanel.SetActive(false);
        settingsPanel.SetActive(true);
    }

    private void CloseSettings()
    {
        settingsPanel.SetActive(false);
        mainPanel.SetActive(true);
    }
}
