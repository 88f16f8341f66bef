// Issue 10: the live voice, the HUD mic meter, recordings, quick mic mute and the anti-jumpscare limiter, driven as
// the game and the user would: the voice made by Recorder.StartRecording, buffers pushed as the capture does,
// settings changed in the game's settings, the key M pressed with the cursor hidden.
using System;
using System.IO;
using System.Linq;
using CW_NativeOptionsAudioVideo;
using Photon.Voice;
using Photon.Voice.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using Zorro.Settings;
using Object = UnityEngine.Object;

namespace Tests;

// Shared by MicTests and GraphicsHudTests: settings as the menu sets them, the config put back, the HUD read back.
internal static class GameUi
{
    public static SettingsHandler Handler => GameHandler.Instance.SettingsHandler;
    public static T S<T>() where T : Setting => Handler.GetSetting<T>();

    // Puts every entry of the plug-in's config back as it was (twice: graphics edits turn the preset to Custom).
    public static IDisposable KeepConfig()
    {
        var cfg = NativeOptionsAudioVideoPlugin.Instance.Config;
        var saved = cfg.Select(kv => (kv.Value, kv.Value.BoxedValue)).ToList();
        return new Undo(() =>
        {
            for (var pass = 0; pass < 2; pass++)
                foreach (var (entry, value) in saved)
                    if (!Equals(entry.BoxedValue, value)) entry.BoxedValue = value;
        });
    }

    // A part of an overlay the plug-in builds, by its path under the overlay's canvas ("MicPanel/Track/Fill").
    public static GameObject Part(string canvas, string path)
    {
        var t = Object.FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .Single(c => c.name == canvas).transform;
        foreach (var name in path.Split('/'))
            t = Enumerable.Range(0, t.childCount).Select(t.GetChild).Single(c => c.name == name);
        return t.gameObject;
    }

    public static GameObject Hud(string path) => Part("CWMod_HudCanvas", path);

    private sealed class Undo(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }
}

[Collection("Game")]
public class MicTests(GameFixture game)
{
    private static SettingsHandler H => GameUi.Handler;

    // The local voice as Photon makes it when the game starts recording the mic.
    private static LocalVoiceAudioFloat StartVoice(out GameObject go)
    {
        go = new GameObject("VoiceRecorder");
        var recorder = go.AddComponent<Recorder>();
        recorder.StartRecording();
        return Assert.IsType<LocalVoiceAudioFloat>(recorder.Voice);
    }

    private void Press(KeyCode key)
    {
        Input.PressKey(key);
        game.Frames(1);
        Input.ReleaseKey(key);
        game.Frames(1);
    }

    [Fact]
    public void LiveVoiceIsGatedBoostedAndSoftLimited()
    {
        using var _ = GameUi.KeepConfig();
        var voice = StartVoice(out var go);
        try
        {
            GameUi.S<MicGainSetting>().SetValue(3f, H);
            GameUi.S<MicNoiseGateSetting>().SetValue(0.1f, H);

            Assert.Equal(new[] { 0f, 0f }, voice.PushData(new[] { 0.05f, -0.05f })); // under the gate: silent
            voice.PushData(new[] { 0.4f, -0.4f });
            var opening = voice.PushData(new[] { 0.4f, -0.4f });
            Assert.Equal(MathF.Tanh(0.4f * 3f * 0.7f), opening[0], 4); // gate 0.7 open on the 2nd loud chunk
            var open = voice.PushData(new[] { 0.4f, -0.4f });
            Assert.Equal(MathF.Tanh(1.2f), open[0], 4);                // x3 then the tanh soft limiter
            Assert.Equal(-MathF.Tanh(1.2f), open[1], 4);

            GameUi.S<MicSoftLimiterSetting>().SetValue(false, H);
            Assert.Equal(new[] { 1f, -1f }, voice.PushData(new[] { 0.4f, -0.4f })); // hard clip without it
        }
        finally { Object.Destroy(go); }
    }

    [Fact]
    public void MicMeterOnHudFollowsTheProcessedPeak()
    {
        using var _ = GameUi.KeepConfig();
        var voice = StartVoice(out var go);
        try
        {
            GameUi.S<ShowMicMeterSetting>().SetValue(true, H);
            Assert.True(GameUi.Hud("MicPanel").activeSelf);
            var fill = GameUi.Hud("MicPanel/Track/Fill").GetComponent<UnityEngine.UI.Image>();

            GameUi.S<MicGainSetting>().SetValue(0.5f, H);
            voice.PushData(new[] { 0.2f, -0.1f }); // 0.2 x 0.5 -> tanh(0.1): -20 dB, about half the bar
            game.Frames(1);
            var expected = Mathf.InverseLerp(-42f, 0f, 20f * Mathf.Log10(MathF.Tanh(0.1f)));
            Assert.Equal(expected, fill.rectTransform.anchorMax.x, 2);
            Assert.True(fill.color.g > fill.color.r); // green

            GameUi.S<MicGainSetting>().SetValue(5f, H);
            voice.PushData(new[] { 0.5f }); // tanh(2.5) = 0.987: clipping, the bar turns red
            game.Frames(1);
            Assert.True(fill.rectTransform.anchorMax.x > 0.99f);
            Assert.True(fill.color.r > 0.9f && fill.color.g < 0.3f);

            GameUi.S<ShowMicMeterSetting>().SetValue(false, H);
            Assert.False(GameUi.Hud("MicPanel").activeSelf);
        }
        finally { Object.Destroy(go); }
    }

