// Issue 7: Deferred coalesces the .cfg save, the Max FPS apply and the graphics apply of the started plug-in.
using System;
using System.IO;
using System.Reflection;
using CW_NativeOptionsAudioVideo;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;
using Zorro.Core;
using Zorro.Settings;
using Zorro.Settings.UI;

using static Tests.GameUi;

namespace Tests;

/// <summary>
/// Tests in the "Game" collection share one GameFixture, received through the primary constructor,
/// and xUnit does not run them in parallel with each other, so the frame counts here are not
/// disturbed by other tests.
/// </summary>
[Collection("Game")]
public class DeferredTests(GameFixture game)
{
    /// <summary>
    /// Stamping the .cfg with this far-past time lets any later save be seen as a newer write time.
    /// </summary>
    private static readonly DateTime Old = new(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// The one-day margin means only a real write after the stamp counts, not a nearby time.
    /// </summary>
    private bool CfgWritten => File.GetLastWriteTimeUtc(game.ConfigPath) > Old.AddDays(1);

    // The engine sends OnApplicationQuit by name; only the plug-in's behaviour gets it, so the shared boot stays up.
    private static void QuitMessageToPlugin() =>
        typeof(NativeOptionsAudioVideoPlugin).GetMethod("OnApplicationQuit", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(NativeOptionsAudioVideoPlugin.Instance, null);

    [Fact]
    public void MenuChangeReachesCfgOnceAfterTheDelayAndAtQuit()
    {
        var menu = Singleton<SettingsMenu>.Instance;
        menu.SelectCategory(SettingCategory.Audio);
        // The Audio category must be selected first so its rows, including the mute-on-TV toggle,
        // exist in menu.rows.
        var toggle = ((BoolSettingUI)menu.rows.Find(r => r.setting is MuteAmbientOnTvSetting)).toggle;
        var start = toggle.isOn;
        game.Frames(40); // lets any earlier save go out
        // From here, CfgWritten turns true only when the plug-in saves again.
        File.SetLastWriteTimeUtc(game.ConfigPath, Old);
        try
        {
            toggle.isOn = !start;
            game.Frames(20);
            // Twenty frames after a change the file is still untouched, so the save is deferred
            // and not written at once.
            Assert.False(CfgWritten);
            toggle.isOn = start; // a second change pushes the save back
            game.Frames(20);
            // Forty frames have passed since the first change but only twenty since the second, so
            // each change restarts the delay.
            Assert.False(CfgWritten);
            game.Frames(20);
            Assert.True(CfgWritten);
            // The saved value is the last one, start, so the two changes went out as a single
            // save.
            Assert.Contains($"MuteAmbientOnTv = {start}", File.ReadAllText(game.ConfigPath));
            File.SetLastWriteTimeUtc(game.ConfigPath, Old);
            game.Frames(40);
            // With the file stamped again, forty quiet frames bring no second write, so no save
            // was left pending.
            Assert.False(CfgWritten); // written once

            toggle.isOn = !start;
            QuitMessageToPlugin();
            // The file is read right after the quit message, with no frames run, so the pending
            // save is written during the quit call itself.
            Assert.Contains($"MuteAmbientOnTv = {!start}", File.ReadAllText(game.ConfigPath));
        }
        finally { toggle.isOn = start; }
        game.Frames(40); // the plug-in still saves after the quit message
        Assert.Contains($"MuteAmbientOnTv = {start}", File.ReadAllText(game.ConfigPath));
    }

    [Fact]
    public void QuickMaxFpsAppliesReachTheGameOnceWithTheLastValue()
    {
        var fps = Handler.GetSetting<MaxFramerateSetting>();
        var old = fps.Value;
        // Fifteen frames let any earlier deferred apply finish, so before is the settled frame
        // rate.
        game.Frames(15);
        var before = Application.targetFrameRate;
        try
        {
            foreach (var v in new[] { 60, 75, 90 })
            {
                fps.SetValue(v, Handler); // slider events
                game.Frames(2);
                // Two frames after each slider change, the engine's frame rate is unchanged, so
                // the applies are still waiting.
                Assert.Equal(before, Application.targetFrameRate);
            }
            game.Frames(15);
            Assert.Equal(90, Application.targetFrameRate);
            // A value that no setting would produce shows whether the plug-in applies the setting
            // a second time.
            Application.targetFrameRate = -7;
            game.Frames(15);
            Assert.Equal(-7, Application.targetFrameRate); // not applied again
        }
        finally { fps.SetValue(old, Handler); game.Frames(15); }
    }

    [Fact]
    public void GraphicsChangeReachesTheRenderPipelineOnALaterFrame()
    {
        var scale = Handler.GetSetting<UrpRenderScaleSetting>();
        var old = scale.Value;
        // The cast needs URP to be the active pipeline, and the test reads renderScale from that
        // asset.
        var urp = (UniversalRenderPipelineAsset)GraphicsSettings.currentRenderPipeline;
        try
        {
            scale.SetValue(0.6f, Handler);
            // Checked to three decimal places: SetValue alone does not reach the pipeline asset.
            Assert.NotEqual(0.6f, urp.renderScale, 3);
            game.Frames(15);
            Assert.Equal(0.6f, urp.renderScale, 3);
        }
        finally { scale.SetValue(old, Handler); game.Frames(15); }
    }
}
