/*
 * Harmony patches keep a shoulder-mounted item consistent with game systems that otherwise ignore
 * it. A recharge station postfix charges the mounted battery while the local player stands in
 * range. A save postfix appends the local mounted item and each remote player's advertised item to
 * the saved inventory. On disconnect a non-host client drops its mounted item first, and when a
 * player leaves, the host spawns that player's item as a pickup. Remote items are known only
 * through a byte item ID stored under ShoulderFlashlight.ShoulderItemPropKey in Photon custom
 * properties.
 */
using System;
using DefaultNamespace;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace CW_NativeOptionsAudioVideo;

[HarmonyPatch(typeof(BatteryRechargeStation), nameof(BatteryRechargeStation.LateUpdate))]
internal static class ShoulderFlashlightRechargePatch
{
    /// <summary>
    /// Accessors for private BatteryRechargeStation fields, resolved by field name once when the
    /// class loads.
    /// </summary>
    private static readonly AccessTools.FieldRef<BatteryRechargeStation, float> RateRef = AccessTools.FieldRefAccess<BatteryRechargeStation, float>("rechargeRate");
    private static readonly AccessTools.FieldRef<BatteryRechargeStation, float> RangeRef = AccessTools.FieldRefAccess<BatteryRechargeStation, float>("range");
    private static readonly AccessTools.FieldRef<BatteryRechargeStation, ParticleSystem> PartRef = AccessTools.FieldRefAccess<BatteryRechargeStation, ParticleSystem>("part");
    private static readonly AccessTools.FieldRef<BatteryRechargeStation, Transform> FieldRef = AccessTools.FieldRefAccess<BatteryRechargeStation, Transform>("field");

    private static void Postfix(BatteryRechargeStation __instance)
    {
        if (!ShoulderFlashlight.HasMounted || __instance == null)
            return;

        Player player = Player.localPlayer;
        if (player == null || player.data == null || player.data.dead)
            return;

        float range = RangeRef(__instance);
        // Compares squared distance with range squared, avoiding a square root; the player's
        // centre must lie within range.
        if ((ShoulderFlashlight.GetPlayerCenter(player) - __instance.transform.position).sqrMagnitude > range * range)
            return;

        BatteryEntry battery = ShoulderFlashlight.GetMountedBatteryEntry();
        if (battery == null || battery.m_maxCharge <= 0f || battery.m_charge >= battery.m_maxCharge)
            return;

        // A negative charge is raised to zero first, so charging starts from empty rather than
        // below it.
        if (battery.m_charge < 0f)
            battery.m_charge = 0f;

        // Per frame the station rate times frame time is added; a rate of 10 over a 0.02 s frame
        // adds 0.2.
        battery.AddCharge(RateRef(__instance) * Time.deltaTime);
        ShoulderFlashlight.MarkRecharging(battery);

        Transform field = FieldRef(__instance);
        // Moves the station's field transform onto the mounted item for each frame it charges.
        if (field != null)
            field.position = ShoulderFlashlight.GetMountedWorldPos(player);

        ParticleSystem part = PartRef(__instance);
        if (part != null && !part.isPlaying)
            part.Play();
    }
}

[HarmonyPatch(typeof(SaveLoadHandler), nameof(SaveLoadHandler.SerializeInventoryItems))]
internal static class ShoulderFlashlightSavePatch
{
    /// <summary>
    /// Leaves the result untouched when nothing is mounted anywhere; otherwise builds a new array
    /// with the original items first and mounted ones after. A null result counts as empty, and
    /// errors are logged with the result unchanged.
    /// </summary>
    private static void Postfix(ref SavedInventoryItem[] __result)
    {
        try
        {
            System.Collections.Generic.List<SavedInventoryItem> mounted = null;
            if (ShoulderFlashlight.HasMounted && ShoulderFlashlight.MountedItem != null && ShoulderFlashlight.MountedItem.itemType != Item.ItemType.None)
                mounted = new System.Collections.Generic.List<SavedInventoryItem>(2) { new SavedInventoryItem(ShoulderFlashlight.MountedItem) };

            if (PhotonNetwork.InRoom && PhotonNetwork.PlayerList != null)
            {
                foreach (Photon.Realtime.Player player in PhotonNetwork.PlayerList)
                {
                    if (player == null || player.IsLocal || player.CustomProperties == null)
                        continue;
                    // A missing key or a value that isn't a byte skips that player.
                    if (!player.CustomProperties.TryGetValue(ShoulderFlashlight.ShoulderItemPropKey, out object value) || value is not byte itemId)
                        continue;
                    if (!ItemDatabase.TryGetItemFromID(itemId, out Item item) || item == null || item.itemType == Item.ItemType.None)
                        continue;

                    mounted ??= new System.Collections.Generic.List<SavedInventoryItem>(2);
                    mounted.Add(new SavedInventoryItem(item));
                }
            }

            if (mounted == null || mounted.Count == 0)
                return;

            int originalCount = __result?.Length ?? 0;
            SavedInventoryItem[] combined = new SavedInventoryItem[originalCount + mounted.Count];
            if (__result != null && originalCount > 0)
                Array.Copy(__result, combined, originalCount);

            for (int i = 0; i < mounted.Count; i++)
                combined[originalCount + i] = mounted[i];

            __result = combined;
        }
        catch (Exception e)
        {
            NativeOptionsAudioVideoPlugin.Log.LogWarning("ShoulderFlashlightSavePatch: " + e.Message);
        }
    }
}

