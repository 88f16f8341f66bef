/*
 * Harmony postfixes on the local player's equip, unequip and fixed update drive one static guard
 * that keeps a held item from being sunk into the floor. On equip, and then at most every 0.06 s,
 * the lowest bound of the item's solid colliders is compared with a floor height found by downward
 * raycasts. If the item is below that height, those colliders are switched off and the item and
 * the ragdoll torso are moved up and forward together. Later fixed ticks turn the colliders back
 * on once they clear the floor, the grace time ends or the held item changes. The static fields
 * hold a single guard at a time, and RestoreNow runs before any new guard so no collider stays
 * switched off.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CW_NativeOptionsAudioVideo;

/// <summary>
/// When the local player equips an item, its solid colliders are checked against the floor below the player and the item.
/// If they sit inside the floor, the solid colliders are disabled for a short grace period while the item and a
/// ragdoll body part are lifted and pushed forward like a rigid body. The colliders come back once they clear the
/// floor or the grace runs out. Triggers stay on.
/// </summary>
internal static class EquippedItemFloorGuard
{
    /// <summary>
    /// Reads the private player field so that every entry point can check that the holder is the
    /// local player.
    /// </summary>
    private static readonly AccessTools.FieldRef<PlayerItems, Player> ItemsPlayerRef =
        AccessTools.FieldRefAccess<PlayerItems, Player>("player");

    private static readonly AccessTools.FieldRef<Bodypart, Rigidbody> BodypartRigRef =
        AccessTools.FieldRefAccess<Bodypart, Rigidbody>("rig");

    private static readonly AccessTools.FieldRef<ItemInstance, Rigidbody> ItemRigRef =
        AccessTools.FieldRefAccess<ItemInstance, Rigidbody>("rig");

    /// <summary>
    /// Null when no matching GetBodypart overload exists; PopItemOutOfFloor then moves only the
    /// item and skips the torso.
    /// </summary>
    private static readonly Func<PlayerRagdoll, BodypartType, Bodypart> GetBodypartFn = BuildGetBodypartDelegate();
    /// <summary>
    /// Solid colliders of _cachedItem, reused until the held item changes or unequip or a scene
    /// load resets the cache.
    /// </summary>
    private static Collider[] _cachedSolidColliders = Array.Empty<Collider>();
    private static ItemInstance _guardedItem;
    private static ItemInstance _cachedItem;
    private static float _guardFloorY;
    /// <summary>
    /// Unscaled time at which the guard ends, even if the colliders have not yet cleared the floor.
    /// </summary>
    private static float _guardUntil;
    /// <summary>
    /// Throttles the periodic probe in TickFixed.
    /// </summary>
    private static float _nextProbeTime;
    /// <summary>
    /// Cooldown after a lift, so that no probe lifts the item again while it is still moving.
    /// </summary>
    private static float _nextRescueAllowedTime;
    /// <summary>
    /// Only the colliders this class switched off; RestoreNow re-enables just these, so colliders
    /// that were already off stay off.
    /// </summary>
    private static readonly List<Collider> DisabledColliders = new(8);
    /// <summary>
    /// -1 means the mask has not been fetched yet; it is read on first use.
    /// </summary>
    private static int _terrainPropMask = -1;

    private static Func<PlayerRagdoll, BodypartType, Bodypart> BuildGetBodypartDelegate()
    {
        var method = AccessTools.Method(typeof(PlayerRagdoll), "GetBodypart", new[] { typeof(BodypartType) });
        return method != null
            ? AccessTools.MethodDelegate<Func<PlayerRagdoll, BodypartType, Bodypart>>(method)
            : null;
    }

    internal static bool IsLocalItems(PlayerItems items)
    {
        if (items == null) return false;
        var player = ItemsPlayerRef(items);
        return player != null && player.IsLocal;
    }

    /// <summary>Fresh scene objects never inherit a guard from the previous room.</summary>
    public static void OnSceneLoaded()
    {
        RestoreNow();
        _cachedItem = null;
        _cachedSolidColliders = Array.Empty<Collider>();
        _nextProbeTime = _nextRescueAllowedTime = 0f;
    }

    public static void OnUnequip()
    {
        RestoreNow();
        _cachedItem = null;
        _cachedSolidColliders = Array.Empty<Collider>();
    }

    private static Collider[] GetSolidColliders(ItemInstance current)
    {
        // The cache is matched by reference, so colliders added to the same item later are only
        // seen after a reset.
        if (_cachedItem == current && _cachedSolidColliders != null) return _cachedSolidColliders;
        _cachedItem = current;
        // Inactive children are included; whether each collider is enabled is checked each time it
        // is used.
        var all = current.GetComponentsInChildren<Collider>(true);
        if (all == null || all.Length == 0)
        {
            _cachedSolidColliders = Array.Empty<Collider>();
            return _cachedSolidColliders;
        }

        var solid = new List<Collider>(all.Length);
        for (var i = 0; i < all.Length; i++)
        {
            // Triggers are left out so they keep working during the guard.
            if (all[i] != null && !all[i].isTrigger)
                solid.Add(all[i]);
        }

        _cachedSolidColliders = solid.ToArray();
        return _cachedSolidColliders;
    }

    private static Vector3 GetHorizontalForward(Player player)
    {
        var fwd = MainCamera.instance != null
            ? MainCamera.instance.transform.forward
            : player.refs != null && player.refs.headPos != null
                ? player.refs.headPos.forward
                : player.transform.forward;
        var flat = new Vector3(fwd.x, 0f, fwd.z);
        // When the view points almost straight up or down, the flat vector is near zero, so world
        // forward is used instead of normalizing it.
        return flat.sqrMagnitude > 0.001f ? flat.normalized : Vector3.forward;
    }

    private static int GetTerrainPropMask()
    {
        if (_terrainPropMask < 0)
            _terrainPropMask = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainProp);
        return _terrainPropMask;
    }

    /// <summary>Floor along the player’s body centre and the item, so the push stays on the same surface.</summary>
    private static bool TryGetFloorY(Player player, ItemInstance current, out float floorY)
    {
        var layers = GetTerrainPropMask();
        // The ray starts 0.55 above the body centre and reaches 3.5 down, so floors up to about
        // 2.95 below the centre are found. Triggers are ignored.
        var hasPlayer = Physics.Raycast(
            ShoulderFlashlight.GetPlayerCenter(player) + Vector3.up * 0.55f,
            Vector3.down,
            out var playerHit,
            3.5f,
            layers,
            QueryTriggerInteraction.Ignore);
        var hasItem = Physics.Raycast(
            current.transform.position + Vector3.up * 0.65f,
            Vector3.down,
            out var itemHit,
            3.5f,
            layers,
            QueryTriggerInteraction.Ignore);

        if (hasPlayer && hasItem)
        {
            // Example: player floor 0 and item floor 0.5 gives 0.5 ≤ 0.65, so the result is 0.5.
            // An item floor of 1.0 is too high, so the player's 0 is used. An item floor below the
            // player's floor gives the player's floor through Max.
            floorY = itemHit.point.y <= playerHit.point.y + 0.65f
                ? Mathf.Max(playerHit.point.y, itemHit.point.y)
                : playerHit.point.y;
            return true;
        }

        if (hasPlayer)
        {
            floorY = playerHit.point.y;
            return true;
        }

        if (hasItem)
        {
            floorY = itemHit.point.y;
            return true;
        }

        // With no floor in reach, both callers skip the lift.
        floorY = 0f;
        return false;
    }

    /// <summary>Shortens the forward push so it stops short of a wall in front of the player.</summary>
    private static float ComputeSafeForwardPush(Player player, Vector3 flatFwd, float desiredDist)
    {
        var layers = GetTerrainPropMask();
        var center = ShoulderFlashlight.GetPlayerCenter(player) + Vector3.up * 0.25f;
        // The ray reaches 0.35 past the wanted distance, and a hit keeps the push 0.35 short of
        // it. Example: wanted 0.42 and a wall at 0.5 gives 0.15; a wall at 0.3 gives 0.
        if (Physics.Raycast(center, flatFwd, out var hit, desiredDist + 0.35f, layers, QueryTriggerInteraction.Ignore))
            return Mathf.Max(0f, hit.distance - 0.35f);
        return desiredDist;
    }

    /// <summary>
    /// Rigid lift/shift of the ragdoll body part and the item, with the item's solid colliders disabled until the guard ends.
    /// </summary>
    private static void PopItemOutOfFloor(Player player, ItemInstance current, Collider[] solidCols,
        float floorY, float minY, float graceSeconds, float desiredFwd)
    {
        var flatFwd = GetHorizontalForward(player);
        var fwdMove = ComputeSafeForwardPush(player, flatFwd, desiredFwd);
        // Example: floorY 0 and minY -0.3 gives a lift of 0.54. A bottom at -0.05 gives 0.29. The
        // clamp keeps the lift between 0.14 and 1.45.
        var lift = Mathf.Clamp(floorY + 0.24f - minY, 0.14f, 1.45f);

        _guardedItem = current;
        _guardFloorY = floorY;
        _guardUntil = Time.unscaledTime + graceSeconds;

        DisabledColliders.Clear();
        for (var i = 0; i < solidCols.Length; i++)
        {
            var col = solidCols[i];
            // Only enabled solid colliders are recorded, so restoring never turns on a collider
            // that was already off.
            if (col == null || !col.enabled || col.isTrigger) continue;
            col.enabled = false;
            DisabledColliders.Add(col);
        }

        Bodypart torso = player.refs != null && player.refs.ragdoll != null && GetBodypartFn != null
            ? GetBodypartFn(player.refs.ragdoll, BodypartType.Torso)
            : null;
        // Torso and item get the same offset, so they keep their relative placement.
        var positionOffset = new Vector3(0f, lift, 0f) + flatFwd * fwdMove;
        var pushMotion = flatFwd * 1.7f + Vector3.up * 1.9f;

        if (torso != null)
        {
            // The transform and the rigidbody are both moved, so the two agree on the new
            // position.
            torso.transform.position += positionOffset;
            var torsoRig = BodypartRigRef(torso);
            if (torsoRig != null)
            {
                torsoRig.position += positionOffset;
                var tvel = torsoRig.linearVelocity;
                // Horizontal velocity is cut to a quarter and the push is added. Vertical velocity
                // keeps the larger of its current value and 1.9, so a body that is already rising
                // is not slowed.
                torsoRig.linearVelocity = new Vector3(
                    tvel.x * 0.25f + pushMotion.x,
                    Mathf.Max(tvel.y, pushMotion.y),
                    tvel.z * 0.25f + pushMotion.z);
            }
        }

        current.transform.position += positionOffset;
        var rig = ItemRigRef(current);
        if (rig != null)
        {
            rig.position += positionOffset;
            var ivel = rig.linearVelocity;
            rig.linearVelocity = new Vector3(
                ivel.x * 0.25f + pushMotion.x,
                Mathf.Max(ivel.y, pushMotion.y),
                ivel.z * 0.25f + pushMotion.z);
            // Spin is damped to a fifth, so the item does not tumble after the shift.
            rig.angularVelocity *= 0.2f;
        }
    }

    public static void OnEquipped(PlayerItems items)
    {
        // Another player's equip leaves the local guard in place.
        if (!IsLocalItems(items)) return;
        RestoreNow(); // never stack guards across overlapping equips

        var player = ItemsPlayerRef(items);
        // Dead or remote players are never guarded.
        if (player == null || !player.IsLocal || player.data == null || player.data.dead) return;

        var current = player.data.currentItem;
        if (current == null || player.refs == null || player.refs.ragdoll == null) return;

        var solidCols = GetSolidColliders(current);
        if (solidCols.Length == 0) return;

        // Brings collider bounds up to date with any transform changes made this frame before they
        // are read.
        Physics.SyncTransforms();
        var minY = float.MaxValue;
        var maxDiagonal = 0f;
        var haveBounds = false;
        for (var i = 0; i < solidCols.Length; i++)
        {
            var col = solidCols[i];
            if (col == null || !col.enabled || col.isTrigger) continue;
            var b = col.bounds;
            if (b.min.y < minY) minY = b.min.y;
            var diagonal = b.size.magnitude;
            if (diagonal > maxDiagonal) maxDiagonal = diagonal;
            haveBounds = true;
        }
        if (!haveBounds) return;

        if (!TryGetFloorY(player, current, out var floorY)) return;

        // Items whose largest bounds diagonal is over 0.7 get a tolerance of 0.2, smaller items
        // 0.1. Example: floorY 0 and a small item with minY 0.05 gives 0.05 < 0.1, so the item is
        // still lifted.
        var pierceTol = maxDiagonal > 0.7f ? 0.2f : 0.1f;
        if (minY >= floorY + pierceTol) return;

        // The equip path uses 0.4 s of grace and a 0.42 forward push.
        PopItemOutOfFloor(player, current, solidCols, floorY, minY, 0.4f, 0.42f);
        // Keeps the periodic probe from lifting again for 0.45 s.
        _nextRescueAllowedTime = Time.unscaledTime + 0.45f;
    }

    public static void TickFixed(PlayerItems items)
    {
        var player = items != null ? ItemsPlayerRef(items) : null;
        // Any guard ends once the holder is no longer the live local player.
        if (player == null || !player.IsLocal || player.data == null || player.data.dead)
        {
            if (_guardedItem != null || DisabledColliders.Count > 0)
                RestoreNow();
            return;
        }

        var current = player.data.currentItem;

        if (_guardedItem != null || DisabledColliders.Count > 0)
        {
            // The guard also ends when the held item changes or the grace time runs out.
            if (_guardedItem == null || current != _guardedItem || Time.unscaledTime >= _guardUntil)
            {
                RestoreNow();
                return;
            }

            // Once every disabled collider clears the floor, hand them back to physics early.
            bool anyStill = false;
            for (var i = 0; i < DisabledColliders.Count; i++)
            {
                var col = DisabledColliders[i];
                if (col == null) continue;
                // Each collider is enabled only to read its bounds and is disabled again in the
                // same step. The 0.14 margin matches the smallest lift.
                col.enabled = true;
                if (col.bounds.min.y < _guardFloorY + 0.14f)
                    anyStill = true;
                col.enabled = false;
            }

            if (!anyStill)
                RestoreNow();
            return;
        }

        if (current == null) return;

        var now = Time.unscaledTime;
        // Probes run at most every 0.06 s and not during the cooldown that follows a lift.
        if (now < _nextProbeTime || now < _nextRescueAllowedTime) return;
        _nextProbeTime = now + 0.06f;

        var solidCols = GetSolidColliders(current);
        if (solidCols.Length == 0) return;

        var minY = float.MaxValue;
        var haveBounds = false;
        for (var i = 0; i < solidCols.Length; i++)
        {
            var col = solidCols[i];
            if (col == null || !col.enabled || col.isTrigger) continue;
            var b = col.bounds;
            if (b.min.y < minY) minY = b.min.y;
            haveBounds = true;
        }
        if (!haveBounds) return;

        if (!TryGetFloorY(player, current, out var floorY)) return;

        // Unlike the equip check, this check acts only when the bottom is more than 0.03 below the
        // floor. Example: floorY 0 and minY -0.05 triggers a lift.
        if (minY < floorY - 0.03f)
        {
            // Shorter 0.24 s of grace and a 0.4 push for lifts found by probing.
            PopItemOutOfFloor(player, current, solidCols, floorY, minY, 0.24f, 0.4f);
            _nextRescueAllowedTime = now + 0.35f;
        }
    }

    private static void RestoreNow()
    {
        for (var i = 0; i < DisabledColliders.Count; i++)
        {
            // Skips colliders that have been destroyed since they were disabled.
            if (DisabledColliders[i] != null)
                DisabledColliders[i].enabled = true;
        }
        DisabledColliders.Clear();
        // _cachedItem is kept, so the same item's collider list is reused.
        _guardedItem = null;
    }
}

/// <summary>
/// Checks the freshly equipped item right at Equip instead of waiting for the next fixed-step probe.
/// </summary>
[HarmonyPatch(typeof(PlayerItems), nameof(PlayerItems.Equip))]
internal static class PlayerItemsEquipFloorPatch
{
    private static void Postfix(PlayerItems __instance)
    {
        try
        {
            EquippedItemFloorGuard.OnEquipped(__instance);
        }
        catch (Exception ex)
        {
            // Errors are logged as a warning and not thrown out of Equip.
            NativeOptionsAudioVideoPlugin.Log.LogWarning("PlayerItemsEquipFloorPatch: " + ex.Message);
        }
    }
}

[HarmonyPatch(typeof(PlayerItems), nameof(PlayerItems.Unequip))]
internal static class PlayerItemsUnequipFloorPatch
{
    private static void Postfix(PlayerItems __instance)
    {
        // Only the local player's unequip clears the guard and the cache.
        if (EquippedItemFloorGuard.IsLocalItems(__instance))
            EquippedItemFloorGuard.OnUnequip();
    }
}

[HarmonyPatch(typeof(PlayerItems), "FixedUpdate")]
internal static class PlayerItemsFixedFloorPatch
{
    private static void Postfix(PlayerItems __instance)
    {
        if (__instance != null && EquippedItemFloorGuard.IsLocalItems(__instance))
            EquippedItemFloorGuard.TickFixed(__instance);
    }
}
