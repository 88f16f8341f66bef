/*
 * Draws a persistent screen-space overlay with a frame-rate/GPU readout, a microphone level bar, a
 * loud-sound alert and a muted-microphone notice, and also inserts badges into the game's status
 * HUD and above the hotbar. Audio code pushes peak values through the static Report methods, and
 * Update drains them once per frame to drive the meters. RefreshVisibility is the entry point
 * after any settings or mute change: it creates the singleton canvas on first need, toggles panels
 * and turns per-frame updates on or off. Badges placed inside game UI are sized by measuring
 * existing elements in their container's local space, cloning a TextMeshPro style source and
 * adding CurvedUI parts when the container sits under curved settings. They are rebuilt whenever
 * the hotbar or header they were measured against changes.
 */
using HarmonyLib;
using CurvedUI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CW_NativeOptionsAudioVideo;

/// <summary>
/// Screen-space HUD overlay for FPS / mic meter / loud-sound warning / mic-muted warning,
/// plus badges attached to the game's status HUD and hotbar.
/// The overlay canvas survives scene loads. Public API is push-only.
/// </summary>
internal sealed class HudOverlay : MonoBehaviour
{
    /// <summary>
    /// The one live overlay, null until EnsureInstance builds it; the static API reaches the
    /// widgets only through this field.
    /// </summary>
    private static HudOverlay? _instance;

    // Peaks pushed in by ReportMicPeak / ReportMasterPeak, consumed once per frame.
    private static volatile float _pendingMicPeak;
    /// <summary>
    /// Both pending peaks hold the largest value reported since they were last read; the Update
    /// methods zero them after reading, so many reports within one frame collapse into one maximum.
    /// </summary>
    private static volatile float _pendingLoudPeak;

    // --- FPS widget state
    private float _fpsSumDt;
    /// <summary>
    /// Counts only frames whose delta fell inside the accepted range in UpdateFps, so hitches of a
    /// second or more never enter the average.
    /// </summary>
    private int _fpsFrameCount;
    /// <summary>
    /// Seconds since the readout text was last rebuilt; the text refreshes roughly every 0.35 s,
    /// not every frame.
    /// </summary>
    private float _fpsRefreshTimer;
    /// <summary>
    /// The FPS text and the shoulder label each reuse a builder to avoid per-refresh
    /// allocations; BuildHelmetFpsBadge seeds a new badge with the last FPS readout in _sb.
    /// </summary>
    private readonly System.Text.StringBuilder _sb = new System.Text.StringBuilder(64);
    private readonly System.Text.StringBuilder _shoulderSb = new System.Text.StringBuilder(16);
    private GameObject? _fpsPanel;
    private TMP_Text? _fpsText;
    /// <summary>
    /// When this badge exists and is active, it receives the readout and the overlay pill stays
    /// hidden.
    /// </summary>
    private GameObject? _helmetFpsPanel;
    private TMP_Text? _helmetFpsText;
    private CurvedUITMP? _helmetFpsCurvedTmp;
    /// <summary>
    /// Header transform the helmet badge was measured against; a different header makes
    /// SyncFpsOverlayContainer rebuild the badge.
    /// </summary>
    private RectTransform? _helmetFpsHeaderRef;
    // --- Mic meter state
    private float _micDisplay;
    /// <summary>
    /// Seconds left to keep the meter red after a near-full peak, counted down by UpdateMic.
    /// </summary>
    private float _micClipHold;
    private GameObject? _micPanel;
    private Image? _micFill;
    private TMP_Text? _micLabel;
    // --- Loud alert state
    private float _loudHold;
    /// <summary>
    /// Top-centre alert, shown only while _loudHold is above zero.
    /// </summary>
    private GameObject? _loudPanel;
    private Image? _loudBg;
    private TMP_Text? _loudText;
    // --- Mic muted state
    private GameObject? _mutedPanel;
    private TMP_Text? _mutedText;
    // --- Shoulder flashlight badge (mounted above inventory)
    private GameObject? _shoulderPanel;
    private Image? _shoulderBorder;
    private TMP_Text? _shoulderLabel;
    private CurvedUITMP? _shoulderCurvedTmp;
    /// <summary>
    /// HotbarUI instance the shoulder badge was built for; meeting a different instance causes a
    /// rebuild.
    /// </summary>
    private HotbarUI? _shoulderAttachedHotbar;
    /// <summary>
    /// Normal-state tint, replaced at attach time by the accent taken from the inventory title or
    /// slot.
    /// </summary>
    private Color _shoulderBaseColor = new Color(0.98f, 0.86f, 0.42f, 1f);
    /// <summary>
    /// Setting this to -1 makes the next shoulder update treat the percent as changed and rewrite
    /// the label.
    /// </summary>
    private int _lastShoulderPct = -1;
    private bool _lastShoulderOn;
    private bool _lastShoulderCharging;
    private KeyCode _lastShoulderKey;

    // --- Mic meter colors
    private static readonly Color MicGreen = new Color(0.20f, 0.82f, 0.42f, 1f);
    private static readonly Color MicYellow = new Color(0.95f, 0.78f, 0.18f, 1f);
    private static readonly Color MicRed = new Color(0.95f, 0.25f, 0.22f, 1f);
    /// <summary>
    /// Used for the shoulder badge while charging, not by the mic meter.
    /// </summary>
    private static readonly Color ChargeCyan = new Color(0.35f, 0.92f, 0.78f, 1f);

    /// <summary>
    /// Keeps the maximum instead of the latest value: reports of 0.3, 0.7 and 0.5 in one frame
    /// leave 0.7 for UpdateMic. Works before the overlay exists; the value just waits.
    /// </summary>
    public static void ReportMicPeak(float peak)
    {
        if (peak > _pendingMicPeak)
            _pendingMicPeak = peak;
    }

    /// <summary>
    /// Same max-hold as the mic peak; UpdateLoudAlert consumes it and raises the alert at 0.62 or
    /// above.
    /// </summary>
    public static void ReportMasterPeak(float peak)
    {
        if (peak > _pendingLoudPeak)
            _pendingLoudPeak = peak;
    }

