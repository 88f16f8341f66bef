/*
 * Runs after the settings menu sets up each boolean row and, when the SwitchToggles option is on,
 * gives that row's toggle a SwitchVisual, reusing one left from an earlier setup.
 * ActionButtonSetting rows get push-button mode with their translated label; all other settings
 * get the ON/OFF switch.
 */
using System;
using HarmonyLib;
using Zorro.Settings.UI;

namespace CW_NativeOptionsAudioVideo;

[HarmonyPatch(typeof(BoolSettingUI), nameof(BoolSettingUI.Setup))]
internal static class BoolSettingUiPatch
{
    static void Postfix(BoolSettingUI __instance, Zorro.Settings.Setting setting)
    {
        if (!ModConfig.SwitchToggles.Value || __instance == null) return;
        try
        {
            var toggle = __instance.toggle;
            if (toggle == null) return;
            var existing = toggle.GetComponent<SwitchVisual>();
            var host = existing ?? SwitchVisual.Build(toggle);
            string buttonLabel = setting is ActionButtonSetting action
                ? ModLocale.Tr(action.ButtonLabel)
                : null;
            host.Configure(buttonLabel);
        }
        catch (Exception e)
        {
            NativeOptionsAudioVideoPlugin.Log.LogWarning("Switch UI: " + e.Message);
        }
    }
}
