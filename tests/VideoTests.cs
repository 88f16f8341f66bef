// Issue 11: video recording, saving and score, driven as the game and the user would: settings changed in the
// game's settings, cameras made and recording through VideoCamera, saves at the TV through CameraRecording,
// scenes left and loaded, uploads played through UploadCompleteState.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using CW_NativeOptionsAudioVideo;
using Example;
using Photon.Pun;
using TMPro;
using UnityEngine;
using Video;
using Xunit;
using Zorro.Core;
using Zorro.Recorder;
using Zorro.Settings;
using Object = UnityEngine.Object;

using static Tests.GameUi;

namespace Tests;

[Collection("Game")]
public class VideoTests(GameFixture game)
{
    /// <summary>
    /// Reads a private instance field by name. A wrong name makes GetField return null and the
    /// GetValue call throw, so the test fails loudly.
    /// </summary>
    private static object Field(object o, string name) =>
        o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);

    [Fact]
    public void FpsResolutionAndQualityReachRecorderEncoderAndCameras()
    {
        // Scope redirects the clip and save folders and snapshots config and room state. The using
        // disposes it at method end, after the finally.
        using var s = new Scope();
        var idle = NewCamera();
        var busy = NewCamera();
        var clip = new Clip(new VideoHandle(Guid.NewGuid()));
        try
        {
            // busy starts recording before the settings change, to show that a running recording
            // keeps its texture.
            busy.StartRecording(new Clip(new VideoHandle(Guid.NewGuid())));
            Get<CameraFpsSetting>().SetValue(30f, Handler);
            Get<CameraQualitySetting>().SetValue(1, Handler);
            Get<CameraResolutionSetting>().SetValue(2, Handler); // 640p
            Assert.Equal(640, idle.GetComponent<Camera>().targetTexture.width);
            Assert.Equal(420, busy.GetComponent<Camera>().targetTexture.width); // recording: left alone

            idle.StartRecording(clip);
            // StartRecording made this recorder after the settings were set, so it must carry the
            // new fps and resolution.
            var recorder = clip.GetRecorder();
            var c = recorder.Encoder.Config;
            // frameTime is the reciprocal of fps: 30 gives 1/30 ≈ 0.03333, compared to 5 decimals.
            Assert.Equal(1f / 30f, (float)Field(recorder, "frameTime"), 5);
            Assert.Equal(30, recorder.Encoder.Framerate);
            // The encoder gets the chosen width, height and fps. Its maximum keyframe distance
            // here is 60, twice the 30 fps.
            Assert.Equal((640u, 640u, (byte)30, 60), (c.width, c.height, c.fps, c.kf_max_dist));
            // Exact bitrate and quantizer bounds expected for quality choice 1.
            Assert.Equal((800, 14, 38), (c.target_bitrate, c.min_quantizer, c.max_quantizer));
            // The game's render texture width constant follows the resolution too, not only the
            // camera textures.
            Assert.Equal(640, RecordingConstants.VIDEO_RENDER_TEXTURE_WIDTH);

            // Cleared so that the check below sees only a modal raised by this change.
            Modal.LastTitle = null;
            Get<CameraResolutionSetting>().SetValue(3, Handler); // 720p with the settings menu open, in a room
            // The warning depends on being in a room. Checking it separately shows which condition
            // failed.
            Assert.True(PhotonNetwork.InRoom);
            Assert.Equal("Multiplayer Recording Warning", Modal.LastTitle);
        }
        finally
        {
            // Removes both cameras at once rather than at frame end.
            Object.DestroyImmediate(idle.gameObject);
            Object.DestroyImmediate(busy.gameObject);
        }
    }

    [Fact]
    public void RecordMicAndBeepIntervalReachTheCameraOnRecording()
    {
        using var s = new Scope();
        var cam = NewCamera();
        var clip = new Clip(new VideoHandle(Guid.NewGuid()));
        try
        {
            // Microphone off and a 2.5 interval are set before recording starts, because the
            // camera takes them when recording begins.
            Get<CameraMicRecordingSetting>().SetValue(false, Handler);
            Get<CameraBeepIntervalSetting>().SetValue(2.5f, Handler);
            cam.StartRecording(clip);
            Assert.False(clip.GetRecorder().m_recordMicrophone);
            // bleepInterval is private to the camera, so it is read by reflection.
            Assert.Equal(2.5f, (float)Field(cam, "bleepInterval"));
        }
        finally { Object.DestroyImmediate(cam.gameObject); }
    }

    [Fact]
    public void SavingAtTheTvUsesTheCustomFolderOrItsFallbacksAndTheModalNamesIt()
    {
        using var s = new Scope();
        // The fallback save folder is resolved under HOME, which is pointed at the temp root
        // below. The old value is restored in finally.
        var home = Environment.GetEnvironmentVariable("HOME");
        try
        {
            Get<UseCustomVideoSaveFolderSetting>().SetValue(true, Handler);
            Get<TimestampVideoNamesSetting>().SetValue(true, Handler);
            // Record returns a finished recording, so it can be saved at once, as at the TV.
            var rec = Record();
            Assert.True(rec.SaveToDesktop(out var name));
            // The game's own modal text; the mod replaces the body with the folder name, as
            // asserted below.
            Modal.Show("Video Saved", "Saved to your desktop", new[] { new ModalOption("OK") });
            // With timestamps on, the name is CW_ then year-month-day, an underscore,
            // hour-minute-second, and .webm.
            Assert.Matches(@"^CW_\d{4}-\d\d-\d\d_\d\d-\d\d-\d\d\.webm$", name);
            Assert.True(File.Exists(Path.Combine(s.Saved, name)));
            Assert.Equal($"Video saved in 'Saved':\n{name}", Modal.LastBody);

            // Without a folder set: Videos/Content Warning; with the option off: the game's own save.
            Environment.SetEnvironmentVariable("HOME", s.Root);
            // A Videos folder in the fake home lets the fallback pick Videos/Content Warning when
            // no save folder is set.
            Directory.CreateDirectory(Path.Combine(s.Root, "Videos"));
            // An empty folder value means no custom folder is set.
            ModConfig.VideoSaveFolder.Value = "";
            Get<TimestampVideoNamesSetting>().SetValue(false, Handler);
            // Without timestamps, the expected name is the game's pattern built from the handle's
            // short id.
            var vanillaName = "content_warning_" + rec.videoHandle.id.ToShortString() + ".webm";
            Assert.True(rec.SaveToDesktop(out name));
            Modal.Show("Video Saved", "Saved to your desktop", new[] { new ModalOption("OK") });
            Assert.Equal(vanillaName, name);
            Assert.True(File.Exists(Path.Combine(s.Root, "Videos", "Content Warning", name)));
            Assert.Equal($"Video saved in 'Content Warning':\n{name}", Modal.LastBody);

            // With the option off, the file lands straight in HOME and the modal keeps the game's
            // own text.
            Get<UseCustomVideoSaveFolderSetting>().SetValue(false, Handler);
            Assert.True(rec.SaveToDesktop(out name));
            Modal.Show("Video Saved", "Saved to your desktop", new[] { new ModalOption("OK") });
            Assert.True(File.Exists(Path.Combine(s.Root, vanillaName)));
            Assert.Equal("Saved to your desktop", Modal.LastBody);
        }
        finally { Environment.SetEnvironmentVariable("HOME", home); }
    }

    [Fact]
    public void RawClipsFolderIsTheRecordingsDirectoryAndTheButtonsOpenBothFolders()
    {
        using var s = new Scope();
        Get<UseCustomClipsFolderSetting>().SetValue(true, Handler);
        // Custom folder on gives Scope's TempClips. Off gives TempRecordings under
        // persistentDataPath.
        Assert.Equal(s.Clips, RecordingsHandler.GetDirectory());
        Get<UseCustomClipsFolderSetting>().SetValue(false, Handler);
        Assert.Equal(Path.Combine(Application.persistentDataPath, "TempRecordings"), RecordingsHandler.GetDirectory());

        Get<OpenClipsFolderSetting>().SetValue(true, Handler);
        // OpenedURLs records every opened URL, so the last entry is the one this button opened, as
        // a file URI.
        Assert.Equal(new Uri(s.Clips).AbsoluteUri, Application.OpenedURLs.Last());
        Get<OpenVideoSaveFolderSetting>().SetValue(true, Handler);
        Assert.Equal(new Uri(s.Saved).AbsoluteUri, Application.OpenedURLs.Last());

        Get<PickClipsFolderSetting>().SetValue(true, Handler); // the picker is cancelled here
        // A cancelled picker leaves the clips folder setting unchanged.
        Assert.Equal(s.Clips, ModConfig.ClipsFolder.Value);
    }

    // With Keep Clips on Exit, OPEN shows the archive once leaving has emptied the staging folder, else the staging one.
    [Fact]
    public void OpenClipsShowsTheKeptArchiveWhileNoClipIsStaged()
    {
        using var s = new Scope();
        Get<KeepClipsOnExitSetting>().SetValue(true, Handler);
        Record();
        try
        {
            // Leaving for the main menu moves staged clips into TempClips_Kept under the root.
            // That move runs in the background, hence the wait.
            HostBoot.LoadScene("MainMenu");
            Assert.True(WaitEmpty(s.Clips));
            Get<OpenClipsFolderSetting>().SetValue(true, Handler);
            Assert.Equal(new Uri(Path.Combine(s.Root, "TempClips_Kept")).AbsoluteUri, Application.OpenedURLs.Last());
        }
        finally { HostBoot.LoadScene("SurfaceScene"); }
        // Back on the surface, a new clip is staged, so OPEN goes back to the staging folder.
        Record();
        Get<OpenClipsFolderSetting>().SetValue(true, Handler);
        Assert.Equal(new Uri(s.Clips).AbsoluteUri, Application.OpenedURLs.Last());
    }

    [Fact]
    public void LeavingOrQuittingArchivesClipsWhenKeptElseDeletesThem()
    {
        using var s = new Scope();
        var kept = Path.Combine(s.Root, "TempClips_Kept");
        for (var i = 1; i <= 4; i++)
        {
            // Four old archive folders dated 1 to 4 days back, so old4 is the oldest and the first
            // to be pruned.
            var old = Directory.CreateDirectory(Path.Combine(kept, "old" + i)).FullName;
            Directory.SetLastWriteTime(old, DateTime.Now.AddDays(-i));
        }
        Get<KeepClipsOnExitSetting>().SetValue(true, Handler);
        // Two clips are staged before leaving, so the archive gains two new folders.
        var a = Record();
        var b = Record();
        try
        {
            HostBoot.LoadScene("MainMenu");
            Assert.True(WaitEmpty(s.Clips));
            Assert.True(Until(() => !Directory.Exists(Path.Combine(kept, "old4")))); // pruned after the moves
            var names = Directory.GetDirectories(kept).Select(Path.GetFileName).ToArray();
            Assert.Equal(5, names.Length); // the 2 new ones and the 3 newest old ones
            Assert.DoesNotContain("old4", names);
            // Each new archive folder name ends with an underscore and the first 8 characters of
            // its video id.
            Assert.Contains(names, n => n.EndsWith("_" + a.videoHandle.id.ToString()[..8]));
            Assert.Contains(names, n => n.EndsWith("_" + b.videoHandle.id.ToString()[..8]));
        }
        finally { HostBoot.LoadScene("SurfaceScene"); }

        // With Keep Clips off, quitting empties the staging folder without archiving, so the
        // archive still holds 5 folders.
        Get<KeepClipsOnExitSetting>().SetValue(false, Handler);
        Record();
        EngineLoop.Quit();
        Assert.True(WaitEmpty(s.Clips));
        Assert.Equal(5, Directory.GetDirectories(kept).Length);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void LostCamerasComeBackOnTheLastEveningAndPlayWithoutScore(bool shopOpen)
    {
        using var s = new Scope();
        var stats = SurfaceNetworkHandler.RoomStats;
        // The lobby's persistent objects, the box that tapes are stored in, read through its
        // private list.
        var persistent = (System.Collections.Generic.List<PersistentObjectInfo>)Field(
            RetrievableSingleton<PersistentObjectsHolder>.Instance, "m_PersistentObjects");
        Player.localPlayer.TryGetInventory(out var inventory);
        // Clone copies the slot array, so later inventory changes leave the saved copy intact. The
        // list is copied by ToArray.
        var (slots, stored) = ((ItemDescriptor[])inventory.slots.Clone(), persistent.ToArray());
        var shop = ShopHandler.Instance;
        var before = Object.FindObjectsByType<Pickup>(FindObjectsSortMode.None);
        try
        {
            Get<RecoverCameraLastDaySetting>().SetValue(true, Handler);
            Get<RecoverCameraCountsScoreSetting>().SetValue(false, Handler);
            Get<RecoverCameraGivesMoneySetting>().SetValue(true, Handler);
            // Record's argument dates each clip that many minutes back: 5 here, then 9, 2 and 1
            // below.
            var inBox = Record(5); // in the lobby's persistent box
            var carried = Record(); // in the player's inventory: not lost
            // Per the expected result, this oldest loose clip (9 minutes) is not among those that
            // come back. The carried one is not lost.
            var oldest = Record(9);
            var mid = Record(2);
            var newest = Record(1);
            persistent.Add(new PersistentObjectInfo(GameScenes.CameraItem, Tape(inBox)));
            inventory.TryAddItem(new ItemDescriptor(GameScenes.CameraItem, Tape(carried)));
            stats.IsQuotaDay = true;
            // Only the day number differs between the two cases.
            stats.CurrentDay = shopOpen ? 91 : 92;
            TimeOfDayHandler.TimeOfDay = TimeOfDay.Evening;
            // With no shop instance, no drone can deliver, and the DroneBox check below expects
            // none.
            if (!shopOpen) ShopHandler.Instance = null;

            SurfaceNetworkHandler.Instance.CheckIfCameraIsPresent(true); // as the game checks on the evening
            // 240 frames for the recovery and any drone delivery to finish.
            game.Frames(240);

            // The private instanceData of each new pickup, reduced to those holding a video and
            // then to that video's id.
            var back = Object.FindObjectsByType<Pickup>(FindObjectsSortMode.None).Except(before)
                .Select(p => (ItemInstanceData)Field(p, "instanceData"))
                .Where(d => d.TryGetEntry(out VideoInfoEntry _))
                .Select(d => { d.TryGetEntry(out VideoInfoEntry e); return e.videoID.id; }).ToArray();
            // Both sides are sorted, so the order in which tapes return does not matter.
            Assert.Equal(new[] { inBox, mid, newest }.Select(r => r.videoHandle.id).OrderBy(g => g),
                back.OrderBy(g => g));
            Assert.Equal(shopOpen, Object.FindObjectsByType<DroneBox>(FindObjectsSortMode.None).Length > 0);

            var (quota, money) = (stats.CurrentQuota, stats.Money);
            // With score counting off and money on, playing a recovered tape leaves quota
            // unchanged and adds the 50 to money.
            Object.FindFirstObjectByType<UploadCompleteState>().PlayVideo(inBox, 100, 1000, 50, new Comment[0]);
            Assert.Equal((quota, money + 50), (stats.CurrentQuota, stats.Money));

            // The next quota evening with four tapes in the box: the newest three come back, the oldest stays in the box.
            var box = new[] { Record(3), Record(4), Record(6), Record(8) }
                .Select(r => new PersistentObjectInfo(GameScenes.CameraItem, Tape(r))).ToArray();
            // Four tapes dated 3, 4, 6 and 8 minutes back; box[3] is the oldest.
            persistent.AddRange(box);
            stats.CurrentDay += 2;
            SurfaceNetworkHandler.Instance.CheckIfCameraIsPresent(true);
            game.Frames(240);
            // Except(stored) leaves only tapes this test added that are still in the box. Only the
            // 8-minute tape remains.
            Assert.Equal(new[] { box[3] }, persistent.Except(stored));
        }
        finally
        {
            // Restores the shop first, since the false case cleared it. The inventory, box, new
            // pickups and drone boxes follow.
            ShopHandler.Instance = shop;
            inventory.slots = slots;
            persistent.Clear();
            persistent.AddRange(stored);
            foreach (var p in Object.FindObjectsByType<Pickup>(FindObjectsSortMode.None).Except(before))
                Object.DestroyImmediate(p.gameObject);
            foreach (var d in Object.FindObjectsByType<DroneBox>(FindObjectsSortMode.None)) Object.DestroyImmediate(d.gameObject);
        }
    }

    [Fact]
    public void UploadScreenAndViewsHudShowTheRealScoreAndPracticeModeAddsNone()
    {
        using var s = new Scope();
        var stats = SurfaceNetworkHandler.RoomStats;
        var state = Object.FindFirstObjectByType<UploadCompleteState>();
        var tv = Object.FindFirstObjectByType<UploadCompleteUI>().GetComponentInChildren<TextMeshProUGUI>();
        Get<ShowRealScoreSetting>().SetValue(true, Handler);
        Get<PracticeModeNoScoreSetting>().SetValue(false, Handler);
        var rec = Record();
        var quota = stats.CurrentQuota;

        // The TV text shows 3000 as "3K" and the 120 as score, and the quota grows by the same
        // 120.
        state.PlayVideo(rec, 120, 3000, 40, new Comment[0]);
        Assert.Equal("3K (120 Score)", tv.text);
        Assert.Equal(quota + 120, stats.CurrentQuota);
        // One frame lets the views HUD refresh before its text is read.
        game.Frames(1);
        var hud = Object.FindFirstObjectByType<UI_Views>().GetComponent<TextMeshProUGUI>();
        Assert.Contains($"({stats.CurrentQuota}/{stats.QuotaToReach} Score)", hud.text);

        Get<PracticeModeNoScoreSetting>().SetValue(true, Handler);
        var money = stats.Money;
        state.PlayVideo(rec, 120, 3000, 40, new Comment[0]);
        // With practice mode on, the second play adds no quota but still adds the 40 to money.
        Assert.Equal((quota + 120, money + 40), (stats.CurrentQuota, stats.Money));
    }

    [Fact]
    public void DealProgressIsKeptAfterAReload()
    {
        // A deal loaded from the save has its progress but not its running total.
        var jackass = new NetworkJackass_4 { ProgressInt = 55 };
        // The loaded progress is 55, and the new damage of 10 is added to it, giving 65 rather
        // than 10.
        jackass.ReviewUploadContent(new ContentBuffer { damage = 10f });
        Assert.Equal(65, jackass.ProgressInt);

        var longClip = new NetworkLongClip_6 { ProgressInt = 2000 };
        // Likewise 2000 loaded plus 500 views gives 2500.
        longClip.ReviewUploadContent(new ContentBuffer { views = 500 });
        Assert.Equal(2500, longClip.ProgressInt);
    }

    private static VideoCamera NewCamera() => new GameObject("Camera").AddComponent<VideoCamera>();

    // A video recorded by a camera (one clip), its clip file dated minutesAgo.
    private CameraRecording Record(int minutesAgo = 0)
    {
        var cam = NewCamera();
        var clip = new Clip(new VideoHandle(Guid.NewGuid()));
        // Two frames of recording give the clip a file on disk before stopping.
        cam.StartRecording(clip);
        game.Frames(2);
        cam.StopRecording();
        Object.DestroyImmediate(cam.gameObject);
        // Dates the clip file minutesAgo back, for example 5 makes it five minutes old. The
        // recovery and archive tests order clips by this date.
        File.SetLastWriteTime(clip.GetRecorder().OutputFile, DateTime.Now.AddMinutes(-minutesAgo));
        // The finished recording must be known to RecordingsHandler, or the test fails here.
        Assert.True(RecordingsHandler.TryGetRecording(clip.videoHandle, out var rec));
        return rec;
    }

    // The data of a camera item holding the video.
    private static ItemInstanceData Tape(CameraRecording rec)
    {
        var data = new ItemInstanceData(Guid.NewGuid());
        // A camera item's data pointing at the recording, with 40 s of tape left.
        data.AddDataEntry(new VideoInfoEntry { videoID = rec.videoHandle, timeLeft = 40f });
        return data;
    }

    // The background cleanup has emptied the folder.
    // The clean-up runs on a background task: waits up to 5 s for it to get there.
    private static bool Until(Func<bool> done)
    {
        // Up to 100 checks 50 ms apart, about 5 s. The final check decides the result once the
        // loop ends.
        for (var i = 0; i < 100 && !done(); i++) System.Threading.Thread.Sleep(50);
        return done();
    }

    /// <summary>
    /// True once the folder holds neither files nor subfolders.
    /// </summary>
    private static bool WaitEmpty(string dir) => Until(() => !Directory.EnumerateFileSystemEntries(dir).Any());

    // Clips and saved videos in a temp folder; the config, the room stats and the time of day put back after.
    private sealed class Scope : IDisposable
    {
        /// <summary>
        /// A unique temp folder for each Scope, so parallel or leftover runs do not share files.
        /// </summary>
        public readonly string Root = Directory.CreateTempSubdirectory("cw-video-").FullName;
        public string Clips => Path.Combine(Root, "TempClips");
        public string Saved => Path.Combine(Root, "Saved");
        private readonly (BepInEx.Configuration.ConfigEntryBase, object)[] _config;
        private readonly RoomStatsHolder _stats = SurfaceNetworkHandler.RoomStats;
        private readonly (bool, int, int, int) _saved;
        private readonly TimeOfDay _time = TimeOfDayHandler.TimeOfDay;

        public Scope()
        {
            // Snapshotted before the overrides below, so Dispose puts back the values from before
            // the test.
            _config = NativeOptionsAudioVideoPlugin.Instance.Config.Select(kv => (kv.Value, kv.Value.BoxedValue)).ToArray();
            _saved = (_stats.IsQuotaDay, _stats.CurrentDay, _stats.CurrentQuota, _stats.Money);
            ModConfig.UseCustomClipsFolder.Value = true;
            ModConfig.ClipsFolder.Value = Clips;
            ModConfig.VideoSaveFolder.Value = Saved;
        }

        public void Dispose()
        {
            // A second pass puts back any entry that was changed again while another one was being
            // restored; entries already equal are skipped.
            for (var pass = 0; pass < 2; pass++)
                foreach (var (entry, value) in _config)
                    if (!Equals(entry.BoxedValue, value)) entry.BoxedValue = value;
            (_stats.IsQuotaDay, _stats.CurrentDay, _stats.CurrentQuota, _stats.Money) = _saved;
            TimeOfDayHandler.TimeOfDay = _time;
            // Only an IOException on deletion is ignored.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
