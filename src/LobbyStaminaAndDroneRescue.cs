/*
 * Adds tweaks and an item rescue that apply only in the surface lobby. LobbyHelper caches whether
 * the loaded scene is SurfaceScene, and every check combines that flag with the live
 * SurfaceNetworkHandler. The jump and movement patches scale PlayerController fields around the
 * original method and put them back in a Postfix, carrying the original value in __state; the
 * stamina patch refills stamina before movement states are evaluated. On the host,
 * LobbyDroneRescue catches pickups through a killbox, a polling sweep or a falling camera. It
 * removes them over the network, queues their ItemInstanceData per item id and calls the shop
 * drone, and the DroneBox.Spawn and CreatePickup patches hand that data to the respawned pickup.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace CW_NativeOptionsAudioVideo;

/// <summary>
/// The lobby tweaks only apply in "SurfaceScene" while the
/// SurfaceNetworkHandler instance is present.
/// </summary>
internal static class LobbyHelper
{
    /// <summary>
    /// Rewritten on every scene load, so it is false outside SurfaceScene even if a handler
    /// instance lingers.
    /// </summary>
    private static bool _isSurfaceScene;

    public static void OnSceneLoaded(Scene scene)
    {
        _isSurfaceScene = string.Equals(scene.name, "SurfaceScene", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsInSurfaceLobby()
    {
        // The scene flag is cached, while the handler instance is checked live on each call.
        return _isSurfaceScene && SurfaceNetworkHandler.Instance != null;
    }
}

/// <summary>
/// Lobby infinite stamina: refills the player's stamina right before
/// PlayerController.MovementStateChanges evaluates it, surface lobby only.
/// </summary>
[HarmonyPatch(typeof(PlayerController), "MovementStateChanges")]
internal static class LobbyInfiniteStaminaPatch
{
    // PlayerController's private "player" field, cached once.
    private static readonly FieldInfo PlayerField =
        AccessTools.Field(typeof(PlayerController), "player");

    /// <summary>
    /// Runs on every MovementStateChanges call, so while the option is on in the lobby, stamina
    /// stays at maxStamina and the depleted flag is cleared each time.
    /// </summary>
    private static void Prefix(PlayerController __instance)
    {
        if (ModConfig.LobbyInfiniteStamina == null || !ModConfig.LobbyInfiniteStamina.Value) return;
        if (__instance == null || !LobbyHelper.IsInSurfaceLobby()) return;

        // If the private field was not found, PlayerField is null, the ?. yields null and the
        // prefix does nothing.
        var player = PlayerField?.GetValue(__instance) as Player;
        if (player == null || player.data == null) return;

        player.data.currentStamina = __instance.maxStamina;
        player.data.staminaDepleated = false;
    }
}

// TryJump: jumpImpulse is scaled by LobbyJumpMultiplier for the duration of
// the original call and restored in the Postfix.
[HarmonyPatch(typeof(PlayerController), "TryJump")]
internal static class LobbyJumpImpulsePatch
{
    /// <summary>
    /// A __state of -1 tells the Postfix that nothing was changed. Example: jumpImpulse 10 with
    /// multiplier 1.5 becomes 15 during TryJump, and the Postfix writes 10 back.
    /// </summary>
    private static void Prefix(PlayerController __instance, out float __state)
    {
        __state = -1f;

        if (ModConfig.LobbyJumpMultiplier == null) return;
        if (__instance == null) return;

        var mult = ModConfig.LobbyJumpMultiplier.Value;
        if (mult <= 1.01f) return;  // vanilla/return default (or below) -- don't wrap at all
        if (!LobbyHelper.IsInSurfaceLobby()) return;

        __state = __instance.jumpImpulse;
        __instance.jumpImpulse = __state * mult;
    }

    /// <summary>
    /// Restores the exact saved value instead of dividing, so the field returns to its original
    /// value even if the multiplier changed during the call.
    /// </summary>
    private static void Postfix(PlayerController __instance, float __state)
    {
        if (__state < 0f) return;
        if (__instance == null) return;
        __instance.jumpImpulse = __state;
    }
}

// ApplyJumpForce: jumpForceOverTime is scaled by the same LobbyJumpMultiplier
// with the same Prefix/Postfix restore pattern.
[HarmonyPatch(typeof(PlayerController), "ApplyJumpForce")]
internal static class LobbyJumpForceOverTimePatch
{
    /// <summary>
    /// Same save-and-restore pattern as the jump impulse: with multiplier 2 and jumpForceOverTime
    /// 4, ApplyJumpForce sees 8 and the Postfix restores 4.
    /// </summary>
    private static void Prefix(PlayerController __instance, out float __state)
    {
        __state = -1f;

        if (ModConfig.LobbyJumpMultiplier == null) return;
        if (__instance == null) return;

        var mult = ModConfig.LobbyJumpMultiplier.Value;
        if (mult <= 1.01f) return;  // vanilla/return default (or below) -- don't wrap at all
        if (!LobbyHelper.IsInSurfaceLobby()) return;

        __state = __instance.jumpForceOverTime;
        __instance.jumpForceOverTime = __state * mult;
    }

    private static void Postfix(PlayerController __instance, float __state)
    {
        if (__state < 0f) return;
        if (__instance == null) return;
        __instance.jumpForceOverTime = __state;
    }
}

// Movement: movementForce is scaled by LobbyMoveSpeed for the duration of the
// original call and restored in the Postfix.
[HarmonyPatch(typeof(PlayerController), "Movement")]
internal static class LobbyMoveSpeedPatch
{
    /// <summary>
    /// LobbyMoveSpeed is a plain factor: 1.5 turns movementForce 10 into 15, but only while
    /// Movement runs.
    /// </summary>
    private static void Prefix(PlayerController __instance, out float __state)
    {
        __state = -1f;

        if (ModConfig.LobbyMoveSpeed == null) return;
        if (__instance == null) return;

        var mult = ModConfig.LobbyMoveSpeed.Value;
        if (mult <= 1.01f) return;  // vanilla/return default (or below) -- don't wrap at all
        if (!LobbyHelper.IsInSurfaceLobby()) return;

        __state = __instance.movementForce;
        __instance.movementForce = __state * mult;
    }

    private static void Postfix(PlayerController __instance, float __state)
    {
        if (__state < 0f) return;
        if (__instance == null) return;
        __instance.movementForce = __state;
    }
}

/// <summary>
/// Lobby drone rescue: items that fall out of the surface lobby are removed
/// and sent back by the shop drone (host only), keeping their instance data.
/// </summary>
internal static class LobbyDroneRescue
{
    /// <summary>
    /// Private fields of game classes, resolved once by name; the ?. uses below tolerate a field
    /// that was not found.
    /// </summary>
    private static readonly FieldInfo PickupsListField = AccessTools.Field(typeof(PickupHandler), "m_pickup");
    private static readonly FieldInfo PickupItemIdField = AccessTools.Field(typeof(Pickup), "m_itemID");
    private static readonly AccessTools.FieldRef<Pickup, ItemInstanceData> PickupDataRef =
        AccessTools.FieldRefAccess<Pickup, ItemInstanceData>("instanceData");
    private static readonly FieldInfo PickupViewField = AccessTools.Field(typeof(Pickup), "m_photonView");
    private static readonly FieldInfo ShopViewField = AccessTools.Field(typeof(ShopHandler), "m_PhotonView");

    /// <summary>
    /// Unity instance ids of pickups already sent to the drone, so the killbox, the sweep and the
    /// camera check never rescue one pickup twice in a scene.
    /// </summary>
    private static readonly HashSet<int> RescuedInstanceIds = new();
    /// <summary>
    /// A FIFO of saved data per item id. Example: two rescued items with id 5 queue A then B, and
    /// the next two drone-spawned id-5 pickups receive A then B.
    /// </summary>
    private static readonly Dictionary<byte, Queue<ItemInstanceData>> PendingRescuedData = new();

    /// <summary>
    /// Compared against unscaledTime, so the sweep interval ignores time scale.
    /// </summary>
    private static float _nextCheckTime;
    /// <summary>
    /// True only while DroneBox.Spawn runs; set and cleared by DroneBoxSpawnPreserveDataPatch.
    /// </summary>
    internal static bool InDroneBoxSpawn;

    /// <summary>
    /// Drops per-scene bookkeeping and delays the first sweep until 2 seconds after the load.
    /// </summary>
    public static void OnSceneLoaded()
    {
        RescuedInstanceIds.Clear();
        PendingRescuedData.Clear();
        InDroneBoxSpawn = false;
        _nextCheckTime = Time.unscaledTime + 2f;
    }

    /// <summary>
    /// Null data is not queued, so that pickup respawns with whatever data the spawn passes.
    /// </summary>
    internal static void EnqueueDroneItemData(byte itemId, ItemInstanceData data)
    {
        if (data == null) return;

        if (!PendingRescuedData.TryGetValue(itemId, out var queue))
        {
            queue = new Queue<ItemInstanceData>();
            PendingRescuedData[itemId] = queue;
        }
        queue.Enqueue(data);
    }

    /// <summary>
    /// Sends RPCA_SpawnDrone to every client with the given ids. Returns false when not host, not
    /// in a room, the list is null or empty, or no shop view exists.
    /// </summary>
    internal static bool TryDispatchDrone(byte[] itemIds)
    {
        if (itemIds == null || itemIds.Length == 0 || !PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom)
            return false;

        var shopView = GetShopView();
        if (shopView == null) return false;

        shopView.RPC("RPCA_SpawnDrone", RpcTarget.All, new object[] { itemIds });
        return true;
    }

    /// <summary>
    /// Returns false with a null result when nothing is waiting for that id.
    /// </summary>
    internal static bool TryDequeueRescuedData(byte itemId, out ItemInstanceData saved)
    {
        if (PendingRescuedData.TryGetValue(itemId, out var queue) && queue.Count > 0)
        {
            saved = queue.Dequeue();
            return saved != null;
        }

        saved = null!;
        return false;
    }

    /// <summary>
    /// The result tells callers to skip the game's own handling when true. A client returns true
    /// without acting because the host performs the removal. A pickup already rescued also returns
    /// true, so it is not processed twice.
    /// </summary>
    public static bool TryRescueWithDrone(Pickup pickup, string reason)
    {
        if (pickup == null || ModConfig.LobbyDroneRescue == null || !ModConfig.LobbyDroneRescue.Value) return false;
        if (!LobbyHelper.IsInSurfaceLobby() || !PhotonNetwork.InRoom) return false;
        // Clients leave the rescue to the host.
        if (!PhotonNetwork.IsMasterClient) return true;

        var shopView = GetShopView();
        if (shopView == null) return false;

        if (!RescuedInstanceIds.Add(pickup.GetInstanceID())) return true;

        // Falls back to the pickup's item instance when m_itemID is missing or unknown to
        // ItemDatabase; if neither resolves, the rescue is refused and the game handles the
        // pickup.
        var itemId = PickupItemIdField?.GetValue(pickup) is byte id ? id : (byte)0;
        if (!ItemDatabase.TryGetItemFromID(itemId, out var item) || item == null)
        {
            if (pickup.itemInstance != null && pickup.itemInstance.item != null)
            {
                itemId = pickup.itemInstance.item.id;
                ItemDatabase.TryGetItemFromID(itemId, out item);
            }
        }

        if (item == null)
        {
            NativeOptionsAudioVideoPlugin.Log.LogWarning(
                $"[Lobby Drone Rescue] No se pudo resolver Item para Pickup '{pickup.name}' (id={itemId}).");
            // Not rescued: a later call, such as the killbox, handles the pickup again.
            RescuedInstanceIds.Remove(pickup.GetInstanceID());
            return false;
        }

        try
        {
            // Data is queued before the drone is called, so it is already waiting when the drone's
            // box spawns the pickup.
            EnqueueDroneItemData(itemId, PickupDataRef(pickup));

            // Prefers the networked removal so every client loses the pickup; a local Destroy is
            // the fallback when there is no PhotonView.
            var pickupView = PickupViewField?.GetValue(pickup) as PhotonView ?? pickup.GetComponent<PhotonView>();
            if (pickupView != null)
                pickupView.RPC("RPC_Remove", RpcTarget.All);
            else
                UnityEngine.Object.Destroy(pickup.gameObject);

            // Sends a one-element id list, so the drone delivers just this item.
            shopView.RPC("RPCA_SpawnDrone", RpcTarget.All, new object[] { new byte[] { itemId } });
            NativeOptionsAudioVideoPlugin.Log.LogInfo(
                $"[Lobby Drone Rescue] '{item.name}' rescatado ({reason}). Dron de tienda despachado!");
            return true;
        }
        catch (Exception e)
        {
            NativeOptionsAudioVideoPlugin.Log.LogWarning($"LobbyDroneRescue: {e.Message}");
            RescuedInstanceIds.Remove(pickup.GetInstanceID());
            return false;
        }
    }

    // Host-side sweep every half second for pickups that fell below the map
    // or drifted too far from the lobby.
    public static void Tick()
    {
        if (ModConfig.LobbyDroneRescue == null || !ModConfig.LobbyDroneRescue.Value) return;
        if (Time.unscaledTime < _nextCheckTime) return;
        // The timer advances before the lobby and host checks, so non-hosts also wait half a
        // second between checks.
        _nextCheckTime = Time.unscaledTime + 0.5f;

        if (!LobbyHelper.IsInSurfaceLobby() || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;

        var handler = Singleton<PickupHandler>.Instance;
        if (handler == null) return;

        var pickups = PickupsListField?.GetValue(handler) as List<Pickup>;
        if (pickups == null || pickups.Count == 0) return;

        // Walks from the end, so if a rescue removes the current entry from the list, the entries
        // not yet visited do not shift.
        for (var i = pickups.Count - 1; i >= 0; i--)
        {
            var pickup = pickups[i];
            if (pickup == null) continue;

            var pos = pickup.transform.position;
            var horizontalSqr = pos.x * pos.x + pos.z * pos.z;
            // Squared horizontal distance avoids a square root; 5625 is 75 squared. So x=60, z=50
            // (3600+2500=6100) is out of range, as is any y below -10. The logged reason is always
            // the height.
            if (pos.y < -10f || horizontalSqr > 5625f)
                TryRescueWithDrone(pickup, $"y={pos.y:0.0}");
        }
    }

    /// <summary>
    /// Reads ShopHandler's private PhotonView field and falls back to a component lookup; returns
    /// null when no shop exists.
    /// </summary>
    private static PhotonView? GetShopView()
    {
        var shop = ShopHandler.Instance;
        if (shop == null) return null;
        return ShopViewField?.GetValue(shop) as PhotonView ?? shop.GetComponent<PhotonView>();
    }
}

// Marks DroneBox.Spawn so the pickups it creates can take back their saved data.
[HarmonyPatch(typeof(DroneBox), "Spawn")]
internal static class DroneBoxSpawnPreserveDataPatch
{
    private static void Prefix()
    {
        LobbyDroneRescue.InDroneBoxSpawn = true;
    }

    /// <summary>
    /// A finalizer runs even when Spawn throws, so the flag cannot stay set and pass saved data to
    /// unrelated pickups.
    /// </summary>
    private static void Finalizer()
    {
        LobbyDroneRescue.InDroneBoxSpawn = false;
    }
}

/// <summary>
/// Swaps in queued data only for pickups created inside DroneBox.Spawn; other CreatePickup calls
/// keep their own data, and an empty queue leaves the drone's data unchanged.
/// </summary>
[HarmonyPatch(typeof(PickupHandler), "CreatePickup",
    new[] { typeof(byte), typeof(ItemInstanceData), typeof(Vector3), typeof(Quaternion), typeof(Vector3), typeof(Vector3) })]
internal static class PickupHandlerPreserveRescuedDataPatch
{
    private static void Prefix(byte itemID, ref ItemInstanceData data)
    {
        if (LobbyDroneRescue.InDroneBoxSpawn && LobbyDroneRescue.TryDequeueRescuedData(itemID, out var saved) && saved != null)
            data = saved;
    }
}

[HarmonyPatch(typeof(ItemKillbox), "OnTriggerEnter")]
internal static class ItemKillboxDroneRescuePatch
{
    /// <summary>
    /// Returning false skips the game's own killbox handling once the drone takes the item. Every
    /// other case, including an unrelated collider, runs the original.
    /// </summary>
    private static bool Prefix(Collider other)
    {
        if (other == null || ModConfig.LobbyDroneRescue == null || !ModConfig.LobbyDroneRescue.Value) return true;
        if (!LobbyHelper.IsInSurfaceLobby()) return true;

        // Checks the collider's own object first, then its parents, since the collider may sit on
        // a child of the pickup.
        var pickup = other.GetComponent<Pickup>() ?? other.GetComponentInParent<Pickup>();
        if (pickup == null) return true;

        return !LobbyDroneRescue.TryRescueWithDrone(pickup, "ItemKillbox");
    }
}

[HarmonyPatch(typeof(VideoCamera), "FixedUpdate")]
internal static class VideoCameraLobbyDroneRescuePatch
{
    /// <summary>
    /// On the host, catches a dropped camera below y -10 before its FixedUpdate runs, and leaves a
    /// held camera alone. After a successful rescue the original FixedUpdate is skipped for that
    /// call.
    /// </summary>
    private static bool Prefix(VideoCamera __instance)
    {
        if (__instance == null || __instance.isHeld) return true;
        if (ModConfig.LobbyDroneRescue == null || !ModConfig.LobbyDroneRescue.Value) return true;
        if (!PhotonNetwork.IsMasterClient || !LobbyHelper.IsInSurfaceLobby()) return true;

        if (__instance.transform.position.y < -10f)
        {
            var pickup = __instance.GetComponentInParent<Pickup>() ?? __instance.GetComponent<Pickup>();
            if (pickup != null && LobbyDroneRescue.TryRescueWithDrone(pickup, "CameraFall"))
                return false;
        }

        return true;
    }
}
