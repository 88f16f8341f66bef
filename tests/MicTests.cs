// Issue 10: the live voice, the HUD mic meter, recordings, quick mic mute and the anti-jumpscare limiter, driven as
// the game and the user would: the local player's voice, made when the game starts its Recorder, buffers pushed as
// the capture does,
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

using static Tests.GameUi;

namespace Tests;

[Collection("Game")]
public class MicTests(GameFixture game)
{

    // The local player's voice, made by its Recorder when the game started recording the mic.
    private static LocalVoiceAudioFloat Voice => Assert.IsType<LocalVoiceAudioFloat>(Me.GetComponentInChildren<Recorder>().Voice);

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
        using var _ = KeepConfig();
        var voice = Voice;
        Get<MicGainSetting>().SetValue(3f, Handler);
        Get<MicNoiseGateSetting>().SetValue(0.1f, Handler);

        Assert.Equal(new[] { 0f, 0f }, voice.PushData(new[] { 0.05f, -0.05f })); // under the gate: silent
        voice.PushData(new[] { 0.4f, -0.4f });
        var opening = voice.PushData(new[] { 0.4f, -0.4f });
        Assert.Equal(MathF.Tanh(0.4f * 3f * 0.7f), opening[0], 4); // gate 0.7 open on the 2nd loud chunk
        var open = voice.PushData(new[] { 0.4f, -0.4f });
        Assert.Equal(MathF.Tanh(1.2f), open[0], 4);                // x3 then the tanh soft limiter
        Assert.Equal(-MathF.Tanh(1.2f), open[1], 4);

        Get<MicSoftLimiterSetting>().SetValue(false, Handler);
        Assert.Equal(new[] { 1f, -1f }, voice.PushData(new[] { 0.4f, -0.4f })); // hard clip without it
    }

    // The defaults (gain 1, gate off, limiter on): the meter only reads the level, the voice passes unchanged.
    [Fact]
    public void MicMeterDoesNotChangeTheVoice()
    {
        using var _ = KeepConfig();
        var voice = Voice;
        Get<ShowMicMeterSetting>().SetValue(false, Handler);
        var off = voice.PushData(new[] { 0.05f, -0.02f }); // quiet: the meter test after this reads a fresh bar
        Get<ShowMicMeterSetting>().SetValue(true, Handler);
        Assert.Equal(off, voice.PushData(new[] { 0.05f, -0.02f }));
        Assert.Equal(new[] { 0.05f, -0.02f }, off);
    }

    [Fact]
    public void MicMeterOnHudFollowsTheProcessedPeak()
    {
        using var _ = KeepConfig();
        var voice = Voice;
        Get<ShowMicMeterSetting>().SetValue(true, Handler);
        Assert.True(Hud("MicPanel").activeSelf);
        var fill = Hud("MicPanel/Track/Fill").GetComponent<UnityEngine.UI.Image>();

        Get<MicGainSetting>().SetValue(0.5f, Handler);
        voice.PushData(new[] { 0.2f, -0.1f }); // 0.2 x 0.5 -> tanh(0.1): -20 dB, about half the bar
        game.Frames(1);
        var expected = Mathf.InverseLerp(-42f, 0f, 20f * Mathf.Log10(MathF.Tanh(0.1f)));
        Assert.Equal(expected, fill.rectTransform.anchorMax.x, 2);
        Assert.True(fill.color.g > fill.color.r); // green

        Get<MicGainSetting>().SetValue(5f, Handler);
        voice.PushData(new[] { 0.5f }); // tanh(2.5) = 0.987: clipping, the bar turns red
        game.Frames(1);
        Assert.True(fill.rectTransform.anchorMax.x > 0.99f);
        Assert.True(fill.color.r > 0.9f && fill.color.g < 0.3f);

        Get<ShowMicMeterSetting>().SetValue(false, Handler);
        Assert.False(Hud("MicPanel").activeSelf);
    }

    [Fact]
    public void RecordingsScaleMicAndGameAudioAndFollowRecordMyMicrophone()
    {
        using var _ = KeepConfig();
        var cam = new GameObject("Camera").AddComponent<VideoCamera>();
        var clip = new Clip(new VideoHandle(Guid.NewGuid()));
        try
        {
            Get<CameraMicRecordingSetting>().SetValue(false, Handler);
            Get<RecordingMicGainSetting>().SetValue(2f, Handler);
            Get<RecordingGameAudioGainSetting>().SetValue(0.5f, Handler);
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
        using var _ = KeepConfig();
        var voice = Voice;
        var session = new Zorro.Recorder.RecordingSession();
        Cursor.visible = false;
        try
        {
            Press(KeyCode.M);
            Assert.Equal(new[] { 0f, 0f }, voice.PushData(new[] { 0.3f, -0.3f }));
            session.PushMicAudio(new[] { 0.3f });
            Assert.Equal(0f, session.LastMicAudio[0]);
            Assert.True(Hud("MicMutedPanel").activeSelf);
            var chime = Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Single(a => a.name == "CWMod_MicMuteAudio");
            Assert.True(chime.isPlaying);
            Assert.Equal("MIC MUTED [M]", Hud("MicMutedPanel/Text").GetComponent<TMP_Text>().text);

            game.Frames(20); // the chime (0.15 s) is over
            Assert.False(chime.isPlaying);
            Press(KeyCode.M);
            Assert.True(chime.isPlaying);
            Assert.False(Hud("MicMutedPanel").activeSelf);
            Assert.NotEqual(0f, voice.PushData(new[] { 0.3f })[0]);

            Press(KeyCode.M);
            Assert.True(Hud("MicMutedPanel").activeSelf);
            Get<QuickMicMuteSetting>().SetValue(false, Handler); // turning the feature off unmutes
            Assert.False(Hud("MicMutedPanel").activeSelf);
            Assert.NotEqual(0f, voice.PushData(new[] { 0.3f })[0]);
            Press(KeyCode.M);                                    // and the key does nothing
            Assert.False(Hud("MicMutedPanel").activeSelf);
        }
        finally
        {
            Cursor.visible = true;
        }
    }

    // The key is ignored while the cursor is visible (a menu is open) or while a text field has the focus.
    [Fact]
    public void MicMuteKeyIsIgnoredInMenusAndWhileTyping()
    {
        var voice = Voice;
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
            Object.Destroy(es.gameObject);
            Object.Destroy(field.gameObject);
            game.Frames(1);
        }
    }

    [Fact]
    public void LimiterOnMainCameraListenerTamesLoudBuffersAndRaisesTheAlert()
    {
        using var _ = KeepConfig();
        var listener = MainCamera.instance.GetComponent<AudioListener>();
        Assert.NotNull(listener.GetComponent<MasterAudioLimiter>()); // attached when MainCamera woke
        Get<MasterLimiterSetting>().SetValue(true, Handler);
        Get<ShowLoudSoundAlertSetting>().SetValue(true, Handler);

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
        Assert.True(Hud("LoudAlertPanel").activeSelf);
        game.Frames(60); // the alert holds 0.85 s after the last loud buffer
        Assert.False(Hud("LoudAlertPanel").activeSelf);
    }
}
