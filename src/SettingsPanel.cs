/*
 * Builds the shared settings panel used by both menus: volume sliders, mouse sensitivity and
 * invert, a static controls list, and Reset / Back buttons. Each control writes straight into
 * GameSettings through its callback, so changes take effect as they are made. Saving happens on
 * Back.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>Settings screen, identical for the main menu and the pause menu.</summary>
public static class SettingsPanel
{
    /// <summary>
    /// Rich-text tags depend on UIKit.Label enabling rich text; otherwise they would show
    /// literally.
    /// </summary>
    private const string ControlsList =
        "<b>W A S D</b> — идти\n" +
        "<b>Мышь</b> — осматриваться\n" +
        "<b>Shift</b> — бежать\n" +
        "<b>E</b> — взаимодействовать / читать\n" +
        "<b>Esc</b> — пауза";

    /// <summary>Builds the panel under <paramref name="parent"/>; returns its GameObject (hidden by default).</summary>
    public static GameObject Create(Transform parent, System.Action onBack)
    {
        RectTransform panel = UIKit.Panel(parent, "Settings", 900f, UIKit.PanelColor, 50, 14f);

        UIKit.Label(panel, "Настройки", 52, UIKit.TextColor, TextAnchor.MiddleCenter, FontStyle.Bold);
        UIKit.Spacer(panel, 6f);

        // master volume on top, the two group faders below
        UIKit.Label(panel, "ЗВУК", 26, UIKit.Accent, TextAnchor.MiddleLeft, FontStyle.Bold);
        // All three volumes run from 0 to 1 and are shown as percentages by Percent.
        Slider master = UIKit.Slider(panel, "Общая громкость", 0f, 1f, GameSettings.MasterVolume,
            Percent, v => GameSettings.MasterVolume = v);
        Slider music = UIKit.Slider(panel, "Музыка и природа", 0f, 1f, GameSettings.MusicVolume,
            Percent, v => GameSettings.MusicVolume = v);
        Slider effects = UIKit.Slider(panel, "Эффекты", 0f, 1f, GameSettings.EffectsVolume,
            Percent, v => GameSettings.EffectsVolume = v);

        UIKit.Spacer(panel, 10f);
        UIKit.Label(panel, "УПРАВЛЕНИЕ", 26, UIKit.Accent, TextAnchor.MiddleLeft, FontStyle.Bold);
        Slider sensitivity = UIKit.Slider(panel, "Чувствительность мыши", 0.2f, 3f,
            GameSettings.MouseSensitivity, v => v.ToString("0.0") + "x",
            v => GameSettings.MouseSensitivity = v);
        Toggle invert = UIKit.Toggle(panel, "Инвертировать мышь по Y", GameSettings.InvertY,
            v => GameSettings.InvertY = v);
        UIKit.Label(panel, ControlsList, 26, UIKit.DimText, TextAnchor.MiddleLeft, FontStyle.Normal)
            .lineSpacing = 1.2f;

        UIKit.Spacer(panel, 14f);
        RectTransform row = UIKit.Row(panel, 64f, 20f);
        // Makes the two buttons share the row width equally.
        row.GetComponent<HorizontalLayoutGroup>().childForceExpandWidth = true;
        // Restores defaults in GameSettings, then pushes each value back into its control so what
        // is shown matches the stored settings.
        UIKit.Button(row, "Сбросить", () =>
        {
            GameSettings.ResetToDefaults();
            master.value = GameSettings.MasterVolume;
            music.value = GameSettings.MusicVolume;
            effects.value = GameSettings.EffectsVolume;
            sensitivity.value = GameSettings.MouseSensitivity;
            invert.isOn = GameSettings.InvertY;
        }, 64f, 28);
        UIKit.Button(row, "Назад", () =>
        {
            // Saves before leaving, so settings persist whether the panel was opened from the main
            // menu or from pause.
            GameSettings.Save();
            onBack?.Invoke();
        }, 64f, 28);

        panel.gameObject.SetActive(false);
        return panel.gameObject;
    }

    private static string Percent(float v)
    {
        // Rounds to the nearest whole percent: 0.456 becomes "46%".
        return Mathf.RoundToInt(v * 100f) + "%";
    }
}
