/*
 * Turns a log pile into a one-time signal fire that the player lights by holding E nearby. Init
 * must run first: it stores the player and tuning, then builds the pile and the prompt UI; until
 * it sets the player, Update does nothing. Each frame Update decides whether the player is
 * holding, moves Progress up or down, and redraws the prompt and bar. When Progress reaches 1 it
 * calls Ignite, which can also be called directly; Ignite adds a scaled Campfire child and raises
 * Lit.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

// Signal pyre: a big pile of logs. Holding E near it with a lit torch fills the bar, which slowly
// drains again when the key is released. Once full it catches fire with the same campfire the
// camp uses (just scaled up), and Lit fires.
public class SignalPyre : MonoBehaviour
{
    /// <summary>
    /// Shown while the player has fuel; its &lt;b&gt; tag renders because rich text is enabled on
    /// the label in BuildUI.
    /// </summary>
    private string prompt = "Удерживай <b>E</b> — поджечь сигнальный костёр";
    private string needTorchPrompt = "Нужен горящий факел";

    private CampfireSoundSettings sound;
    /// <summary>
    /// Defaults until Init replaces them: seconds of holding to fill the bar, bar lost per second
    /// when not holding, and horizontal reach in meters.
    /// </summary>
    private float holdTime = 8f;
    private float decay = 0.15f;
    private float reach = 4.5f;

    private Transform player;
    private GameObject promptObject;
    private Text promptLabel;
    private RectTransform barFill;

    public event Action Lit;
    /// <summary>Fires once, the first frame the player starts holding.</summary>
    public event Action Started;

    /// <summary>0 = unlit, 1 = ready to ignite.</summary>
    public float Progress { get; private set; }
    public bool IsLit { get; private set; }
    /// <summary>True once the player has started a hold.</summary>
    public bool HasStarted { get; private set; }
    /// <summary>True while the player is holding the light button right now.</summary>
    public bool IsHolding { get; private set; }

    public void Init(Transform playerTransform, GameObject logs, CampfireSoundSettings fireSound,
        float secondsToLight, float lossPerSecond, float interactDistance)
    {
        player = playerTransform;
        sound = fireSound;
        // Clamped so the per-frame step Time.deltaTime / holdTime stays finite; asking for 0
        // seconds gives a half-second hold.
        holdTime = Mathf.Max(0.5f, secondsToLight);
        decay = lossPerSecond;
        reach = interactDistance;

        BuildPile(logs);
        BuildUI();
    }

    private void Update()
    {
        // Once lit, or before Init has set the player, only the prompt is hidden and Progress no
        // longer changes.
        if (IsLit || player == null)
        {
            if (promptObject != null) { promptObject.SetActive(false); }
            return;
        }

        Vector3 offset = player.position - transform.position;
        // Height is ignored, so standing above or below the pile still counts as near when the
        // horizontal gap is within reach.
        offset.y = 0f;
        bool near = offset.magnitude <= reach;

        PlayerTorch torch = PlayerTorch.Instance;
        bool torchLit = torch != null && torch.IsLit;
        Keyboard keyboard = Keyboard.current;
        // Once Progress is above zero the hold can go on without a lit torch, so a torch going out
        // mid-hold does not stop it until the bar drains to empty.
        bool haveFuel = torchLit || Progress > 0f; // unspent fuel counts
        IsHolding = near && haveFuel && !PauseMenu.IsPaused && keyboard != null && keyboard.eKey.isPressed;

        if (IsHolding)
        {
            if (!HasStarted)
            {
                HasStarted = true;
                Started?.Invoke();
            }

            // Example: with holdTime 8 each held second adds 0.125, so an unbroken hold fills the
            // bar in 8 seconds; Min keeps it from passing 1.
            Progress = Mathf.Min(1f, Progress + Time.deltaTime / holdTime);
            if (Progress >= 1f) { Ignite(); }
        }
        else
        {
            // Draining uses decay per second, independent of holdTime: with 0.15, a bar at 0.5 is
            // empty after about 3.3 seconds.
            Progress = Mathf.Max(0f, Progress - decay * Time.deltaTime);
        }

        promptObject.SetActive(near && !IsLit);
        promptLabel.text = haveFuel ? prompt : needTorchPrompt;
        // With anchorMin at zero and zero offsets, the fill's width is exactly Progress times the
        // track width.
        barFill.anchorMax = new Vector2(Progress, 1f);
    }

    /// <summary>Starts the fire: the same campfire the base uses, scaled up, event fires.</summary>
    public void Ignite()
    {
        // This guard makes the fire and the Lit event happen at most once, whether Ignite is
        // reached from Update or called directly.
        if (IsLit) { return; }
        IsLit = true;
        Progress = 1f;
        IsHolding = false;

        GameObject fire = new GameObject("SignalFire");
        fire.transform.SetParent(transform, false);
        fire.transform.localPosition = Vector3.up * 0.3f; // logs sit on the ground
        fire.transform.localScale = Vector3.one * 3.5f;   // bigger than the base fire
        Campfire campfire = fire.AddComponent<Campfire>();
        campfire.LightScale = 3f;
        if (sound != null) { campfire.SetSound(sound); }

        if (promptObject != null) { promptObject.SetActive(false); }
        Lit?.Invoke();
    }

    private void BuildPile(GameObject logs)
    {
        // Reuse the campfire's log pile, scaled up. Its own Campfire component is stripped:
        // the pyre only burns once it is ignited.
        if (logs != null)
        {
            GameObject pile = UnityEngine.Object.Instantiate(logs, transform, false);
            pile.transform.localScale = Vector3.one * 3f;
            if (pile.TryGetComponent(out Campfire decorativeFire)) { Destroy(decorativeFire); }
        }

        // A ring of thin tilted poles leaning around the pile.
        Shader urpLitShader = Shader.Find("Universal Render Pipeline/Lit");
        // Falls back to the Standard shader when URP's Lit shader is not found; this one material
        // is shared by every pole.
        Material logMaterial = new Material(urpLitShader != null ? urpLitShader : Shader.Find("Standard")) { name = "Pyre Wood" };
        logMaterial.SetColor("_BaseColor", new Color(0.22f, 0.14f, 0.09f));
        logMaterial.SetFloat("_Smoothness", 0.05f);

        for (int log = 0; log < 10; log++)
        {
            GameObject pole = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            pole.name = "Log";
            // The collider is removed so the decorative poles do not block the player.
            Destroy(pole.GetComponent<Collider>());
            pole.transform.SetParent(transform, false);

            // Ten poles spaced 36 degrees apart, each jittered by up to 8 degrees either way.
            float angle = log * 360f / 10f + UnityEngine.Random.Range(-8f, 8f);
            float lean = UnityEngine.Random.Range(22f, 30f);
            Quaternion rotation = Quaternion.Euler(0f, angle, 0f) * Quaternion.Euler(lean, 0f, 0f);
            float length = UnityEngine.Random.Range(4.2f, 5f);
            pole.transform.localRotation = rotation;
            // A Unity cylinder primitive is 2 units tall, so a y scale of half the length makes
            // the pole exactly that long.
            pole.transform.localScale = new Vector3(0.28f, length * 0.5f, 0.28f);
            // The base sits 1.9 m out along the pole's angle and the midpoint is half the length
            // up the tilted axis, so the top leans inward: length 4.6 at 26 degrees moves the top
            // about 2.0 m toward the center, just past it.
            pole.transform.localPosition = rotation * (Vector3.up * (length * 0.5f)) + Quaternion.Euler(0f, angle, 0f) * (Vector3.back * 1.9f);

            pole.GetComponent<MeshRenderer>().sharedMaterial = logMaterial;
        }
    }

    private void BuildUI()
    {
        GameObject canvasObject = new GameObject("PyreUI");
        canvasObject.transform.SetParent(transform, false);
        Canvas canvas = canvasObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 105;
        var scaler = canvasObject.AddComponent<UnityEngine.UI.CanvasScaler>();
        scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 0.5f;

        promptObject = new GameObject("PyrePrompt", typeof(RectTransform));
        promptObject.transform.SetParent(canvasObject.transform, false);
        var root = promptObject.GetComponent<RectTransform>();
        root.anchorMin = root.anchorMax = new Vector2(0.5f, 0.5f);
        root.anchoredPosition = new Vector2(0f, -150f);
        root.sizeDelta = new Vector2(760f, 110f);
        var bg = promptObject.AddComponent<Image>();
        bg.color = new Color(0f, 0f, 0f, 0.5f);
        bg.raycastTarget = false;

        var textObject = new GameObject("Text", typeof(RectTransform));
        textObject.transform.SetParent(promptObject.transform, false);
        var textRect = textObject.GetComponent<RectTransform>();
        // Text fills the top 60% of the panel; the bar track sits below it, between 16% and 28% of
        // the height.
        textRect.anchorMin = new Vector2(0f, 0.4f);
        textRect.anchorMax = Vector2.one;
        textRect.offsetMin = textRect.offsetMax = Vector2.zero;
        promptLabel = textObject.AddComponent<Text>();
        promptLabel.font = UIKit.Font;
        promptLabel.fontSize = 34;
        promptLabel.color = Color.white;
        promptLabel.alignment = TextAnchor.MiddleCenter;
        promptLabel.supportRichText = true;
        promptLabel.raycastTarget = false;

        var trackObject = new GameObject("Bar", typeof(RectTransform));
        trackObject.transform.SetParent(promptObject.transform, false);
        var trackRect = trackObject.GetComponent<RectTransform>();
        trackRect.anchorMin = new Vector2(0.08f, 0.16f);
        trackRect.anchorMax = new Vector2(0.92f, 0.28f);
        trackRect.offsetMin = trackRect.offsetMax = Vector2.zero;
        var track = trackObject.AddComponent<Image>();
        track.color = new Color(1f, 1f, 1f, 0.12f);
        track.raycastTarget = false;

        var fillObject = new GameObject("Fill", typeof(RectTransform));
        fillObject.transform.SetParent(trackObject.transform, false);
        barFill = fillObject.GetComponent<RectTransform>();
        barFill.anchorMin = Vector2.zero;
        // A zero right anchor means the bar starts empty until Update sets it.
        barFill.anchorMax = new Vector2(0f, 1f);
        barFill.offsetMin = barFill.offsetMax = Vector2.zero;
        var fill = fillObject.AddComponent<Image>();
        fill.color = UIKit.Accent;
        fill.raycastTarget = false;

        promptObject.SetActive(false);
    }
}
