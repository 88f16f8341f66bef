/*
 * Builds and drives a screen-space HUD canvas and a battery badge placed inside the game's
 * inventory UI. RefreshVisibility is the entry point: it reads the config toggles and the mute
 * state, lazily creates one persistent canvas holding the FPS, mic meter, loud-alert and muted
 * widgets, and enables this component only while a non-muted widget is wanted. Audio patches push
 * peaks through ReportMicPeak and ReportMasterPeak into volatile static fields, and Update drains
 * them each frame. The shoulder badge is built from private hotbar fields read through Harmony
 * field refs, and is rebuilt whenever the hotbar instance changes. Its label is rewritten only
 * when the percentage, on state, charging state or key changes.
 */
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;

namespace CW_NativeOptionsAudioVideo;

/// <summary>
/// Lightweight HUD:
///  - FPS / frame-time readout in the top-left corner.
///  - Live microphone level meter (bottom-left, next to the mic-muted badge).
///  - LOUD SOUND alert pill when master peaks get loud.
///  - Shoulder flashlight battery badge attached to the inventory hotbar.
/// </summary>

internal sealed class HudOverlay : MonoBehaviour
{
    // ---------------------------------------------------------------- static API

    private static HudOverlay _instance;
    /// <summary>
    /// Harmony field refs that read private fields of the game's UI classes by name; they are
    /// created once in the static initializer and used by EnsureShoulderBadgeAttached to reach the
    /// hotbar, its slots, and a slot's keybind text and icon.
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
    /// Mic meter colours; MicRed is also the low-battery colour of the shoulder badge, and
    /// ChargeCyan is its charging colour.
    /// </summary>
    private static readonly Color MicGreen = new(0.20f, 0.82f, 0.42f, 1f);
    private static readonly Color MicYellow = new(0.95f, 0.78f, 0.18f, 1f);
    private static readonly Color MicRed = new(0.95f, 0.25f, 0.22f, 1f);
    private static readonly Color ChargeCyan = new(0.35f, 0.92f, 0.78f, 1f);

    // Written by the mic / master peak patches (any thread); read on the main thread.
    private static volatile float _pendingMicPeak;
    /// <summary>
    /// Each field holds the largest peak reported since it was last consumed; UpdateMic and
    /// UpdateLoudAlert read it and then reset it to 0.
    /// </summary>
    private static volatile float _pendingLoudPeak;

    // ------------------------------------------------------------------ state

    private float _fpsSumDt;
    /// <summary>
    /// FPS averaging state: the sum of accepted frame deltas, their count, and the time since the
    /// readout was last refreshed. UpdateFps resets all three together.
    /// </summary>
    private int _fpsFrameCount;
    private float _fpsRefreshTimer;
    /// <summary>
    /// _micDisplay is the shown fill fraction (0..1), which jumps up and decays. _micClipHold and
    /// _loudHold are the seconds left on the red clip latch and on the loud alert.
    /// </summary>
    private float _micDisplay;
    private float _micClipHold;
    private float _loudHold;
    /// <summary>
    /// Overlay widgets built once in EnsureInstance; the hide path in RefreshVisibility uses the
    /// first four panels without null checks, relying on them being created together.
    /// </summary>
    private GameObject _fpsPanel;
    private TMP_Text _fpsText;
    private GameObject _micPanel;
    private Image _micFill;
    private TMP_Text _micLabel;
    private GameObject _loudPanel;
    private Image _loudBg;
    private TMP_Text _loudText;
    private GameObject _mutedPanel;
    private TMP_Text _mutedText;
    /// <summary>
    /// The shoulder badge parts live under the game's inventory UI rather than this canvas. They
    /// stay null until a hotbar exists and are replaced when _shoulderAttachedHotbar no longer
    /// matches the current hotbar.
    /// </summary>
    private GameObject _shoulderPanel;
    private Image _shoulderBorder;
    private TMP_Text _shoulderLabel;
    private CurvedUI.CurvedUITMP _shoulderCurvedTmp;
    private HotbarUI _shoulderAttachedHotbar;
    /// <summary>
    /// Values last written to the badge label; together with _lastShoulderPct they let
    /// UpdateShoulderBattery skip frames where nothing changed.
    /// </summary>
    private bool _lastShoulderOn;
    private bool _lastShoulderCharging;
    private KeyCode _lastShoulderKey;

    /// <summary>
    /// Keeps only the maximum since the last drain; for example, reports of 0.3, 0.7 and 0.5 within
    /// one frame leave 0.7.
    /// </summary>
    public static void ReportMicPeak(float peak) { if (peak > _pendingMicPeak) _pendingMicPeak = peak; }

    public static void ReportMasterPeak(float peak) { if (peak > _pendingLoudPeak) _pendingLoudPeak = peak; }