[HarmonyPatch(typeof(ConnectionStateHandler), nameof(ConnectionStateHandler.Disconnect))]
internal static class ShoulderFlashlightDisconnectPatch
{
    private static void Prefix()
    {
        try
        {
            // Only a non-host client drops its item here; the host returns without dropping.
            if (!ShoulderFlashlight.HasMounted || !PhotonNetwork.InRoom)
                return;

            if (!PhotonNetwork.IsMasterClient)
            {
                Player player = Player.localPlayer;
                if (player != null && player.IsLocal)
                {
                    ShoulderFlashlight.TryDropMounted(player, false);
                    // Flushes queued Photon messages at once, so the drop goes out before the
                    // connection closes.
                    PhotonNetwork.SendAllOutgoingCommands();
                }
            }
        }
        catch (Exception e)
        {
            NativeOptionsAudioVideoPlugin.Log.LogWarning("ShoulderFlashlightDisconnectPatch: " + e.Message);
        }
    }
}

[HarmonyPatch(typeof(PickupHandler), nameof(PickupHandler.RegisterPickup))]
internal static class ShoulderFlashlightPickupTrackPatch
{
    private static void Postfix(Pickup pickup)
    {
        ShoulderFlashlight.NoteHostPickup(pickup);
    }
}

[HarmonyPatch(typeof(PhotonGameLobbyHandler), "OnPlayerLeftRoom")]
internal static class ShoulderFlashlightPlayerLeftPatch
{
    /// <summary>
    /// Host-only prefix, so the leaving player's avatar is looked up and their item spawned before
    /// the original OnPlayerLeftRoom runs.
    /// </summary>
    private static void Prefix(Photon.Realtime.Player player)
    {
        try
        {
            if (!PhotonNetwork.IsMasterClient || player == null || player.IsLocal || player.CustomProperties == null)
                return;

            byte itemId;
            if (player.CustomProperties.TryGetValue(ShoulderFlashlight.ShoulderItemPropKey, out object value) && value is byte id)
                itemId = id;
            else
                return;

            if (PlayerHandler.instance == null || !PlayerHandler.instance.TryGetPlayerFromOwnerID(player.ActorNumber, out Player avatar) || avatar == null)
                return;

            // Starts 0.45 above the avatar's centre; a 4-unit downward ray from 0.6 higher looks
            // for terrain and lifts the point to at least 0.6 above a hit. Centre y = 10 gives
            // 10.45, the ray starts at 11.05, and a hit at 10.3 raises it to 10.9.
            Vector3 dropPos = ShoulderFlashlight.GetPlayerCenter(avatar) + Vector3.up * 0.45f;
            const float snapRayLength = 4f;
            int groundMask = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
            if (Physics.Raycast(dropPos + Vector3.up * 0.6f, Vector3.down, out RaycastHit groundHit, snapRayLength, groundMask, QueryTriggerInteraction.Ignore))
                dropPos.y = Mathf.Max(dropPos.y, groundHit.point.y + 0.6f);

            // Skips spawning when a recent drop of this item near the point was recorded, so it
            // isn't spawned twice.
            if (ShoulderFlashlight.WasRecentlyDroppedNear(itemId, dropPos, 3.5f, 2.5f))
                return;

            if (ItemDatabase.TryGetItemFromID(itemId, out Item dropItem) && dropItem != null && dropItem.itemType != Item.ItemType.None)
                PickupHandler.CreatePickup(dropItem.id, new ItemInstanceData(System.Guid.NewGuid()), dropPos, Quaternion.identity);
        }
        catch (Exception e)
        {
            NativeOptionsAudioVideoPlugin.Log.LogWarning("ShoulderFlashlightPlayerLeftPatch: " + e.Message);
        }
    }
}