    /// <summary>
    /// Recomputes every widget's visibility from settings; a null config entry counts as off. It
    /// must run after settings or mute changes, because Update never toggles the mic, muted or
    /// top-level panels itself.
    /// </summary>
    public static void RefreshVisibility()
    {
        bool fps = ModConfig.ShowFpsHud != null && ModConfig.ShowFpsHud.Value;
        bool mic = ModConfig.ShowMicMeter != null && ModConfig.ShowMicMeter.Value;
        bool loud = ModConfig.ShowLoudSoundAlert != null && ModConfig.ShowLoudSoundAlert.Value;
        // The shoulder badge needs both the setting and a mounted flashlight.
        bool shoulder = ModConfig.ShowShoulderBatteryHud != null && ModConfig.ShowShoulderBatteryHud.Value
            && ShoulderFlashlight.HasMounted;
        bool muted = MicMuteController.IsMuted;
        // The muted notice is left out on purpose: it needs no per-frame work, so a muted-only
        // state keeps its panel visible while the component stays disabled.
        bool anyHudEnabled = fps || mic || loud || shoulder;

        // With nothing to show, widgets are hidden but the canvas is not created if it does not
        // exist yet.
        if (!anyHudEnabled && !muted)
        {
            // Nothing to show — hide all widgets and stop updating.
            if (_instance != null)
            {
                _instance._fpsPanel!.SetActive(false);
                if (_instance._helmetFpsPanel != null)
                    _instance._helmetFpsPanel.SetActive(false);
                _instance._micPanel!.SetActive(false);
                _instance._loudPanel!.SetActive(false);
                _instance._mutedPanel!.SetActive(false);
                if (_instance._shoulderPanel != null)
                    _instance._shoulderPanel.SetActive(false);
                // Disabling the component stops Update, so reported peaks sit unconsumed until it
                // is enabled again.
                _instance.enabled = false;
            }
            // The status-HUD offset is cleared even when no overlay was ever built.
            TrueScoreUiViewsPatch.SetFpsHudOffsetActive(false);
            return;
        }

        // The canvas is created lazily, only once some widget will actually be shown.
        EnsureInstance();
        if (_instance == null)
            return;

        if (fps)
        {
            // GPU monitoring starts only when the FPS readout is wanted.
            GpuMonitor.EnsureStarted();
            // Picks status-HUD badge or overlay pill immediately instead of waiting for the first
            // FPS refresh.
            _instance.SyncFpsOverlayContainer();
        }
        else
        {
            _instance._fpsPanel!.SetActive(false);
            if (_instance._helmetFpsPanel != null)
                _instance._helmetFpsPanel.SetActive(false);
            TrueScoreUiViewsPatch.SetFpsHudOffsetActive(false);
        }
        // The mic panel's visibility is decided only here; UpdateMic changes its fill and colours,
        // never its active state.
        _instance._micPanel!.SetActive(mic);

        if (shoulder)
        {
            // Forces the label to be rewritten on the next UpdateShoulderBattery.
            _instance._lastShoulderPct = -1;
            // This can return without a badge when the hotbar is not ready; UpdateShoulderBattery
            // retries every frame while the panel is null.
            _instance.EnsureShoulderBadgeAttached();
            if (_instance._shoulderPanel != null)
                _instance._shoulderPanel.SetActive(true);
        }
        else if (_instance._shoulderPanel != null)
        {
            _instance._shoulderPanel.SetActive(false);
        }
        // The loud panel is only hidden here; when enabled, UpdateLoudAlert shows it on a loud
        // peak.
        if (!loud)
            _instance._loudPanel!.SetActive(false);
        _instance._mutedPanel!.SetActive(muted);
        if (muted)
        {
            // Falls back to M when the mute key setting is missing, so the label always names a
            // key.
            var key = ModConfig.MicMuteKey != null ? ModConfig.MicMuteKey.Value : KeyCode.M;
            _instance._mutedText!.SetText($"MIC MUTED [{key}]");
            // Stack the muted badge above the mic meter when both are visible.
            _instance._mutedPanel!.transform.AsRect().anchoredPosition =
                new Vector2(18f, mic ? 58f : 18f);
        }
        // Per-frame updates run only when a meter, readout or badge needs them.
        _instance.enabled = anyHudEnabled;
    }

    // --- Lifecycle -------------------------------------------------------

    private static void EnsureInstance()
    {
        // Idempotent: the first call builds the canvas and all four overlay widgets, each left
        // hidden.
        if (_instance != null)
            return;

        var go = new GameObject("CWMod_HudCanvas", typeof(RectTransform));
        // The canvas survives scene loads, so _instance stays valid from one level to the next.
        Object.DontDestroyOnLoad(go);

        var canvas = go.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A high sorting order draws this overlay above screen-space canvases with lower order.
        canvas.sortingOrder = 1000;

        var scaler = go.AddComponent<CanvasScaler>();
        // Sizes in the Build methods are in 1920x1080 reference units, scaled to the real screen
        // with width and height weighted equally.
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 0.5f;

        var hud = go.AddComponent<HudOverlay>();
        hud.BuildFpsWidget(go.transform);
        hud.BuildMicWidget(go.transform);
        hud.BuildLoudAlertWidget(go.transform);
        hud.BuildMicMutedWidget(go.transform);

        // Assigned only after every widget exists, so the null-forgiving panel accesses in
        // RefreshVisibility hold once _instance is set.
        _instance = hud;
    }

    /// <summary>
    /// These accessors read private game fields by name, so they depend on the game keeping those
    /// field names.
    /// </summary>
    private static readonly AccessTools.FieldRef<UserInterface, HotbarUI> HotbarUiRef =
        AccessTools.FieldRefAccess<UserInterface, HotbarUI>("hotbarUI");

    private static readonly AccessTools.FieldRef<HotbarUI, HotbarSlotUI[]> HotbarSlotsRef =
        AccessTools.FieldRefAccess<HotbarUI, HotbarSlotUI[]>("slots");

    private static readonly AccessTools.FieldRef<HotbarSlotUI, TextMeshProUGUI> SlotKeybindRef =
        AccessTools.FieldRefAccess<HotbarSlotUI, TextMeshProUGUI>("m_keybind");

    private static readonly AccessTools.FieldRef<HotbarSlotUI, Image> SlotIconRef =
        AccessTools.FieldRefAccess<HotbarSlotUI, Image>("m_icon");

    /// <summary>
    /// Top-left pill, 290 by 34, inset 16 units; it stays hidden until SyncFpsOverlayContainer
    /// chooses it over the status-HUD badge.
    /// </summary>
    private void BuildFpsWidget(Transform root)
    {
        _fpsPanel = CreatePillPanel("FpsPanel", root,
            new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f),
            new Vector2(16f, -16f), new Vector2(290f, 34f),
            new Color(0.06f, 0.07f, 0.10f, 0.78f));

        var textGo = new GameObject("Text", typeof(RectTransform));
        textGo.transform.SetParent(_fpsPanel.transform, false);
        var rt = textGo.transform.AsRect();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        // The text stretches over the whole pill with 12 units of padding on each side.
        rt.offsetMin = new Vector2(12f, 0f);
        rt.offsetMax = new Vector2(-12f, 0f);

        _fpsText = textGo.AddComponent<TextMeshProUGUI>();
        _fpsText.fontSize = 16f;
        _fpsText.fontStyle = FontStyles.Bold;
        _fpsText.alignment = TextAlignmentOptions.MidlineLeft;
        _fpsText.color = new Color(0.92f, 0.96f, 1f, 0.96f);
        // Not a raycast target, so the readout never takes pointer events from the game UI beneath
        // it.
        _fpsText.raycastTarget = false;
        _fpsText.SetText("FPS --");

