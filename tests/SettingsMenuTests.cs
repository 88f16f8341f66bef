// Issue 8: the mod's settings in the game's settings menu: tabs, categories, tooltips, switches, language, reset.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CW_NativeOptionsAudioVideo;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using Xunit;
using Zorro.Core;
using Zorro.Settings;
using Zorro.Settings.UI;

using static Tests.GameUi;

namespace Tests;

[Collection("Game")]
public class SettingsMenuTests(GameFixture game)
{
    /// <summary>
    /// Category values that the mod's two added tabs carry. Tab() finds tabs by matching these
    /// against SettingsTab.category, so they must equal the values the mod gives its Camera and QoL
    /// tabs.
    /// </summary>
    private const SettingCategory Camera = (SettingCategory)42801, QoL = (SettingCategory)42802;

    private static SettingsMenu Menu => Singleton<SettingsMenu>.Instance;
    /// <summary>
    /// Rows belong only to the category shown now. Single throws unless exactly one row holds a T,
    /// so callers click the tab that lists T first.
    /// </summary>
    private static SettingUI Row<T>() => Menu.rows.Single(r => r.setting is T);
    /// <summary>
    /// The cast needs a BoolSettingUI row. Action buttons such as reset and guide are toggle rows
    /// too, and setting isOn on them runs the action.
    /// </summary>
    private static Toggle Toggle<T>() => ((BoolSettingUI)Row<T>()).toggle;
    /// <summary>
    /// Includes inactive children and takes the first text in the row. For the reset action that
    /// text is the setting's shown name.
    /// </summary>
    private static string Label(SettingUI row) => row.GetComponentInChildren<TextMeshProUGUI>(true).text;
    /// <summary>
    /// Invokes the tab button's click listeners directly, the path a mouse click takes, so the menu
    /// switches category and rebuilds its rows.
    /// </summary>
    private static void Click(SettingsTab tab) => tab.GetComponent<Button>().onClick.Invoke();
    private static SettingsTab Tab(SettingCategory c) => Menu.tabs.Single(t => t.category == c);

    // Runs body with the game's language set to choice (ModLocale rechecks it every half second).
    private void WithLanguage(int choice, Action body)
    {
        // The game's own language setting.
        var lang = Handler.GetSetting<LanguageSetting>();
        // Saved so finally can restore it; later tests in the shared collection expect the
        // original language.
        var old = lang.Value;
        lang.SetValue(choice, Handler);
        // Waits 35 frames so ModLocale's half-second recheck has picked the new choice up before
        // body reads any label.
        game.Frames(35);
        try { body(); }
        finally { lang.SetValue(old, Handler); game.Frames(35); }
    }

    [Fact] // job 1
    public void ModSettingsAreListedUnderTheirCategoriesStartFromCfgAndApplyChanges()
    {
        // Maps each setting type to the tab it appeared under. Add throws on a duplicate key, so a
        // setting listed under two tabs also fails here.
        var listed = new Dictionary<Type, SettingCategory>();
        foreach (var tab in Menu.tabs.ToArray())
        {
            // Clicking first makes Menu.rows hold this tab's rows when the next line reads them.
            Click(tab);
            foreach (var r in Menu.rows) listed.Add(r.setting.GetType(), tab.category);
        }
        // Only concrete types marked ContentWarningSettingAttribute in the plug-in's assembly are
        // expected in the menu; abstract bases carry no row.
        var modTypes = typeof(NativeOptionsAudioVideoPlugin).Assembly.GetTypes()
            .Where(t => !t.IsAbstract && t.IsDefined(typeof(ContentWarningSettingAttribute), false)).ToList();
        // Without this, an empty list would pass the All check below without testing anything.
        Assert.NotEmpty(modTypes);
        Assert.All(modTypes, t => Assert.True(listed.ContainsKey(t), t.Name + " is not in the menu"));
        Assert.Equal(SettingCategory.Audio, listed[typeof(MasterVolumeSetting)]);
        Assert.Equal(SettingCategory.Audio, listed[typeof(SmoothVolumeCurvesSetting)]);
        Assert.Equal(SettingCategory.Graphics, listed[typeof(MaxFramerateSetting)]);
        Assert.Equal(SettingCategory.Graphics, listed[typeof(UrpRenderScaleSetting)]);

        // The config entry is written directly, standing for a value loaded from the file. The
        // menu toggle must start from it.
        var entry = ModConfig.SmoothVolumeCurves;
        var old = entry.Value;
        var mixer = GameAudioMixer.Group("Master").audioMixer;
        try
        {
            entry.Value = false; // as read from the .cfg
            Click(Tab(SettingCategory.Audio));
            Assert.False(Toggle<SmoothVolumeCurvesSetting>().isOn);
            // The mixer's master level before the change, kept to compare with the level
            // afterwards.
            mixer.GetFloat("MasterVolume", out var native);

            // Setting isOn fires onValueChanged, as a click would. That handler writes the config
            // entry and re-applies volumes.
            Toggle<SmoothVolumeCurvesSetting>().isOn = true;

            Assert.True(entry.Value);
            mixer.GetFloat("MasterVolume", out var curved); // OnChanged re-applied the game's volumes
            // The curved level must sit more than 1 below the native one. A tiny change would not
            // count as the curve being applied.
            Assert.True(curved < native - 1f, $"{curved} vs {native}");
        }
        finally { entry.Value = old; }
    }

