using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// The player's torch. One light for the whole game.
///
/// Lighting:
///   <list type="bullet">
///     <item>near a burning campfire → E lights the torch, or tops it up when its fuel is low;</item>
///     <item>near an unlit Firepit with a lit torch → E lights the Firepit and refills the torch.</item>
///   </list>
/// Prompts and the fuel bar are plain uGUI, created at runtime on the TorchUI canvas.
/// </summary>
public class PlayerTorch : MonoBehaviour
{
    /// <summary>Lit fires when an unlit torch is ignited; WentOut fires when a lit torch goes out.</summary>
    public event Action Lit;
    public event Action WentOut;

    /// <summary>Whether the torch's ward against pursuers is on. Set from outside; it only
    /// works while the torch is lit (a dead torch protects nobody).</summary>
    public static bool WardActive { get; set; }

    /// <summary>How close a pursuer may come: <see cref="wardRadiusFull"/> at full fuel,
    /// shrinking towards <see cref="wardRadiusEmpty"/> as the fuel runs out.
    /// 0 when the ward is off or the torch is out.</summary>
    public float WardRadius =>
        WardActive && IsLit ? Mathf.Lerp(wardRadiusEmpty, wardRadiusFull, Fuel) : 0f;

    /// <summary>True while the ward is on and the fuel is at least <see cref="wardStopsChargeAbove"/>:
    /// then the light still stops a charging interceptor.</summary>
    public bool WardStopsCharge =>
        WardRadius > 0f && Fuel >= wardStopsChargeAbove;
    [Header("Ward (stage 4 and the finale)")]
    [Tooltip("While the ward is on, pursuers can't come closer than this to a FULL torch, meters.")]
    [Min(0f)]
    [SerializeField] private float wardRadiusFull = 10f;
    [Tooltip("...and this close to an almost burnt-out torch, meters.")]
    [Min(0f)]
    [SerializeField] private float wardRadiusEmpty = 3f;
    [Tooltip("Below this fuel the light no longer stops a charging interceptor (0..1).")]
    [Range(0f, 1f)]
    [SerializeField] private float wardStopsChargeAbove = 0.2f;

    [Header("Fuel")]
    [Tooltip("Seconds a fully lit torch burns.")]
    [Min(1f)]
    [SerializeField] private float burnTime = 90f;

    /// <summary>
    /// External fuel consumption factor (default 1).
    /// </summary>
    public float BurnRate { get; set; } = 1f;

    [Tooltip("Lighting is offered when the player is closer than this to a burning campfire, meters.")]
    [Min(0.5f)]
    [SerializeField] private float lightDistance = 3f;

    [Tooltip("Near a fire, a burning torch can be topped up only when its fuel is below this (0..1).")]
    [Range(0f, 1f)]
    [SerializeField] private float topUpBelow = 0.95f;

    [Tooltip("Below this fuel (0..1) the torch flickers harder and the bar blinks.")]
    [Range(0f, 1f)]
    [SerializeField] private float lowFuel = 0.2f;

    [Header("Start")]
    [Tooltip("Create a dying campfire in front of the player at the start (only if the scene has no StartCampfire).")]
    [SerializeField] private bool createStartFire = true;

    [Header("Prompt")]
    [SerializeField] private string lightPrompt = "<b>E</b> — зажечь факел";
    [SerializeField] private string topUpPrompt = "<b>E</b> — подпалить факел";

    [Header("Torch model")]
    [SerializeField] private TorchVisual torchModel;
    [Tooltip("Automatically equip the ForestTorch prefab when no torch model is assigned.")]
    [SerializeField] private bool createTorchModel = true;
    [Tooltip("Optional hand socket. Empty = find the Humanoid right hand.")]
    [SerializeField] private Transform torchHand;
    [SerializeField] private Vector3 handPosition = new Vector3(0f, 0.02f, 0.03f);
    [SerializeField] private Vector3 handRotation = new Vector3(0f, 0f, 90f);

