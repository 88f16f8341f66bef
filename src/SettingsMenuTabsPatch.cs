/*
 * Puts the mod's own tabs, CAMERA (ModSettingCategory.Video, 42801) and QoL (42802), into the game's
 * settings menu next to its own tabs. Each is a copy of the game's last tab, so it looks and
 * behaves like the others: selecting it lists the settings of that category. Added when the menu
 * builds its tabs (Awake) and, for a menu built before the patches, on its next category change;
 * labels go through ModLocale.Tr and are refreshed on every category change.
 */
using System;
using HarmonyLib;
using Zorro.Settings;

namespace CW_NativeOptionsAudioVideo;

[HarmonyPatch(typeof(SettingsMenu), "Awake")]
internal static class SettingsMenuTabsPatch
{
    private static readonly (SettingCategory category, string label)[] ModTabs =
        { (ModSettingCategory.Video, "CAMERA"), ((SettingCategory)42802, "QoL") };

    private static void Postfix(SettingsMenu __instance) => EnsureTabs(__instance);

    internal static void EnsureTabs(SettingsMenu menu)
    {
        try
        {
            foreach (var (category, label) in ModTabs)
            {
                var tab = menu.tabs.Find(t => t != null && t.category == category);
                if (tab == null && menu.tabs.Count > 0)
                {
                    var template = menu.tabs[menu.tabs.Count - 1];
                    tab = UnityEngine.Object.Instantiate(template, template.transform.parent);
                    tab.name = label;
                    tab.category = category;
                    menu.tabs.Add(tab);
                }
                if (tab != null && tab.label != null) tab.label.text = ModLocale.Tr(label);
            }
        }
        catch (Exception e)
        {
            NativeOptionsAudioVideoPlugin.Log.LogWarning("No se pudieron crear las pestanas del mod: " + e.Message);
        }
    }
}

[HarmonyPatch(typeof(SettingsMenu), nameof(SettingsMenu.SelectCategory))]
internal static class SettingsMenuTabsRefreshPatch
{
    private static void Postfix(SettingsMenu __instance) => SettingsMenuTabsPatch.EnsureTabs(__instance);
}
