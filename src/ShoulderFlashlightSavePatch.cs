/*
 * Extends the save serializer so its returned item array also holds the locally mounted shoulder
 * flashlight. It also adds any shoulder item that other room members publish as a byte item ID
 * under the "CWMod_ShoulderItem" custom property. The extra items are collected in a list that is
 * only created when needed. They are then appended after the original entries in a new array,
 * which replaces the result. Any exception is logged as a warning and leaves the result unchanged.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using HarmonyLib;

namespace CW_NativeOptionsAudioVideo;

// A mounted shoulder flashlight is not part of the inventory, so append it to the
// saved items, together with the shoulder items other players in the room report.
[HarmonyPatch(typeof(SaveLoadHandler), "SerializeInventoryItems")]
internal static class ShoulderFlashlightSavePatch
{
    private static void Postfix(ref SavedInventoryItem[] __result)
    {
        try
        {
            List<SavedInventoryItem> extra = null;
            if (ShoulderFlashlight.HasMounted && ShoulderFlashlight.MountedItem != null
                && ShoulderFlashlight.MountedItem.itemType != Item.ItemType.Null)
            {
                // A capacity of 2 fits the local item plus one remote item without the list having
                // to grow.
                extra = new List<SavedInventoryItem>(2)
                {
                    new SavedInventoryItem(ShoulderFlashlight.MountedItem)
                };
            }

            if (PhotonNetwork.InRoom && PhotonNetwork.PlayerList != null)
            {
                foreach (Photon.Realtime.Player other in PhotonNetwork.PlayerList)
                {
                    if (other == null || other.IsLocal || other.CustomProperties == null)
                    {
                        continue;
                    }

                    // Only a value boxed as a byte counts; other types under the key are ignored,
                    // as are IDs the item database cannot resolve.
                    if (!other.CustomProperties.TryGetValue(ShoulderFlashlight.ShoulderItemPropKey, out object raw)
                        || !(raw is byte itemId))
                    {
                        continue;
                    }

                    if (ItemDatabase.TryGetItemFromID(itemId, out Item item)
                        && item != null
                        && item.itemType != Item.ItemType.Null)
                    {
                        if (extra == null)
                        {
                            extra = new List<SavedInventoryItem>(2);
                        }

                        extra.Add(new SavedInventoryItem(item));
                    }
                }
            }

            // With nothing to add, the original array is returned as it is, even when it is null.
            if (extra == null || extra.Count == 0)
            {
                return;
            }

            // A null result is treated as empty; for example, 3 saved items plus 2 extras give a
            // 5-slot array with the extras at indices 3 and 4.
            int count = __result != null ? __result.Length : 0;
            var merged = new SavedInventoryItem[count + extra.Count];
            if (__result != null && count > 0)
            {
                Array.Copy(__result, merged, count);
            }

            for (int i = 0; i < extra.Count; i++)
            {
                merged[count + i] = extra[i];
            }

            __result = merged;
        }
        catch (Exception e)
        {
            NativeOptionsAudioVideoPlugin.Log.LogWarning(
                "ShoulderFlashlightSavePatch: " + e.Message);
        }
    }
}
