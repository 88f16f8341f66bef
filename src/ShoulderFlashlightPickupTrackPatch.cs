/*
 * Reports every pickup registered with the pickup handler to ShoulderFlashlight.NoteHostPickup
 * right after registration.
 */
using HarmonyLib;

namespace CW_NativeOptionsAudioVideo;

// Track every pickup registered locally so host items can be found later.
[HarmonyPatch(typeof(PickupHandler), "RegisterPickup")]
internal static class ShoulderFlashlightPickupTrackPatch
{
    private static void Postfix(Pickup pickup)
    {
        ShoulderFlashlight.NoteHostPickup(pickup);
    }
}
