// Stand-in for the mod loader (BepInEx): HarmonyX's Harmony.UnpatchSelf(), handed on to Lib.Harmony's UnpatchAll(Id).
namespace HarmonyLib;

public static class HarmonyExtensions
{
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
