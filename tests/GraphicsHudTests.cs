// Issue 12: graphics presets and options, field of view and the curved HUD, the FPS overlay and the points guide,
// driven as the game and the user would: settings changed in the game's settings, frames run, menu rows clicked.
// (Item 4, the shoulder flashlight battery badge, is covered by FlashlightTests.)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CurvedUI;
using CW_NativeOptionsAudioVideo;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using Xunit;
using Zorro.Core;
using Zorro.Settings;
using Zorro.Settings.UI;
using Object = UnityEngine.Object;

using static Tests.GameUi;

namespace Tests;

[Collection("Game")]
public class GraphicsHudTests(GameFixture game)
{
    private static UniversalRenderPipelineAsset Urp => (UniversalRenderPipelineAsset)GraphicsSettings.currentRenderPipeline;
    private static Camera Cam => MainCamera.instance.Cam;

    private static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);

    [Fact]
    public void PresetsWriteTheirBundleAndApplyIt()
    {
        var fog = RenderSettings.fog;
        var preset = Get<GraphicsPresetSetting>();
        try
        {
            using (KeepConfig())
            {
                RenderSettings.fog = true;
                preset.SetValue(3, Handler); // Max FPS
                Assert.Equal(3, preset.Value);
                Assert.Equal(0.65f, Get<UrpRenderScaleSetting>().Value); // the menu follows the bundle
                Assert.Equal((0.65f, UpscalingFilterSelection.FSR, 1.1f), (Urp.renderScale, Urp.upscalingFilter, Urp.fsrSharpness));
                Assert.Equal((1, 0, 1), (Urp.msaaSampleCount, QualitySettings.antiAliasing, Urp.maxAdditionalLightsCount));
                Assert.Equal((ShadowQuality.Disable, 0f), (QualitySettings.shadows, Urp.shadowDistance));
                Assert.Equal(1, QualitySettings.globalTextureMipmapLimit);
                Assert.False(RenderSettings.fog);
                Assert.Equal(AntialiasingMode.None, Cam.GetUniversalAdditionalCameraData().antialiasing);

                preset.SetValue(1, Handler); // Original: native shadows come back
                var native = 25f * (1 << Get<ShadowQualitySetting>().Value);
                Assert.Equal((1f, UpscalingFilterSelection.Auto), (Urp.renderScale, Urp.upscalingFilter));
                Assert.Equal((4, 4, 8), (Urp.msaaSampleCount, QualitySettings.antiAliasing, Urp.maxAdditionalLightsCount));
                Assert.Equal((ShadowQuality.All, native), (QualitySettings.shadows, Urp.shadowDistance));
                Assert.Equal(0, QualitySettings.globalTextureMipmapLimit);
                var camData = Cam.GetUniversalAdditionalCameraData();
                Assert.Equal((AntialiasingMode.SubpixelMorphologicalAntiAliasing, AntialiasingQuality.Medium),
                    (camData.antialiasing, camData.antialiasingQuality));
            }
        }
        finally
        {
            RenderSettings.fog = fog;
            game.Frames(15);
        }
    }

    [Fact]
    public void ManualChangesApplyOnALaterFrameAndTurnThePresetToCustom()
    {
        var preset = Get<GraphicsPresetSetting>();
        try
        {
            using (KeepConfig())
            {
                preset.SetValue(2, Handler); // Balanced
                Assert.Equal((0.85f, 4, 0.75f * 25f * (1 << Get<ShadowQualitySetting>().Value)),
                    (Urp.renderScale, Urp.maxAdditionalLightsCount, Urp.shadowDistance));

                Get<UrpRenderScaleSetting>().SetValue(0.7f, Handler);
                Get<MsaaQualitySetting>().SetValue(3, Handler);
                Get<VSyncToggleSetting>().SetValue(true, Handler);
                Get<UrpFsr1EnabledSetting>().SetValue(false, Handler);
                Assert.Equal(0, preset.Value);           // Custom
                Assert.Equal(0.85f, Urp.renderScale);    // not yet: the apply is deferred
                game.Frames(12);                         // 0.2 s
                Assert.Equal((0.7f, 8, 1), (Urp.renderScale, Urp.msaaSampleCount, QualitySettings.vSyncCount));
                Assert.Equal(UpscalingFilterSelection.Auto, Urp.upscalingFilter);
                Assert.Equal(AntialiasingQuality.High, Cam.GetUniversalAdditionalCameraData().antialiasingQuality);
            }
        }
        finally { game.Frames(15); }
    }

    // The game's start (a new GameHandler loads and applies every setting) keeps the saved preset; a hand change after
    // it still turns it to Custom.
    [Fact]
    public void SavedPresetSurvivesTheStartAndAHandChangeStillGivesCustom()
    {
        using var _ = KeepConfig();
        var running = GameHandler.Instance;
        Get<GraphicsPresetSetting>().SetValue(2, Handler); // Balanced
        var restart = new GameObject("GameHandler").AddComponent<GameHandler>();
        try
        {
            Assert.Equal(2, Get<GraphicsPresetSetting>().Value);
            Assert.Equal(2, ModConfig.GraphicsPreset.Value);
            Get<UrpRenderScaleSetting>().SetValue(0.7f, Handler);
            Assert.Equal(0, Get<GraphicsPresetSetting>().Value);
        }
        finally
        {
            foreach (var setting in Field<List<Setting>>(restart.SettingsHandler, "settings")) setting.Dispose();
            typeof(GameHandler).GetProperty(nameof(GameHandler.Instance)).SetValue(null, running);
            Object.Destroy(restart.gameObject);
            game.Frames(15);
        }
    }

    // The game's RenderFeatureHandler.Start clones its high-fidelity feature: without one it is skipped, not thrown.
    [Fact]
    public void RenderFeatureHandlerStartIsSkippedWithoutItsFeature()
    {
        var bare = new GameObject("CameraBare").AddComponent<RenderFeatureHandler>();
        var full = new GameObject("CameraFull").AddComponent<RenderFeatureHandler>();
        var feature = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
        feature.name = "HighFidelity";
        typeof(RenderFeatureHandler).GetField("m_HighFidelity", BindingFlags.Instance | BindingFlags.NonPublic)
            .SetValue(full, feature); // as the scene serialises it
        var stderr = Console.Error;
        var errors = new StringWriter();
        try
        {
            Console.SetError(errors); // where the engine reports exceptions thrown by scripts
            game.Frames(1);
            Console.SetError(stderr);
            Assert.Equal("", errors.ToString());
            Assert.True(Field<ScriptableObject>(bare, "jelly") == null);
            var jelly = Field<ScriptableObject>(full, "jelly");
            Assert.Equal("HighFidelity (jelly)", jelly.name);

            full.gameObject.SetActive(false); // OnDisable runs while the clone exists
            game.Frames(1);
            Assert.True(jelly == null);
        }
        finally
        {
            Console.SetError(stderr);
            Object.Destroy(bare.gameObject);
            Object.Destroy(full.gameObject);
            Object.Destroy(feature);
            game.Frames(1);
        }
    }

    [Fact]
    public void FieldOfViewReachesTheCameraAndScalesTheCurvedHud()
    {
        var helmet = Singleton<UserInterface>.Instance.GetComponentInChildren<CurvedUISettings>(true);
        var line = new GameObject("HudLine", typeof(RectTransform));
        line.transform.SetParent(helmet.transform, false);
        ((RectTransform)line.transform).sizeDelta = new Vector2(800f, 40f);
        var text = line.AddComponent<TextMeshProUGUI>();
        line.AddComponent<CurvedUIVertexEffect>();
        float Depth() => Field<List<UIVertex>>(text, "vertices").Max(v => v.position.z);
        try
        {
            using (KeepConfig())
            {
                text.text = "DAY 1";
                game.Frames(1);
                var vanillaDepth = Depth();
                Assert.True(vanillaDepth > 1f);

                Get<CustomFovSetting>().SetValue(90f, Handler);
                game.Frames(1);
                Assert.Equal(90f, MainCamera.instance.GetFov());
                Assert.Equal(90f, Cam.fieldOfView);

                text.text = "DAY 2"; // the HUD redraws: its curve depth follows tan(35°) / tan(45°)
                game.Frames(1);
                Assert.Equal(vanillaDepth * MathF.Tan(35f * MathF.PI / 180f), Depth(), 3);

                // Back to the base FOV as the FPS badge is built anew into the helmet (after the game re-applied its
                // language): the HUD is redrawn unscaled.
                Handler.GetSetting<LanguageSetting>().ApplyValue();
                Get<CustomFovSetting>().SetValue(70f, Handler);
                Get<ShowFpsHudSetting>().SetValue(true, Handler);
                game.Frames(30);
                Assert.Equal(vanillaDepth, Depth(), 3);
            }
        }
        finally
        {
            Object.Destroy(line);
            game.Frames(2);
        }
        Assert.Equal(70f, Cam.fieldOfView);
    }

    [Fact]
    public void FpsOverlayShowsFrameRateAndFrameTime()
    {
        var header = Part("HelmetUI", "Total");
        try
        {
            using (KeepConfig())
            {
                header.SetActive(false); // no status header shown next to UI_Views: the readout is the overlay pill
                Get<ShowFpsHudSetting>().SetValue(true, Handler);
                game.Frames(30);
                Assert.True(Hud("FpsPanel").activeSelf);
                var readout = Hud("FpsPanel/Text").GetComponent<TMP_Text>();
                Assert.Equal("60 FPS  |  16.7 ms", readout.text); // no GPU sensor here: the frame time
            }
        }
        finally
        {
            header.SetActive(true);
            game.Frames(1);
        }
        Assert.False(Hud("FpsPanel").activeSelf);
    }

    // With the helmet's status header ("Total" above the views) the readout is a badge just above it, and the
    // next-step HUD moves down to make room.
    [Fact]
    public void FpsBadgeSitsAboveTheHelmetStatusHeader()
    {
        var next = Singleton<UserInterface>.Instance.nextStepUI.transform;
        var nextPos = next.localPosition;
        GameObject badge = null;
        try
        {
            using (KeepConfig())
            {
                Get<ShowFpsHudSetting>().SetValue(true, Handler);
                game.Frames(30);
                badge = Part("HelmetUI", "CWMod_HelmetFpsBadge");
                Assert.True(badge.activeSelf);
                Assert.False(Hud("FpsPanel").activeSelf);
                Assert.Equal("60 FPS  |  16.7 ms", Part("HelmetUI", "CWMod_HelmetFpsBadge/Text").GetComponent<TMP_Text>().text);
                // "Total" is left-aligned in a 100-unit row at y 80: text top-left (-50, 130); the pill 252 x 28.
                Assert.Equal(new Vector3(-50f + 126f, 130f + 14f + 6f, 0f), badge.transform.localPosition);
                Assert.Equal(nextPos.y - 42f, next.localPosition.y);
            }
        }
        finally { game.Frames(1); }
        Assert.False(badge.activeSelf);
        Assert.Equal(nextPos, next.localPosition);
    }

    [Fact]
    public void PointsGuideListsMonstersAndActionsAndCloses()
    {
        var menu = Singleton<SettingsMenu>.Instance;
        menu.SelectCategory((SettingCategory)42802);
        var view = menu.rows.OfType<BoolSettingUI>().Single(r => r.setting is ViewPointsGuideAction);
        view.toggle.isOn = true; // the VIEW button

        var backdrop = Part("CWMod_PointsGuideCanvas", "Backdrop");
        Assert.True(backdrop.activeSelf);
        var list = Part("CWMod_PointsGuideCanvas", "Backdrop/Panel/Scroll/Content").GetComponent<TMP_Text>().text;
        var day = SurfaceNetworkHandler.RoomStats.CurrentDay;
        string Views(float score) => BigNumbers.ViewsToString(BigNumbers.GetScoreToViews(score, day));
        var actions = list.IndexOf("PLAYER & ITEM ACTIONS", StringComparison.Ordinal);
        var fire = list.IndexOf($"<b>Fire Monster</b>:  <color=#6EE7B7>10 pts</color>  (~{Views(10f)} views)   <color=#FB923C>[Threat: High · 9]</color>", StringComparison.Ordinal);
        var death = list.IndexOf($"<b>Player Death</b>:  <color=#6EE7B7>10 pts</color>  (~{Views(10f)} views)\n", StringComparison.Ordinal);
        Assert.InRange(fire, 0, actions);   // a monster, with its threat badge
        Assert.True(death > actions);        // a player action, without one
        Assert.Contains("<b>Jello</b>:  <color=#6EE7B7>4 pts</color>", list);

        Part("CWMod_PointsGuideCanvas", "Backdrop/Panel/CloseBtn").GetComponent<Button>().onClick.Invoke();
        Assert.False(backdrop.activeSelf);

        view.toggle.isOn = true;
        Assert.True(backdrop.activeSelf);
        Input.PressKey(KeyCode.Escape);
        game.Frames(1);
        Input.ReleaseKey(KeyCode.Escape);
        Assert.False(backdrop.activeSelf);
    }
}