    [Header("Light")]
    [Tooltip("Where the flame is, relative to the camera (right hand, a bit forward).")]
    [SerializeField] private Vector3 lightOffset = new Vector3(0.35f, -0.2f, 0.45f);
    [SerializeField] private Color lightColor = new Color(1f, 0.6f, 0.25f);
    [SerializeField] private float lightIntensity = 5f;
    [SerializeField] private float lightRange = 14f;

    [Tooltip("Light range when almost out of fuel, as a part of Light Range.")]
    [Range(0f, 1f)]
    [SerializeField] private float rangeAtEmpty = 0.45f;

    [SerializeField] private LightShadows lightShadows = LightShadows.Soft;

    /// <summary>How strongly the light flickers, 0..1. Stronger when the fuel is low.</summary>
    [Range(0f, 1f)]
    [SerializeField] private float flickerAmount = 0.2f;

    [SerializeField] private float flickerSpeed = 9f;

    [Header("Bar")]
    [SerializeField] private Color barColor = new Color(1f, 0.55f, 0.15f, 0.95f);
    [SerializeField] private Color lowColor = new Color(1f, 0.2f, 0.08f, 0.95f);
    [SerializeField] private Color backColor = new Color(1f, 1f, 1f, 0.12f);

    [Tooltip("Bar size in 1920x1080 units (width, height).")]
    [SerializeField] private Vector2 barSize = new Vector2(8f, 260f);

    [Tooltip("Distance from the left edge of the screen.")]
    [SerializeField] private float leftOffset = 60f;

    [Min(0.01f)]
    [SerializeField] private float fadeTime = 0.3f;

    [SerializeField] private string firepitPrompt = "<b>E</b> — разжечь кострище";

    public float Fuel { get; private set; }

    /// <summary>
    /// Whether the torch flame is lit.
    /// </summary>
    public bool IsLit { get; private set; }

    /// <summary>Seconds of full burning left.</summary>
    public float TimeLeft => Fuel * burnTime;

    float shake;

    Light torchLight;
    GameObject spawnedTorch;
    float noiseOffset;
    FirstZoneNote note;

    // Prompt and bar.
    CanvasGroup barGroup;
    RectTransform barFill;
    Image barFillImage;
    GameObject promptObject;
    Text promptLabel;

    public static PlayerTorch Instance { get; private set; }