        _fpsPanel.SetActive(false);
    }

    /// <summary>
    /// Bottom-left pill with a label and a level bar; UpdateMic sets the fill's right anchor to the
    /// current level.
    /// </summary>
    private void BuildMicWidget(Transform root)
    {
        // Bottom-left corner.
        _micPanel = CreatePillPanel("MicPanel", root,
            new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(0f, 0f),
            new Vector2(18f, 18f), new Vector2(220f, 34f),
            new Color(0.06f, 0.07f, 0.10f, 0.78f));

        // "MIC" label on the left.
        var labelGo = new GameObject("Label", typeof(RectTransform));
        labelGo.transform.SetParent(_micPanel.transform, false);
        var labelRt = labelGo.transform.AsRect();
        labelRt.anchorMin = new Vector2(0f, 0f);
        labelRt.anchorMax = new Vector2(0f, 1f);
        labelRt.pivot = new Vector2(0f, 0.5f);
        labelRt.anchoredPosition = new Vector2(10f, 0f);
        // The label runs from x=10 to x=56, ending just before the track, which starts at 58.
        labelRt.sizeDelta = new Vector2(46f, 0f);
        _micLabel = labelGo.AddComponent<TextMeshProUGUI>();
        _micLabel.fontSize = 14f;
        _micLabel.fontStyle = FontStyles.Bold;
        _micLabel.alignment = TextAlignmentOptions.MidlineLeft;
        _micLabel.color = new Color(0.90f, 0.93f, 0.98f, 1f);
        _micLabel.raycastTarget = false;
        _micLabel.SetText("MIC");

        // Bar track (dark) with the level fill anchored left.
        var trackGo = new GameObject("Track", typeof(RectTransform));
        trackGo.transform.SetParent(_micPanel.transform, false);
        var trackRt = trackGo.transform.AsRect();
        trackRt.anchorMin = new Vector2(0f, 0.5f);
        trackRt.anchorMax = new Vector2(1f, 0.5f);
        // The track spans from 58 units in to 12 units from the right edge, 12 units tall and
        // centred vertically.
        trackRt.offsetMin = new Vector2(58f, -6f);
        trackRt.offsetMax = new Vector2(-12f, 6f);
        var trackImg = trackGo.AddComponent<Image>();
        trackImg.sprite = SwitchSprites.Pill;
        trackImg.type = Image.Type.Sliced;
        trackImg.color = new Color(0.22f, 0.24f, 0.28f, 1f);
        trackImg.raycastTarget = false;

        var fillGo = new GameObject("Fill", typeof(RectTransform));
        fillGo.transform.SetParent(trackGo.transform, false);
        var fillRt = fillGo.transform.AsRect();
        fillRt.anchorMin = Vector2.zero;
        // With zero offsets, the fill's width equals anchorMax.x times the track width; it starts
        // at 0, an empty bar.
        fillRt.anchorMax = new Vector2(0f, 1f);
        fillRt.offsetMin = Vector2.zero;
        fillRt.offsetMax = Vector2.zero;
        _micFill = fillGo.AddComponent<Image>();
        _micFill.sprite = SwitchSprites.Pill;
        _micFill.type = Image.Type.Sliced;
        _micFill.color = MicGreen;
        _micFill.raycastTarget = false;

        _micPanel.SetActive(false);
    }

    /// <summary>
    /// Centred at the top, 18 units down; the background image is kept so UpdateLoudAlert can fade
    /// its alpha.
    /// </summary>
    private void BuildLoudAlertWidget(Transform root)
    {
        _loudPanel = CreatePillPanel("LoudAlertPanel", root,
            new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
            new Vector2(0f, -18f), new Vector2(210f, 34f),
            new Color(0.85f, 0.28f, 0.14f, 0.88f));
        // CreatePillPanel added this Image, so the lookup returns the pill background.
        _loudBg = _loudPanel.GetComponent<Image>();

        var textGo = new GameObject("Text", typeof(RectTransform));
        textGo.transform.SetParent(_loudPanel.transform, false);
        var rt = textGo.transform.AsRect();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;

        _loudText = textGo.AddComponent<TextMeshProUGUI>();
        _loudText.fontSize = 15f;
        _loudText.fontStyle = FontStyles.Bold;
        _loudText.alignment = TextAlignmentOptions.Center;
        _loudText.color = Color.white;
        _loudText.raycastTarget = false;
        _loudText.SetText("! LOUD SOUND !");

        _loudPanel.SetActive(false);
    }

    /// <summary>
    /// Shares the mic meter's corner; RefreshVisibility lifts it to y=58 when the mic meter is also
    /// shown so they stack.
    /// </summary>
    private void BuildMicMutedWidget(Transform root)
    {
        _mutedPanel = CreatePillPanel("MicMutedPanel", root,
            new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(0f, 0f),
            new Vector2(18f, 18f), new Vector2(168f, 32f),
            new Color(0.76f, 0.14f, 0.14f, 0.90f));

        var textGo = new GameObject("Text", typeof(RectTransform));
        textGo.transform.SetParent(_mutedPanel.transform, false);
        var rt = textGo.transform.AsRect();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;

        _mutedText = textGo.AddComponent<TextMeshProUGUI>();
        _mutedText.fontSize = 14f;
        _mutedText.fontStyle = FontStyles.Bold;
        _mutedText.alignment = TextAlignmentOptions.Center;
        _mutedText.color = Color.white;
        _mutedText.raycastTarget = false;
        // Placeholder only; RefreshVisibility writes the configured key before the panel is shown.
        _mutedText.SetText("MIC MUTED [M]");

        _mutedPanel.SetActive(false);
    }

    /// <summary>
    /// Builds the battery badge in the hotbar's parent, above the first two slots. It returns
    /// without a badge whenever the UI, hotbar, slots or measured geometry are unusable, and
    /// callers try again later. An existing badge for the same hotbar is kept.
    /// </summary>
    private void EnsureShoulderBadgeAttached()
    {
        var ui = Zorro.Core.Singleton<UserInterface>.Instance;
        if (ui == null)
            return;

        HotbarUI? hotbar = HotbarUiRef(ui);
        // An inactive hotbar has no settled layout to measure, so attaching waits.
        if (hotbar == null || !hotbar.gameObject.activeInHierarchy)
            return;

        if (_shoulderPanel != null && _shoulderAttachedHotbar == hotbar)
            return;

        // The hotbar changed, so the old badge and its references are dropped before a new one is
        // built.
        if (_shoulderPanel != null)
        {
            Destroy(_shoulderPanel);
            _shoulderPanel = null;
            _shoulderBorder = null;
            _shoulderLabel = null;
            _shoulderCurvedTmp = null;
        }

        HotbarSlotUI[]? slots = HotbarSlotsRef(hotbar);
        if (slots == null || slots.Length < 2 || slots[0] == null || slots[1] == null)
            return;

        // Parenting to the hotbar's parent keeps the badge out of the hotbar's own layout; the
        // hotbar is the fallback. A non-UI transform casts to null and aborts.
        var container = (hotbar.transform.parent != null
            ? hotbar.transform.parent
            : hotbar.transform) as RectTransform;
        if (container == null)
            return;

        // Forces pending layout to settle so the slot corners read below reflect current
        // positions.
        Canvas.ForceUpdateCanvases();
        if (hotbar.transform is RectTransform hotbarRect)
            LayoutRebuilder.ForceRebuildLayoutImmediate(hotbarRect);

        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right; each is then
        // converted into the container's local space.
        var corners0 = new Vector3[4];
        var corners1 = new Vector3[4];
        slots[0].transform.AsRect().GetWorldCorners(corners0);
        slots[1].transform.AsRect().GetWorldCorners(corners1);
        var inv0bl = container.InverseTransformPoint(corners0[0]);
        var inv0tl = container.InverseTransformPoint(corners0[1]);
        var inv0tr = container.InverseTransformPoint(corners0[2]);
        var inv1tr = container.InverseTransformPoint(corners1[2]);

        // slotW is slot 0's width and pitch runs from slot 0's left edge to slot 1's right edge.
        // Slots 60 wide with a 10 gap give pitch 130, which passes; two slots at the same spot
        // give pitch 60, below 84, which is rejected as not yet laid out.
        float slotW = Mathf.Abs(inv0tr.x - inv0bl.x);
        float pitch = Mathf.Abs(inv1tr.x - inv0bl.x);
        if (slotW < 35f || pitch < slotW * 1.4f)
            return;

        // Match the sibling INVENTORY title: same font case, tint, and row position.
        var invTitle = FindInventoryTitleText(container, slots, inv0tl.y);
        // Without a title, slot 0's keybind text serves as the style source.
        var style = invTitle ?? SlotKeybindRef(slots[0]);
        Color accent = ResolveInventoryAccentColor(invTitle, slots[0]);
        _shoulderBaseColor = accent;
        // Badge spans the first two slots, left-aligned to slot 0.
        float left = inv0bl.x;
        float top = inv0tl.y;
        float slotWBadge = Mathf.Max(40f, slotW);
        float right = inv1tr.x;
        // Width is 68% of the two-slot span, clamped to 108..154: a span of 130 gives 88.4, raised
        // to 108.
        float w = Mathf.Clamp((right - left) * 0.68f, 108f, 154f);
        float h = 26f;
        float margin = 8f;
        // Default position, used when no title is found: centred 8 units above the slot tops,
        // nudged left by 8% of the slot width. The values are centres because the pivot is the
        // middle.
        float cy = top + h * 0.5f + margin;
        float cx = left + w * 0.5f - slotWBadge * 0.08f;

        // With a title, the badge takes the title's row and height and sits 10 units left of the
        // title text.
        if (invTitle != null)
        {
            invTitle.ForceMeshUpdate();
            var tCorners = new Vector3[4];
            invTitle.transform.AsRect().GetWorldCorners(tCorners);
            var invBl = container.InverseTransformPoint(tCorners[0]);
            var invTr = container.InverseTransformPoint(tCorners[2]);
            float invCy = (invBl.y + invTr.y) * 0.5f;
            // Height is 1.38 times the title's height, clamped to 30..40: a title 24 tall gives
            // 33.12.
            h = Mathf.Clamp(Mathf.Abs(invTr.y - invBl.y) * 1.38f, 30f, 40f);
            cy = Mathf.Max(invCy + 2f, top + h * 0.5f + 7f);
            // The visible text width is the rect width capped by the measured text width, so a
            // wide rect holding short text still yields the real text edge.
            float invW = Mathf.Min(
                Mathf.Abs(invTr.x - invBl.x),
                Mathf.Max(invTitle.preferredWidth, invTitle.renderedWidth));
            // The text's left edge depends on alignment: left-aligned text starts at the rect's
            // left, right-aligned text ends at its right, anything else is centred.
            float invLeft;
            if (invTitle.alignment == TextAlignmentOptions.Left
                || invTitle.alignment == TextAlignmentOptions.MidlineLeft
                || invTitle.alignment == TextAlignmentOptions.TopLeft
                || invTitle.alignment == TextAlignmentOptions.BottomLeft)
                invLeft = invBl.x;
            else if (invTitle.alignment == TextAlignmentOptions.Right
                || invTitle.alignment == TextAlignmentOptions.MidlineRight
                || invTitle.alignment == TextAlignmentOptions.TopRight
                || invTitle.alignment == TextAlignmentOptions.BottomRight)
                invLeft = invTr.x - invW;
            else
                invLeft = (invBl.x + invTr.x) * 0.5f - invW * 0.5f;
            float badgeRight = invLeft - 10f;
            float minCx = left - slotWBadge * 0.35f + w * 0.5f;
            float maxCx = right - w * 0.5f;
            // The right edge sits 10 units left of the title, clamped so the badge may overhang
            // slot 0 by 35% of a slot width but never passes slot 1's right edge. The outer Max
            // keeps the upper bound from falling below the lower one: left 0, right 130, width
            // 108, slot 60 gives minCx 33 and maxCx 76.
            cx = Mathf.Clamp(badgeRight - w * 0.5f, minCx, Mathf.Max(minCx, maxCx));
        }

        var badgeGo = new GameObject("CWMod_ShoulderBatteryBadge", typeof(RectTransform));
        // The badge takes the container's layer so the same cameras render it.
        badgeGo.layer = container.gameObject.layer;
        badgeGo.transform.SetParent(container, false);
        // Ignoring layout keeps any layout group on the container from moving the badge, which is
        // placed by localPosition.
        badgeGo.AddComponent<LayoutElement>().ignoreLayout = true;
        var panelRt = badgeGo.transform.AsRect();
        panelRt.anchorMin = new Vector2(0.5f, 0.5f);
        panelRt.anchorMax = new Vector2(0.5f, 0.5f);
        panelRt.pivot = new Vector2(0.5f, 0.5f);
        panelRt.sizeDelta = new Vector2(w, h);
        panelRt.localPosition = new Vector3(cx, cy, 0f);
        panelRt.localScale = Vector3.one;
        panelRt.localRotation = Quaternion.identity;

        var panelImg = badgeGo.AddComponent<Image>();
        panelImg.sprite = SwitchSprites.OutlineBox;
        panelImg.type = Image.Type.Sliced;
        // A multiplier above 1 draws the sliced outline's border smaller than the sprite's native
        // size.
        panelImg.pixelsPerUnitMultiplier = 1.6f;
        panelImg.color = accent;
        panelImg.raycastTarget = false;

        // A CurvedUISettings parent means the HUD is curved, so the badge gets a vertex effect to
        // bend with it.
        bool curvedHud = container.GetComponentInParent<CurvedUISettings>() != null;
        if (curvedHud)
            badgeGo.AddComponent<CurvedUIVertexEffect>();
        CurvedUITMP? curvedBadge = null;

        GameObject textGo;
        TextMeshProUGUI label;
        if (style != null)
        {
            // Cloning the style source carries its font, material and any CurvedUI parts. Children
            // and every component except the rect, renderer, text and CurvedUI ones are then
            // destroyed, so no cloned game script or child object survives.
            textGo = UnityEngine.Object.Instantiate(style.gameObject, badgeGo.transform, false);
            textGo.name = "Text";
            textGo.layer = badgeGo.layer;

            for (int i = textGo.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(textGo.transform.GetChild(i).gameObject);

            foreach (var comp in textGo.GetComponents<Component>())
            {
                if (comp == null || comp is RectTransform || comp is CanvasRenderer
                    || comp is TextMeshProUGUI
                    || comp is CurvedUITMP || comp is CurvedUIVertexEffect)
                    continue;
                UnityEngine.Object.Destroy(comp);
            }

            // The clone comes from a TextMeshProUGUI source, so the component is present.
            label = textGo.GetComponent<TextMeshProUGUI>()!;
            if (curvedHud && textGo.GetComponent<CurvedUIVertexEffect>() == null)
                textGo.AddComponent<CurvedUIVertexEffect>();
            curvedBadge = textGo.GetComponent<CurvedUITMP>();
            if (curvedHud && curvedBadge == null)
                curvedBadge = textGo.AddComponent<CurvedUITMP>();
        }
        else
        {
            textGo = new GameObject("Text", typeof(RectTransform));
            textGo.layer = badgeGo.layer;
            textGo.transform.SetParent(badgeGo.transform, false);
            label = textGo.AddComponent<TextMeshProUGUI>();
            if (curvedHud)
            {
                textGo.AddComponent<CurvedUIVertexEffect>();
                curvedBadge = textGo.AddComponent<CurvedUITMP>();
            }
        }

        var textRt = textGo.transform.AsRect();
        textRt.anchorMin = Vector2.zero;
        textRt.anchorMax = Vector2.one;
        textRt.pivot = new Vector2(0.5f, 0.5f);
        // The text fills the badge inset by the margin horizontally and 3 units vertically.
        textRt.offsetMin = new Vector2(margin, 3f);
        textRt.offsetMax = new Vector2(-margin, -3f);
        // Only z is reset, so the cloned text lies in the badge's plane.
        textRt.localPosition = new Vector3(textRt.localPosition.x, textRt.localPosition.y, 0f);
        textRt.localScale = Vector3.one;
        textRt.localRotation = Quaternion.identity;

        label.enabled = true;
        label.margin = Vector4.zero;
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.overflowMode = TextOverflowModes.Overflow;
        label.enableAutoSizing = true;
        label.fontSizeMin = 9f;
        // Maximum size is 84% of the source size, clamped to 12..18: a 24-unit source gives 20.16,
        // capped at 18; auto-sizing may shrink to 9.
        label.fontSizeMax = style != null ? Mathf.Clamp(style.fontSize * 0.84f, 12f, 18f) : 14f;
        label.alignment = TextAlignmentOptions.Center;
        label.color = accent;
        label.raycastTarget = false;
        // Placeholder text; the -1 percent set below makes the next update write the real status.
        label.SetText("[F] ON 100%");
        label.ForceMeshUpdate(true, true);

        _shoulderPanel = badgeGo;
        _shoulderBorder = panelImg;
        _shoulderLabel = label;
        _shoulderCurvedTmp = curvedBadge;
        _shoulderAttachedHotbar = hotbar;
        _lastShoulderPct = -1;
        HudFovScalePatch.RefreshCurvedTmp(curvedBadge);
        HudFovScalePatch.InvalidateCache();
    }

    /// <summary>Vanilla-style "INVENTORY" strip text above the item slots (not item names).</summary>
    private static TextMeshProUGUI? FindInventoryTitleText(Transform container, HotbarSlotUI[] slots, float slotTopY)
    {
        // Scans every text under the container and keeps the one whose vertical centre is nearest
        // the slot tops within the band from 15 below to 120 above. Returns null when no text
        // qualifies.
        var all = container.GetComponentsInChildren<TextMeshProUGUI>(true);
        TextMeshProUGUI? best = null;
        float bestGap = float.MaxValue;
        var corners = new Vector3[4];

        for (int i = 0; i < all.Length; i++)
        {
            var t = all[i];
            if (t == null || !t.gameObject.activeInHierarchy)
                continue;
            // Skips the badge's own label so a rebuild never picks up its earlier copy.
            if (t.name == "Text" && t.transform.parent?.name == "CWMod_ShoulderBatteryBadge")
                continue;

            // Text inside any slot, such as keybinds or item names, is excluded.
            bool insideSlot = false;
            for (int s = 0; s < slots.Length; s++)
            {
                if (slots[s] != null && t.transform.IsChildOf(slots[s].transform))
                {
                    insideSlot = true;
                    break;
                }
            }
            if (insideSlot)
                continue;

            string txt = t.text;
            // Blank texts, texts under four characters and texts containing '$' or "MC" are all
            // rejected.
            if (string.IsNullOrWhiteSpace(txt) || txt.Length < 4)
                continue;
            if (txt.IndexOf('$') >= 0 || txt.IndexOf("MC", System.StringComparison.OrdinalIgnoreCase) >= 0)
                continue;

            t.rectTransform.GetWorldCorners(corners);
            var bl = container.InverseTransformPoint(corners[0]);
            var tr = container.InverseTransformPoint(corners[2]);
            float cy = (bl.y + tr.y) * 0.5f;
            // A positive gap means above the slot tops: a title centred 20 above is kept, one 130
            // above is rejected.
            float gap = cy - slotTopY;
            if (gap < -15f || gap >= 120f)
                continue;

            float dist = Mathf.Abs(gap);
            // Strict comparison keeps the earlier text in hierarchy order on ties.
            if (dist < bestGap)
            {
                bestGap = dist;
                best = t;
            }
        }

        return best;
    }

    /// <summary>
    /// The accent comes from the title colour when the title is visible enough (alpha above 0.2),
    /// otherwise from the first fairly opaque warm image in slot 0 other than the item icon,
    /// otherwise a fixed yellow.
    /// </summary>
    private static Color ResolveInventoryAccentColor(TextMeshProUGUI? invTitle, HotbarSlotUI slot0)
    {
        if (invTitle != null && invTitle.color.a > 0.2f)
        {
            var c = invTitle.color;
            // Alpha is forced to 1 so the off state can apply its own 0.58 alpha.
            c.a = 1f;
            return c;
        }

        // INVENTORY strip color — avoid tinting by the equipped shovel/item icon.
        var icon = SlotIconRef(slot0);
        var imgs = slot0.GetComponentsInChildren<Image>(true);
        for (int i = 0; i < imgs.Length; i++)
        {
            var img = imgs[i];
            if (img == null || img == icon || img.color.a < 0.25f)
                continue;
            var c = img.color;
            // Only warm colours with high red and green count; darker or cooler images are passed
            // over.
            if (c.r > 0.5f && c.g > 0.45f)
            {
                c.a = 1f;
                return c;
            }
        }

        return new Color(0.98f, 0.86f, 0.42f, 1f);
    }

    /// <summary>
    /// Builds a pill-shaped, non-raycast image panel; anchors, pivot, position and size are in
    /// canvas reference units.
    /// </summary>
    private static GameObject CreatePillPanel(
        string name, Transform parent,
        Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot,
        Vector2 pos, Vector2 size, Color color)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rt = go.transform.AsRect();
        rt.anchorMin = anchorMin;
        rt.anchorMax = anchorMax;
        rt.pivot = pivot;
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;

        var img = go.AddComponent<Image>();
        img.sprite = SwitchSprites.Pill;
        img.type = Image.Type.Sliced;
        // Doubling the multiplier draws the sliced corners at half size.
        img.pixelsPerUnitMultiplier = 2f;
        img.color = color;
        img.raycastTarget = false;
        return go;
    }

    // --- Per-frame update ---

    private void Update()
    {
        // Unscaled time keeps the readouts moving when the game's time scale is slowed or paused.
        // Each widget is gated on its setting every frame, but panel visibility comes from
        // RefreshVisibility.
        float dt = Time.unscaledDeltaTime;
        if (ModConfig.ShowFpsHud.Value)
            UpdateFps(dt);
        if (ModConfig.ShowMicMeter.Value)
            UpdateMic(dt);
        if (ModConfig.ShowLoudSoundAlert.Value)
            UpdateLoudAlert(dt);
        // The mount is checked each frame, but hiding the badge after unmounting is left to
        // RefreshVisibility.
        if (ModConfig.ShowShoulderBatteryHud.Value && ShoulderFlashlight.HasMounted)
            UpdateShoulderBattery();
    }

    /// <summary>Show the FPS readout in the status HUD when available, otherwise as the overlay pill.</summary>
    private void SyncFpsOverlayContainer()
    {
        // The status header and container come from TrueScoreUiViewsPatch; the badge is used only
        // while the header is active.
        RectTransform? headerRt = TrueScoreUiViewsPatch.StatusHeaderRt;
        Transform? container = TrueScoreUiViewsPatch.StatusContainer;
        if (headerRt != null && container != null && headerRt.gameObject.activeInHierarchy)
        {
            // Rebuilds when the badge is missing or the header object has changed.
            if (_helmetFpsPanel == null || _helmetFpsHeaderRef != headerRt)
                BuildHelmetFpsBadge(container, headerRt, TrueScoreUiViewsPatch.StatusHeaderTmp);

            // The build can leave no badge, for a missing style source or tiny text bounds, in
            // which case control falls through to the overlay pill.
            if (_helmetFpsPanel != null)
            {
                if (!_helmetFpsPanel.activeSelf)
                    _helmetFpsPanel.SetActive(true);
                if (_fpsPanel!.activeSelf)
                    _fpsPanel.SetActive(false);
                TrueScoreUiViewsPatch.SetFpsHudOffsetActive(true);
                return;
            }
        }

        // Fallback: no usable status HUD, so the overlay pill carries the readout and the offset
        // is cleared.
        TrueScoreUiViewsPatch.SetFpsHudOffsetActive(false);
        if (_helmetFpsPanel != null && _helmetFpsPanel.activeSelf)
            _helmetFpsPanel.SetActive(false);
        if (!_fpsPanel!.activeSelf)
            _fpsPanel.SetActive(true);
    }

    /// <summary>Drops the status-HUD FPS badge so it is rebuilt on the next sync.</summary>
    internal static void InvalidateHelmetFpsBadge()
    {
        if (_instance == null)
            return;
        if (_instance._helmetFpsPanel != null)
        {
            UnityEngine.Object.Destroy(_instance._helmetFpsPanel);
            _instance._helmetFpsPanel = null;
            _instance._helmetFpsText = null;
            _instance._helmetFpsCurvedTmp = null;
        }
        // Clearing the header reference forces a rebuild on the next sync even when no badge
        // existed.
        _instance._helmetFpsHeaderRef = null;
    }

    /// <summary>
    /// Places a dark pill, 252 wide, just above the header text with its left edge on the text's
    /// left edge. No badge is built when there is no style source or the text bounds are 5 units or
    /// less.
    /// </summary>
    private void BuildHelmetFpsBadge(Transform container, RectTransform headerRt, TextMeshProUGUI? styleSrc)
    {
        if (_helmetFpsPanel != null)
        {
            UnityEngine.Object.Destroy(_helmetFpsPanel);
            _helmetFpsPanel = null;
            _helmetFpsText = null;
            _helmetFpsCurvedTmp = null;
            _helmetFpsHeaderRef = null;
        }

        if (styleSrc == null)
            return;

        // Forces a mesh update so textBounds reflects the header's current text.
        styleSrc.ForceMeshUpdate(true, true);
        var b = styleSrc.textBounds;
        if (b.size.x <= 5f || b.size.y <= 5f)
            return;

        float badgeW = 252f;
        // textBounds is in the header's local space; its top-left and bottom-left go through world
        // space into the container's space.
        Vector3 wsTl = headerRt.TransformPoint(new Vector3(b.min.x, b.max.y, 0f));
        Vector3 wsBl = headerRt.TransformPoint(new Vector3(b.min.x, b.min.y, 0f));
        Vector3 lTl = container.InverseTransformPoint(wsTl);
        Vector3 lBl = container.InverseTransformPoint(wsBl);

        // Height is 1.3 times the text height, clamped to 24..28, and centre x is half the width
        // past the text's left edge. Text 20 tall gives height 26 and a centre 19 above the text
        // top.
        float h = Mathf.Clamp(Mathf.Abs(lTl.y - lBl.y) * 1.30f, 24f, 28f);
        float cx = lTl.x + badgeW * 0.5f;
        float cy = lTl.y + h * 0.5f + 6f;

        var go = new GameObject("CWMod_HelmetFpsBadge", typeof(RectTransform));
        go.layer = container.gameObject.layer;
        go.transform.SetParent(container, false);
        var le = go.AddComponent<LayoutElement>();
        le.ignoreLayout = true;

        var panelRt = go.transform.AsRect();
        panelRt.anchorMin = new Vector2(0.5f, 0.5f);
        panelRt.anchorMax = new Vector2(0.5f, 0.5f);
        panelRt.pivot = new Vector2(0.5f, 0.5f);
        panelRt.sizeDelta = new Vector2(badgeW, h);
        panelRt.localPosition = new Vector3(cx, cy, 0f);
        panelRt.localScale = Vector3.one;
        panelRt.localRotation = Quaternion.identity;

        var panelImg = go.AddComponent<Image>();
        panelImg.sprite = SwitchSprites.Pill;
        panelImg.type = Image.Type.Sliced;
        panelImg.pixelsPerUnitMultiplier = 2f;
        panelImg.color = new Color(0.06f, 0.07f, 0.09f, 0.72f);
        panelImg.raycastTarget = false;

        bool curvedHud = container.GetComponentInParent<CurvedUISettings>() != null;
        if (curvedHud)
            go.AddComponent<CurvedUIVertexEffect>();

        GameObject textGo;
        TextMeshProUGUI tmp;
        CurvedUITMP? curved = null;
        if (styleSrc != null)
        {
            // Same cloning and stripping as the shoulder badge, keeping only rect, renderer, text
            // and CurvedUI parts.
            textGo = UnityEngine.Object.Instantiate(styleSrc.gameObject, go.transform, false);
            textGo.name = "Text";
            textGo.layer = go.layer;

            for (int i = textGo.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(textGo.transform.GetChild(i).gameObject);

            foreach (var comp in textGo.GetComponents<Component>())
            {
                if (comp == null || comp is RectTransform || comp is CanvasRenderer
                    || comp is TextMeshProUGUI
                    || comp is CurvedUITMP || comp is CurvedUIVertexEffect)
                    continue;
                UnityEngine.Object.Destroy(comp);
            }

            tmp = textGo.GetComponent<TextMeshProUGUI>()!;
            if (curvedHud && textGo.GetComponent<CurvedUIVertexEffect>() == null)
                textGo.AddComponent<CurvedUIVertexEffect>();
            curved = textGo.GetComponent<CurvedUITMP>();
            if (curvedHud && curved == null)
                curved = textGo.AddComponent<CurvedUITMP>();
        }
        else
        {
            textGo = new GameObject("Text", typeof(RectTransform));
            textGo.layer = go.layer;
            textGo.transform.SetParent(go.transform, false);
            tmp = textGo.AddComponent<TextMeshProUGUI>();
            if (curvedHud)
            {
                textGo.AddComponent<CurvedUIVertexEffect>();
                curved = textGo.AddComponent<CurvedUITMP>();
            }
        }

        var textRt = textGo.transform.AsRect();
        textRt.anchorMin = Vector2.zero;
        textRt.anchorMax = Vector2.one;
        textRt.pivot = new Vector2(0.5f, 0.5f);
        textRt.offsetMin = new Vector2(10f, 2f);
        textRt.offsetMax = new Vector2(-10f, -2f);
        textRt.localPosition = new Vector3(textRt.localPosition.x, textRt.localPosition.y, 0f);
        textRt.localScale = Vector3.one;
        textRt.localRotation = Quaternion.identity;

        tmp.enabled = true;
        tmp.margin = Vector4.zero;
        tmp.textWrappingMode = TextWrappingModes.NoWrap;
        tmp.overflowMode = TextOverflowModes.Overflow;
        tmp.enableAutoSizing = true;
        tmp.fontSizeMin = 10f;
        tmp.fontSizeMax = 15f;
        tmp.fontStyle = FontStyles.Bold;
        tmp.alignment = TextAlignmentOptions.Center;
        tmp.color = new Color(0.95f, 0.96f, 0.98f, 0.96f);
        tmp.raycastTarget = false;
        // Seeded with the last built readout so a rebuilt badge does not flash the placeholder
        // until the next refresh.
        tmp.SetText(_sb.Length > 0 ? _sb.ToString() : "FPS --");
        tmp.ForceMeshUpdate(true, true);

        _helmetFpsPanel = go;
        _helmetFpsText = tmp;
        _helmetFpsCurvedTmp = curved;
        _helmetFpsHeaderRef = headerRt;
        HudFovScalePatch.RefreshCurvedTmp(curved);
        HudFovScalePatch.InvalidateCache();
    }

    /// <summary>
    /// Averages frame times over windows of about 0.35 s and rewrites the readout once per window.
    /// </summary>
    private void UpdateFps(float dt)
    {
        // Near-zero deltas and frames of a second or more are left out of the average but still
        // advance the timer.
        if (dt > 0.0001f && dt < 1f)
        {
            _fpsSumDt += dt;
            _fpsFrameCount++;
        }

        _fpsRefreshTimer += dt;
        // A refresh needs at least one accepted frame; without one the timer keeps growing.
        if (_fpsRefreshTimer < 0.35f || _fpsFrameCount == 0)
            return;

        // The container is rechecked each refresh so the readout follows the status header
        // appearing or vanishing.
        SyncFpsOverlayContainer();

        float avgDt = _fpsSumDt / _fpsFrameCount;
        // FPS comes from the mean frame time: 21 frames totalling 0.35 s average 0.016667 s,
        // giving 60.
        int fps = Mathf.RoundToInt(1f / Mathf.Max(avgDt, 0.0001f));
        _fpsSumDt = 0f;
        _fpsFrameCount = 0;
        _fpsRefreshTimer = 0f;

        _sb.Clear();
        _sb.Append(fps);
        _sb.Append(" FPS");

        if (GpuMonitor.Available)
        {
            _sb.Append("  |  GPU ");
            _sb.Append(GpuMonitor.UsagePercent);
            _sb.Append("%  ");
            _sb.Append(GpuMonitor.TempCelsius);
            _sb.Append("°C");
        }
        else
        {
            // Milliseconds with one decimal via integer tenths: 0.016667 s times 10000 rounds to
            // 167, printed as 16.7 ms.
            int ms = Mathf.RoundToInt(avgDt * 10000f);
            _sb.Append("  |  ");
            _sb.Append(ms / 10);
            _sb.Append('.');
            _sb.Append(ms % 10);
            _sb.Append(" ms");
        }

        // Writes to whichever display is currently visible.
        if (_helmetFpsPanel != null && _helmetFpsPanel.activeSelf && _helmetFpsText != null)
        {
            _helmetFpsText.SetText(_sb);
            _helmetFpsText.ForceMeshUpdate(true, true);
            HudFovScalePatch.RefreshCurvedTmp(_helmetFpsCurvedTmp);
        }
        else
        {
            _fpsText!.SetText(_sb);
        }
    }

    /// <summary>
    /// Consumes the pushed peak, falling back to the player's microphoneValue when nothing was
    /// reported this frame.
    /// </summary>
    private void UpdateMic(float dt)
    {
        float microphonePeak = _pendingMicPeak;
        _pendingMicPeak = 0f;
        if (microphonePeak <= 0.0001f
            && Player.localPlayer != null
            && Player.localPlayer.data != null)
        {
            microphonePeak = Mathf.Clamp01(Player.localPlayer.data.microphoneValue);
        }

        float target = 0f;
        if (microphonePeak > 0.0008f)
        {
            // Converts the peak to decibels and maps -42..0 dB onto 0..1: a peak of 0.1 is -20 dB,
            // about 0.52 of the bar. Peaks at 0.0008 or below leave the target at 0.
            float dB = 20f * Mathf.Log10(microphonePeak);
            target = Mathf.Clamp01(Mathf.InverseLerp(-42f, 0f, dB));
        }

        // Fast attack, slow release: rises jump straight up, falls drop by 1.8 per second, so a
        // full bar empties in about 0.56 s.
        if (target > _micDisplay)
            _micDisplay = target;
        else
            _micDisplay = Mathf.MoveTowards(_micDisplay, target, dt * 1.8f);

        // A peak of 0.94 or more holds the meter red for 0.6 s even after the level falls.
        if (microphonePeak >= 0.94f)
            _micClipHold = 0.6f;
        else if (_micClipHold > 0f)
            _micClipHold -= dt;

        var fillRt = _micFill!.rectTransform;
        fillRt.anchorMax = new Vector2(Mathf.Clamp01(_micDisplay), 1f);

        // The bar turns red above 0.88 or during a clip hold and yellow above 0.62; the label
        // turns red only in the red state.
        if (_micClipHold > 0f || _micDisplay > 0.88f)
        {
            _micFill.color = MicRed;
            _micLabel!.color = MicRed;
        }
        else if (_micDisplay > 0.62f)
        {
            _micFill.color = MicYellow;
            _micLabel!.color = Color.white;
        }
        else
        {
            _micFill.color = MicGreen;
            _micLabel!.color = Color.white;
        }
    }

    /// <summary>
    /// Consumes the pushed master peak and keeps the alert up for a short hold after each loud one.
    /// </summary>
    private void UpdateLoudAlert(float dt)
    {
        float patchPeak = _pendingLoudPeak;
        _pendingLoudPeak = 0f;

        // Each new peak of 0.62 or more restarts the 0.85 s hold.
        if (patchPeak >= 0.62f)
            _loudHold = 0.85f;
        else if (_loudHold > 0f)
            _loudHold -= dt;

        bool active = _loudHold > 0f;
        if (_loudPanel!.activeSelf != active)
            _loudPanel.SetActive(active);

        if (active)
        {
            // Opacity stays full until the hold falls below about 0.71 s, then fades linearly to
            // zero; the background peaks at 0.85 alpha.
            float fade = Mathf.Clamp01(_loudHold * 1.4f);
            var bgc = _loudBg!.color;
            bgc.a = 0.85f * fade;
            _loudBg.color = bgc;
            var tc = _loudText!.color;
            tc.a = fade;
            _loudText.color = tc;
        }
    }

    /// <summary>
    /// Attaches the badge lazily, then redraws only when the percent, on state, charging or key
    /// changes, or every frame while pulsing.
    /// </summary>
    private void UpdateShoulderBattery()
    {
        if (_shoulderPanel == null)
        {
            EnsureShoulderBadgeAttached();
            if (_shoulderPanel == null)
                return;
        }

        if (!_shoulderPanel.activeSelf)
            _shoulderPanel.SetActive(true);

        // A fraction of 0.154 rounds to 15 percent.
        int pct = Mathf.RoundToInt(ShoulderFlashlight.MountedBatteryFraction * 100f);
        bool on = ShoulderFlashlight.IsMountedOn;
        bool charging = ShoulderFlashlight.IsCharging;
        KeyCode key = ModConfig.ShoulderFlashlightKey != null
            ? ModConfig.ShoulderFlashlightKey.Value
            : KeyCode.F;
        // Gentle pulse only in the final low-battery window (≤15%, not empty).
        bool pulse = !charging && on && pct <= 15 && pct > 0;

        // Pulsing counts as dirty every frame, because its colour follows the clock.
        bool dirty = pulse || pct != _lastShoulderPct || on != _lastShoulderOn
                     || charging != _lastShoulderCharging || key != _lastShoulderKey;
        if (!dirty)
            return;

        // Pulsing is left out here so a pulse-only frame recolours without rebuilding the text
        // mesh.
        bool forceText = pct != _lastShoulderPct || on != _lastShoulderOn
                         || charging != _lastShoulderCharging || key != _lastShoulderKey;

        _lastShoulderPct = pct;
        _lastShoulderOn = on;
        _lastShoulderCharging = charging;
        _lastShoulderKey = key;

        // Colour priority is charging, then the low-battery pulse, then red at 15% or below, then
        // the dimmed base colour when off, then the base colour.
        Color c;
        if (charging)
            c = ChargeCyan;
        else if (pulse)
        {
            // A sine at 7.5 radians per second, a period of about 0.84 s, swings the colour
            // between orange and red.
            float t = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 7.5f);
            c = Color.Lerp(new Color(1f, 0.48f, 0.14f, 1f), MicRed, t);
        }
        else if (pct <= 15)
            c = MicRed;
        else if (!on)
            c = new Color(_shoulderBaseColor.r, _shoulderBaseColor.g, _shoulderBaseColor.b, 0.58f);
        else
            c = _shoulderBaseColor;

        if (_shoulderLabel != null)
        {
            if (forceText)
            {
                _shoulderSb.Clear();
                _shoulderSb.Append('[');
                _shoulderSb.Append(key);
                _shoulderSb.Append("] ");
                // Labels look like "[F] ON 42%", "[F] CHG 80%" or "[F] LOW 0%"; at 0% or below LOW
                // replaces ON or OFF, and the key prints by its enum name.
                if (charging)
                    _shoulderSb.Append("CHG ");
                else if (pct <= 0)
                    _shoulderSb.Append("LOW ");
                else
                    _shoulderSb.Append(on ? "ON " : "OFF ");
                _shoulderSb.Append(pct);
                _shoulderSb.Append('%');
                _shoulderLabel.SetText(_shoulderSb);
            }
            _shoulderLabel.color = c;
            if (forceText)
            {
                _shoulderLabel.ForceMeshUpdate(true, true);
                HudFovScalePatch.RefreshCurvedTmp(_shoulderCurvedTmp);
            }
        }
        if (_shoulderBorder != null)
            _shoulderBorder.color = c;
    }
}

internal static class TransformExtensions
{
    /// <summary>Every UI object built here is created with a RectTransform, so the cast holds.</summary>
    internal static RectTransform AsRect(this Transform t) => (RectTransform)t;
}
