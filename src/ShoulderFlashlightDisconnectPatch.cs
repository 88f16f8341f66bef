/*
 * Runs before the connection handler disconnects. On a non-master client that is in a room with a
 * flashlight mounted, it drops the flashlight without the helmet hint, then flushes pending
 * Photon commands so the drop is sent before the connection closes.
 */
using System;
using HarmonyLib;
using Photon.Pun;

namespace CW_NativeOptionsAudioVideo;

// Before a non-master client disconnects, drop the mounted flashlight so it
// stays in the room.
[HarmonyPatch(typeof(ConnectionStateHandler), "Disconnect")]
internal static class ShoulderFlashlightDisconnectPatch
{
    private static void Prefix()
    {
        try
        {
            if (!ShoulderFlashlight.HasMounted || !PhotonNetwork.InRoom)
            {
                return;
            }

            if (PhotonNetwork.IsMasterClient)
            {
                return;
            }

            Player me = Player.localPlayer;
            if (me != null && me.IsLocal)
            {
                ShoulderFlashlight.TryDropMounted(me, showHint: false);
                // Sends queued network messages at once instead of waiting for a later send tick.
                PhotonNetwork.SendAllOutgoingCommands();
            }
        }
        catch (Exception e)
        {
            NativeOptionsAudioVideoPlugin.Log.LogWarning(
                "ShoulderFlashlightDisconnectPatch: " + e.Message);
        }
    }
}
