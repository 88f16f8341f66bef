// Issue 9: the audio jobs through the started plug-in: custom files in CustomAudio loaded by the RELOAD button,
// radio, soundboard and SFX overrides, volume curves, TV, Alt-Tab, voice doppler and the max framerate burst.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CW_NativeOptionsAudioVideo;
using UnityEngine;
using UnityEngine.Video;
using Xunit;
using Zorro.Core;
using Zorro.Settings;
using Zorro.Settings.UI;

using static Tests.GameUi;

namespace Tests;

/// <summary>
/// xUnit runs the tests of the Game collection one after another against one shared GameFixture, so
/// each test puts back in finally the settings, files and objects it changed.
/// </summary>
[Collection("Game")]
public class AudioTests(GameFixture game)
{
    /// <summary>
    /// The plug-in instance whose loaded clip lists the tests inspect.
    /// </summary>
    private static NativeOptionsAudioVideoPlugin Plugin => NativeOptionsAudioVideoPlugin.Instance;

    /// <summary>
    /// Folder of one audio kind (Radio, Soundboard or SFX) under CustomAudio in the plug-in folder;
    /// Put, PutData and ClearFolders all go through it.
    /// </summary>
    private string Dir(string sub) => Path.Combine(game.PluginFolder, "CustomAudio", sub);

    private void Put(string sub, string name, byte[] bytes) => File.WriteAllBytes(Path.Combine(Dir(sub), name), bytes);

    /// <summary>
    /// Copies a prepared file from the data folder beside the test assembly, overwriting any file
    /// of that name.
    /// </summary>
    private void PutData(string sub, string name, string dataFile)
        => File.Copy(Path.Combine(AppContext.BaseDirectory, "data", dataFile), Path.Combine(Dir(sub), name), true);

    /// <summary>
    /// Splitting on the text gives one piece more than it has matches: "x A y A" split on "A"
    /// yields 3 pieces, so a count of 2.
    /// </summary>
    private int Count(string text) => game.Log.Split(text).Length - 1;

    // A click on a button row of the Audio tab, as the menu's toggle would be clicked.
    private static void Click<T>() where T : ActionButtonSetting
    {
        var menu = Singleton<SettingsMenu>.Instance;
        menu.SelectCategory(SettingCategory.Audio);
        // Single fails unless exactly one row holds a T. Setting isOn to true fires onValueChanged
        // only if the toggle was off, since Toggle.Set returns early on an unchanged value.
        menu.rows.OfType<BoolSettingUI>().Single(r => r.setting is T).toggle.isOn = true;
    }

    private void Reload()
    {
        // The reload is judged by the log: note how many reload lines exist, click, then give the
        // plug-in up to 60 frames to write one more.
        var before = Count("Audio recargado:");
        Click<ReloadCustomAudioSetting>();
        for (var i = 0; i < 60 && Count("Audio recargado:") == before; i++) game.Frames(1);
        // Fails if no line came within 60 frames or if more than one came.
        Assert.Equal(before + 1, Count("Audio recargado:"));
    }

    // Empties the three folders and reloads, so other tests see no custom audio.
    private void ClearFolders()
    {
        // Only files are deleted; the folders stay, as File.WriteAllBytes in Put does not create
        // missing folders.
        foreach (var sub in new[] { "Radio", "Soundboard", "SFX" })
            foreach (var f in Directory.GetFiles(Dir(sub))) File.Delete(f);
        Reload();
        game.Frames(1);
    }

