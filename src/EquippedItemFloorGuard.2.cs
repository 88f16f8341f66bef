/*
 * When the local player equips an item whose solid colliders reach below the floor, the guard
 * lifts the right hand and the item and switches those colliders off for up to 0.25 seconds of
 * unscaled time. Three Harmony postfixes on PlayerItems drive it. Equip runs OnEquipped,
 * FixedUpdate runs TickFixed to release the guard early, and Unequip releases it at once. The
 * guarded item, the floor height, the deadline and the list of disabled colliders are static and
 * shared. RestoreNow is the one exit, and it re-enables exactly the colliders in that list.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CW_NativeOptionsAudioVideo
{
    /// <summary>Blocks held-item colliders from clipping the floor when equipping low items (e.g. camera).</summary>
    internal static class EquippedItemFloorGuard
    {
        /// <summary>
        /// Harmony field refs read private fields directly; they are built once, when the type
        /// initializes.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerItems, Player> ItemsPlayerRef =
            AccessTools.FieldRefAccess<PlayerItems, Player>("player");
        private static readonly AccessTools.FieldRef<Bodypart, Rigidbody> BodypartRigRef =
            AccessTools.FieldRefAccess<Bodypart, Rigidbody>("rig");
        private static readonly AccessTools.FieldRef<ItemInstance, Rigidbody> ItemRigRef =
            AccessTools.FieldRefAccess<ItemInstance, Rigidbody>("rig");

        /// <summary>
        /// Null when PlayerRagdoll has no GetBodypart(BodypartType); colliders are then still
        /// disabled but nothing is lifted.
        /// </summary>
        private static readonly Func<PlayerRagdoll, BodypartType, Bodypart> GetBodypartFn = BuildGetBodypartDelegate();

        private static Func<PlayerRagdoll, BodypartType, Bodypart> BuildGetBodypartDelegate()
        {
            var method = AccessTools.Method(typeof(PlayerRagdoll), "GetBodypart", new[] { typeof(BodypartType) });
            return method == null
                ? null
                : AccessTools.MethodDelegate<Func<PlayerRagdoll, BodypartType, Bodypart>>(method);
        }
        private static ItemInstance _guardedItem;
        private static float _guardFloorY;
        private static float _guardUntil;
        /// <summary>
        /// Holds only the colliders this guard switched off, so RestoreNow never enables a collider
        /// that was already off.
        /// </summary>
        private static readonly List<Collider> DisabledColliders = new List<Collider>(8);

        internal static bool IsLocalItems(PlayerItems items)
        {
            // Also false when the items have no player, so remote and orphaned inventories are
            // ignored.
            if (items == null)
                return false;
            Player p = ItemsPlayerRef(items);
            return p != null && p.IsLocal;
        }

        public static void OnSceneLoaded()
        {
            RestoreNow();
        }

        public static void OnUnequip()
        {
            RestoreNow();
        }

        public static void OnEquipped(PlayerItems items)
        {
            // Another player's equip leaves the local guard in place.
            if (!IsLocalItems(items))
                return;
            // Releases any earlier guard before a new one is captured, for example when switching
            // straight from one item to another.
            RestoreNow();
            Player player = ItemsPlayerRef(items);
            if (player == null || !player.IsLocal || player.data == null || player.data.dead)
                return;

            ItemInstance item = player.data.currentItem;
            if (item == null || player.refs == null || player.refs.ragdoll == null)
                return;

            Collider[] cols = item.GetComponentsInChildren<Collider>();
            if (cols == null || cols.Length == 0)
                return;

            // Pushes transform changes to the physics scene so collider bounds reflect this
            // frame's poses before they are measured.
            Physics.SyncTransforms();
            float itemMinY = float.MaxValue;
            bool hasCollider = false;
            for (int i = 0; i < cols.Length; i++)
            {
                Collider col = cols[i];
                // Same filter as the disabling loop below, so the set that is measured is the set
                // that gets disabled.
                if (col == null || !col.enabled || col.isTrigger)
                    continue;
                float minY = col.bounds.min.y;
                if (minY < itemMinY)
                    itemMinY = minY;
                hasCollider = true;
            }
            if (!hasCollider)
                return;

            int mask = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainProp);
            // The ray starts 0.45 above the player's center, runs 3.2 down, hits only terrain and
            // props and ignores triggers; with no floor found, nothing is guarded.
            Vector3 origin = ShoulderFlashlight.GetPlayerCenter(player) + Vector3.up * 0.45f;
            if (!Physics.Raycast(origin, Vector3.down, out RaycastHit floor, 3.2f, mask, QueryTriggerInteraction.Ignore))
                return;

            float floorY = floor.point.y;
            float clearance = 0.08f;
            // Floor at 0 with the item's lowest point at 0.05 is under the 0.08 margin, so the
            // guard engages; a lowest point of 0.1 leaves the item alone.
            if (itemMinY >= floorY + clearance)
                return;

            // Lifts so the lowest point sits 0.16 above the floor. A lowest point of -0.3 over a
            // floor at 0 gives 0.46; at -1.0 it gives 1.16, clamped to 0.85.
            float lift = Mathf.Clamp(floorY + 0.16f - itemMinY, 0f, 0.85f);
            Bodypart rightHand = GetBodypartFn != null
                ? GetBodypartFn(player.refs.ragdoll, BodypartType.Hand_R)
                : null;
            // Here lift is always above 0.08, so this hinges on finding the hand.
            if (lift > 0.01f && rightHand != null)
            {
                // Hand and item move by the same delta, on both the transform and the rigidbody,
                // so the grip offset is kept; downward velocity is zeroed so they do not fall
                // straight back.
                Vector3 delta = new Vector3(0f, lift, 0f);
                rightHand.transform.position += delta;
                Rigidbody rightRig = BodypartRigRef(rightHand);
                if (rightRig != null)
                {
                    rightRig.position += delta;
                    Vector3 hv = rightRig.linearVelocity;
                    if (hv.y < 0f)
                        rightRig.linearVelocity = new Vector3(hv.x, 0f, hv.z);
                }
                item.transform.position += delta;
                Rigidbody itemRig = ItemRigRef(item);
                if (itemRig != null)
                {
                    itemRig.position += delta;
                    Vector3 iv = itemRig.linearVelocity;
                    if (iv.y < 0f)
                        itemRig.linearVelocity = new Vector3(iv.x, 0f, iv.z);
                }
            }

            _guardedItem = item;
            _guardFloorY = floorY;
            // Unscaled time, so a zero time scale does not stretch the 0.25 second window.
            _guardUntil = Time.unscaledTime + 0.25f;
            DisabledColliders.Clear();
            for (int i = 0; i < cols.Length; i++)
            {
                Collider col = cols[i];
                if (col == null || !col.enabled || col.isTrigger)
                    continue;
                // Disabled even when no lift happened, so the item cannot push against the floor
                // during the window.
                col.enabled = false;
                DisabledColliders.Add(col);
            }
        }

        public static void TickFixed(PlayerItems items)
        {
            // Cheap exit on every physics tick when nothing is guarded.
            if (_guardedItem == null && DisabledColliders.Count == 0)
                return;

            Player player = items != null ? ItemsPlayerRef(items) : null;
            // A swapped item or missing player data ends the guard.
            if (_guardedItem == null || player == null || player.data == null || player.data.currentItem != _guardedItem)
            {
                RestoreNow();
                return;
            }

            if (Time.unscaledTime >= _guardUntil)
            {
                RestoreNow();
                return;
            }

            bool safeToReenable = true;
            // A disabled collider reports empty bounds, so each collider is enabled only long
            // enough to read them. Any collider still below floor plus 0.08 keeps them all off.
            for (int i = 0; i < DisabledColliders.Count; i++)
            {
                Collider col = DisabledColliders[i];
                if (col == null)
                    continue;
                col.enabled = true;
                if (col.bounds.min.y < _guardFloorY + 0.08f)
                    safeToReenable = false;
                col.enabled = false;
            }

            // All clear means early release; otherwise the check repeats next tick until the
            // deadline.
            if (safeToReenable)
                RestoreNow();
        }

        /// <summary>
        /// With an empty list it only clears the guarded item, so repeated calls are harmless.
        /// </summary>
        private static void RestoreNow()
        {
            for (int i = 0; i < DisabledColliders.Count; i++)
            {
                if (DisabledColliders[i] != null)
                    DisabledColliders[i].enabled = true;
            }
            DisabledColliders.Clear();
            _guardedItem = null;
        }
    }

    [HarmonyPatch(typeof(PlayerItems), "Equip")]
    internal static class PlayerItemsEquipFloorPatch
    {
        [HarmonyPostfix]
        private static void Postfix(PlayerItems __instance)
        {
            // Logs failures as warnings so they do not escape the patched Equip call.
            try
            {
                EquippedItemFloorGuard.OnEquipped(__instance);
            }
            catch (Exception ex)
            {
                NativeOptionsAudioVideoPlugin.Log.LogWarning($"PlayerItemsEquipFloorPatch: {ex.Message}");
            }
        }
    }

    [HarmonyPatch(typeof(PlayerItems), "Unequip")]
    internal static class PlayerItemsUnequipFloorPatch
    {
        [HarmonyPostfix]
        private static void Postfix(PlayerItems __instance)
        {
            // Unequips by other players leave the local guard in place.
            if (EquippedItemFloorGuard.IsLocalItems(__instance))
                EquippedItemFloorGuard.OnUnequip();
        }
    }

    [HarmonyPatch(typeof(PlayerItems), "FixedUpdate")]
    internal static class PlayerItemsFixedFloorPatch
    {
        [HarmonyPostfix]
        private static void Postfix(PlayerItems __instance)
        {
            if (__instance != null && EquippedItemFloorGuard.IsLocalItems(__instance))
                EquippedItemFloorGuard.TickFixed(__instance);
        }
    }
}
