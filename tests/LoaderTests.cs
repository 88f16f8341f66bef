// Issue 3: a change made in the game's settings menu is kept in the plug-in's .cfg and read back at the next start.
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using CW_NativeOptionsAudioVideo;
using Xunit;
using Zorro.Core;
using Zorro.Settings;
using Zorro.Settings.UI;

namespace Tests;

[Collection("Game")]
public class LoaderTests(GameFixture game)
{
    [Fact]
    public void MenuChangeIsSavedToCfgAndReadBack()
    {
        var menu = Singleton<SettingsMenu>.Instance;
        menu.SelectCategory(SettingCategory.Audio);
        var row = menu.rows.OfType<BoolSettingUI>().Single(r => r.setting is MicSoftLimiterSetting);
        var wanted = !row.toggle.isOn;

        row.toggle.isOn = wanted; // as a click: the row's listener sets, saves and applies the setting
        game.Frames(60);          // past Deferred's save delay

        Assert.Contains($"MicSoftLimiter = {wanted}", File.ReadAllText(game.ConfigPath));
        var nextStart = new ConfigFile(game.ConfigPath, false);
        Assert.Equal(wanted, nextStart.Bind("Audio", "MicSoftLimiter", !wanted, "").Value);
    }
}