    [Fact]
    public void RecordingsScaleMicAndGameAudioAndFollowRecordMyMicrophone()
    {
        using var _ = GameUi.KeepConfig();
        var cam = new GameObject("Camera").AddComponent<VideoCamera>();
        var clip = new Clip(new VideoHandle(Guid.NewGuid()));
        try
        {
            GameUi.S<CameraMicRecordingSetting>().SetValue(false, H);
            GameUi.S<RecordingMicGainSetting>().SetValue(2f, H);
            GameUi.S<RecordingGameAudioGainSetting>().SetValue(0.5f, H);
            cam.StartRecording(clip);

            var recorder = clip.GetRecorder();
            Assert.False(recorder.m_recordMicrophone);
            var mic = new[] { 0.2f, -0.2f };
            recorder.Session.PushMicAudio(mic);
            recorder.Session.PushAudio(new[] { 0.5f, -0.8f });

            // Mic x2 (the game's own x1.5 parked), soft-limited; game audio x0.5; the caller's buffer untouched.
            Assert.Equal(MathF.Tanh(0.4f), recorder.Session.LastMicAudio[0], 4);
            Assert.Equal(-MathF.Tanh(0.4f), recorder.Session.LastMicAudio[1], 4);
            Assert.Equal(new[] { 0.25f, -0.4f }, recorder.Session.LastAudio);
            Assert.Equal(new[] { 0.2f, -0.2f }, mic);
        }
        finally
        {
            Object.Destroy(cam.gameObject); // stops the recording: the clip file is written
            game.Frames(1);
            var dir = Path.Combine(RecordingsHandler.GetDirectory(), clip.videoHandle.id.ToString());
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void QuickMicMuteKeySilencesVoiceAndRecordingWithChimeAndBadge()
    {
        using var _ = GameUi.KeepConfig();
        var voice = StartVoice(out var go);
        var session = new Zorro.Recorder.RecordingSession();
        Cursor.visible = false;
        try
        {
            Press(KeyCode.M);
            Assert.Equal(new[] { 0f, 0f }, voice.PushData(new[] { 0.3f, -0.3f }));
            session.PushMicAudio(new[] { 0.3f });
            Assert.Equal(0f, session.LastMicAudio[0]);
            Assert.True(GameUi.Hud("MicMutedPanel").activeSelf);
            var chime = Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Single(a => a.name == "CWMod_MicMuteAudio");
            Assert.True(chime.isPlaying);
            Assert.Equal("MIC MUTED [M]", GameUi.Hud("MicMutedPanel/Text").GetComponent<TMP_Text>().text);

            game.Frames(20); // the chime (0.15 s) is over
            Assert.False(chime.isPlaying);
            Press(KeyCode.M);
            Assert.True(chime.isPlaying);
            Assert.False(GameUi.Hud("MicMutedPanel").activeSelf);
            Assert.NotEqual(0f, voice.PushData(new[] { 0.3f })[0]);

            Press(KeyCode.M);
            Assert.True(GameUi.Hud("MicMutedPanel").activeSelf);
            GameUi.S<QuickMicMuteSetting>().SetValue(false, H); // turning the feature off unmutes
            Assert.False(GameUi.Hud("MicMutedPanel").activeSelf);
            Assert.NotEqual(0f, voice.PushData(new[] { 0.3f })[0]);
            Press(KeyCode.M);                                    // and the key does nothing
            Assert.False(GameUi.Hud("MicMutedPanel").activeSelf);
        }
        finally
        {
            Cursor.visible = true;
            Object.Destroy(go);
        }
    }

    // The key is ignored while the cursor is visible (a menu is open) or while a text field has the focus.
    [Fact]
    public void MicMuteKeyIsIgnoredInMenusAndWhileTyping()
    {
        var voice = StartVoice(out var go);
        var es = new GameObject("EventSystem").AddComponent<EventSystem>();
        var field = new GameObject("Chat", typeof(RectTransform)).AddComponent<TMP_InputField>();
        try
        {
            Cursor.visible = true;
            Press(KeyCode.M);
            Assert.NotEqual(0f, voice.PushData(new[] { 0.3f })[0]);

            Cursor.visible = false;
            EventSystem.current = es;
            es.SetSelectedGameObject(field.gameObject);
            Press(KeyCode.M);
            Assert.NotEqual(0f, voice.PushData(new[] { 0.3f })[0]);
        }
        finally
        {
            Cursor.visible = true;
            Object.Destroy(go);
            Object.Destroy(es.gameObject);
            Object.Destroy(field.gameObject);
            game.Frames(1);
        }
    }

    [Fact]
    public void LimiterOnMainCameraListenerTamesLoudBuffersAndRaisesTheAlert()
    {
        using var _ = GameUi.KeepConfig();
        var listener = MainCamera.instance.GetComponent<AudioListener>();
        Assert.NotNull(listener.GetComponent<MasterAudioLimiter>()); // attached when MainCamera woke
        GameUi.S<MasterLimiterSetting>().SetValue(true, H);
        GameUi.S<ShowLoudSoundAlertSetting>().SetValue(true, H);

        var quiet = new[] { 0.3f, -0.3f };
        listener.Feed(quiet, 2);
        Assert.Equal(new[] { 0.3f, -0.3f }, quiet); // under the 0.65 ceiling: untouched

        float[] loud = null;
        for (var i = 0; i < 10; i++)
        {
            loud = new[] { 1.3f, -1.3f, 0.2f, -0.2f };
            listener.Feed(loud, 2);
        }
        Assert.All(loud.Take(2), v => Assert.InRange(MathF.Abs(v), 0.6f, 0.655f));
        game.Frames(1);
        Assert.True(GameUi.Hud("LoudAlertPanel").activeSelf);
        game.Frames(60); // the alert holds 0.85 s after the last loud buffer
        Assert.False(GameUi.Hud("LoudAlertPanel").activeSelf);
    }
}
