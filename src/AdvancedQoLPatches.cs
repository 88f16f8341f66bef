/*
 * Two patches. The first runs after the dive bell's player check and adds players whose centre
 * lies in an upright cylinder slightly larger than each detector's sphere, provided no terrain or
 * prop lies between them and the detector centre. The second runs before movement state changes
 * and, while the config option is on, sets a private any-direction sprint flag from whether the
 * local player is giving movement input.
 */
using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;

namespace CW_NativeOptionsAudioVideo;

[HarmonyPatch(typeof(DiveBellPlayerDetector), nameof(DiveBellPlayerDetector.CheckForPlayers))]
internal static class DiveBellInnerEdgeOxygenFixPatch
{
    private static readonly AccessTools.FieldRef<DiveBellPlayerDetector, Transform[]> DetectorsRef =
        AccessTools.FieldRefAccess<DiveBellPlayerDetector, Transform[]>("m_detectors");

    private static readonly AccessTools.FieldRef<DiveBellPlayerDetector, HashSet<Player>> PlayersRef =
        AccessTools.FieldRefAccess<DiveBellPlayerDetector, HashSet<Player>>("m_players");

    /// <summary>
    /// Shared buffer; only the first 8 hits are looked at.
    /// </summary>
    private static readonly RaycastHit[] LosHits = new RaycastHit[8];
    private static int _terrainPropMask = -1;

    private static bool HasWallBetween(Vector3 from, Vector3 to, Player player)
    {
        var delta = to - from;
        var dist = delta.magnitude;
        // Points that almost coincide count as having no wall between them.
        if (dist < 0.05f) return false;

        if (_terrainPropMask < 0)
            _terrainPropMask = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainProp);

        var n = Physics.RaycastNonAlloc(from, delta / dist, LosHits, dist, _terrainPropMask, QueryTriggerInteraction.Ignore);
        for (var i = 0; i < n; i++)
        {
            var col = LosHits[i].collider;
            if (col == null) continue;
            // Ignore the player's own body and any pickups or items in the way
            if (col.transform.IsChildOf(player.transform)) continue;
            if (col.GetComponentInParent<Pickup>() != null) continue;
            if (col.GetComponentInParent<ItemInstance>() != null) continue;
            return true;
        }
        return false;
    }

    private static void Postfix(DiveBellPlayerDetector __instance)
    {
        if (__instance == null || PlayerHandler.instance == null || PlayerHandler.instance.players == null) return;

        var detectors = DetectorsRef(__instance);
        var activePlayers = PlayersRef(__instance);
        if (detectors == null || detectors.Length == 0 || activePlayers == null) return;

        var allPlayers = PlayerHandler.instance.players;

        // Add players at the inner edge of a detector that the stock check missed: within the detector's
        // horizontal radius plus a small margin, within its vertical extent, and with no wall in between.
        for (var d = 0; d < detectors.Length; d++)
        {
            var detector = detectors[d];
            if (detector == null) continue;

            // Example: an x scale of 3 gives a radius of 1.5, a horizontal reach of 1.68 and a
            // vertical reach of ±1.62.
            var radius = detector.lossyScale.x * 0.5f;
            if (radius <= 0.1f) continue;

            var reach = radius + 0.18f;
            var reachSqr = reach * reach;
            var vertExtent = radius + 0.12f;    // vertical half-extent around the detector
            var bell = detector.position;

            for (var i = 0; i < allPlayers.Count; i++)
            {
                var p = allPlayers[i];
                // Players already counted by the stock check are skipped.
                if (p == null || activePlayers.Contains(p)) continue;

                var pos = ShoulderFlashlight.GetPlayerCenter(p);
                var diff = pos - bell;

                if (Mathf.Abs(diff.y) > vertExtent) continue;
                var horizontalSqr = (diff.x * diff.x) + (diff.z * diff.z);
                if (horizontalSqr > reachSqr) continue;
                // Ray runs from the detector centre to the player's centre.
                if (HasWallBetween(bell, pos, p)) continue;

                // Adds to the detector's own set, so the game's code that reads it counts this
                // player too.
                activePlayers.Add(p);
            }
        }
    }
}

[HarmonyPatch(typeof(PlayerController), nameof(PlayerController.MovementStateChanges))]
internal static class AnyDirectionSprintPatch
{
    private static readonly AccessTools.FieldRef<PlayerController, Player> PlayerRef =
        AccessTools.FieldRefAccess<PlayerController, Player>("player");

    private static readonly AccessTools.FieldRef<PlayerController, bool> CanSprintAnyDirRef =
        AccessTools.FieldRefAccess<PlayerController, bool>("canSprintInAnyDirection");

    // While the option is on, the any-direction sprint flag follows whether the local player gives movement input.
    // Turning the option off clears the flag once.
    private static bool _managedActive;

    private static void Prefix(PlayerController __instance)
    {
        if (__instance == null)
            return;
        if (ModConfig.AnyDirectionSprint == null || !ModConfig.AnyDirectionSprint.Value)
        {
            if (_managedActive)
            {
                // Cleared only once, on the first call after the option goes off.
                CanSprintAnyDirRef(__instance) = false;
                _managedActive = false;
            }
            return;
        }
        var player = PlayerRef(__instance);
        if (player == null || player.input == null || !player.IsLocal) return;
        _managedActive = true;
        // A threshold of 0.01 on the squared length means an input strength of about 0.1.
        var hasMove = player.input.movementInput.sqrMagnitude > 0.01f;
        CanSprintAnyDirRef(__instance) = hasMove;
    }
}
