/*
 * Adds a postfix to every charge station's LateUpdate that also feeds charge into the battery
 * entry of the locally mounted shoulder flashlight. It reads the station's private rate, range,
 * particle and field values through Harmony field references. It returns early unless a flashlight
 * is mounted and the local player is alive, within range and not already full. Otherwise it adds
 * rate times frame time to the entry and moves the station effect onto the mount.
 */
using DefaultNamespace;
using HarmonyLib;
using UnityEngine;

namespace CW_NativeOptionsAudioVideo;

// The shoulder flashlight also charges from a nearby charge station, the
// same way a held flashlight does.
[HarmonyPatch(typeof(BatteryRechargeStation), "LateUpdate")]
internal static class ShoulderFlashlightRechargePatch
{
    private static readonly AccessTools.FieldRef<BatteryRechargeStation, float> RateRef =
        AccessTools.FieldRefAccess<BatteryRechargeStation, float>("rechargeRate");

    private static readonly AccessTools.FieldRef<BatteryRechargeStation, float> RangeRef =
        AccessTools.FieldRefAccess<BatteryRechargeStation, float>("range");

    private static readonly AccessTools.FieldRef<BatteryRechargeStation, ParticleSystem> PartRef =
        AccessTools.FieldRefAccess<BatteryRechargeStation, ParticleSystem>("part");

    private static readonly AccessTools.FieldRef<BatteryRechargeStation, Transform> FieldRef =
        AccessTools.FieldRefAccess<BatteryRechargeStation, Transform>("field");

    private static void Postfix(BatteryRechargeStation __instance)
    {
        if (!ShoulderFlashlight.HasMounted || __instance == null)
        {
            return;
        }

        Player me = Player.localPlayer;
        if (me == null || me.data == null || me.data.dead)
        {
            return;
        }

        float range = RangeRef(__instance);
        // Compare on the player center, not the mount transform.
        Vector3 playerCenter = ShoulderFlashlight.GetPlayerCenter(me);
        // Squared distances avoid a square root; with a range of 3, the player center must lie
        // within 9 squared units of the station.
        if ((playerCenter - __instance.transform.position).sqrMagnitude > range * range)
        {
            return;
        }

        var entry = ShoulderFlashlight.GetMountedBatteryEntry();
        // A full battery or one with zero capacity is skipped, so the station effect only follows
        // the mount while charge is actually being added.
        if (entry == null || entry.m_maxCharge <= 0f || entry.m_charge >= entry.m_maxCharge)
        {
            return;
        }

        // A negative charge is clamped to zero first, so this frame's charge is not spent climbing
        // back from below zero.
        if (entry.m_charge < 0f)
        {
            entry.m_charge = 0f;
        }

        entry.AddCharge(RateRef(__instance) * Time.deltaTime);
        ShoulderFlashlight.MarkRecharging(entry);

        // Station visuals: move the effect to the mount and keep it playing
        // for the duration of the charge.
        Transform field = FieldRef(__instance);
        if (field != null)
        {
            field.position = ShoulderFlashlight.GetMountedWorldPos(me);
        }

        ParticleSystem part = PartRef(__instance);
        if (part != null && !part.isPlaying)
        {
            part.Play();
        }
    }
}
