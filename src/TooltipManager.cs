/*
 * Reader of ShowTooltips: while it is on, every settings row whose setting is an IModSettingTooltip
 * with a Tooltip gets a "(?)" mark next to its label, and hovering the mark shows the (translated)
 * text in a small panel under it. One panel is shared by all marks and moves to the hovered one.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Zorro.Settings;
using Zorro.Settings.UI;

namespace CW_NativeOptionsAudioVideo;

internal static class TooltipManager
{
    private const float PanelWidth = 360f;

    private static GameObject? _panel;
    private static TextMeshProUGUI? _panelText;

    /// <summary>The shared panel dies with the rows it was shown under; drop the stale references.</summary>
    public static void OnSceneLoaded()
    {
        if (_panel == null) { _panel = null; _panelText = null; }
        else _panel.SetActive(false);
    }

    /// <summary>Adds, updates or hides the row's "(?)" mark for its setting.</summary>
    internal static void Attach(SettingUI row, Setting setting)
    {
        var existing = row.GetComponentInChildren<TooltipMark>(true);
        string? text = ModConfig.ShowTooltips?.Value == true ? (setting as IModSettingTooltip)?.Tooltip : null;
        if (string.IsNullOrEmpty(text))
        {
            if (existing != null) existing.gameObject.SetActive(false);
            return;
        }
        var mark = existing != null ? existing : CreateMark(row);
        mark.Text = text!;
        mark.gameObject.SetActive(true);
    }

    private static TooltipMark CreateMark(SettingUI row)
    {
        // Sits just right of the row's label, or at the row's right end when it has none.
        var label = row.GetComponentInChildren<TMP_Text>(true);
        var go = new GameObject("CWMod_TooltipMark", typeof(RectTransform));
        go.transform.SetParent(label != null ? label.transform : row.transform, false);
        var rt = go.transform.AsRect();
        rt.anchorMin = rt.anchorMax = new Vector2(1f, 0.5f);
        rt.pivot = new Vector2(0f, 0.5f);
        rt.sizeDelta = new Vector2(30f, 24f);
        rt.anchoredPosition = new Vector2(6f, 0f);
        var text = go.AddComponent<TextMeshProUGUI>();
        text.text = "(?)";
        text.fontSize = 16f;
        text.fontStyle = FontStyles.Bold;
        text.alignment = TextAlignmentOptions.Center;
        text.color = new Color(0.55f, 0.75f, 1f, 1f);
        // The mark must take pointer events to get hover.
        text.raycastTarget = true;
        return go.AddComponent<TooltipMark>();
    }

    internal static void Show(TooltipMark mark)
    {
        if (_panel == null || _panelText == null) BuildPanel();
        _panel!.transform.SetParent(mark.transform, false);
        var size = _panelText!.GetPreferredValues(mark.Text, PanelWidth - 20f, 0f);
        var rt = _panel.transform.AsRect();
        rt.sizeDelta = new Vector2(PanelWidth, size.y + 16f);
        _panelText.text = mark.Text;
        _panel.transform.SetAsLastSibling();
        _panel.SetActive(true);
    }

    internal static void Hide(TooltipMark mark)
    {
        if (_panel != null && _panel.transform.parent == mark.transform) _panel.SetActive(false);
    }

    private static void BuildPanel()
    {
        _panel = new GameObject("CWMod_Tooltip", typeof(RectTransform));
        var rt = _panel.transform.AsRect();
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 0f);
        rt.pivot = new Vector2(0f, 1f);
        rt.anchoredPosition = new Vector2(0f, -4f);
        var bg = _panel.AddComponent<Image>();
        bg.color = new Color(0.06f, 0.07f, 0.10f, 0.94f);
        bg.raycastTarget = false;

        var textGo = new GameObject("Text", typeof(RectTransform));
        textGo.transform.SetParent(_panel.transform, false);
        var textRt = textGo.transform.AsRect();
        textRt.anchorMin = Vector2.zero;
        textRt.anchorMax = Vector2.one;
        textRt.offsetMin = new Vector2(10f, 8f);
        textRt.offsetMax = new Vector2(-10f, -8f);
        _panelText = textGo.AddComponent<TextMeshProUGUI>();
        _panelText.fontSize = 14f;
        _panelText.alignment = TextAlignmentOptions.TopLeft;
        _panelText.textWrappingMode = TextWrappingModes.Normal;
        _panelText.color = new Color(0.92f, 0.96f, 1f, 1f);
        _panelText.raycastTarget = false;
        _panel.SetActive(false);
    }
}

/// <summary>The "(?)" mark: shows its row's tooltip while hovered.</summary>
internal sealed class TooltipMark : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public string Text = "";

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (ModConfig.ShowTooltips?.Value == true) TooltipManager.Show(this);
    }

    public void OnPointerExit(PointerEventData eventData) => TooltipManager.Hide(this);

    private void OnDisable() => TooltipManager.Hide(this);
}

[HarmonyPatch(typeof(SettingUI), nameof(SettingUI.Setup))]
internal static class SettingRowTooltipPatch
{
    private static void Postfix(SettingUI __instance, Setting setting)
    {
        if (__instance == null) return;
        try { TooltipManager.Attach(__instance, setting); }
        catch (Exception e) { NativeOptionsAudioVideoPlugin.Log.LogWarning("Tooltip: " + e.Message); }
    }
}