    [Fact] // job 2
    public void CameraAndQolTabsExistAndListTheirSettings()
    {
        Click(Tab(SettingCategory.Audio)); // labels are refreshed on a category change
        Assert.Equal("CAMERA", Tab(Camera).label.text);
        Assert.Equal("QoL", Tab(QoL).label.text);
        Assert.Equal("HOTKEYS", Tab(SettingCategory.Hotkeys).label.text); // the copied tab is left alone

        Click(Tab(Camera));
        // Confirms the click really switched category, not merely that a matching row exists
        // somewhere.
        Assert.Equal(Camera, Menu.currentCategory);
        Assert.Contains(Menu.rows, r => r.setting is CameraFpsSetting);
        Click(Tab(QoL));
        Assert.Contains(Menu.rows, r => r.setting is LobbyInfiniteStaminaSetting);
        // The camera row is gone on the QoL tab, so switching tabs replaces rows rather than
        // adding to them.
        Assert.DoesNotContain(Menu.rows, r => r.setting is CameraFpsSetting);
    }

    [Fact] // job 3
    public void FolderButtonsSitInCameraTabAndGuideAndResetInQol()
    {
        Click(Tab(Camera));
        // Exact type equality rather than is, so a subclass of one of these buttons would not
        // satisfy the check.
        foreach (var t in new[] { typeof(PickVideoSaveFolderSetting), typeof(OpenVideoSaveFolderSetting),
                     typeof(PickClipsFolderSetting), typeof(OpenClipsFolderSetting) })
            Assert.Contains(Menu.rows, r => r.setting.GetType() == t);
        Click(Tab(QoL));
        Assert.Contains(Menu.rows, r => r.setting is ViewPointsGuideAction);
        Assert.Contains(Menu.rows, r => r.setting is ResetAllModSettingsAction);
    }

    [Fact] // job 4
    public void TooltipMarkShowsTextOnHoverWhileShowTooltipsIsOn()
    {
        var show = ModConfig.ShowTooltips;
        var old = show.Value;
        try
        {
            show.Value = true;
            Click(Tab(QoL));
            var row = Row<ResetAllModSettingsAction>();
            // The mark is the one behaviour in the row that handles pointer enter. Single fails if
            // the row has none or several.
            var mark = row.GetComponentsInChildren<MonoBehaviour>().OfType<IPointerEnterHandler>().Single();
            var markGo = ((Component)mark).gameObject;
            Assert.Equal("(?)", markGo.GetComponent<TextMeshProUGUI>().text);

            // Calls the handler directly with fresh event data, standing in for the mouse reaching
            // the mark.
            mark.OnPointerEnter(new PointerEventData(EventSystem.current)); // hover
            var tip = ((IModSettingTooltip)row.setting).Tooltip;
            // While hovered, the tooltip text appears as a text under the mark. After pointer exit
            // it must be gone again.
            Assert.Contains(markGo.GetComponentsInChildren<TextMeshProUGUI>(), t => t.text == tip);
            ((IPointerExitHandler)mark).OnPointerExit(new PointerEventData(EventSystem.current));
            Assert.DoesNotContain(markGo.GetComponentsInChildren<TextMeshProUGUI>(), t => t.text == tip);

            Click(Tab(SettingCategory.Audio)); // the game's own settings have no tooltip
            Assert.DoesNotContain(Row<MasterVolumeSetting>().GetComponentsInChildren<TextMeshProUGUI>(), t => t.text == "(?)");

            // The mark is decided when rows are built, so the QoL tab is clicked again after
            // switching the option off.
            show.Value = false;
            Click(Tab(QoL));
            Assert.DoesNotContain(Row<ResetAllModSettingsAction>().GetComponentsInChildren<TextMeshProUGUI>(), t => t.text == "(?)");
        }
        finally { show.Value = old; }
    }

    [Fact] // job 5
    public void ActionButtonNameAndTooltipAreTranslated() => WithLanguage(2, () =>
    {
        Click(Tab(QoL));
        var row = Row<ResetAllModSettingsAction>();
        Assert.Equal("Сбросить все настройки мода", Label(row));
        Assert.StartsWith("Мгновенно сбрасывает", ((IModSettingTooltip)row.setting).Tooltip);
    });

