/*
 * On the video extraction machine's screen: a progress bar with the real download percentage, the
 * clips ready and the players still waiting, read every frame from the machine's own state. Added
 * on scene load while ShowVideoExtractionProgress is on and no other mod draws its own progress.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CW_NativeOptionsAudioVideo;

internal static class VideoExtractionProgress
{
    public static void OnSceneLoaded()
    {
        if (ModConfig.ShowVideoExtractionProgress?.Value != true || ModCompat.HasExternalVideoProgress) return;
        foreach (var machine in Object.FindObjectsByType<VideoExtractionMachine>(FindObjectsSortMode.None))
            if (machine.screen != null && machine.GetComponent<VideoExtractionProgressBar>() == null)
                machine.gameObject.AddComponent<VideoExtractionProgressBar>();
    }
}

internal sealed class VideoExtractionProgressBar : MonoBehaviour
{
    private VideoExtractionMachine _machine = null!;
    private GameObject _root = null!;
    private RectTransform _fill = null!;
    private TextMeshProUGUI _label = null!;
    /// <summary>Last state written to the label, so the text is rebuilt only when it changes.</summary>
    private (int pct, int ready, int waiting) _shown = (-1, -1, -1);

    private void Awake()
    {
        _machine = GetComponent<VideoExtractionMachine>();
        // A strip along the bottom of the screen: dark track, green fill, text on top.
        _root = NewChild("CWMod_ExtractionProgress", _machine.screen, new Color(0.06f, 0.07f, 0.10f, 0.85f)).gameObject;
        var rt = _root.transform.AsRect();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = new Vector2(1f, 0f);
        rt.pivot = new Vector2(0.5f, 0f);
        rt.sizeDelta = new Vector2(-16f, 30f);
        rt.anchoredPosition = new Vector2(0f, 8f);

        _fill = NewChild("Fill", rt, new Color(0.18f, 0.76f, 0.39f, 1f)).rectTransform;
        _fill.anchorMin = Vector2.zero;
        _fill.anchorMax = new Vector2(0f, 1f);
        _fill.offsetMin = _fill.offsetMax = Vector2.zero;

        var textGo = new GameObject("Text", typeof(RectTransform));
        textGo.transform.SetParent(rt, false);
        var textRt = textGo.transform.AsRect();
        textRt.anchorMin = Vector2.zero;
        textRt.anchorMax = Vector2.one;
        textRt.offsetMin = textRt.offsetMax = Vector2.zero;
        _label = textGo.AddComponent<TextMeshProUGUI>();
        _label.fontSize = 14f;
        _label.fontStyle = FontStyles.Bold;
        _label.alignment = TextAlignmentOptions.Center;
        _label.color = Color.white;
        _label.raycastTarget = false;
        _root.SetActive(false);
    }

    private static Image NewChild(string name, Transform parent, Color color)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var image = go.AddComponent<Image>();
        image.color = color;
        image.raycastTarget = false;
        return image;
    }

    private void Update()
    {
        var m = _machine;
        bool show = m != null && m.extracting && ModConfig.ShowVideoExtractionProgress.Value;
        if (_root.activeSelf != show) _root.SetActive(show);
        if (!show) return;

        float progress = m.chunksTotal > 0 ? Mathf.Clamp01((float)m.chunksReceived / m.chunksTotal) : 0f;
        _fill.anchorMax = new Vector2(progress, 1f);
        var state = (Mathf.FloorToInt(progress * 100f), m.clipsReady, m.playersWaiting);
        if (state == _shown) return;
        _shown = state;
        _label.text = $"{state.Item1}%  |  " + ModLocale.Pick(
            $"Clips ready: {m.clipsReady}  |  Waiting for {m.playersWaiting} player(s)",
            $"Clips listos: {m.clipsReady}  |  Esperando a {m.playersWaiting} jugador(es)",
            $"Клипов готово: {m.clipsReady}  |  Ждём игроков: {m.playersWaiting}");
    }

    private void OnDestroy()
    {
        if (_root != null) Destroy(_root);
    }
}