    /// <summary>
    /// Null config entries count as off, and the shoulder badge needs both its toggle and a mounted
    /// flashlight.
    /// </summary>
    public static void RefreshVisibility()
    {
        var wantFps = ModConfig.ShowFpsHud != null && ModConfig.ShowFpsHud.Value;
        var wantMic = ModConfig.ShowMicMeter != null && ModConfig.ShowMicMeter.Value;
        var wantLoud = ModConfig.ShowLoudSoundAlert != null && ModConfig.ShowLoudSoundAlert.Value;
        var wantShoulder = ModConfig.ShowShoulderBatteryHud != null && ModConfig.ShowShoulderBatteryHud.Value
            && ShoulderFlashlight.HasMounted;
        var muted = MicMuteController.IsMuted;
        var anyScreen = wantFps || wantMic || wantLoud || wantShoulder;

        // With nothing to show and the mic not muted, an existing instance has its panels hidden
        // and is disabled but kept alive; no instance is created in this case.
        if (!anyScreen && !muted)
        {
            if (_instance != null)
            {
                _instance._fpsPanel.SetActive(false);
                _instance._micPanel.SetActive(false);
                _instance._loudPanel.SetActive(false);
                _instance._mutedPanel.SetActive(false);
                if (_instance._shoulderPanel != null) _instance._shoulderPanel.SetActive(false);
                _instance.enabled = false;
            }
            return;
        }

        // Reached only when something is to be shown, so the canvas is created here on first need.
        EnsureInstance();
        if (_instance == null) return;
        // The FPS readout shows GPU figures only when GpuMonitor.Available, so the monitor is
        // started whenever the FPS panel is wanted.
        if (wantFps) GpuMonitor.EnsureStarted();
        _instance._fpsPanel.SetActive(wantFps);
        _instance._micPanel.SetActive(wantMic);
        if (wantShoulder)
        {
            _instance._lastShoulderPct = -1; // force label repaint after show
            _instance.EnsureShoulderBadgeAttached(); // may retry later if HUD isn't built yet
            if (_instance._shoulderPanel != null)
                _instance._shoulderPanel.SetActive(true);
        }
        else if (_instance._shoulderPanel != null)
        {
            _instance._shoulderPanel.SetActive(false);
        }
        // The loud panel is only ever hidden here; UpdateLoudAlert shows it when a loud peak
        // arrives.
        if (!wantLoud) _instance._loudPanel.SetActive(false);
        _instance._mutedPanel.SetActive(muted);
        if (muted)
        {
            // MUTED badge sits above the MIC meter when both are on screen.
            var key = ModConfig.MicMuteKey != null ? ModConfig.MicMuteKey.Value : KeyCode.M;
            // The key is printed by its KeyCode name, e.g. "MIC MUTED [M]" with the default.
            _instance._mutedText.SetText("MIC MUTED [" + key + "]");
            var rt = (RectTransform)_instance._mutedPanel.transform;
            // The mic and muted pills both anchor bottom-left at (18, 18). The mic pill is 34
            // tall, so a y of 58 leaves a 6-unit gap above it.
            rt.anchoredPosition = new Vector2(18f, wantMic ? 58f : 18f);
        }
        // The MUTED badge is static, so when it is the only thing on screen it stays visible while
        // Update is off.
        _instance.enabled = anyScreen; // update runs only while something shows
    }

    // ------------------------------------------------------------------ setup

    private static void EnsureInstance()
    {
        // DontDestroyOnLoad keeps the canvas and _instance across scene loads. The scaler scales
        // from a 1920x1080 reference, weighting width and height equally, so every pixel offset in
        // the widget builders is in 1080p units.
        if (_instance != null) return;
        var go = new GameObject("CWMod_HudCanvas", typeof(RectTransform));
        Object.DontDestroyOnLoad(go);
        var canvas = go.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 1000;
        var scaler = go.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 0.5f;
        var inst = go.AddComponent<HudOverlay>();
        inst.BuildFpsWidget(go.transform);
        inst.BuildMicWidget(go.transform);
        inst.BuildLoudAlertWidget(go.transform);
        inst.BuildMicMutedWidget(go.transform);
        // _instance is assigned only after all four widgets exist, so the static paths never see a
        // half-built overlay.
        _instance = inst;
    }

    private void BuildFpsWidget(Transform root)
    {
        // The pill is anchored and pivoted at the top-left, 16 units in from each edge, and is
        // 290x34.
        var panel = CreatePillPanel("FpsPanel", root,
            new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f),
            new Vector2(16f, -16f), new Vector2(290f, 34f),
            new Color(0.06f, 0.07f, 0.1f, 0.78f));