    [Fact] // job 6
    public void SwitchTogglesAndTranslatedButtonLabels()
    {
        var sw = ModConfig.SwitchToggles;
        var old = sw.Value;
        // Reads the caption of the SwitchVisual on T's toggle. It throws if the toggle has no
        // SwitchVisual.
        string Button<T>() => Toggle<T>().GetComponent<SwitchVisual>().Label.text;
        try
        {
            // Choice 1 gives Spanish labels, so the button captions are checked in Spanish.
            WithLanguage(1, () =>
            {
                sw.Value = true;
                Click(Tab(SettingCategory.Audio));
                var plain = Toggle<MuteAmbientOnTvSetting>().GetComponent<SwitchVisual>();
                Assert.NotNull(plain);
                Assert.Null(plain.ButtonLabel); // an ON/OFF switch, not a button
                Assert.Equal("ABRIR", Button<OpenRadioFolderSetting>());
                Assert.Equal("RECARGAR", Button<ReloadCustomAudioSetting>());
                Click(Tab(Camera));
                Assert.Equal("ELEGIR", Button<PickVideoSaveFolderSetting>());
                Click(Tab(QoL));
                Assert.Equal("VER", Button<ViewPointsGuideAction>());
                Assert.Equal("RESTAURAR", Button<ResetAllModSettingsAction>());

                sw.Value = false;
                Click(Tab(SettingCategory.Audio));
                // Once switches are off, rebuilt rows carry no SwitchVisual at all; the Audio tab
                // is clicked again so they are rebuilt.
                Assert.Null(Toggle<MuteAmbientOnTvSetting>().GetComponent<SwitchVisual>());
            });
        }
        finally { sw.Value = old; }
    }

    [Theory] // job 7: the game's language choice wins; with no usable choice, the system language
    [InlineData(0, SystemLanguage.Spanish, "CAMERA")]
    [InlineData(1, SystemLanguage.English, "CÁMARA")]
    [InlineData(2, SystemLanguage.English, "КАМЕРА")]
    [InlineData(9, SystemLanguage.Russian, "КАМЕРА")]
    public void LabelsFollowTheGameLanguage(int choice, SystemLanguage system, string cameraTab)
    {
        var oldSystem = Application.systemLanguage;
        // The system language only decides when the game's choice is unusable (choice 9 here). It
        // is restored in finally.
        Application.systemLanguage = system;
        try
        {
            WithLanguage(choice, () =>
            {
                Click(Tab(SettingCategory.Audio));
                // The Camera tab's label is read after the Audio click, once labels have been
                // refreshed for the current language.
                Assert.Equal(cameraTab, Tab(Camera).label.text);
            });
        }
        finally { Application.systemLanguage = oldSystem; }
    }

    [Fact] // job 8
    public void ResetPutsEveryEntryBackToDefaultSavesAndReturnsToQol()
    {
        var plugin = NativeOptionsAudioVideoPlugin.Instance;
        // A snapshot of every config entry with its boxed value. Writing them back in finally
        // restores the state for later tests.
        var before = plugin.Config.Select(kv => (entry: kv.Value, value: kv.Value.BoxedValue)).ToList();
        var urp = (UniversalRenderPipelineAsset)GraphicsSettings.currentRenderPipeline;
        try
        {
            // Moves the entry off its default so the reset has something to undo.
            ModConfig.LobbyInfiniteStamina.Value = !(bool)ModConfig.LobbyInfiniteStamina.DefaultValue;
            // Render scale is changed through the game's setting; the 15 frames let it reach the
            // pipeline asset before it is checked.
            Handler.GetSetting<UrpRenderScaleSetting>().SetValue(0.6f, Handler);
            game.Frames(15);
            Assert.Equal(0.6f, urp.renderScale, 3);
            Click(Tab(QoL));
            // Kept so the test can show that the reset rebuilt the QoL rows instead of leaving
            // this old row in place.
            var staleRow = Row<LobbyInfiniteStaminaSetting>();

            Toggle<ResetAllModSettingsAction>().isOn = true; // the RESET button

            // One press must bring every entry back to its default.
            Assert.All(plugin.Config, kv => Assert.Equal(kv.Value.DefaultValue, kv.Value.BoxedValue));
            var cfg = File.ReadAllText(game.ConfigPath);
            // Each key must be saved as "key = value" with invariant formatting, so a fractional
            // default is written with a dot whatever the machine's locale.
            Assert.All(plugin.Config, kv => Assert.Contains(
                $"{kv.Key.Key} = {Convert.ToString(kv.Value.DefaultValue, CultureInfo.InvariantCulture)}", cfg));
            Assert.Equal(0.85f, urp.renderScale, 3); // live state re-applied
            // After the reset the menu stays on QoL, and the fresh toggle shows the default rather
            // than the old value.
            Assert.Equal(QoL, Menu.currentCategory);
            Assert.NotSame(staleRow, Row<LobbyInfiniteStaminaSetting>());
            Assert.Equal((bool)ModConfig.LobbyInfiniteStamina.DefaultValue, Toggle<LobbyInfiniteStaminaSetting>().isOn);
        }
        finally
        {
            foreach (var (entry, value) in before) entry.BoxedValue = value;
            game.Frames(15);
        }
    }
}
