/*
 * Builds and drives a switch look for settings toggles. SwitchSprites generates white pill, circle
 * and outline textures in code on first use and caches them. SwitchVisual.Build restyles an
 * existing Toggle, using the pill as a sliced track and adding an ON/OFF label and a knob;
 * Configure then picks switch or push-button mode. The toggle's listener only enables the
 * component; Update tweens toward the toggle state and disables itself once it arrives, so no
 * per-frame work runs while idle. In button mode, a click is reset to off at once and only flashes
 * the track.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CW_NativeOptionsAudioVideo;

/// <summary>
/// The textures are white so that Image.color can tint them; each sprite is built once and then
/// reused from its static field.
/// </summary>
internal static class SwitchSprites
{
    private static Sprite _pill;
    private static Sprite _circle;
    private static Sprite _outlineBox;

    public static Sprite Pill => _pill ?? (_pill = CreatePill(96, 40));
    public static Sprite Circle => _circle ?? (_circle = CreateCircle(40));

    // Single hollow rounded border (white pixels, alpha = ring).
    public static Sprite OutlineBox => _outlineBox
        ?? (_outlineBox = CreateOutlineBox(64, 64, cornerRadius: 9f, thickness: 3f));

    private static Sprite CreateOutlineBox(int w, int h, float cornerRadius, float thickness)
    {
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, mipChain: false)
        {
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave
        };

        // The half extents leave a 1-pixel margin, and the corner radius is capped so corners fit.
        // For example, 64x64 gives hx 31, cx 31.5 and r = min(9, 30) = 9.
        float hx = (w - 2f) * 0.5f, hy = (h - 2f) * 0.5f;
        float cx = (w - 1f) * 0.5f, cy = (h - 1f) * 0.5f;
        float r = Mathf.Min(cornerRadius, Mathf.Min(hx, hy) - 1f);
        var px = new Color32[w * h];
        for (int y = 0; y < h; y++)
        {
            // qy and qx measure how far a pixel lies past the straight part of each edge, which is
            // the usual rounded-box distance setup.
            float qy = Mathf.Abs(y - cy) - (hy - r);
            for (int x = 0; x < w; x++)
            {
                float qx = Mathf.Abs(x - cx) - (hx - r);
                float ox = Mathf.Max(qx, 0f), oy = Mathf.Max(qy, 0f);
                // d is the signed distance to the rounded rectangle's outer edge: negative inside,
                // positive outside.
                float d = Mathf.Sqrt(ox * ox + oy * oy) + Mathf.Min(Mathf.Max(qx, qy), 0f) - r;
                // outer fades in across the edge. inner is the same shape shrunk by thickness, so
                // outer minus inner leaves a ring. For example, d = -1 gives outer 1 and inner 0,
                // so alpha is 1; d = -5 gives 1 and 1, so alpha is 0.
                float outer = Mathf.Clamp01(-d + 0.5f);
                float inner = Mathf.Clamp01(-(d + thickness) + 0.5f);
                float a = Mathf.Clamp01(outer - inner);
                px[y * w + x] = new Color32(255, 255, 255, (byte)(a * 255f));
            }
        }
        tex.SetPixels32(px);
        // makeNoLongerReadable drops the CPU copy after upload, so these pixels cannot be read or
        // rewritten later.
        tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);

        // The border of ceil(9 + 3 + 2) = 14 pixels on each side keeps the corners and ring
        // unstretched when a sliced Image resizes the sprite.
        int pad = Mathf.CeilToInt(cornerRadius + thickness + 2f);
        return Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f),
            pixelsPerUnit: 100f, extrude: 0,
            meshType: SpriteMeshType.FullRect,
            border: new Vector4(pad, pad, pad, pad));
    }

    private static Sprite CreatePill(int w, int h)
    {
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, mipChain: false)
        {
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave
        };

        // For 96x40, the radius is 19, cy is 19.5 and the cap centers sit at x 20 and 75; between
        // them dx is 0, so the middle is a straight band.
        float radius = (h - 2) * 0.5f;
        float cy = (h - 1) * 0.5f;
        float leftCenterX = radius + 1f;
        float rightCenterX = w - 1f - radius - 1f;
        var px = new Color32[w * h];
        for (int y = 0; y < h; y++)
        {
            float dy = y - cy;
            for (int x = 0; x < w; x++)
            {
                float dx = x < leftCenterX ? x - leftCenterX
                    : (x > rightCenterX ? x - rightCenterX : 0f);
                float dist = Mathf.Sqrt(dx * dx + dy * dy);
                // The +0.75 softens the edge over one pixel: alpha is 1 up to dist = radius - 0.25
                // and 0 beyond radius + 0.75.
                float a = Mathf.Clamp01(radius - dist + 0.75f);
                px[y * w + x] = new Color32(255, 255, 255, (byte)(a * 255f));
            }
        }
        tex.SetPixels32(px);
        tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);

        // Borders of h / 2 = 20 pixels tell the sliced Image to keep the round ends intact while
        // only the middle stretches.
        int cap = h / 2;
        return Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f),
            pixelsPerUnit: 100f, extrude: 0,
            meshType: SpriteMeshType.FullRect,
            border: new Vector4(cap, cap, cap, cap));
    }

    private static Sprite CreateCircle(int size)
    {
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, mipChain: false)
        {
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave
        };

        float c = (size - 1) * 0.5f;
        float radius = c - 1f;
        var px = new Color32[size * size];
        for (int y = 0; y < size; y++)
        {
            float dy = y - c;
            for (int x = 0; x < size; x++)
            {
                float dx = x - c;
                float dist = Mathf.Sqrt(dx * dx + dy * dy);
                float a = Mathf.Clamp01(radius - dist + 0.75f);
                // Shades the knob from 232 on the bottom row to 255 on the top row, giving a
                // slight vertical gradient, since texture row 0 is the bottom.
                byte v = (byte)Mathf.Lerp(232f, 255f, (float)y / (size - 1));
                px[y * size + x] = new Color32(v, v, v, (byte)(a * 255f));
            }
        }
        tex.SetPixels32(px);
        tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        // No border is set because the circle is drawn as a simple image at the fixed knob size.
        return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), pixelsPerUnit: 100f);
    }
}

/// <summary>
/// iOS-style switch: green rounded track + white circular knob. Tweens the knob and track colour toward the toggle state.
/// </summary>
internal sealed class SwitchVisual : MonoBehaviour
{
    private static readonly Color OnColor = new Color(0.18f, 0.76f, 0.39f, 1f);
    private static readonly Color OffColor = new Color(0.28f, 0.29f, 0.33f, 1f);

    private static readonly Color ButtonColor = new Color(0.19f, 0.48f, 0.88f, 1f);
    private static readonly Color ButtonFlash = new Color(0.32f, 0.65f, 1f, 1f);

    public Toggle Toggle;
    public Image Track;
    public RectTransform KnobRect;
    public Image KnobImage;
    public TMP_Text Label;
    public RectTransform LabelRect;
    /// <summary>
    /// A non-null ButtonLabel selects push-button mode; null selects the animated switch.
    /// </summary>
    public string ButtonLabel;

    private const float TrackWidth = 96f;
    private const float TrackHeight = 36f;
    private const float KnobSize = 28f;
    private const float KnobPad = 4f;

    /// <summary>
    /// _t is the knob position from 0 (off) to 1 (on). At 14 units per second, a full swing takes
    /// about 0.07 s. _flash is the button highlight, which fades from 1 to 0.
    /// </summary>
    private const float AnimSpeed = 14f;
    private float _t;
    private float _flash;

    /// <summary>
    /// Sets the mode, snaps the visuals to the current state without animating, and leaves the
    /// component disabled. It can run again on an existing host to change modes. Button mode hides
    /// the knob and lets the label span the whole track.
    /// </summary>
    public void Configure(string buttonLabel)
    {
        ButtonLabel = buttonLabel;
        bool button = ButtonLabel != null;
        if (KnobImage != null) KnobImage.enabled = !button;
        if (button)
        {
            _t = 0f;
            if (Track != null) Track.color = ButtonColor;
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
            // Switch mode reads Toggle directly, so the toggle must already be assigned, as Build
            // does.
            _t = Toggle.isOn ? 1f : 0f;
            ApplySwitchState(_t, Toggle.isOn);
        }
        enabled = false;
    }

    /// <summary>
    /// In button mode, a switch to on is reverted without notifying listeners, so the toggle stays
    /// off and every click arrives again as true. In switch mode this only wakes Update, which
    /// reads Toggle.isOn itself.
    /// </summary>
    public void OnValueChanged(bool isOn)
    {
        if (ButtonLabel != null)
        {
            if (isOn)
            {
                Toggle.SetIsOnWithoutNotify(false);
                _flash = 1f;
                if (Track != null) Track.color = ButtonFlash;
                enabled = true;
            }
            return;
        }
        enabled = true;
    }

    private void Update()
    {
        // The step is capped at 0.05 s so a frame hitch cannot jump the animation; unscaled time
        // keeps it running while the game is paused.
        float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
        if (ButtonLabel != null)
        {
            // The flash fades at 4 per second, taking about 0.25 s from full to none.
            _flash = Mathf.MoveTowards(_flash, 0f, dt * 4f);
            if (Track != null) Track.color = Color.Lerp(ButtonColor, ButtonFlash, _flash);
            if (_flash <= 0.001f) enabled = false;
            return;
        }
        float target = Toggle.isOn ? 1f : 0f;
        _t = Mathf.MoveTowards(_t, target, dt * AnimSpeed);
        ApplySwitchState(_t, Toggle.isOn);
        // Snaps exactly to the target and applies it once more before sleeping, which removes the
        // leftover within the 0.001 tolerance.
        if (Mathf.Abs(_t - target) <= 0.001f)
        {
            _t = target;
            ApplySwitchState(_t, Toggle.isOn);
            enabled = false;
        }
    }

    private void ApplySwitchState(float t, bool isOn)
    {
        if (Track != null) Track.color = Color.Lerp(OffColor, OnColor, t);

        if (KnobRect != null)
        {
            float travel = TrackWidth * 0.5f - KnobSize * 0.5f - KnobPad;
            // Smoothstep easing keeps 0.5 at 0.5 but eases the ends. travel is 48 - 14 - 4 = 30,
            // so the knob center moves between x -30 and 30.
            float eased = t * t * (3f - 2f * t);
            KnobRect.anchoredPosition = new Vector2(Mathf.Lerp(-travel, travel, eased), 0f);
        }

        // The label follows the final isOn value, not t, so the text flips at once while the knob
        // is still moving.
        if (Label != null && LabelRect != null)
        {
            Label.text = isOn ? "ON" : "OFF";
            Label.alignment = TextAlignmentOptions.Center;

            if (isOn)
            {
                // [pad][─────text─────][pad][knob]
                LabelRect.offsetMin = new Vector2(8f, 0f);
                // The 34-pixel inset clears the knob, whose inner edge sits 32 pixels from the
                // track end at full travel.
                LabelRect.offsetMax = new Vector2(-34f, 0f);
            }
            else
            {
                // [knob][pad][──text──]
                LabelRect.offsetMin = new Vector2(34f, 0f);
                LabelRect.offsetMax = new Vector2(-8f, 0f);
            }
        }
    }

    /// <summary>
    /// Converts a toggle in place. It sizes the toggle to 96x36 and pins its layout size, hides the
    /// checkmark graphic, and reuses targetGraphic as the pill track. The label and knob are added
    /// as the last children, so they draw above a child track.
    /// </summary>
    public static SwitchVisual Build(Toggle toggle)
    {
        var host = toggle.gameObject.AddComponent<SwitchVisual>();
        host.Toggle = toggle;

        if (toggle.transform is RectTransform hostRect)
        {
            hostRect.localScale = Vector3.one;
            hostRect.sizeDelta = new Vector2(TrackWidth, TrackHeight);
        }

        // An existing LayoutElement is reused, so layout groups give the switch exactly the
        // track's size.
        var hostLayout = toggle.GetComponent<LayoutElement>() ?? toggle.gameObject.AddComponent<LayoutElement>();
        hostLayout.minWidth = TrackWidth;
        hostLayout.preferredWidth = TrackWidth;
        hostLayout.minHeight = TrackHeight;
        hostLayout.preferredHeight = TrackHeight;

        if (toggle.graphic != null) toggle.graphic.enabled = false;

        if (toggle.targetGraphic is Image track)
        {
            track.sprite = SwitchSprites.Pill;
            track.type = Image.Type.Sliced;
            track.pixelsPerUnitMultiplier = 1f;
            // Only a child track is stretched to fill; a track on the toggle object itself already
            // has the size set above.
            if (track.transform is RectTransform trackRect && track.transform != toggle.transform)
            {
                trackRect.anchorMin = Vector2.zero;
                trackRect.anchorMax = Vector2.one;
                trackRect.offsetMin = Vector2.zero;
                trackRect.offsetMax = Vector2.zero;
            }
            host.Track = track;
        }

        // Near-white transition tints multiply with Track.color, so the state colours show through
        // with only slight hover and press dimming.
        var colors = toggle.colors;
        colors.normalColor = Color.white;
        colors.highlightedColor = new Color(1f, 1f, 1f, 0.92f);
        colors.pressedColor = new Color(0.85f, 0.85f, 0.85f, 1f);
        colors.selectedColor = Color.white;
        colors.fadeDuration = 0.08f;
        toggle.colors = colors;

        // ── ON/OFF label ─────────────────────────────────────────────────
        var labelGo = new GameObject("SwitchLabel", typeof(RectTransform));
        labelGo.transform.SetParent(toggle.transform, false);
        var labelRect = (RectTransform)labelGo.transform;
        // Anchored to full stretch — SwitchVisual.ApplySwitchState sets
        // LabelRect.offsetMin/offsetMax so the text shifts to the left (ON)
        // or right (OFF) of centre according to toggle state.
        labelRect.anchorMin = Vector2.zero;
        labelRect.anchorMax = Vector2.one;
        labelRect.offsetMin = Vector2.zero;
        labelRect.offsetMax = Vector2.zero;
        var label = labelGo.AddComponent<TextMeshProUGUI>();
        label.alignment = TextAlignmentOptions.Center;
        label.fontSize = 15f;
        label.fontStyle = FontStyles.Bold;
        label.color = Color.white;
        // Raycasts pass through the label, so clicks still reach the toggle's track graphic.
        label.raycastTarget = false;
        host.Label = label;
        host.LabelRect = labelRect;

        // ── Knob ─────────────────────────────────────────────────────────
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
        host.KnobRect = knobRect;
        host.KnobImage = knob;

        // This listener is the only thing that wakes a disabled SwitchVisual when the value
        // changes.
        toggle.onValueChanged.AddListener(host.OnValueChanged);
        return host;
    }
}
