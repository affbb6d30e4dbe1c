/*
 * Builds the title screen in code on Start. It puts a full-screen background, a title column with
 * Play / Settings / Quit buttons, and a hidden shared settings panel on a UIKit canvas, and plays
 * optional looping music. Play loads the configured game scene by name. Settings swaps which of
 * the two panels is active, and the static Quit, also used by the pause menu, saves settings
 * before exiting.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Main menu built at runtime: title, Play / Settings / Quit on a plain background,
/// optional looping music.
/// </summary>
public class MainMenu : MonoBehaviour
{
    [Tooltip("Scene with the game (must be in File → Build Profiles → Scene List).")]
    [SerializeField] private string gameScene = "SampleScene";
    [SerializeField] private string title = "FIREFIGHTER";
    [TextArea(1, 3)]
    [SerializeField] private string subtitle = "";
    [SerializeField] private Color backgroundColor = new Color(0.02f, 0.025f, 0.03f);
    [Header("Music (optional)")]
    [Tooltip("Plays in the menu, e.g. Assets/_Assets/Sounds/forest-night.mp3. Empty = silence.")]
    [SerializeField] private AudioClip menuMusic;
    [Range(0f, 1f)]
    [SerializeField] private float musicVolume = 0.4f;

    private GameObject mainPanel;
    private GameObject settingsPanel;
    private AudioSource music;

    private void Start()
    {
        // Restores global state (time scale, paused audio, unlocked visible cursor) in case the
        // previous scene left it changed.
        Time.timeScale = 1f;
        AudioListener.pause = false;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        // Without a camera the solid background colour would not be cleared to; one is created
        // only when nothing is tagged MainCamera.
        if (Camera.main == null) CreateCamera();
        BuildUI();
        if (menuMusic != null)
        {
            music = gameObject.AddComponent<AudioSource>();
            music.clip = menuMusic;
            music.loop = true;
            music.spatialBlend = 0f;
            music.Play();
        }
    }

    private void Update()
    {
        // Applied every frame so moving the music slider in settings changes the menu music at
        // once.
        if (music != null) music.volume = musicVolume * GameSettings.MusicVolume;
    }

    private void CreateCamera()
    {
        GameObject camObj = new GameObject("Menu Camera") { tag = "MainCamera" };
        Camera cam = camObj.AddComponent<Camera>();
        cam.clearFlags = CameraClearFlags.SolidColor;
        cam.backgroundColor = backgroundColor;
        camObj.AddComponent<AudioListener>();
    }

    private void BuildUI()
    {
        Canvas canvas = UIKit.Canvas("MainMenuUI", 10, transform);
        UIKit.FullScreen(canvas.transform, "Background", backgroundColor);

        // main column
        RectTransform main = UIKit.Panel(canvas.transform, "Main", 620f, new Color(0, 0, 0, 0), 40, 20f);
        mainPanel = main.gameObject;
        UIKit.Label(main, title, 84, UIKit.TextColor, TextAnchor.MiddleCenter, FontStyle.Bold);
        if (!string.IsNullOrEmpty(subtitle))
            UIKit.Label(main, subtitle, 28, UIKit.DimText, TextAnchor.MiddleCenter, FontStyle.Normal);
        UIKit.Spacer(main, 40f);
        UIKit.Button(main, "Играть", Play, 80f, 36);
        UIKit.Button(main, "Настройки", OpenSettings, 80f, 36);
        UIKit.Button(main, "Выход", Quit, 80f, 36);

        // settings panel starts hidden
        settingsPanel = SettingsPanel.Create(canvas.transform, CloseSettings);
    }

    private void Play()
    {
        SceneManager.LoadScene(gameScene);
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

    public static void Quit()
    {
        // Saves before quitting so pending slider changes are not lost; in the editor
        // Application.Quit does nothing, but the save still happens.
        GameSettings.Save();
        Application.Quit();
    }
}