        // The text stretches across the pill with 12 units of padding on each side.
        var textGo = new GameObject("Text", typeof(RectTransform));
        textGo.transform.SetParent(panel.transform, false);
        var textRt = (RectTransform)textGo.transform;
        textRt.anchorMin = Vector2.zero;
        textRt.anchorMax = Vector2.one;
        textRt.offsetMin = new Vector2(12f, 0f);
        textRt.offsetMax = new Vector2(-12f, 0f);
        _fpsText = textGo.AddComponent<TextMeshProUGUI>();
        _fpsText.fontSize = 16f;
        _fpsText.fontStyle = FontStyles.Bold;
        _fpsText.alignment = TextAlignmentOptions.MidlineLeft;
        _fpsText.color = new Color(0.92f, 0.96f, 1f, 0.96f);
        _fpsText.raycastTarget = false;
        _fpsText.SetText("FPS --");
        _fpsPanel = panel;
        _fpsPanel.SetActive(false);
    }

    private void BuildMicWidget(Transform root)
    {
        // The pill is anchored bottom-left at (18, 18), the same spot as the muted badge, which
        // RefreshVisibility lifts above it.
        _micPanel = CreatePillPanel("MicPanel", root,
            new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(0f, 0f),
            new Vector2(18f, 18f), new Vector2(220f, 34f),
            new Color(0.06f, 0.07f, 0.1f, 0.78f));

        // "MIC" label on the left of the pill.
        var labelGo = new GameObject("Label", typeof(RectTransform));
        labelGo.transform.SetParent(_micPanel.transform, false);
        var labelRt = (RectTransform)labelGo.transform;
        labelRt.anchorMin = new Vector2(0f, 0f);
        labelRt.anchorMax = new Vector2(0f, 1f);
        labelRt.pivot = new Vector2(0f, 0.5f);
        labelRt.anchoredPosition = new Vector2(10f, 0f);
        labelRt.sizeDelta = new Vector2(46f, 0f);
        _micLabel = labelGo.AddComponent<TextMeshProUGUI>();
        _micLabel.fontSize = 14f;
        _micLabel.fontStyle = FontStyles.Bold;
        _micLabel.alignment = TextAlignmentOptions.MidlineLeft;
        _micLabel.color = new Color(0.9f, 0.93f, 0.98f, 1f);
        _micLabel.raycastTarget = false;
        _micLabel.SetText("MIC");

        // Level track inside the pill.
        var trackGo = new GameObject("Track", typeof(RectTransform));
        trackGo.transform.SetParent(_micPanel.transform, false);
        var trackRt = (RectTransform)trackGo.transform;
        trackRt.anchorMin = new Vector2(0f, 0.5f);
        trackRt.anchorMax = new Vector2(1f, 0.5f);
        // The track is 12 units tall and vertically centred. It starts 58 units in, clearing the
        // 46-wide label placed at x = 10, and ends 12 units before the right edge.
        trackRt.offsetMin = new Vector2(58f, -6f);
        trackRt.offsetMax = new Vector2(-12f, 6f);
        var trackImage = trackGo.AddComponent<Image>();
        trackImage.sprite = SwitchSprites.Pill;
        trackImage.type = Image.Type.Sliced;
        trackImage.color = new Color(0.22f, 0.24f, 0.28f, 1f);
        trackImage.raycastTarget = false;

        var fillGo = new GameObject("Fill", typeof(RectTransform));
        fillGo.transform.SetParent(trackGo.transform, false);
        // The fill is anchored to the track's left edge with zero offsets, so when UpdateMic sets
        // anchorMax.x its width is exactly that fraction of the track; it starts empty.
        var fillRt = (RectTransform)fillGo.transform;
        fillRt.anchorMin = Vector2.zero;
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

    private void BuildLoudAlertWidget(Transform root)
    {
        // Centred horizontally, 18 units below the top edge.
        _loudPanel = CreatePillPanel("LoudAlertPanel", root,
            new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
            new Vector2(0f, -18f), new Vector2(210f, 34f),
            new Color(0.85f, 0.28f, 0.14f, 0.88f));
        // The background image is kept so UpdateLoudAlert can fade its alpha along with the text.
        _loudBg = _loudPanel.GetComponent<Image>();

        var textGo = new GameObject("Text", typeof(RectTransform));
        textGo.transform.SetParent(_loudPanel.transform, false);
        var textRt = (RectTransform)textGo.transform;
        textRt.anchorMin = Vector2.zero;
        textRt.anchorMax = Vector2.one;
        textRt.offsetMin = Vector2.zero;
        textRt.offsetMax = Vector2.zero;
        _loudText = textGo.AddComponent<TextMeshProUGUI>();
        _loudText.fontSize = 15f;
        _loudText.fontStyle = FontStyles.Bold;
        _loudText.alignment = TextAlignmentOptions.Center;
        _loudText.color = Color.white;
        _loudText.raycastTarget = false;
        _loudText.SetText("! LOUD SOUND !");
        _loudPanel.SetActive(false);
    }

    private void BuildMicMutedWidget(Transform root)
    {
        // The text set here is a placeholder that RefreshVisibility replaces using the configured
        // key.
        _mutedPanel = CreatePillPanel("MicMutedPanel", root,
            new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(0f, 0f),
            new Vector2(18f, 18f), new Vector2(168f, 32f),
            new Color(0.76f, 0.14f, 0.14f, 0.9f));

        var textGo = new GameObject("Text", typeof(RectTransform));
        textGo.transform.SetParent(_mutedPanel.transform, false);
        var textRt = (RectTransform)textGo.transform;
        textRt.anchorMin = Vector2.zero;
        textRt.anchorMax = Vector2.one;
        textRt.offsetMin = Vector2.zero;
        textRt.offsetMax = Vector2.zero;
        _mutedText = textGo.AddComponent<TextMeshProUGUI>();
        _mutedText.fontSize = 14f;
        _mutedText.fontStyle = FontStyles.Bold;
        _mutedText.alignment = TextAlignmentOptions.Center;
        _mutedText.color = Color.white;
        _mutedText.raycastTarget = false;
        _mutedText.SetText("MIC MUTED [M]");
        _mutedPanel.SetActive(false);
    }

    private void EnsureShoulderBadgeAttached()
    {
        // Returns quietly until the UI singleton and its hotbar exist, and keeps the current badge
        // when it is already attached to this same hotbar.
        var ui = Singleton<UserInterface>.Instance;
        if (ui == null) return;
        var hotbar = HotbarUiRef.Invoke(ui);
        if (hotbar == null) return;
        if (_shoulderPanel != null && _shoulderAttachedHotbar == hotbar) return;

        // A badge left over from a previous hotbar is destroyed before a new one is built.
        if (_shoulderPanel != null)
        {
            Destroy(_shoulderPanel);
            _shoulderPanel = null;
            _shoulderBorder = null;
            _shoulderLabel = null;
            _shoulderCurvedTmp = null;
        }

        var slots = HotbarSlotsRef.Invoke(hotbar);
        // Two slots are needed because the badge width and its allowed range span slot 0 to slot
        // 1. If this returns, any old badge is already gone and _shoulderPanel is null, so
        // UpdateShoulderBattery retries on the next frame.
        if (slots == null || slots.Length < 2 || slots[0] == null || slots[1] == null) return;

        // The badge is parented to the hotbar's parent (or to the hotbar itself when it has no
        // parent), and every position below is expressed in that rect's local space.
        var inv = hotbar.transform.parent != null
            ? hotbar.transform.parent as RectTransform
            : hotbar.transform as RectTransform;
        if (inv == null) return;

        // Prefer the game's own inventory title as the text template and accent source,
        // falling back to the first slot's keybind label.
        var invTitle = FindInventoryTitleText(inv, slots);
        var keybindTemplate = invTitle ?? SlotKeybindRef.Invoke(slots[0]);
        var accent = ResolveInventoryAccentColor(invTitle, slots[0]);
        _shoulderBaseColor = accent;
        var slot0Corners = new Vector3[4];
        var slot1Corners = new Vector3[4];
        ((RectTransform)slots[0].transform).GetWorldCorners(slot0Corners);
        ((RectTransform)slots[1].transform).GetWorldCorners(slot1Corners);
        // World corners are converted into inv space to get slot 0's left edge, top and width, and
        // slot 1's right edge.
        var slot0Bl = inv.InverseTransformPoint(slot0Corners[0]);
        var slot0Tl = inv.InverseTransformPoint(slot0Corners[1]);
        var slot0Tr = inv.InverseTransformPoint(slot0Corners[2]);
        var slot1Tr = inv.InverseTransformPoint(slot1Corners[2]);
        var sx = slot0Bl.x;
        var slotTopY = slot0Tl.y;
        var slotW = Mathf.Max(40f, slot0Tr.x - slot0Bl.x);
        var rightEdge = slot1Tr.x;
        // Default layout without a title. For example, with slots spanning x = -200 to -40 and
        // slotW = 75: width is clamp(160 × 0.68 = 108.8) = 108.8; y is slotTop + 13 + 8; x is -200
        // + 54.4 - 6 = -151.6.
        var badgeW = Mathf.Clamp((rightEdge - sx) * 0.68f, 108f, 154f);
        var badgeH = 26f;
        var badgeY = slotTopY + badgeH * 0.5f + 8f;
        var badgeX = sx + badgeW * 0.5f - slotW * 0.08f;

        // When a title is found, it overrides the badge height, Y and X so the badge lines up with
        // the title.
        if (invTitle != null)
        {
            // Forces a mesh update so preferredWidth and renderedWidth reflect the current text
            // before measuring.
            invTitle.ForceMeshUpdate();
            var titleCorners = new Vector3[4];
            ((RectTransform)invTitle.transform).GetWorldCorners(titleCorners);
            // The same corner order applies to the title: index 0 is bottom-left, 1 is top-left
            // and 2 is top-right, so titleTr.x is the title rect's right edge.
            var titleBl = inv.InverseTransformPoint(titleCorners[0]);
            var titleTl = inv.InverseTransformPoint(titleCorners[1]);
            var titleTr = inv.InverseTransformPoint(titleCorners[2]);
            var titleCenterY = (titleBl.y + titleTl.y) * 0.5f;
            // Height is 1.38 × the title height, clamped to 30..40; a 25-unit title gives 34.5.
            badgeH = Mathf.Clamp(Mathf.Abs(titleTl.y - titleBl.y) * 1.38f, 30f, 40f);
            // Badge sits level with the title, its right edge just left of the title text.
            badgeY = Mathf.Max(titleCenterY + 2f, slotTopY + badgeH * 0.5f + 7f);
            // Visible text width, capped at the width of the title rect.
            var titleTw = Mathf.Min(Mathf.Abs(titleTr.x - titleBl.x),
                Mathf.Max(invTitle.preferredWidth, invTitle.renderedWidth));
            // Where the rendered text starts depends on alignment: left-aligned text starts at the
            // rect's left, right-aligned text at the right edge minus its width, and any other
            // alignment is treated as centred.
            float titleLeftEdge;
            if (invTitle.alignment is TextAlignmentOptions.Left or TextAlignmentOptions.MidlineLeft
                or TextAlignmentOptions.TopLeft or TextAlignmentOptions.BottomLeft)
                titleLeftEdge = titleBl.x;
            else if (invTitle.alignment is TextAlignmentOptions.Right or TextAlignmentOptions.MidlineRight
                     or TextAlignmentOptions.TopRight or TextAlignmentOptions.BottomRight)
                titleLeftEdge = titleTr.x - titleTw;
            else
                titleLeftEdge = (titleBl.x + titleTr.x) * 0.5f - titleTw * 0.5f;
            var badgeRight = titleLeftEdge - 10f;
            var minBadgeX = sx - slotW * 0.35f + badgeW * 0.5f;
            var maxBadgeX = rightEdge - badgeW * 0.5f;
            // The badge's right edge goes 10 units left of the title text, clamped so the badge
            // reaches at most 0.35 slot widths left of slot 0 and ends by slot 1's right edge. Max
            // keeps the range valid when it would invert, in which case minBadgeX wins.
            badgeX = Mathf.Clamp(badgeRight - badgeW * 0.5f, minBadgeX, Mathf.Max(minBadgeX, maxBadgeX));
        }

        var panel = new GameObject("CWMod_ShoulderBatteryBadge", typeof(RectTransform));
        // The badge uses the inventory's layer. ignoreLayout stops a parent layout group from
        // repositioning it.
        panel.layer = inv.gameObject.layer;
        panel.transform.SetParent(inv, false);
        var le = panel.AddComponent<LayoutElement>();
        le.ignoreLayout = true;
        var rt = (RectTransform)panel.transform;
        // Centre anchors and pivot make localPosition equal the badge centre computed above in inv
        // space.
        rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = new Vector2(badgeW, badgeH);
        rt.localPosition = new Vector3(badgeX, badgeY, 0f);
        rt.localScale = Vector3.one;
        rt.localRotation = Quaternion.identity;

        var image = panel.AddComponent<Image>();
        // An outline sprite tinted with the accent colour; UpdateShoulderBattery later recolours
        // it to match the text.
        image.sprite = SwitchSprites.OutlineBox;
        image.type = Image.Type.Sliced;
        image.pixelsPerUnitMultiplier = 1.6f;
        image.color = accent;
        image.raycastTarget = false;

        // Under a CurvedUI canvas, the badge image and label get CurvedUI components so they bend
        // with the rest of the inventory.
        var curvedCanvas = inv.GetComponentInParent<CurvedUI.CurvedUISettings>();
        var usesCurved = curvedCanvas != null;
        if (usesCurved)
            panel.AddComponent<CurvedUI.CurvedUIVertexEffect>();

        CurvedUI.CurvedUITMP curvedTmp = null;
        GameObject labelGo;
        TextMeshProUGUI label;
        if (keybindTemplate != null)
        {
            // Clone the native TMP label so the badge text matches its font and styling.
            labelGo = Instantiate(keybindTemplate.gameObject, panel.transform, false);
            labelGo.name = "Text";
            labelGo.layer = inv.gameObject.layer;
            // Children and every component except the transform, renderer, TMP text and CurvedUI
            // parts are removed, so the copy keeps the template's styling but none of its other
            // behaviour.
            for (var i = labelGo.transform.childCount - 1; i >= 0; i--)
                Destroy(labelGo.transform.GetChild(i).gameObject);
            // Strip everything but the text and curved-UI components.
            var comps = labelGo.GetComponents<Component>();
            for (var i = 0; i < comps.Length; i++)
            {
                var c = comps[i];
                if (c == null) continue;
                if (c is RectTransform || c is CanvasRenderer) continue;
                if (c is TextMeshProUGUI || c is CurvedUI.CurvedUITMP || c is CurvedUI.CurvedUIVertexEffect) continue;
                Destroy(c);
            }
            label = labelGo.GetComponent<TextMeshProUGUI>();
            if (usesCurved && labelGo.GetComponent<CurvedUI.CurvedUIVertexEffect>() == null)
                labelGo.AddComponent<CurvedUI.CurvedUIVertexEffect>();
            // The CurvedUITMP is kept in _shoulderCurvedTmp so each text change can be passed to
            // HudFovScalePatch.RefreshCurvedTmp.
            curvedTmp = labelGo.GetComponent<CurvedUI.CurvedUITMP>();
            if (usesCurved && curvedTmp == null)
                curvedTmp = labelGo.AddComponent<CurvedUI.CurvedUITMP>();
        }
        else
        {
            labelGo = new GameObject("Text", typeof(RectTransform));
            labelGo.layer = inv.gameObject.layer;
            labelGo.transform.SetParent(panel.transform, false);
            label = labelGo.AddComponent<TextMeshProUGUI>();
            if (usesCurved)
            {
                labelGo.AddComponent<CurvedUI.CurvedUIVertexEffect>();
                curvedTmp = labelGo.AddComponent<CurvedUI.CurvedUITMP>();
            }
        }

        // The label fills the badge, inset 8 by 3 units. Z, scale and rotation are reset because a
        // clone carries over the template's local transform values.
        var ltr = (RectTransform)labelGo.transform;
        ltr.anchorMin = Vector2.zero;
        ltr.anchorMax = Vector2.one;
        ltr.pivot = new Vector2(0.5f, 0.5f);
        ltr.offsetMin = new Vector2(8f, 3f);
        ltr.offsetMax = new Vector2(-8f, -3f);
        ltr.localPosition = new Vector3(ltr.localPosition.x, ltr.localPosition.y, 0f);
        ltr.localScale = Vector3.one;
        ltr.localRotation = Quaternion.identity;
        label.enabled = true;
        label.margin = Vector4.zero;
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.overflowMode = TextOverflowModes.Overflow;
        label.enableAutoSizing = true;
        label.fontSizeMin = 9f;
        // Auto-size runs from 9 up to a maximum of 0.84 × the template size, clamped to 12..18. A
        // template size of 24 gives 18; a size of 16 gives 13.44.
        label.fontSizeMax = keybindTemplate != null
            ? Mathf.Clamp(keybindTemplate.fontSize * 0.84f, 12f, 18f)
            : 14f;
        label.alignment = TextAlignmentOptions.Center;
        label.color = accent;
        label.raycastTarget = false;
        // Placeholder text. Resetting _lastShoulderPct to -1 below forces the next
        // UpdateShoulderBattery to write the real text.
        label.SetText("[F] ON 100%");
        label.ForceMeshUpdate(true, true);

        _shoulderPanel = panel;
        _shoulderBorder = image;
        _shoulderLabel = label;
        _shoulderCurvedTmp = curvedTmp;
        _shoulderAttachedHotbar = hotbar;
        _lastShoulderPct = -1;
        // Hands the new label to HudFovScalePatch and invalidates its cache after the rebuild.
        HudFovScalePatch.RefreshCurvedTmp(curvedTmp);
        HudFovScalePatch.InvalidateCache();
    }

    private static TextMeshProUGUI FindInventoryTitleText(Transform container, HotbarSlotUI[] slots)
    {
        // Returns the first active TMP text, in hierarchy order, that is not the badge's own
        // label, not inside any slot, and has at least 4 characters and some non-blank text;
        // returns null if none qualifies.
        var tmps = container.GetComponentsInChildren<TextMeshProUGUI>(true);
        for (var i = 0; i < tmps.Length; i++)
        {
            var t = tmps[i];
            if (t == null || !t.gameObject.activeInHierarchy) continue;
            // The badge label is skipped by name because a badge destroyed earlier in this frame
            // is still in the hierarchy (Destroy is deferred) and would otherwise be picked as the
            // title.
            if (t.name == "Text" && t.transform.parent != null
                && t.transform.parent.name == "CWMod_ShoulderBatteryBadge")
                continue;
            var onSlot = false;
            for (var s = 0; s < slots.Length; s++)
            {
                if (slots[s] != null && t.transform.IsChildOf(slots[s].transform))
                {
                    onSlot = true;
                    break;
                }
            }
            if (onSlot) continue;
            var txt = t.text;
            if (string.IsNullOrWhiteSpace(txt) || txt.Length < 4) continue;
            return t;
        }
        return null;
    }

    private static Color ResolveInventoryAccentColor(TextMeshProUGUI invTitle, HotbarSlotUI slot0)
    {
        // A visible title (alpha > 0.2) supplies the accent at full alpha.
        if (invTitle != null && invTitle.color.a > 0.2f)
        {
            var c = invTitle.color;
            c.a = 1f;
            return c;
        }
        // Otherwise, the first non-icon image in slot 0 with alpha ≥ 0.25 and a warm tint (r >
        // 0.5, g > 0.45) is used: (0.9, 0.8, 0.3, 0.6) becomes (0.9, 0.8, 0.3, 1).
        var icon = SlotIconRef.Invoke(slot0);
        var imgs = slot0.GetComponentsInChildren<Image>(true);
        for (var i = 0; i < imgs.Length; i++)
        {
            var im = imgs[i];
            if (im == null || im == icon) continue;
            var ic = im.color;
            if (ic.a < 0.25f) continue;
            if (ic.r > 0.5f && ic.g > 0.45f)
            {
                ic.a = 1f;
                return ic;
            }
        }
        // Final fallback, the same pale yellow as the initial _shoulderBaseColor.
        return new Color(0.98f, 0.86f, 0.42f, 1f);
    }

    private static GameObject CreatePillPanel(string name, Transform parent,
        Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 pos, Vector2 size, Color color)
    {
        // Creates a RectTransform child placed by anchors, pivot and anchoredPosition, with a
        // sliced pill image. Like every other graphic on this HUD, it takes no raycasts.
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rt = (RectTransform)go.transform;
        rt.anchorMin = anchorMin;
        rt.anchorMax = anchorMax;
        rt.pivot = pivot;
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        var img = go.AddComponent<Image>();
        img.sprite = SwitchSprites.Pill;
        img.type = Image.Type.Sliced;
        img.pixelsPerUnitMultiplier = 2f;
        img.color = color;
        img.raycastTarget = false;
        return go;
    }

    // ------------------------------------------------------------------ update

    private readonly StringBuilder _sb = new(64);

    // Shoulder HUD value cache. Initial base covers a brief update window before
    // EnsureShoulderBadgeAttached resamples the native inventory title / slot keybind.
    private Color _shoulderBaseColor = new(0.98f, 0.86f, 0.42f, 1f);
    /// <summary>
    /// -1 means no label has been written since the badge was built or shown.
    /// </summary>
    private int _lastShoulderPct = -1;

    private void Update()
    {
        // Runs only while the component is enabled, and each widget is gated again by its own
        // flag. Unscaled delta keeps time-scale changes from distorting the FPS average and the
        // fades.
        var dt = Time.unscaledDeltaTime;
        if (ModConfig.ShowFpsHud.Value) UpdateFps(dt);
        if (ModConfig.ShowMicMeter.Value) UpdateMic(dt);
        if (ModConfig.ShowLoudSoundAlert.Value) UpdateLoudAlert(dt);
        if (ModConfig.ShowShoulderBatteryHud.Value && ShoulderFlashlight.HasMounted) UpdateShoulderBattery();
    }

    private void UpdateFps(float dt)
    {
        // Accumulate real frame time; refresh the readout a few times per second so it isn't a blur.
        if (dt > 0.0001f && dt < 1f) { _fpsSumDt += dt; _fpsFrameCount++; }
        // Deltas outside (0.0001, 1) seconds are left out of the average but still advance the
        // timer.
        _fpsRefreshTimer += dt;
        // The readout refreshes once 0.35 s has passed and at least one frame was counted.
        if (_fpsRefreshTimer < 0.35f || _fpsFrameCount == 0) return;

        // Example: 21 frames summing 0.35 s give avg = 0.016667 and fps = round(60.0) = 60.
        var avg = _fpsSumDt / _fpsFrameCount;
        var fps = Mathf.RoundToInt(1f / Mathf.Max(avg, 0.0001f));
        _fpsSumDt = 0f; _fpsFrameCount = 0; _fpsRefreshTimer = 0f;

        _sb.Clear();
        _sb.Append(fps).Append(" FPS");
        if (GpuMonitor.Available)
        {
            _sb.Append("  |  GPU ").Append(GpuMonitor.UsagePercent).Append("%")
               .Append("  ").Append(GpuMonitor.TempCelsius).Append("°C");
        }
        else
        {
            // No GPU readings: show the average frame time instead.
            int tenths = Mathf.RoundToInt(avg * 10000f); // ms * 10
            // Example: avg = 0.016667 gives tenths = round(166.67) = 167, shown as "16.7 ms".
            _sb.Append("  |  ").Append(tenths / 10).Append('.').Append(tenths % 10).Append(" ms");
        }
        _fpsText.SetText(_sb);
    }

    private void UpdateMic(float dt)
    {
        // Level from the capture peak reported by the mic patch, falling back to the
        // local player's microphoneValue.
        var peak = _pendingMicPeak;
        _pendingMicPeak = 0f;
        // A peak of 0.0001 or less counts as no report from the patch.
        if (peak <= 0.0001f && Player.localPlayer != null && Player.localPlayer.data != null)
            peak = Mathf.Clamp01(Player.localPlayer.data.microphoneValue);

        var target = 0f;
        // Peaks up to 0.0008 (about -62 dB) leave the target at 0. Example: a peak of 0.1 is -20
        // dB, so the target is 22/42 ≈ 0.52.
        if (peak > 0.0008f)
        {
            // -42 dB floor keeps soft room noise from glowing; 0 dBFS (clip) = full scale.
            var db = 20f * Mathf.Log10(peak);
            target = Mathf.Clamp01(Mathf.InverseLerp(-42f, 0f, db));
        }

        // Rises instantly and falls at 1.8 per second, so a full bar empties in about 0.56 s.
        if (target > _micDisplay) _micDisplay = target;
        else _micDisplay = Mathf.MoveTowards(_micDisplay, target, dt * 1.8f);

        // Clip latch: hitting the input ceiling flashes red for a moment.
        if (peak >= 0.94f) _micClipHold = 0.6f;
        else if (_micClipHold > 0f) _micClipHold -= dt;

        // Red is shown while the clip latch holds or above 0.88, yellow above 0.62, and green
        // otherwise. The MIC label turns red only in the red state.
        _micFill.rectTransform.anchorMax = new Vector2(Mathf.Clamp01(_micDisplay), 1f);
        if (_micClipHold > 0f || _micDisplay > 0.88f) { _micFill.color = MicRed; _micLabel.color = MicRed; }
        else if (_micDisplay > 0.62f) { _micFill.color = MicYellow; _micLabel.color = Color.white; }
        else { _micFill.color = MicGreen; _micLabel.color = Color.white; }
    }

    private void UpdateLoudAlert(float dt)
    {
        // Shows when a master peak reaches 0.62 and fades out after a short hold.
        var peak = _pendingLoudPeak;
        _pendingLoudPeak = 0f;
        // A loud peak holds the alert for 0.85 s. Alpha is hold × 1.4 clamped to 1, so it stays
        // opaque until about 0.714 s remain and then fades. For example, hold 0.35 gives a = 0.49
        // and a background alpha of 0.4165.
        if (peak >= 0.62f) _loudHold = 0.85f;
        else if (_loudHold > 0f) _loudHold -= dt;
        var show = _loudHold > 0f;
        // SetActive is called only when visibility actually changes.
        if (_loudPanel.activeSelf != show) _loudPanel.SetActive(show);
        if (show)
        {
            var a = Mathf.Clamp01(_loudHold * 1.4f);
            var bg = _loudBg.color; bg.a = 0.85f * a; _loudBg.color = bg;
            var c = _loudText.color; c.a = a; _loudText.color = c;
        }
    }

    private void UpdateShoulderBattery()
    {
        // Keeps retrying the attach each frame until the game's hotbar exists.
        if (_shoulderPanel == null)
        {
            EnsureShoulderBadgeAttached();
            if (_shoulderPanel == null) return;
        }
        // Re-shows the badge if it is found inactive.
        if (!_shoulderPanel.activeSelf) _shoulderPanel.SetActive(true);

        // Example: a fraction of 0.156 gives 16.
        var pct = Mathf.RoundToInt(ShoulderFlashlight.MountedBatteryFraction * 100f);
        var on = ShoulderFlashlight.IsMountedOn;
        var charging = ShoulderFlashlight.IsCharging;
        var key = ModConfig.ShoulderFlashlightKey != null ? ModConfig.ShoulderFlashlightKey.Value : KeyCode.F;
        // Nothing changed, so the label text and mesh are left alone.
        if (pct == _lastShoulderPct && on == _lastShoulderOn && charging == _lastShoulderCharging && key == _lastShoulderKey)
            return;

        _lastShoulderPct = pct;
        _lastShoulderOn = on;
        _lastShoulderCharging = charging;
        _lastShoulderKey = key;

        _sb.Clear();
        // Example: key F, on, full battery gives "[F] ON 100%". Charging takes precedence over
        // LOW, which appears only at 0% or below.
        _sb.Append('[').Append(key).Append("] ");
        if (charging)
            _sb.Append("CHG ");
        else if (pct <= 0)
            _sb.Append("LOW ");
        else
            _sb.Append(on ? "ON " : "OFF ");
        _sb.Append(pct).Append('%');

        Color textCol;
        // Colour priority is charging cyan, then red at 15% or below, then the base colour at 0.58
        // alpha when off, then the full base colour; so a light at 10% that is off shows red.
        if (charging)
        {
            textCol = ChargeCyan;
        }
        else if (pct <= 15)
        {
            textCol = MicRed;
        }
        else if (!on)
        {
            textCol = new Color(_shoulderBaseColor.r, _shoulderBaseColor.g, _shoulderBaseColor.b, 0.58f);
        }
        else
        {
            textCol = _shoulderBaseColor;
        }

        // The label mesh is rebuilt immediately and the curved text refreshed, and the border is
        // tinted the same colour as the text.
        if (_shoulderLabel != null)
        {
            _shoulderLabel.SetText(_sb);
            _shoulderLabel.color = textCol;
            _shoulderLabel.ForceMeshUpdate(true, true);
            HudFovScalePatch.RefreshCurvedTmp(_shoulderCurvedTmp);
        }
        if (_shoulderBorder != null)
            _shoulderBorder.color = textCol;
    }
}