    // A mono 16-bit PCM RIFF/WAVE file of `frames` samples at 44100 Hz.
    private static byte[] Wav(int frames = 441)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        // Header fields in order: chunk size 36 + data bytes (the 44-byte header less 8), fmt
        // length 16, PCM format 1, one channel, 44100 Hz, byte rate 88200 = 44100 × 2 bytes, block
        // align 2, 16 bits. The default 441 frames give 882 data bytes, 0.01 s.
        w.Write("RIFF"u8); w.Write(36 + frames * 2); w.Write("WAVEfmt "u8); w.Write(16);
        w.Write((short)1); w.Write((short)1); w.Write(44100); w.Write(88200); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(frames * 2);
        // A sine of amplitude 8000, well inside the 16-bit range, so the samples are not silent.
        for (var i = 0; i < frames; i++) w.Write((short)(8000 * Math.Sin(i * 0.06)));
        return ms.ToArray();
    }

    /// <summary>
    /// A 10-sample mono clip at 44100 Hz, about 0.23 ms, far shorter than any Wav() file, so a test
    /// can tell it from a custom clip by length or sample count.
    /// </summary>
    private static AudioClip Clip(string name) => AudioClip.Create(name, 10, 1, 44100, false);

    private static SFX_Instance Sfx(string name, params AudioClip[] clips)
    {
        var sfx = ScriptableObject.CreateInstance<SFX_Instance>();
        sfx.name = name;
        sfx.clips = clips;
        return sfx;
    }

    // An item of the game's database spawned as a pickup, configured by the game's own ConfigItem.
    private static T Spawn<T>(Item item) where T : Component
        => PickupHandler.CreatePickup(item.id, null, new Vector3(2f, 1f, 2f), Quaternion.identity).GetComponent<T>();

    /// <summary>
    /// Reads the private selectionEntry field by reflection to see the slot picker's range and
    /// current choice.
    /// </summary>
    private static IntRangeEntry Selection(SoundPlayerItem item) => (IntRangeEntry)typeof(SoundPlayerItem)
        .GetField("selectionEntry", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(item);

    [Fact]
    public void FilesLoadSortedNamedAfterFileSkippingOthersAndWarningOnUnreadable()
    {
        try
        {
            // Expected: loadable files sorted without regard to case and named without extension;
            // B_bad.wav only logs an error and e_notes.txt is passed over without any log line.
            PutData("Radio", "a_tone.ogg", "tone.ogg");
            Put("Radio", "B_bad.wav", "not a wave file"u8.ToArray());
            Put("Radio", "c_tone.wav", Wav());
            PutData("Radio", "D_tone.MP3", "tone.mp3");
            Put("Radio", "e_notes.txt", "text"u8.ToArray());
            Put("Soundboard", "s.wav", Wav());
            Put("SFX", "x.wav", Wav());
            Reload();

            // Ordinal order would put D_tone first, as 'D' sorts before 'a', so this order shows a
            // case-insensitive sort.
            Assert.Equal(new[] { "a_tone", "c_tone", "D_tone" }, Plugin.RadioClips.Select(c => c.name));
            // Each clip must last 0.009 s to 0.4 s; Wav() gives 441/44100 = 0.01 s.
            Assert.All(Plugin.RadioClips, c => Assert.InRange(c.length, 0.009f, 0.4f));
            // The first clip comes from tone.ogg, so its rate is that file's, not the 44100 Hz of
            // Wav().
            Assert.Equal(22050, Plugin.RadioClips[0].frequency);
            Assert.Equal("s", Plugin.SoundboardClips.Single().name);
            // The key "X" differs in case from the file x.wav, so the lookup must not hinge on
            // case.
            Assert.Equal("x", Plugin.SfxByName["X"].name);
            Assert.Contains("Error cargando 'B_bad.wav'", game.Log);
            Assert.DoesNotContain("e_notes", game.Log);
        }
        finally { ClearFolders(); }
    }

    [Fact]
    public void ReloadReappliesToSceneAndLogsCountsAndOpenButtonsOpenFolders()
    {
        var radio = Spawn<ArtifactRadio>(GameScenes.RadioItem);
        var player = Spawn<SoundPlayerItem>(GameScenes.SoundPlayer);
        try
        {
            Put("Radio", "song.wav", Wav());
            Put("Soundboard", "extra.wav", Wav());
            Put("SFX", "boom.wav", Wav());
            Reload();
            Assert.Contains("Audio recargado: 1 radio, 1 soundboard, 1 SFX.", game.Log);
            // The custom song is appended after the radio's two own loops on a radio spawned
            // before the reload; the sound player likewise grows from 24 to 25 sounds.
            Assert.Equal(new[] { "RadioSong1", "RadioSong2", "song" }, radio.GetComponents<AudioLoop>().Select(l => l.clip.name));
            Assert.Equal(25, player.sounds.Length);

            ClearFolders();
            // Clearing reloads with empty folders, which must take the added loop and sound back
            // off the same live objects.
            Assert.Contains("Audio recargado: 0 radio, 0 soundboard, 0 SFX.", game.Log);
            Assert.Equal(2, radio.GetComponents<AudioLoop>().Length);
            Assert.Equal(24, player.sounds.Length);

            Click<OpenRadioFolderSetting>();
            Click<OpenSoundboardFolderSetting>();
            Click<OpenSfxFolderSetting>();
            // The last three opened URLs must be the three folders as file URIs, in click order.
            Assert.Equal(new[] { "Radio", "Soundboard", "SFX" }.Select(s => new Uri(Path.GetFullPath(Dir(s))).AbsoluteUri),
                Application.OpenedURLs.TakeLast(3));
        }
        finally
        {
            UnityEngine.Object.Destroy(radio.gameObject);
            UnityEngine.Object.Destroy(player.gameObject);
            ClearFolders();
        }
    }

    [Fact]
    public void CustomRadioAddsOneLoopPerClipAndRadioVolumeScalesFromBase()
    {
        var volume = Get<RadioVolumeSetting>();
        var before = volume.Value;
        ArtifactRadio radio = null;
        try
        {
            Put("Radio", "r1.wav", Wav());
            Put("Radio", "r2.wav", Wav());
            Reload();
            radio = Spawn<ArtifactRadio>(GameScenes.RadioItem);

            var loops = radio.GetComponents<AudioLoop>();
            Assert.Equal(new[] { "RadioSong1", "RadioSong2", "r1", "r2" }, loops.Select(l => l.clip.name));
            // Of the four loops, only the radio's music loop is enabled.
            Assert.Equal(new[] { radio.music }, loops.Where(l => l.enabled));

            // Setting the same value twice and running ConfigItem again must not stack: the loops
            // stay at 4 and each volume is 0.6 × 0.5 = 0.3, not the 0.18 a second scaling of the
            // scaled value would give.
            volume.SetValue(0.6f, Handler);
            volume.SetValue(0.6f, Handler);
            radio.ConfigItem();
            Assert.Equal(4, radio.GetComponents<AudioLoop>().Length);
            Assert.All(loops, l => Assert.Equal(0.3f, l.volume, 0.001f));
            volume.SetValue(1f, Handler);
            // At 1 the loops are back at 0.5, the base the setting scales from.
            Assert.All(loops, l => Assert.Equal(0.5f, l.volume, 0.001f));
        }
        finally
        {
            volume.SetValue(before, Handler);
            if (radio != null) UnityEngine.Object.Destroy(radio.gameObject);
            ClearFolders();
        }
    }

    // RELOAD with the same files: every radio plays its music loop, kept or newly picked where its custom song was
    // reloaded, and its other loops stay off.
    [Fact]
    public void ReloadKeepsEveryRadioPlayingItsMusic()
    {
        var radios = new List<ArtifactRadio>();
        try
        {
            foreach (var name in new[] { "s1.wav", "s2.wav", "s3.wav" }) Put("Radio", name, Wav());
            Reload();
            // Spawn radios, at most 50, until one has a loaded custom clip as its music; the next
            // assertion fails if none did.
            while (radios.Count < 50 && !radios.Any(r => Plugin.RadioClips.Contains(r.music.clip)))
                radios.Add(Spawn<ArtifactRadio>(GameScenes.RadioItem));
            Assert.Contains(radios, r => Plugin.RadioClips.Contains(r.music.clip));

            // A second reload with the same files; every radio must still have only its music loop
            // enabled.
            Reload();
            Assert.All(radios, r => Assert.Equal(new[] { r.music }, r.GetComponents<AudioLoop>().Where(l => l.enabled)));
        }
        finally
        {
            foreach (var radio in radios) UnityEngine.Object.Destroy(radio.gameObject);
            ClearFolders();
        }
    }

    [Fact]
    public void SoundboardReplacesNumberedSlotsAppendsOthersAndOffRestores()
    {
        var custom = Get<CustomSoundboardAudioSetting>();
        var wasOn = custom.Value;
        SoundPlayerItem item = null;
        try
        {
            custom.SetValue(true, Handler);
            // "03_" names slot 3, index 2; "Extra" has no number and is appended.
            Put("Soundboard", "03_Boom.wav", Wav());
            Put("Soundboard", "Extra.wav", Wav());
            Put("Soundboard", "25_Over.wav", Wav()); // past slot 24: added with its raw name
            Reload();
            item = Spawn<SoundPlayerItem>(GameScenes.SoundPlayer);
            var original = Enumerable.Range(1, 24).Select(i => "Sound" + i).ToArray();

            // 24 game sounds plus 25_Over and Extra, the appended ones sorted with 25_Over first.
            Assert.Equal(26, item.sounds.Length);
            Assert.Equal("Boom", item.sounds[2].name);
            // The slot's name drops the number prefix while its clip keeps the file name.
            Assert.Equal("03_Boom", item.sounds[2].GetClip().name);
            Assert.Equal(new[] { "25_Over", "Extra" }, item.sounds.Skip(24).Select(s => s.name));
            // Every other slot keeps its game name from Sound1 to Sound24.
            Assert.Equal(original.Where((_, i) => i != 2), item.sounds.Take(24).Where((_, i) => i != 2).Select(s => s.name));
            // The selector's maxValue follows the sound count, 26 here.
            Assert.Equal(26, Selection(item).maxValue);

            // Pick a slot that will not exist once custom sounds are off.
            Selection(item).selectedValue = 25;
            custom.SetValue(false, Handler);
            item.ConfigItem();
            Assert.Equal(original, item.sounds.Select(s => s.name));
            Assert.Equal(24, Selection(item).maxValue);
            // With 24 game sounds left, the selection of 25 must move down to 23.
            Assert.Equal(23, Selection(item).selectedValue);
        }
        finally
        {
            custom.SetValue(wasOn, Handler);
            if (item != null) UnityEngine.Object.Destroy(item.gameObject);
            ClearFolders();
        }
    }

    [Fact]
    public void SfxFileReplacesClipOrWholeInstanceAndLogsNamesOnceUntilReload()
    {
        var customSfx = Get<CustomSfxAudioSetting>();
        var logNames = Get<LogSfxNamesSetting>();
        bool wasCustom = customSfx.Value, wasLog = logNames.Value;
        var go = new GameObject("Speaker", typeof(AudioSource));
        try
        {
            customSfx.SetValue(true, Handler);
            logNames.SetValue(true, Handler);
            // 22050 frames are 0.5 s and 4410 frames 0.1 s at 44100 Hz; the sample counts tell the
            // custom clips apart.
            Put("SFX", "hit.wav", Wav(22050));
            Put("SFX", "Door.wav", Wav(4410));
            Reload();
            var hit = Clip("hit");
            var punch = Sfx("Punch", hit);
            var door = Sfx("door", Clip("door_a"), Clip("door_b"));

            // Punch is matched through its clip named hit; door has no clip of that name, so
            // Door.wav must match the instance name door regardless of case.
            var custom = punch.GetClip();
            Assert.NotSame(hit, custom);
            Assert.Equal(22050, custom.samples);
            Assert.Equal(4410, door.GetClip().samples);

            var source = go.GetComponent<AudioSource>();
            source.Stop();
            // Playing a game clip that has an override must leave the custom clip on the source.
            source.clip = hit;
            source.Play();
            Assert.Same(custom, source.clip);
            source.Stop();
            source.PlayOneShot(hit);
            game.Frames(2); // the 10-sample game clip would be over; the custom half second is not
            Assert.True(source.isPlaying);

            // With name logging on, the line was written by the first GetClip; this call adds
            // none, and after a reload the next call logs it again.
            const string line = "[SFX] Instance='Punch' | Clip='hit'";
            punch.GetClip();
            Assert.Equal(1, Count(line));
            Reload();
            punch.GetClip();
            Assert.Equal(2, Count(line));
        }
        finally
        {
            customSfx.SetValue(wasCustom, Handler);
            logNames.SetValue(wasLog, Handler);
            UnityEngine.Object.Destroy(go);
            ClearFolders();
        }
    }

    [Fact]
    public void VolumeSettingsUseTheSmoothCurveAndOffHandsBackToTheGame()
    {
        var smooth = Get<SmoothVolumeCurvesSetting>();
        var master = Get<MasterVolumeSetting>();
        var sfx = Get<SFXVolumeSetting>();
        var voice = Get<VoiceVolumeSetting>();
        var wasSmooth = smooth.Value;
        float m0 = master.Value, s0 = sfx.Value, v0 = voice.Value;
        // Reads a mixer parameter in dB; NaN when the mixer lacks it, which fails every range
        // check below.
        static float Db(VolumeSetting s, string param) => s.mixerGroup.audioMixer.GetFloat(param, out var v) ? v : float.NaN;
        try
        {
            smooth.SetValue(true, Handler);
            master.SetValue(0.5f, Handler);
            sfx.SetValue(0.5f, Handler);
            voice.SetValue(0.004f, Handler); // below the 0.005 floor: silence
            // With f = 0.005: (0.495/0.995)^1.75 ≈ 0.2947, and 20·log10(0.2947) ≈ -10.61 dB,
            // inside the checked range.
            Assert.InRange(Db(master, "MasterVolume"), -10.7f, -10.5f); // ((0.5-f)/(1-f))^1.75 in dB
            Assert.InRange(Db(sfx, "SFXVolume"), -10.7f, -10.5f);
            Assert.Equal(-80f, Db(voice, "VoiceVolume"));

            smooth.SetValue(false, Handler);
            // 20·log10(0.5) ≈ -6.02 dB, and for the voice 20·log10(0.004) ≈ -47.96 dB.
            Assert.InRange(Db(master, "MasterVolume"), -6.1f, -6f); // the game's own 20·log10(v)
            Assert.InRange(Db(sfx, "SFXVolume"), -6.1f, -6f);
            Assert.InRange(Db(voice, "VoiceVolume"), -48f, -47.9f);
        }
        finally
        {
            smooth.SetValue(wasSmooth, Handler);
            master.SetValue(m0, Handler);
            sfx.SetValue(s0, Handler);
            voice.SetValue(v0, Handler);
        }
    }

    [Fact]
    public void TvVideoGetsTvVolumeAndMutesAmbientLoopsWhilePlaying()
    {
        var tvVolume = Get<TvVolumeSetting>();
        var mute = Get<MuteAmbientOnTvSetting>();
        float vol0 = tvVolume.Value;
        var mute0 = mute.Value;
        var tv = UnityEngine.Object.FindFirstObjectByType<UploadCompleteUI>();
        var player = tv.GetComponent<VideoPlayer>();
        var tvSource = tv.gameObject.AddComponent<AudioSource>(); // a TV whose sound goes through its AudioSource
        try
        {
            tvVolume.SetValue(0.5f, Handler);
            mute.SetValue(true, Handler);
            game.Frames(1);
            var source = UnityEngine.Object.FindObjectsByType<AudioLoop>(FindObjectsSortMode.None)
                .Single(l => l.name == "Ambience").GetComponent<AudioSource>(); // the lobby's ambient loop, at 0.8
            // Baseline before any video, so the later 0 and 0.8 show muting and restoring.
            Assert.Equal(0.8f, source.volume);

            // The three ways the TV starts playback, each checked on its own: one video, a list of
            // videos and the replay RPC.
            foreach (var play in new Action[]
                     {
                         () => tv.PlayVideo(new CameraRecording(default), 100, null, null),
                         () => tv.PlayVideos(new IPlayableVideo[] { new CameraRecording(default) }, null),
                         tv.RPCA_Replay,
                     })
            {
                // Resetting the direct volume to 1 first makes each play call prove that it sets
                // the TV volume itself.
                player.SetDirectAudioVolume(0, 1f);
                play();
                Assert.Equal(0.5f, player.GetDirectAudioVolume(0));
                Assert.Equal(0.5f, tvSource.volume); // each video as loud as the last
                // The ambient loop must be silent one frame after the video starts and back at 0.8
                // one frame after it stops.
                game.Frames(1);
                Assert.Equal(0f, source.volume);
                player.Stop();
                game.Frames(1);
                Assert.Equal(0.8f, source.volume);
            }
        }
        finally
        {
            player.Stop();
            tvVolume.SetValue(vol0, Handler);
            mute.SetValue(mute0, Handler);
            player.SetDirectAudioVolume(0, 1f);
            UnityEngine.Object.Destroy(tvSource);
            game.Frames(1);
        }
    }

    [Fact]
    public void AltTabScalesListenerVolumeOnceAndRestoresIt()
    {
        var altTab = Get<AltTabVolumeSetting>();
        var before = altTab.Value;
        try
        {
            altTab.SetValue(0.25f, Handler);
            AudioListener.volume = 0.8f;
            // Two focus losses in a row must scale once: 0.8 × 0.25 = 0.2, not 0.05.
            EngineLoop.Focus(false);
            EngineLoop.Focus(false);
            Assert.Equal(0.2f, AudioListener.volume, 0.0001f);
            EngineLoop.Focus(true);
            // Regaining focus restores the volume held before the first loss.
            Assert.Equal(0.8f, AudioListener.volume, 0.0001f);
        }
        finally
        {
            EngineLoop.Focus(true);
            altTab.SetValue(before, Handler);
            AudioListener.volume = 1f;
        }
    }

    [Fact]
    public void VoiceSourcesKeepDopplerZero()
    {
        var source = Me.GetComponentInChildren<PlayerVoiceHandler>().GetComponent<AudioSource>();
        Assert.Equal(0f, source.dopplerLevel);
        // A change to 1 must be undone within one frame.
        source.dopplerLevel = 1f;
        game.Frames(1);
        Assert.Equal(0f, source.dopplerLevel);
    }

    [Fact]
    public void MaxFramerateBurstAppliesOnceWithTheLastValue()
    {
        var fps = Get<MaxFramerateSetting>();
        var before = fps.Value;
        try
        {
            // Let any earlier framerate change settle, then note the rate in force.
            game.Frames(20);
            var applied = Application.targetFrameRate;
            // Three quick changes must be applied together: unchanged 3 frames after the last one,
            // 63 by 18 frames after it.
            fps.SetValue(61, Handler);
            fps.SetValue(62, Handler);
            fps.SetValue(63, Handler);
            game.Frames(3);
            Assert.Equal(applied, Application.targetFrameRate);
            game.Frames(15);
            Assert.Equal(63, Application.targetFrameRate);
            Application.targetFrameRate = -7; // a second apply would write 63 again
            // Still -7 after 15 more frames, so the burst was applied only once.
            game.Frames(15);
            Assert.Equal(-7, Application.targetFrameRate);
        }
        finally
        {
            fps.SetValue(before, Handler);
            // Wait out the delay so the restored value is in force for the next test.
            game.Frames(15);
        }
    }
}
