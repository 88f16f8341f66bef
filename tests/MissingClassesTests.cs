// Issue 13: the classes behind existing settings, through the started plug-in: the extraction machine's progress bar,
// the mouse wheel hotbar and the safe recorder cleanup. The FPS overlay's frame time without a GPU monitor is tested in
// GraphicsHudTests (FpsOverlayShowsFrameRateAndFrameTime), the cancelled folder pick in VideoTests
// (RawClipsFolderIsTheRecordingsDirectoryAndTheButtonsOpenBothFolders).
using System;
using System.Linq;
using CW_NativeOptionsAudioVideo;
using TMPro;
using UnityEngine;
using Xunit;
using Zorro.Settings;
using Object = UnityEngine.Object;

using static Tests.GameUi;

namespace Tests;

[Collection("Game")]
public class MissingClassesTests(GameFixture game)
{

    // The machine extracts a recording of two clips (8 chunks) over frames: the bar on its screen follows the transfer
    // and hides when it ends.
    [Fact]
    public void ExtractionProgressBarOnMachineScreen()
    {
        var machine = Object.FindFirstObjectByType<VideoExtractionMachine>();
        var bar = machine.screen.GetChild(0); // CWMod_ExtractionProgress
        machine.ExtractVideo(new CameraRecording(new VideoHandle(Guid.NewGuid())) { ClipCount = 2 });
        game.Frames(6);

        Assert.True(bar.gameObject.activeSelf);
        Assert.Equal(0.75f, ((RectTransform)bar.GetChild(0)).anchorMax.x, 3);
        Assert.Equal("75%  |  Clips ready: 1  |  Waiting for 1 player(s)", bar.GetComponentInChildren<TMP_Text>().text);

        for (var i = 0; i < 20 && machine.extracting; i++) game.Frames(1);
        Assert.False(machine.extracting);
        Assert.False(bar.gameObject.activeSelf);
    }

    // Wheel down steps 1 -> 2 -> 3 -> 1, wheel up goes back; holding the camera or the sound player pauses it.
    [Fact]
    public void MouseWheelSwitchesSlotsAndPausesOnCameraOrSoundPlayer()
    {
        var inventory = Me.GetComponent<PlayerInventory>();
        var cursor = Cursor.visible;
        Get<MouseWheelHotbarSetting>().SetValue(true, Handler);
        Cursor.visible = false;
        try
        {
            Me.data.selectedItemSlot = 0;
            game.Frames(1);
            foreach (var expected in new[] { 1, 2, 0 })
            {
                Input.SetMouseScroll(-1f);
                game.Frames(1);
                Assert.Equal(expected, Me.data.selectedItemSlot);
            }
            Input.SetMouseScroll(1f);
            game.Frames(1);
            Assert.Equal(2, Me.data.selectedItemSlot);

            foreach (var item in new[] { GameScenes.CameraItem, GameScenes.SoundPlayer })
            {
                inventory.slots[2] = new ItemDescriptor(item, new ItemInstanceData(Guid.NewGuid()));
                game.Frames(1);
                Assert.NotNull(Me.data.currentItem);
                Input.SetMouseScroll(-1f);
                game.Frames(1);
                Assert.Equal(2, Me.data.selectedItemSlot);
            }
        }
        finally
        {
            inventory.slots[2] = default;
            Me.data.selectedItemSlot = 0;
            Cursor.visible = cursor;
            Get<MouseWheelHotbarSetting>().SetValue(false, Handler);
            game.Frames(1);
        }
    }

    private int Count() => game.Log.Split("VideoCamera.StopRecording: referencia nula ignorada").Length - 1;

    // A camera left "recording" without its clip (broken mid-recording): StopRecording and its destruction do not fail
    // while the setting is on; with it off the null reference comes through.
    [Fact]
    public void BrokenCameraStopAndDestroyDoNotThrowWithSafeCleanup()
    {
        var pickup = PickupHandler.CreatePickup(GameScenes.CameraItem.id, null, new Vector3(3f, 1f, 3f), Quaternion.identity);
        var camera = pickup.GetComponent<VideoCamera>();
        try
        {
            camera.recording = true;
            var before = Count();
            camera.StopRecording();
            Assert.Equal(before + 1, Count());

            Get<SafeRecorderCleanupSetting>().SetValue(false, Handler);
            camera.recording = true;
            Assert.Throws<NullReferenceException>(camera.StopRecording);
            Get<SafeRecorderCleanupSetting>().SetValue(true, Handler);

            var swallowed = Count();
            camera.recording = true;
            Object.DestroyImmediate(pickup.gameObject); // OnDestroy stops the recording
            Assert.True(camera == null);
            Assert.Equal(swallowed + 1, Count());
        }
        finally
        {
            Get<SafeRecorderCleanupSetting>().SetValue(true, Handler);
            if (pickup != null) Object.DestroyImmediate(pickup.gameObject);
        }
    }
}