    /// <summary>
    /// Reset static state when play starts.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        // Clears the instance and the ward left over from the last play session when the domain is
        // not reloaded.
        Instance = null;
        WardActive = false;
    }

    /// <summary>Take fuel away at once and shake the flame. The fuel doesn't drop below
    /// <paramref name="keepAtLeast"/> unless it was already lower.</summary>
    public void Drain(float amount, float keepAtLeast = 0f)
    {
        if (!IsLit)
        {
            return;
        }

        // With keepAtLeast 0.3: fuel 0.8 minus 0.7 stops at 0.3 and stays there on the next drain,
        // while fuel already at 0.2 minus 0.1 goes to 0.1, so a drain never lifts the fuel.
        Fuel = Fuel >= keepAtLeast ? Mathf.Max(keepAtLeast, Fuel - amount) : Fuel - amount;
        // Starts the flame shake that UpdateLight eases back to 0 over about two thirds of a
        // second.
        shake = 1f;
        if (Fuel <= 0f)
        {
            Extinguish();
        }
    }

    void Awake()
    {
        noiseOffset = UnityEngine.Random.value * 100f;
        // The last PlayerTorch to wake wins; Instance is never cleared here when this one is
        // destroyed.
        Instance = this;
    }

    void Start()
    {
        // Looked up once; when there is no FirstZoneNote, prompts are never held back for reading.
        note = FindAnyObjectByType<FirstZoneNote>();

        if (createStartFire && FindAnyObjectByType<StartCampfire>() == null)
        {
            new GameObject("StartCampfire").AddComponent<StartCampfire>();
        }

        // The model must exist first: CreateLight parents the light to its flame point.
        EquipTorch();
        CreateLight();
        // The UI comes last; HandleLighting and UpdateBar read its fields every frame from the
        // first Update on.
        BuildUI();
    }

    /// <summary>Light the torch with full fuel (again).</summary>
    public void Ignite()
    {
        // Captured before IsLit is set, so topping up a burning torch refills it without raising
        // Lit.
        bool wasLit = IsLit;
        Fuel = 1f;
        IsLit = true;

        if (torchLight != null)
        {
            torchLight.enabled = true;
        }
        if (torchModel != null)
        {
            torchModel.SetBurning(true);
        }

        if (!wasLit)
        {
            Lit?.Invoke();
        }
    }

    /// <summary>Put the torch out. Relighting — at a campfire.</summary>
    public void Extinguish()
    {
        // Guards against raising WentOut twice, since both Burn and Drain call this once fuel
        // reaches 0.
        if (!IsLit)
        {
            return;
        }

        IsLit = false;
        Fuel = 0f;

        if (torchLight != null)
        {
            torchLight.enabled = false;
        }
        if (torchModel != null)
        {
            torchModel.SetBurning(false);
        }
        WentOut?.Invoke();
    }

    void Update()
    {
        // Burning runs before the light update, so a torch that goes out this frame is not lit
        // again by UpdateLight.
        Burn();
        UpdateLight();
        HandleLighting();
        UpdateBar();
    }

    void Burn()
    {
        if (!IsLit)
        {
            return;
        }

        // Fuel is 0..1, so one unit lasts burnTime seconds at BurnRate 1; with 90 s and BurnRate
        // 2, a full torch lasts 45 s.
        Fuel = Mathf.Max(0f, Fuel - Time.deltaTime * BurnRate / burnTime);
        if (Fuel <= 0f)
        {
            Extinguish();
        }
    }

    void HandleLighting()
    {
        bool readingClue = note != null && (note.IsReading || note.IsPromptShown);
        bool paused = PauseMenu.IsPaused;

        // Highest priority: an unlit Firepit in reach.
        Firepit pit = IsLit && !paused && !readingClue ? Firepit.NearestUnlit(transform.position) : null;
        if (pit != null)
        {
            promptObject.SetActive(true);
            promptLabel.text = firepitPrompt;
            Keyboard kb = Keyboard.current;
            if (kb != null && kb.eKey.wasPressedThisFrame)
            {
                pit.Ignite();
                // Refilling the torch here is what makes lighting a Firepit also top up the torch.
                Ignite();
            }
            // Returns even without a key press, so the campfire prompt never replaces the Firepit
            // prompt.
            return;
        }

        // A lit torch at or above topUpBelow gets no prompt, so E near a fire does nothing for it.
        bool show = !paused && !readingClue && (!IsLit || Fuel < topUpBelow) && NearBurningFire();
        promptObject.SetActive(show);
        if (!show)
        {
            return;
        }

        promptLabel.text = IsLit ? topUpPrompt : lightPrompt;

        Keyboard keyboard = Keyboard.current;
        if (keyboard != null && keyboard.eKey.wasPressedThisFrame)
        {
            Ignite();
        }
    }

    bool NearBurningFire()
    {
        Vector3 p = transform.position;
        foreach (Campfire fire in Campfire.Active)
        {
            if (!fire.IsBurning || !fire.CanLightTorch)
            {
                continue;
            }

            Vector3 d = fire.FlamePosition - p;
            // Height is ignored, so the reach is a vertical cylinder around the flame.
            d.y = 0f;
            if (d.sqrMagnitude <= lightDistance * lightDistance)
            {
                return true;
            }
        }
        return false;
    }

    void UpdateLight()
    {
        if (!IsLit)
        {
            return;
        }

        // Brightness falls only over the lower half of the fuel: at 0.25 fuel01 is 0.5, giving
        // 0.675 of full intensity.
        float fuel01 = Mathf.InverseLerp(0f, 0.5f, Fuel);
        float intensityMul = Mathf.Lerp(0.35f, 1f, fuel01);

        // With flickerAmount 0.2 a low torch flickers at 0.5; the Min keeps that at most 1.
        float amp = Fuel < lowFuel ? Mathf.Min(1f, flickerAmount * 2.5f) : flickerAmount;
        shake = Mathf.MoveTowards(shake, 0f, Time.deltaTime * 1.5f);
        // A fresh shake pushes the flicker towards 0.9 and fades with it.
        amp = Mathf.Lerp(amp, 0.9f, shake);

        float noise = Mathf.PerlinNoise(noiseOffset, Time.time * flickerSpeed);
        // Noise in 0..1 makes the factor range from 1-amp to 1+amp, so amp 0.2 gives 0.8x..1.2x.
        torchLight.intensity = lightIntensity * intensityMul * (1f - amp + amp * 2f * noise);
        // Range shrinks with intensityMul, not with flicker, so flicker never changes the reach.
        torchLight.range     = lightRange * Mathf.Lerp(rangeAtEmpty, 1f, intensityMul);
    }

    void UpdateBar()
    {
        // Bottom anchors stay at 0, so the fill grows upward from the bottom of the strip.
        barFill.anchorMax = new Vector2(1f, Fuel);

        // Low fuel: red and blinking.
        bool low = Fuel < lowFuel;
        Color c = low ? lowColor : barColor;
        if (low)
        {
            // Alpha pulses between 55% and 100% of the colour's own alpha about twice a second.
            c.a *= 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(Time.time * 6f));
        }
        barFillImage.color = c;

        // Fades over fadeTime seconds; the bar is hidden while the torch is out, even when fuel
        // shows 0.
        barGroup.alpha = Mathf.MoveTowards(barGroup.alpha, IsLit ? 1f : 0f, Time.deltaTime / fadeTime);
    }

    void EquipTorch()
    {
        if (torchModel == null)
        {
            // Inactive children count too, so a hidden model already in the rig is reused rather
            // than spawning another.
            torchModel = GetComponentInChildren<TorchVisual>(true);
        }
        if (torchModel != null || !createTorchModel)
        {
            return;
        }

        GameObject prefab = Resources.Load<GameObject>("ForestTorch");
        if (prefab == null)
        {
            return;
        }

        if (torchHand == null)
        {
            Animator[] animators = GetComponentsInChildren<Animator>();
            for (int i = 0; i < animators.Length; i++)
            {
                // GetBoneTransform only works on an initialised humanoid rig.
                if (!animators[i].isHuman || !animators[i].isInitialized)
                {
                    continue;
                }
                torchHand = animators[i].GetBoneTransform(HumanBodyBones.RightHand);
                if (torchHand != null)
                {
                    break;
                }
            }
        }

        // With no hand found, the torch hangs off the main camera, or off the player when there is
        // no camera.
        Transform socket = torchHand != null ? torchHand : (Camera.main != null ? Camera.main.transform : transform);
        GameObject instance = Instantiate(prefab, socket, false);
        spawnedTorch = instance;
        // The fixed offset is used only when there is no hand bone.
        instance.transform.localPosition = torchHand != null ? handPosition : new Vector3(0.35f, -0.45f, 0.55f);
        instance.transform.localRotation = Quaternion.Euler(torchHand != null ? handRotation : Vector3.zero);
        torchModel = instance.GetComponent<TorchVisual>();
    }

    void CreateLight()
    {
        var go = new GameObject("TorchLight");
        Camera cam = Camera.main;

        if (torchModel != null)
        {
            // The light follows the flame point, so lightOffset applies only when there is no
            // model.
            go.transform.SetParent(torchModel.FlamePoint, false);
            torchModel.SetBurning(IsLit);
        }
        else if (cam != null)
        {
            go.transform.SetParent(cam.transform, false);
            go.transform.localPosition = lightOffset;
        }
        else
        {
            go.transform.SetParent(transform, false);
            // 1.5 m up stands in for eye height when there is no camera.
            go.transform.localPosition = new Vector3(lightOffset.x, 1.5f, lightOffset.z);
        }

        torchLight = go.AddComponent<Light>();
        torchLight.type = LightType.Point;
        torchLight.color = lightColor;
        torchLight.intensity = lightIntensity;
        torchLight.range = lightRange;
        torchLight.shadows = lightShadows;
        // The light is on only while the torch is lit.
        torchLight.enabled = IsLit;
    }

    void OnDestroy()
    {
        // The light and the torch may sit outside our hierarchy.
        if (torchLight != null)
        {
            // The light may be parented to the camera or to the torch model, so destroying the
            // player does not remove it.
            Destroy(torchLight.gameObject);
        }
        if (spawnedTorch != null)
        {
            // Only a torch this class spawned is destroyed; an assigned model is left alone.
            Destroy(spawnedTorch);
        }
    }

    void BuildUI()
    {
        var canvasObject = new GameObject("TorchUI");
        canvasObject.transform.SetParent(transform, false);

        var canvas = canvasObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 90;

        var scaler = canvasObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        // Half-way match between width and height keeps barSize close to 1920x1080 units on other
        // aspect ratios.
        scaler.matchWidthOrHeight = 0.5f;

        // The fuel bar: a thin vertical strip on the left edge.
        var background = new GameObject("TorchFuel", typeof(RectTransform));
        background.transform.SetParent(canvasObject.transform, false);
        var bgRect = (RectTransform)background.transform;
        bgRect.anchorMin = bgRect.anchorMax = new Vector2(0f, 0.5f);
        bgRect.pivot = new Vector2(0f, 0.5f);
        bgRect.anchoredPosition = new Vector2(leftOffset, 0f);
        bgRect.sizeDelta = barSize;

        var bgImage = background.AddComponent<Image>();
        bgImage.color = backColor;
        bgImage.raycastTarget = false;

        barGroup = background.AddComponent<CanvasGroup>();
        // Starts hidden; UpdateBar fades it in once the torch is lit.
        barGroup.alpha = 0f;
        barGroup.interactable = false;
        barGroup.blocksRaycasts = false;

        var fill = new GameObject("Fill", typeof(RectTransform));
        fill.transform.SetParent(background.transform, false);
        barFill = (RectTransform)fill.transform;
        barFill.anchorMin = Vector2.zero;
        barFill.anchorMax = Vector2.one;
        // Zero offsets make the fill match its anchors exactly, so anchorMax.y alone sets the fill
        // height.
        barFill.offsetMin = barFill.offsetMax = Vector2.zero;
        barFillImage = fill.AddComponent<Image>();
        barFillImage.color = barColor;
        barFillImage.raycastTarget = false;

        // The prompt, centered a bit below the middle of the screen.
        promptObject = new GameObject("TorchPrompt", typeof(RectTransform));
        promptObject.transform.SetParent(canvasObject.transform, false);
        var pr = (RectTransform)promptObject.transform;
        pr.anchorMin = pr.anchorMax = new Vector2(0.5f, 0.5f);
        pr.anchoredPosition = new Vector2(0f, -140f);

        var plate = promptObject.AddComponent<Image>();
        plate.color = new Color(0f, 0f, 0f, 0.5f);
        plate.raycastTarget = false;

        // The fitter and the layout group together size the plate to the text plus padding.
        var fitter = promptObject.AddComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        var layout = promptObject.AddComponent<HorizontalLayoutGroup>();
        layout.padding = new RectOffset(30, 30, 14, 14);

        var textObject = new GameObject("Text", typeof(RectTransform));
        textObject.transform.SetParent(promptObject.transform, false);
        promptLabel = textObject.AddComponent<Text>();
        promptLabel.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        promptLabel.fontSize = 34;
        promptLabel.color = Color.white;
        promptLabel.alignment = TextAnchor.MiddleCenter;
        promptLabel.supportRichText = true;
        promptLabel.horizontalOverflow = HorizontalWrapMode.Overflow;
        promptLabel.verticalOverflow = VerticalWrapMode.Overflow;
        promptLabel.raycastTarget = false;

        // HandleLighting turns the prompt on only when there is an action to offer.
        promptObject.SetActive(false);
    }
}
