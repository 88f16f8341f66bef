/*
 * On the master client, runs just before the lobby handler processes a departed player. It reads
 * that player's published shoulder item ID and spawns a fresh pickup of that item near their last
 * body position. Spawning is skipped when the player or item cannot be resolved. It is also
 * skipped when ShoulderFlashlight reports a recent drop of the same item close by, so a drop the
 * leaving client already made is not duplicated.
 */
using System;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace CW_NativeOptionsAudioVideo;

// Master-side backup: if a leaving player still reports a mounted shoulder item,
// respawn it near their last position unless it was already dropped there.
[HarmonyPatch(typeof(PhotonGameLobbyHandler), "OnPlayerLeftRoom")]
internal static class ShoulderFlashlightPlayerLeftPatch
{
    private static void Prefix(Photon.Realtime.Player player)
    {
        try
        {
            if (!PhotonNetwork.IsMasterClient || player == null || player.IsLocal
                || player.CustomProperties == null)
            {
                return;
            }

            if (!player.CustomProperties.TryGetValue(
                    ShoulderFlashlight.ShoulderItemPropKey, out object raw)
                || !(raw is byte itemId))
            {
                return;
            }

            if (PlayerHandler.instance == null
                || !PlayerHandler.instance.TryGetPlayerFromOwnerID(player.ActorNumber, out Player avatar)
                || avatar == null)
            {
                return;
            }

            // Starts 0.45 above the body center, then casts 4 units down from 0.6 higher against
            // terrain. For example, a center at y 1 gives a start of 1.45 and a ray from 2.05;
            // ground at y 1.2 then lifts the spawn point to 1.8.
            Vector3 spawnAt = ShoulderFlashlight.GetPlayerCenter(avatar) + Vector3.up * 0.45f;
            int groundMask = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
            if (Physics.Raycast(spawnAt + Vector3.up * 0.6f,
                    Vector3.down, out RaycastHit groundHit, 4f, groundMask,
                    QueryTriggerInteraction.Ignore))
            {
                spawnAt.y = Mathf.Max(spawnAt.y, groundHit.point.y + 0.6f);
            }

            if (ShoulderFlashlight.WasRecentlyDroppedNear(
                    itemId, spawnAt,
                    3.5f,
                    2.5f))
            {
                return;
            }

            if (ItemDatabase.TryGetItemFromID(itemId, out Item item)
                && item != null
                && item.itemType != Item.ItemType.Null)
            {
                // The new pickup receives a new instance data object with a fresh GUID rather than
                // the departed player's item data.
                PickupHandler.CreatePickup(
                    item.id,
                    new ItemInstanceData(Guid.NewGuid()),
                    spawnAt,
                    Quaternion.identity);
            }
        }
        catch (Exception e)
        {
            NativeOptionsAudioVideoPlugin.Log.LogWarning(
                "ShoulderFlashlightPlayerLeftPatch: " + e.Message);
        }
    }
}
