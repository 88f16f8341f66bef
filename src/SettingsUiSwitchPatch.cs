/*
 * Turns the checkbox of each boolean setting into a sliding switch, drawn entirely from code. A
 * Harmony postfix on BoolSettingUI.Setup attaches a SwitchVisual to the setting's Toggle once and
 * reconfigures it on every later Setup. Action-button settings reuse the same track as a blue,
 * labelled push button. SwitchVisual stays disabled while idle and runs Update only during a knob
 * slide or button flash. Track and knob images come from SwitchSprites, which builds each texture
 * on first access and reuses it afterwards.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Settings;
using Zorro.Settings.UI;

namespace CW_NativeOptionsAudioVideo;

/// <summary>
/// Sprites generated at runtime — no art files needed:
/// a horizontal stadium pill as the track background, a soft round knob,
/// and a rounded outline box. The pill and the outline box are nine-sliced.
/// </summary>
internal static class SwitchSprites
{
    private static Sprite _pill;
    private static Sprite _circle;
    private static Sprite _outlineBox;

    public static Sprite Pill => _pill ?? (_pill = CreatePill(96, 40));
    public static Sprite Circle => _circle ?? (_circle = CreateCircle(40));
    public static Sprite OutlineBox => _outlineBox ?? (_outlineBox = CreateOutlineBox(64, 64, 9f, 3f));

    /// <summary>
    /// Draws a ring around a rounded rectangle from a signed distance: d is negative inside the box
    /// and positive outside. One pixel of alpha blending around d = 0 antialiases the outer edge,
    /// and subtracting the same shape shrunk by thickness leaves a band that many pixels wide.
    /// </summary>
    private static Sprite CreateOutlineBox(int w, int h, float cornerRadius, float thickness)
    {
        Texture2D texture = new Texture2D(w, h, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave,
        };

        // For 64x64: outerRx = outerRy = 31 and centre 31.5, which leaves a transparent pixel at
        // each edge. r = min(9, 30) = 9; the clamp stops the corner radius from exceeding the
        // half-size of a small texture.
        float outerRx = (w - 2f) * 0.5f;
        float outerRy = (h - 2f) * 0.5f;
        float cx = (w - 1f) * 0.5f;
        float cy = (h - 1f) * 0.5f;
        float r = Mathf.Min(cornerRadius, Mathf.Min(outerRx, outerRy) - 1f);
        Color32[] pixels = new Color32[w * h];

        for (int y = 0; y < h; y++)
        {
            float dy = Mathf.Abs(y - cy) - (outerRy - r);
            for (int x = 0; x < w; x++)
            {
                float dx = Mathf.Abs(x - cx) - (outerRx - r);
                float ox = Mathf.Max(dx, 0f);
                float oy = Mathf.Max(dy, 0f);
                // Rounded-box distance: the length term covers points outside the inner rectangle,
                // the min term gives a negative depth for points inside it, and subtracting r
                // grows the rectangle by the corner radius.
                float d = Mathf.Sqrt(ox * ox + oy * oy) + Mathf.Min(Mathf.Max(dx, dy), 0f) - r;
                float outer = Mathf.Clamp01((-d) + 0.5f);
                // inner reaches 1 only more than thickness pixels inside the edge, so outer minus
                // inner is 1 across the 3-pixel stroke and 0 in the hollow middle.
                float inner = Mathf.Clamp01((-(d + thickness)) + 0.5f);
                float ring = Mathf.Clamp01(outer - inner);
                pixels[y * w + x] = new Color32(255, 255, 255, (byte)(ring * 255f));
            }
        }

        texture.SetPixels32(pixels);
        // Uploads without mipmaps and drops the CPU pixel copy, so the texture can't be read or
        // edited afterwards.
        texture.Apply(false, true);

        // A slice border of ceil(9 + 3 + 2) = 14 pixels keeps the corners and stroke unstretched
        // when the sprite is scaled.
        int pad = Mathf.CeilToInt(cornerRadius + thickness + 2f);
        var rect = new Rect(0f, 0f, w, h);
        var border = new Vector4(pad, pad, pad, pad);
        return Sprite.Create(texture, rect, new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, border);
    }

    private static Sprite CreatePill(int w, int h)
    {
        Texture2D texture = new Texture2D(w, h, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave,
        };

        // For 96x40: radius 19, vertical centre 19.5, cap centres at x = 20 and x = 75. Between
        // the cap centres dx is 0, so the middle is a straight bar and the ends are half-circles.
        float radius = (h - 2) * 0.5f;
        float cy = (h - 1) * 0.5f;
        float leftCenterX = radius + 1f;
        float rightCenterX = (w - 1f) - radius - 1f;
        Color32[] pixels = new Color32[w * h];

        for (int y = 0; y < h; y++)
        {
            float dy = y - cy;
            for (int x = 0; x < w; x++)
            {
                float dx = x < leftCenterX ? x - leftCenterX : x > rightCenterX ? x - rightCenterX : 0f;
                float dist = Mathf.Sqrt(dx * dx + dy * dy);
                // The +0.75 offset fades alpha from opaque to zero over about one pixel at the
                // radius, antialiasing the edge.
                float alpha = Mathf.Clamp01(radius - dist + 0.75f);
                pixels[y * w + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
            }
        }

        texture.SetPixels32(pixels);
        texture.Apply(false, true);

        // A border of half the height (20) covers each rounded cap, so sliced stretching widens
        // only the straight middle.
        int border = h / 2;
        var rect = new Rect(0f, 0f, w, h);
        var sliceBorder = new Vector4(border, border, border, border);
        return Sprite.Create(texture, rect, new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, sliceBorder);
    }

    private static Sprite CreateCircle(int size)
    {
        Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave,
        };

        float c = (size - 1) * 0.5f;
        float r = c - 1.0f;
        Color32[] pixels = new Color32[size * size];

        for (int y = 0; y < size; y++)
        {
            float dy = y - c;
            for (int x = 0; x < size; x++)
            {
                float dist = Mathf.Sqrt((x - c) * (x - c) + dy * dy);
                float alpha = Mathf.Clamp01(r - dist + 0.75f);
                // Row 0 of a Unity texture is the bottom, so the knob shades from grey 232 at the
                // bottom to white at the top.
                byte shade = (byte)Mathf.Lerp(232f, 255f, (float)y / (size - 1));
                pixels[y * size + x] = new Color32(shade, shade, shade, (byte)(alpha * 255f));
            }
        }

        texture.SetPixels32(pixels);
        texture.Apply(false, true);

        var rect = new Rect(0f, 0f, size, size);
        return Sprite.Create(texture, rect, new Vector2(0.5f, 0.5f), 100f);
    }
}

/// <summary>
/// Drives the track color, knob position, and ON/OFF label from the Toggle.
/// </summary>
internal sealed class SwitchVisual : MonoBehaviour
{
    private static readonly Color OnColor = new Color(0.18f, 0.76f, 0.39f, 1f);
    private static readonly Color OffColor = new Color(0.28f, 0.29f, 0.33f, 1f);
    private static readonly Color ButtonColor = new Color(0.19f, 0.48f, 0.88f, 1f);
    private static readonly Color ButtonFlash = new Color(0.32f, 0.65f, 1f, 1f);

    /// <summary>
    /// Shared by Build, which sizes the toggle to TrackWidth by TrackHeight, and by
    /// ApplySwitchState, which moves the knob across that width.
    /// </summary>
    private const float TrackWidth = 96f;
    private const float TrackHeight = 36f;
    private const float KnobSize = 28f;
    private const float KnobPad = 4f;
    private const float AnimSpeed = 14f;

    public Toggle Toggle;
    public Image Track;
    public RectTransform KnobRect;
    public Image KnobImage;
    public TMP_Text Label;
    public RectTransform LabelRect;
    public string ButtonLabel;

    /// <summary>
    /// _t is slide progress from 0 (off) to 1 (on); _flash is button highlight strength, decaying
    /// from 1 to 0.
    /// </summary>
    private float _t;
    private float _flash;

    /// <summary>
    /// A non-null buttonLabel selects button mode: the knob is hidden and the label spans the whole
    /// track. Null selects switch mode, which snaps the knob and colour to the toggle's current
    /// value without animating. Either way the component ends disabled until the next value change.
    /// </summary>
    public void Configure(string buttonLabel)
    {
        ButtonLabel = buttonLabel;
        bool isButton = ButtonLabel != null;

        if (KnobImage != null)
            KnobImage.enabled = !isButton;

        if (isButton)
        {
            _t = 0f;
            if (Track != null)
                Track.color = ButtonColor;
            if (Label != null)
            {
                Label.text = ButtonLabel;
                Label.alignment = TextAlignmentOptions.Center;
            }

            if (LabelRect != null)
            {
                LabelRect.offsetMin = Vector2.zero;
                LabelRect.offsetMax = Vector2.zero;
            }
        }
        else
        {
            _t = Toggle.isOn ? 1f : 0f;
            ApplySwitchState(_t, Toggle.isOn);
        }

        enabled = false;
    }

    /// <summary>
    /// Listener added by Build. In button mode a click turns the toggle on; it is reset to off
    /// without raising an event, so the next click fires again, and a flash starts. In switch mode
    /// Update reads Toggle.isOn, so enabling is enough.
    /// </summary>
    public void OnValueChanged(bool isOn)
    {
        if (ButtonLabel != null)
        {
            if (isOn)
            {
                Toggle.SetIsOnWithoutNotify(false);
                _flash = 1f;
                if (Track != null)
                    Track.color = ButtonFlash;
                enabled = true;
            }
            return;
        }

        enabled = true;
    }

    private void Update()
    {
        // Unscaled time keeps animating while the game's time scale is zero, and the 0.05 s cap
        // stops one long frame from skipping the animation.
        float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);

        if (ButtonLabel != null)
        {
            // Fades at 4 units per second, so a flash lasts about 0.25 s.
            _flash = Mathf.MoveTowards(_flash, 0f, dt * 4f);
            if (Track != null)
                Track.color = Color.Lerp(ButtonColor, ButtonFlash, _flash);

            if (_flash <= 0.001f)
                enabled = false;
            return;
        }

        float target = Toggle.isOn ? 1f : 0f;
        // At speed 14 a full slide from 0 to 1 takes about 0.07 s.
        _t = Mathf.MoveTowards(_t, target, dt * AnimSpeed);
        ApplySwitchState(_t, Toggle.isOn);

        // Within 0.001 of the target it snaps exactly onto it and applies once more, so no
        // fractional state remains, then stops updating.
        if (Mathf.Abs(_t - target) <= 0.001f)
        {
            _t = target;
            ApplySwitchState(_t, Toggle.isOn);
            enabled = false;
        }
    }

    private void ApplySwitchState(float t, bool isOn)
    {
        if (Track != null)
            Track.color = Color.Lerp(OffColor, OnColor, t);

        if (KnobRect != null)
        {
            // (96 - 28) / 2 - 4 = 30, so the knob centre travels from x = -30 (off) to +30 (on),
            // keeping 4 units between knob and track end.
            float half = (TrackWidth - KnobSize) * 0.5f - KnobPad;
            // Smoothstep easing, slow at both ends: t = 0.25 maps to 0.15625 and t = 0.5 stays
            // 0.5.
            float eased = t * t * (3f - 2f * t);
            KnobRect.anchoredPosition = new Vector2(Mathf.Lerp(-half, half, eased), 0f);
        }

        if (Label != null && LabelRect != null)
        {
            Label.text = isOn ? "ON" : "OFF";
            Label.alignment = TextAlignmentOptions.Center;
            // The label is inset away from the knob: when on, the knob sits right, so 34 units are
            // reserved on the right; when off, on the left.
            if (isOn)
            {
                LabelRect.offsetMin = new Vector2(8f, 0f);
                LabelRect.offsetMax = new Vector2(-34f, 0f);
            }
            else
            {
                LabelRect.offsetMin = new Vector2(34f, 0f);
                LabelRect.offsetMax = new Vector2(-8f, 0f);
            }
        }
    }

    /// <summary>
    /// Converts an existing Toggle in place: resizes it, reuses its target graphic as the pill
    /// track, hides its checkmark and adds label and knob children. Each call adds another
    /// component, label, knob and listener, so the postfix calls it only when no SwitchVisual
    /// exists.
    /// </summary>
    public static SwitchVisual Build(Toggle toggle)
    {
        var visual = toggle.gameObject.AddComponent<SwitchVisual>();
        visual.Toggle = toggle;

        RectTransform toggleRect = toggle.transform as RectTransform;
        if (toggleRect != null)
        {
            toggleRect.localScale = Vector3.one;
            toggleRect.sizeDelta = new Vector2(TrackWidth, TrackHeight);
        }

        // Pins min and preferred size so surrounding layout groups keep the switch at track size.
        LayoutElement le = toggle.GetComponent<LayoutElement>()
            ?? toggle.gameObject.AddComponent<LayoutElement>();
        le.minWidth = TrackWidth;
        le.preferredWidth = TrackWidth;
        le.minHeight = TrackHeight;
        le.preferredHeight = TrackHeight;

        if (toggle.graphic != null)
            toggle.graphic.enabled = false;

        Image track = toggle.targetGraphic as Image;
        if (track != null)
        {
            track.sprite = SwitchSprites.Pill;
            track.type = Image.Type.Sliced;
            track.pixelsPerUnitMultiplier = 1f;

            RectTransform trackRect = track.transform as RectTransform;
            // A track image on a child object is stretched to fill the toggle; one on the toggle
            // itself was already sized above.
            if (trackRect != null && track.transform != toggle.transform)
            {
                trackRect.anchorMin = Vector2.zero;
                trackRect.anchorMax = Vector2.one;
                trackRect.offsetMin = Vector2.zero;
                trackRect.offsetMax = Vector2.zero;
            }

            visual.Track = track;
        }

        // Near-white tints with a short fade, so the track colour set by ApplySwitchState still
        // shows while hovered or pressed.
        var colors = toggle.colors;
        colors.normalColor = Color.white;
        colors.highlightedColor = new Color(1f, 1f, 1f, 0.92f);
        colors.pressedColor = new Color(0.85f, 0.85f, 0.85f, 1f);
        colors.selectedColor = Color.white;
        colors.fadeDuration = 0.08f;
        toggle.colors = colors;

        // Added before the knob, so the knob, as the later sibling, draws over the label.
        var labelGo = new GameObject("SwitchLabel", typeof(RectTransform));
        labelGo.transform.SetParent(toggle.transform, false);
        var labelRect = (RectTransform)labelGo.transform;
        labelRect.anchorMin = Vector2.zero;
        labelRect.anchorMax = Vector2.one;
        labelRect.offsetMin = Vector2.zero;
        labelRect.offsetMax = Vector2.zero;

        var label = labelGo.AddComponent<TextMeshProUGUI>();
        label.alignment = TextAlignmentOptions.Center;
        label.fontSize = 15f;
        label.fontStyle = FontStyles.Bold;
        label.color = Color.white;
        label.raycastTarget = false;
        visual.Label = label;
        visual.LabelRect = labelRect;

        var knobGo = new GameObject("SwitchKnob", typeof(RectTransform));
        knobGo.transform.SetParent(toggle.transform, false);
        var knobRect = (RectTransform)knobGo.transform;
        knobRect.anchorMin = new Vector2(0.5f, 0.5f);
        knobRect.anchorMax = new Vector2(0.5f, 0.5f);
        knobRect.pivot = new Vector2(0.5f, 0.5f);
        knobRect.sizeDelta = new Vector2(KnobSize, KnobSize);

        var knob = knobGo.AddComponent<Image>();
        knob.sprite = SwitchSprites.Circle;
        knob.color = Color.white;
        knob.raycastTarget = false;
        visual.KnobRect = knobRect;
        visual.KnobImage = knob;

        toggle.onValueChanged.AddListener(visual.OnValueChanged);

        return visual;
    }
}

[HarmonyPatch(typeof(BoolSettingUI), nameof(BoolSettingUI.Setup))]
internal static class BoolSettingUiPatch
{
    /// <summary>
    /// Does nothing when the SwitchToggles option is off. An ActionButtonSetting supplies a label
    /// for button mode; any other setting yields null and a regular switch. Reusing an existing
    /// SwitchVisual keeps repeated Setup calls from stacking components or listeners. Exceptions
    /// are logged as warnings instead of propagating into Setup.
    /// </summary>
    private static void Postfix(BoolSettingUI __instance, Setting setting)
    {
        if (!ModConfig.SwitchToggles.Value || __instance == null)
            return;

        try
        {
            Toggle toggle = __instance.toggle;
            if (toggle == null) return;

            string buttonLabel = (setting as ActionButtonSetting)?.ButtonLabel;

            var visual = toggle.GetComponent<SwitchVisual>();
            if (visual == null)
                visual = SwitchVisual.Build(toggle);

            visual.Configure(buttonLabel);
        }
        catch (Exception e)
        {
            NativeOptionsAudioVideoPlugin.Log.LogWarning("Switch UI: " + e.Message);
        }
    }
}
