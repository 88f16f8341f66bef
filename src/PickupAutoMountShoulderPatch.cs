/*
 * Prefixes Pickup.Interact so a flashlight goes onto the shoulder instead of into the inventory.
 * This happens when the live local player picks up an item whose prefab contains a Flashlight, the
 * mod option is on, nothing is mounted yet and TryGetFeeSlot finds nothing. In that case the
 * pickup is removed from the world and passed to ShoulderFlashlight.MountDirect. Returning false
 * skips the game's own Interact. Every other case, including any exception, returns true and lets
 * the normal pickup run.
 */
using System;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace CW_NativeOptionsAudioVideo;

// Intercept local pickups BEFORE inventory slotting so the flashlight
// lands on the shoulder rig instead of a backpack slot.
[HarmonyPatch(typeof(Pickup), "Interact")]
internal static class PickupAutoMountShoulderPatch
{
    /// <summary>
    /// These hold the instance ID and unscaled time of the last consumed pickup; they are used to
    /// swallow repeated Interact calls on the same pickup.
    /// </summary>
    private static int _lastConsumedId;
    private static float _lastConsumedTime;

    private static readonly AccessTools.FieldRef<Pickup, PhotonView> PickupViewRef =
        AccessTools.FieldRefAccess<Pickup, PhotonView>("m_photonView");

    private static readonly AccessTools.FieldRef<Pickup, ItemInstanceData> PickupDataRef =
        AccessTools.FieldRefAccess<Pickup, ItemInstanceData>("instanceData");

    private static readonly AccessTools.FieldRef<Pickup, byte> PickupItemIdRef =
        AccessTools.FieldRefAccess<Pickup, byte>("m_itemID");

    private static bool Prefix(Pickup __instance, Player player)
    {
        try
        {
            if (__instance == null || player == null || !player.IsLocal
                || player.data == null || player.data.dead)
            {
                return true;
            }

            if (ModConfig.ShoulderFlashlightEnabled == null
                || !ModConfig.ShoulderFlashlightEnabled.Value)
            {
                return true;
            }

            if (ShoulderFlashlight.HasMounted)
            {
                return true;
            }

            if (!player.TryGetInventory(out PlayerInventory inv) || inv == null)
            {
                return true;
            }

            if (inv.TryGetFeeSlot(out _))
            {
                return true;
            }

            // Falls back to the pickup's private item ID byte when itemInstance is null or carries
            // no item.
            Item item = __instance.itemInstance != null ? __instance.itemInstance.item : null;
            if (item == null)
            {
                ItemDatabase.TryGetItemFromID(PickupItemIdRef(__instance), out item);
            }

            if (item == null || item.itemObject == null
                || item.itemObject.GetComponentInChildren<Flashlight>(true) == null)
            {
                return true;
            }

            int id = __instance.GetInstanceID();
            // A repeat Interact on the same pickup within 1.5 seconds is blocked without mounting
            // again. For example, if a pickup was consumed at 10.0, a call at 11.2 is swallowed,
            // while one at 11.6 is no longer caught here.
            if (id == _lastConsumedId && Time.unscaledTime - _lastConsumedTime < 1.5f)
            {
                return false;
            }

            _lastConsumedId = id;
            _lastConsumedTime = Time.unscaledTime;

            // The instance data and view are read before removal, because the pickup is disabled
            // and its object is removed right after.
            ItemInstanceData data = PickupDataRef(__instance);
            PhotonView view = PickupViewRef(__instance);

            __instance.enabled = false;
            if (view != null && PhotonNetwork.InRoom)
            {
                // In a room, removal goes through the pickup's RPC to all clients; offline, the
                // object is destroyed directly.
                view.RPC("RPC_Remove", RpcTarget.All);
            }
            else
            {
                UnityEngine.Object.Destroy(__instance.gameObject);
            }

            ShoulderFlashlight.MountDirect(player, item, data);
            return false;
        }
        catch (Exception e)
        {
            NativeOptionsAudioVideoPlugin.Log.LogWarning(
                "PickupAutoMountShoulderPatch: " + e.Message);
            return true;
        }
    }
}
