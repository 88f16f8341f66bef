/*
 * Lets the local player take a held flashlight out of the selected inventory slot and carry it in
 * a shoulder slot, drawn as a stripped copy of the item's prefab attached to the camera or head.
 * Tick is the per-frame entry point: it refreshes other players' shoulder copies at a throttled
 * rate, drops the item when the feature is disabled or the player dies, respawns and re-parents
 * the local copy, and then turns key input into a tap (mount or toggle) or a hold (drop). The
 * carried item lives only in the mounted item and data fields until it is dropped, while the
 * spawned objects can be destroyed and rebuilt at any time; ClearVisualOnly drops just the
 * objects, ClearAll drops both. State reaches other clients through three Photon player custom
 * properties, which TickRemoteVisuals reads back to build one copy per remote actor.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;

namespace CW_NativeOptionsAudioVideo;

/// <summary>
/// Mounts a carried flashlight on the player's shoulder and syncs it to other clients.
///
/// State (synced via Photon custom properties):
/// - Held flashlight + tap key: move it to the shoulder slot.
/// - Shoulder flashlight + tap key: toggle the light on/off.
/// - Hold key 0.55s: drop the shoulder flashlight in front of the player.
/// </summary>
internal static class ShoulderFlashlight
{
    // ---------- Private members ----------

    private static readonly AccessTools.FieldRef<Flashlight, OnOffEntry> OnOffRef =
        AccessTools.FieldRefAccess<Flashlight, OnOffEntry>("m_onOffEntry");
    /// <summary>
    /// Each accessor reads a Flashlight field by its declared name, giving this class the battery
    /// entry, light and renderers that the component keeps private.
    /// </summary>
    private static readonly AccessTools.FieldRef<Flashlight, BatteryEntry> BatteryRef =
        AccessTools.FieldRefAccess<Flashlight, BatteryEntry>("m_batteryEntry");
    private static readonly AccessTools.FieldRef<Flashlight, Light> LightRef =
        AccessTools.FieldRefAccess<Flashlight, Light>("m_light");
    private static readonly AccessTools.FieldRef<Flashlight, MeshRenderer> BeamRef =
        AccessTools.FieldRefAccess<Flashlight, MeshRenderer>("lightBeam");
    private static readonly AccessTools.FieldRef<Flashlight, MeshRenderer> BrightRef =
        AccessTools.FieldRefAccess<Flashlight, MeshRenderer>("brightPart");
    private static readonly AccessTools.FieldRef<Flashlight, GameObject> TriggerRef =
        AccessTools.FieldRefAccess<Flashlight, GameObject>("trigger");

    // Player.Center, resolved once via reflection.
    private static readonly Func<Player, Vector3>? PlayerCenterFn = BuildPlayerCenterDelegate();

    /// <summary>
    /// Returns null when Player has no method named Center, which makes GetPlayerCenter use its
    /// fallbacks.
    /// </summary>
    private static Func<Player, Vector3>? BuildPlayerCenterDelegate()
    {
        System.Reflection.MethodInfo? method = AccessTools.Method(typeof(Player), "Center");
        return method == null ? null : AccessTools.MethodDelegate<Func<Player, Vector3>>(method);
    }

    /// <summary>
    /// Tries the reflected Center first and swallows any exception from it, then falls back to 0.45
    /// below the head, then to 1 unit above the transform; e.g. a head at y=1.8 gives a center at
    /// y=1.35.
    /// </summary>
    internal static Vector3 GetPlayerCenter(Player player)
    {
        if (PlayerCenterFn != null)
        {
            try { return PlayerCenterFn(player); }
            catch { }
        }
        if (player.refs != null && player.refs.headPos != null)
            return player.refs.headPos.position - Vector3.up * 0.45f;
        return player.transform.position + Vector3.up * 1f;
    }

    /// <summary>
    /// Keeps each renderer with its original mode, so RestoreHeldItemShadows can put back exactly
    /// what was changed.
    /// </summary>
    private static readonly List<(Renderer renderer, ShadowCastingMode mode)> SuppressedHeldShadows =
        new List<(Renderer, ShadowCastingMode)>(8);
    /// <summary>
    /// Starting at -10 keeps IsCharging false until the first MarkRecharging, because unscaledTime
    /// minus -10 is at least 10, far above the 0.25s window.
    /// </summary>
    private static float _lastRechargeTime = -10f;
    /// <summary>
    /// -1 means nothing is published; ClearAll checks it to decide whether an empty state still has
    /// to be sent.
    /// </summary>
    private static int _lastSyncedItemId = -1;
    private static bool _lastSyncedSide = true;

    /// <summary>
    /// One shoulder copy per remote player, keyed by Photon actor number.
    /// </summary>
    private static readonly Dictionary<int, RemoteVisual> RemoteVisuals =
        new Dictionary<int, RemoteVisual>(4);
    /// <summary>
    /// Rebuilt on every remote pass with the actors seen in it; any visual whose key is missing
    /// here is stale.
    /// </summary>
    private static readonly HashSet<int> ActiveRemoteActors = new HashSet<int>();
    /// <summary>
    /// Collects stale keys first, because entries cannot be removed from RemoteVisuals while its
    /// Keys are being enumerated.
    /// </summary>
    private static readonly List<int> StaleActorsBuffer = new List<int>(4);

    /// <summary>
    /// Filled only on the master client by NoteHostPickup and pruned by age whenever it is read or
    /// added to.
    /// </summary>
    private static readonly List<RecentPickup> RecentHostPickups = new List<RecentPickup>(8);

    /// <summary>
    /// ItemId is compared on each pass, and a different id destroys and rebuilds the copy instead
    /// of updating it.
    /// </summary>
    private sealed class RemoteVisual
    {
        public GameObject? Root;
        public byte ItemId;
        public bool RightSide;
        public bool IsOn;
        public Light? Light;
        public MeshRenderer? Beam;
        public MeshRenderer? Bright;
    }

    private struct RecentPickup
    {
        public byte ItemId;
        public Vector3 Pos;
        public float Time;
    }

    // Photon player custom property keys.
    internal const string ShoulderItemPropKey = "CWMod_ShoulderItem";
    internal const string ShoulderOnPropKey = "CWMod_ShoulderOn";
    internal const string ShoulderSidePropKey = "CWMod_ShoulderSide";

    /// <summary>
    /// The item taken out of the inventory exists only in these two fields while mounted; clearing
    /// them without a drop loses it.
    /// </summary>
    private static Item? _mountedItem;
    private static ItemInstanceData? _mountedData;
    private static GameObject? _mountedObject;
    private static Flashlight? _mountedFlashlight;
    private static Light? _mountedLight;
    /// <summary>
    /// Records the parent mode last applied, so Tick can spot a camera-mode change even when the
    /// parent transform stays the same.
    /// </summary>
    private static bool _localVisualThirdPerson;
    /// <summary>
    /// Unity instance id of the held item whose shadows are currently off; 0 means none.
    /// </summary>
    private static int _suppressedItemId;

    /// <summary>
    /// Seconds the key has been held; _holdHandled marks that this press already dropped the item,
    /// so the release is not also read as a tap.
    /// </summary>
    private static float _holdTimer;
    private static bool _holdHandled;
    /// <summary>
    /// Next time MarkRecharging may call SetDirty on the battery entry.
    /// </summary>
    private static float _nextDirtySyncTime;
    private static bool _lastSyncedOn;
    /// <summary>
    /// Next time Tick may run the remote visual pass.
    /// </summary>
    private static float _nextRemoteSyncTime;

    public static bool HasMounted => _mountedItem != null && _mountedData != null;

    internal static Item? MountedItem => _mountedItem;

    /// <summary>
    /// True for 0.25s after the last MarkRecharging call, so it stays true only while recharging
    /// calls keep arriving.
    /// </summary>
    public static bool IsCharging => HasMounted && Time.unscaledTime - _lastRechargeTime < 0.25f;

    /// <summary>
    /// Prefers the live Flashlight component's entries, where a missing battery counts as charged;
    /// without a spawned component it reads the entries stored in the item data. Both paths need
    /// charge above zero for "on".
    /// </summary>
    public static bool IsMountedOn
    {
        get
        {
            if (!HasMounted) return false;
            if (_mountedFlashlight != null)
            {
                OnOffEntry? onOff = OnOffRef(_mountedFlashlight);
                BatteryEntry? batteryCheck = BatteryRef(_mountedFlashlight);
                return onOff != null && onOff.on && (batteryCheck == null || batteryCheck.m_charge > 0f);
            }
            if (_mountedData != null && _mountedData.TryGetEntry(out OnOffEntry? entry))
            {
                if (_mountedData.TryGetEntry(out BatteryEntry? battery))
                    return entry.on && battery.m_charge > 0f;
                return entry.on;
            }
            return false;
        }
    }

    /// <summary>
    /// Returns 1 when there is no battery or the maximum is near zero, which avoids dividing by
    /// zero; e.g. 30 of 120 gives 0.25.
    /// </summary>
    public static float MountedBatteryFraction
    {
        get
        {
            BatteryEntry? entry = GetMountedBatteryEntry();
            if (entry == null || entry.m_maxCharge <= 0.0001f)
                return 1f;
            return Mathf.Clamp01(entry.m_charge / entry.m_maxCharge);
        }
    }

    /// <summary>
    /// Uses the spawned component's battery entry when it has one, else the one stored in the item
    /// data, else null.
    /// </summary>
    internal static BatteryEntry? GetMountedBatteryEntry()
    {
        if (!HasMounted) return null;
        if (_mountedFlashlight != null)
        {
            BatteryEntry? battery = BatteryRef(_mountedFlashlight);
            if (battery != null) return battery;
        }
        if (_mountedData != null && _mountedData.TryGetEntry(out BatteryEntry? dataBattery))
            return dataBattery;
        return null;
    }

    /// <summary>
    /// Without a spawned object it estimates the shoulder as 0.25 above the player's center.
    /// </summary>
    internal static Vector3 GetMountedWorldPos(Player player)
    {
        if (_mountedObject != null) return _mountedObject.transform.position;
        return GetPlayerCenter(player) + Vector3.up * 0.25f;
    }

    /// <summary>
    /// Marks the mounted light as recharging and commits the battery entry
    /// at most every 0.4s, or when it is full.
    /// </summary>
    internal static void MarkRecharging(BatteryEntry entry)
    {
        // For example, a call at t=10.0 commits and sets the next time to 10.4; a call at 10.2
        // with 50/100 charge is skipped, but one at 10.3 with 99.995/100 commits because it is
        // within 0.01 of full.
        _lastRechargeTime = Time.unscaledTime;
        float now = Time.unscaledTime;
        if (now >= _nextDirtySyncTime || entry.m_charge >= entry.m_maxCharge - 0.01f)
        {
            _nextDirtySyncTime = now + 0.4f;
            entry.SetDirty();
        }
    }

    // ---------- Lifecycle ----------

    public static void OnSceneLoaded(string sceneName)
    {
        // Pickup records from the previous scene no longer match any position in the new one.
        RecentHostPickups.Clear();
        // Visuals are dropped on every load; the carried item only on the main menu.
        ClearRemoteVisuals();
        // Zero lets the next Tick run the remote pass at once.
        _nextRemoteSyncTime = 0f;
        _lastRechargeTime = -10f;
        // Case-insensitive substring match, so any scene name containing MainMenu clears the
        // carried item.
        if (sceneName.IndexOf("MainMenu", StringComparison.OrdinalIgnoreCase) >= 0)
            ClearAll();
        else
            ClearVisualOnly();
        HudOverlay.RefreshVisibility();
    }

    /// <summary>Clears the mounted item and its visual, and syncs the empty state.</summary>
    public static void ClearAll()
    {
        // Read before ClearVisualOnly and the nulling below, since afterwards there is no way to
        // tell whether something was mounted.
        bool hadMounted = _mountedItem != null;
        ClearVisualOnly();
        _mountedItem = null;
        _mountedData = null;
        _lastRechargeTime = -10f;
        // Forced, so the null properties are sent even when the cached values would otherwise
        // suppress the send.
        if (hadMounted || _lastSyncedItemId != -1) SyncMountedProperties(true);
        HudOverlay.RefreshVisibility();
    }

    /// <summary>Destroys all remote shoulder-light visual objects.</summary>
    public static void ClearRemoteVisuals()
    {
        // Destroys each root that still exists before emptying the map; entries whose objects are
        // already gone are simply dropped.
        foreach (var kvp in RemoteVisuals)
        {
            if (kvp.Value.Root != null)
                UnityEngine.Object.Destroy(kvp.Value.Root);
        }
        RemoteVisuals.Clear();
    }

    /// <summary>
    /// Outside a room the cache is reset to -1, so the state is published again after joining. Any
    /// exception from Photon is swallowed.
    /// </summary>
    private static void SyncMountedProperties(bool force = false)
    {
        try
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.LocalPlayer == null)
            {
                _lastSyncedItemId = -1;
                return;
            }

            int itemId = HasMounted && _mountedItem != null ? _mountedItem.id : -1;
            bool on = itemId >= 0 && IsMountedOn;
            // A missing config entry counts as the right side.
            bool rightSide = ModConfig.ShoulderFlashlightRightSide == null || ModConfig.ShoulderFlashlightRightSide.Value;

            // Only re-send when the state actually changes.
            if (!force && itemId == _lastSyncedItemId && on == _lastSyncedOn && rightSide == _lastSyncedSide)
                return;

            _lastSyncedItemId = itemId;
            _lastSyncedOn = on;
            _lastSyncedSide = rightSide;

            // Nulls are written when nothing is mounted so that stale values are removed for other
            // clients.
            Hashtable props = new Hashtable
            {
                { ShoulderItemPropKey, itemId >= 0 ? (byte)itemId : (byte?)null },
                { ShoulderOnPropKey, itemId >= 0 ? on : (bool?)null },
                { ShoulderSidePropKey, itemId >= 0 ? rightSide : (bool?)null }
            };
            PhotonNetwork.LocalPlayer.SetCustomProperties(props);
        }
        catch { }
    }

    /// <summary>
    /// Only the master client records pickups; entries older than 3s are pruned before the new one
    /// is added, so the list stays short.
    /// </summary>
    internal static void NoteHostPickup(Pickup pickup)
    {
        if (pickup == null || !PhotonNetwork.IsMasterClient) return;
        try
        {
            if (pickup.itemInstance == null || pickup.itemInstance.item == null)
                return;
            float now = Time.unscaledTime;
            for (int i = RecentHostPickups.Count - 1; i >= 0; i--)
            {
                if (now - RecentHostPickups[i].Time > 3f)
                    RecentHostPickups.RemoveAt(i);
            }
            RecentHostPickups.Add(new RecentPickup
            {
                ItemId = pickup.itemInstance.item.id,
                Pos = pickup.transform.position,
                Time = now
            });
        }
        catch { }
    }

    /// <summary>
    /// Walks backwards so RemoveAt does not skip entries while expired ones are pruned; distances
    /// are compared squared, e.g. maxDist 2 is compared against 4.
    /// </summary>
    internal static bool WasRecentlyDroppedNear(byte itemId, Vector3 pos, float maxDist, float maxAge)
    {
        float now = Time.unscaledTime;
        float maxDistSqr = maxDist * maxDist;
        for (int i = RecentHostPickups.Count - 1; i >= 0; i--)
        {
            RecentPickup rp = RecentHostPickups[i];
            if (now - rp.Time > maxAge)
            {
                RecentHostPickups.RemoveAt(i);
                continue;
            }
            if (rp.ItemId != itemId) continue;
            if ((rp.Pos - pos).sqrMagnitude <= maxDistSqr)
                return true;
        }
        return false;
    }

    /// <summary>Destroys the local shoulder visual while keeping the mounted item.</summary>
    private static void ClearVisualOnly()
    {
        // Shadows are restored before the object goes, since the held item's renderers were
        // changed on behalf of this visual.
        RestoreHeldItemShadows();
        if (_mountedObject != null)
            UnityEngine.Object.Destroy(_mountedObject);
        _mountedObject = null;
        _mountedFlashlight = null;
        _mountedLight = null;
        _localVisualThirdPerson = false;
    }

    // ---------- Shadow suppression for held items ----------

    /// <summary>
    /// Suppresses shadows on the currently held item while a shoulder item is mounted.
    /// </summary>
    private static void UpdateHeldItemShadows(Player player)
    {
        // Compares instance ids so nothing happens while the same item stays equipped; a switch
        // restores the old item's renderers before the new item's are changed.
        ItemInstance? equipped = player.data != null ? player.data.currentItem : null;
        int equippedId = equipped != null ? equipped.GetInstanceID() : 0;
        if (equippedId == _suppressedItemId)
            return;

        RestoreHeldItemShadows();
        if (equipped == null)
            return;

        _suppressedItemId = equippedId;
        foreach (Renderer renderer in equipped.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null) continue;
            ShadowCastingMode mode = renderer.shadowCastingMode;
            // Only renderers that were casting shadows are recorded, so a restore never touches
            // renderers that were already Off.
            if (mode != ShadowCastingMode.Off)
            {
                SuppressedHeldShadows.Add((renderer, mode));
                renderer.shadowCastingMode = ShadowCastingMode.Off;
            }
        }
    }

    private static void RestoreHeldItemShadows()
    {
        // Renderers destroyed in the meantime fail Unity's null check and are skipped.
        for (int i = 0; i < SuppressedHeldShadows.Count; i++)
        {
            (Renderer? renderer, ShadowCastingMode mode) = SuppressedHeldShadows[i];
            if (renderer != null)
                renderer.shadowCastingMode = mode;
        }
        SuppressedHeldShadows.Clear();
        _suppressedItemId = 0;
    }

    // ---------- Per-tick dispatch ----------

    public static void Tick()
    {
        // Sync remote visuals
        if (Time.unscaledTime >= _nextRemoteSyncTime)
        {
            // The remote pass runs even when the local feature is disabled, so other players'
            // shoulder lights still appear.
            _nextRemoteSyncTime = Time.unscaledTime + 0.15f; // ~6.6Hz update cycle
            TickRemoteVisuals();
        }

        // Turning the feature off while something is mounted drops it instead of keeping it
        // hidden.
        if (ModConfig.ShoulderFlashlightEnabled == null || !ModConfig.ShoulderFlashlightEnabled.Value)
        {
            if (HasMounted)
                TryDropMounted(Player.localPlayer, showHint: true);
            return;
        }

        Player player = Player.localPlayer;
        if (player == null || player.data == null || !player.IsLocal) return;
        // A dead player cannot carry the item, so it is dropped at the current pose.
        if (player.data.dead && HasMounted)
        {
            TryDropMounted(player, showHint: true);
            return;
        }

        // Rebuilds the copy after a scene load or a failed spawn has left the item mounted without
        // one.
        if (HasMounted && _mountedObject == null && MainCamera.instance != null)
            SpawnMountedVisual(player);

        if (HasMounted && _mountedObject != null)
        {
            BatteryEntry? batteryEntry = GetMountedBatteryEntry();
            // Clamps negative charge to zero so the battery fraction and on-state never read a
            // negative value.
            if (batteryEntry != null && batteryEntry.m_charge < 0f)
                batteryEntry.m_charge = 0f;
            // Third person needs the head transform; without it the camera is used.
            bool wantThirdPerson = ThirdPersonCamera.IsActive && player.refs != null && player.refs.headPos != null;
            Transform? desiredParent = wantThirdPerson
                ? player.refs!.headPos
                : MainCamera.instance != null ? MainCamera.instance.transform : null;
            // Re-attaches only when the parent or the mode changed, so the pose is not rewritten
            // every frame.
            if (desiredParent != null &&
                (_mountedObject.transform.parent != desiredParent || _localVisualThirdPerson != wantThirdPerson))
                AttachLocalVisual(player, wantThirdPerson);
            UpdateHeldItemShadows(player);
            // Sync the state so remote players see the shoulder light on/off and item id:
            SyncMountedProperties();
        }

        // While input is locked or the cursor is shown, hold state is reset, so a press begun in a
        // menu never counts as a tap or hold.
        if (player.HasLockedInput() || Cursor.visible) { _holdTimer = 0f; _holdHandled = false; return; }

        KeyCode key = ModConfig.ShoulderFlashlightKey != null ? ModConfig.ShoulderFlashlightKey.Value : KeyCode.F;
        // The press frame only resets the timer; counting starts on the next frame.
        if (Input.GetKeyDown(key))
        {
            _holdTimer = 0f; _holdHandled = false;
            return;
        }

        // At 60 fps roughly 33 frames of holding reach 0.55s; _holdHandled makes the drop happen
        // once per press and turns the later release into a no-op.
        if (Input.GetKey(key))
        {
            _holdTimer += Time.unscaledDeltaTime;
            if (!_holdHandled && _holdTimer >= 0.55f && HasMounted)
            {
                _holdHandled = true;
                TryDropMounted(player, showHint: true);
            }
        }
        else if (Input.GetKeyUp(key))
        {
            // A release counts as a tap only when the hold did not already drop the item, however
            // long the key was held.
            if (!_holdHandled) HandleTap(player);
            _holdTimer = 0f; _holdHandled = false;
        }
    }

    // ---------- Remote (Other clients) visual sync ----------

    private static void TickRemoteVisuals()
    {
        // Outside a room or without a player list, every remote copy is destroyed.
        if (!PhotonNetwork.InRoom || PlayerHandler.instance == null || PlayerHandler.instance.players == null)
        {
            if (RemoteVisuals.Count > 0) ClearRemoteVisuals();
            return;
        }

        ActiveRemoteActors.Clear();
        List<Player> players = PlayerHandler.instance.players;
        for (int i = 0; i < players.Count; i++)
        {
            Player other = players[i];
            // Players missing a view owner or head cannot be keyed or attached, and they are not
            // marked active either, so their existing copies are removed as stale below.
            if (other == null || other.IsLocal || other.data == null || other.refs == null || other.refs.view == null || other.refs.view.Owner == null || other.refs.headPos == null)
                continue;

            // Marked active before the dead and no-property checks, so those players' copies are
            // removed right here rather than by the stale sweep.
            int actor = other.refs.view.Owner.ActorNumber;
            ActiveRemoteActors.Add(actor);

            if (other.data.dead)
            {
                RemoveRemoteVisual(actor);
                continue;
            }

            Hashtable? props = other.refs.view.Owner.CustomProperties;
            // A missing property or a value that is not a byte means the player has nothing
            // mounted.
            if (props == null || !props.TryGetValue(ShoulderItemPropKey, out object? invIdObj) || !(invIdObj is byte itemId))
            {
                RemoveRemoteVisual(actor);
                continue;
            }

            // On defaults to false; side defaults to right unless the property is an explicit
            // false.
            bool isOn = props.TryGetValue(ShoulderOnPropKey, out object? onObj) && onObj is bool b1 && b1;
            bool rightSide = !(props.TryGetValue(ShoulderSidePropKey, out object? sideObj) && sideObj is bool b2 && !b2);

            // Rebuilds when there is no entry, the object was destroyed, or the item id changed.
            if (!RemoteVisuals.TryGetValue(actor, out RemoteVisual? rv) || rv == null || rv.Root == null || rv.ItemId != itemId)
            {
                RemoveRemoteVisual(actor);
                rv = CreateRemoteVisual(actor, itemId, other.refs.headPos, rightSide, isOn);
                if (rv != null)
                    RemoteVisuals[actor] = rv;
            }
            else
            {
                // Re-parents when the head transform differs, for example after the player object
                // was replaced, or when the side changed.
                if (rv.Root!.transform.parent != other.refs.headPos || rv.RightSide != rightSide)
                {
                    rv.RightSide = rightSide;
                    AttachRemoteTransform(rv, other.refs.headPos, rightSide);
                }
                if (rv.IsOn != isOn)
                {
                    rv.IsOn = isOn;
                    ApplyRemoteLightState(rv, isOn);
                }
            }
        }

        // Cleanup disconnected players
        if (RemoteVisuals.Count > 0)
        {
            // Removes copies for actors not seen in this pass, such as players who left.
            StaleActorsBuffer.Clear();
            foreach (int actor in RemoteVisuals.Keys)
            {
                if (!ActiveRemoteActors.Contains(actor))
                    StaleActorsBuffer.Add(actor);
            }
            for (int i = 0; i < StaleActorsBuffer.Count; i++)
                RemoveRemoteVisual(StaleActorsBuffer[i]);
        }
    }

    /// <summary>
    /// Returns null for an unknown id or on failure; nothing is stored then, so the next pass,
    /// 0.15s later, tries again.
    /// </summary>
    private static RemoteVisual? CreateRemoteVisual(int actor, byte itemId, Transform headPos, bool rightSide, bool isOn)
    {
        try
        {
            if (!ItemDatabase.TryGetItemFromID(itemId, out Item? item) || item == null || item.itemObject == null)
                return null;

            // The copy is built from the item prefab, not from the remote player's item, so it
            // carries none of their battery or on-state data.
            GameObject obj = UnityEngine.Object.Instantiate(item.itemObject);
            obj.name = $"CWMod_RemoteShoulder_{actor}";

            // Remove colliders and rigidbodies, disable Interactable elements to make it safe
            foreach (Collider col in obj.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.Destroy(col);

            foreach (Rigidbody rb in obj.GetComponentsInChildren<Rigidbody>(true))
                UnityEngine.Object.Destroy(rb);

            // Only the visible shape and light are wanted, so physics and interaction parts are
            // removed or disabled.
            foreach (Interactable inter in obj.GetComponentsInChildren<Interactable>(true))
                inter.enabled = false;

            ItemInstance? instance = obj.GetComponent<ItemInstance>();
            if (instance != null)
                UnityEngine.Object.Destroy(instance);

            foreach (BatteryDisplay bd in obj.GetComponentsInChildren<BatteryDisplay>(true))
                UnityEngine.Object.Destroy(bd);

            Light? lightComp = null;
            // The Flashlight component is destroyed after its light is taken, so only
            // ApplyRemoteLightState switches the light, driven by the synced on-state.
            Flashlight? fl = obj.GetComponentInChildren<Flashlight>(true);
            if (fl != null)
            {
                lightComp = LightRef(fl);
                MeshRenderer? beam = BeamRef(fl);
                MeshRenderer? bright = BrightRef(fl);
                GameObject? trig = TriggerRef(fl);
                if (trig != null) trig.SetActive(false);
                UnityEngine.Object.Destroy(fl);
            }
            else
            {
                lightComp = obj.GetComponentInChildren<Light>(true);
            }

            // The meshes are hidden and cast no shadows, so only the light of the copy can be
            // seen.
            foreach (Renderer renderer in obj.GetComponentsInChildren<Renderer>(true))
            {
                renderer.forceRenderingOff = true;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
            }
            if (lightComp != null)
                lightComp.shadowNearPlane = 0.65f;

            RemoteVisual rv = new RemoteVisual
            {
                Root = obj,
                ItemId = itemId,
                RightSide = rightSide,
                IsOn = isOn,
                Light = lightComp,
                Beam = null,
                Bright = null
            };

            AttachRemoteTransform(rv, headPos, rightSide);
            ApplyRemoteLightState(rv, isOn);

            return rv;
        }
        catch (Exception e)
        {
            NativeOptionsAudioVideoPlugin.Log.LogWarning($"ShoulderFlashlight CreateRemoteVisual: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// The light sits 0.24 ahead of the root; its shadow near plane of 0.65 is set again on every
    /// attach.
    /// </summary>
    private static void AttachRemoteTransform(RemoteVisual rv, Transform headPos, bool rightSide)
    {
        if (rv.Root == null) return;
        Transform t = rv.Root.transform;
        t.SetParent(headPos, false);
        // Same pose as the local third-person attach.
        t.localPosition = new Vector3(rightSide ? 0.17f : -0.17f, -0.24f, 0.14f);
        t.localRotation = Quaternion.identity;
        t.localScale = Vector3.one;
        if (rv.Light != null)
        {
            rv.Light.transform.localPosition = new Vector3(0f, 0f, 0.24f);
            rv.Light.transform.localRotation = Quaternion.identity;
            rv.Light.shadowNearPlane = 0.65f;
        }
    }

    private static void ApplyRemoteLightState(RemoteVisual rv, bool isOn)
    {
        // Each part is switched only when present, so a copy without a light or renderers is left
        // as is.
        if (rv.Light != null) rv.Light.enabled = isOn;
        if (rv.Beam != null) rv.Beam.enabled = isOn;
        if (rv.Bright != null) rv.Bright.enabled = isOn;
    }

    /// <summary>
    /// Safe to call for actors with no entry; it does nothing then.
    /// </summary>
    private static void RemoveRemoteVisual(int actor)
    {
        if (RemoteVisuals.TryGetValue(actor, out RemoteVisual? rv))
        {
            if (rv.Root != null) UnityEngine.Object.Destroy(rv.Root);
            RemoteVisuals.Remove(actor);
        }
    }

    /// <summary>
    /// Tap: moves a held flashlight to the shoulder slot, otherwise toggles
    /// the mounted light on/off.
    /// </summary>
    private static void HandleTap(Player player)
    {
        // Mounting a held flashlight takes priority over toggling; if the slot removal fails,
        // control falls through to the toggle.
        ItemInstance? ci = player.data.currentItem;
        Flashlight? fl = ci != null ? ci.GetComponentInChildren<Flashlight>() : null;

        if (ci != null && fl != null && player.TryGetInventory(out PlayerInventory inv))
        {
            int slot = player.data.selectedItemSlot;
            ItemDescriptor desc = default;
            if (inv.TryRemoveItemFromSlot(slot, ref desc) && desc.item != null)
            {
                // An item already on the shoulder is dropped first, so the slot never holds two.
                if (HasMounted)
                    TryDropMounted(player, showHint: true);
                _mountedItem = desc.item;
                _mountedData = desc.data;
                SpawnMountedVisual(player);
                SyncMountedProperties(force: true);
                HudOverlay.RefreshVisibility();
                ShowHelmetHint($"Shoulder: {desc.item.GetLocalizedDisplayName()} (Tap {ModConfig.ShoulderFlashlightKey.Value} = ON/OFF, Hold = Drop)");
                return;
            }
        }

        if (HasMounted && _mountedFlashlight != null)
        {
            OnOffEntry? onOff = OnOffRef(_mountedFlashlight);
            if (onOff != null)
            {
                // The new state is written to the entry and marked dirty; the light itself is
                // enabled only while the battery has charge.
                onOff.on = !onOff.on;
                onOff.SetDirty();
                if (_mountedLight != null)
                {
                    BatteryEntry? battery = BatteryRef(_mountedFlashlight);
                    float bat = battery != null ? battery.m_charge : 1f;
                    _mountedLight.enabled = onOff.on && bat > 0f;
                }
                // Forced so other clients see the toggle at once, without waiting for the change
                // check in Tick.
                SyncMountedProperties(force: true);
            }
        }
    }

    /// <summary>
    /// Always clears the old copy first, so at most one local shoulder object exists.
    /// </summary>
    private static void SpawnMountedVisual(Player player)
    {
        ClearVisualOnly();
        if (_mountedItem == null || _mountedData == null || _mountedItem.itemObject == null || MainCamera.instance == null)
            return;

        try
        {
            _mountedObject = UnityEngine.Object.Instantiate(_mountedItem.itemObject);
            _mountedObject.name = "CWMod_ShoulderFlashlight";

            foreach (Collider collider in _mountedObject.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.Destroy(collider);

            foreach (Rigidbody rb in _mountedObject.GetComponentsInChildren<Rigidbody>(true))
                UnityEngine.Object.Destroy(rb);

            foreach (Interactable inter in _mountedObject.GetComponentsInChildren<Interactable>(true))
                inter.enabled = false;

            // The ItemInstance is disabled rather than destroyed, and the Flashlight is kept so it
            // can be configured with the mounted data below.
            ItemInstance? instance = _mountedObject.GetComponent<ItemInstance>();
            if (instance != null)
                instance.enabled = false;

            _mountedFlashlight = _mountedObject.GetComponentInChildren<Flashlight>(true);
            if (_mountedFlashlight != null)
            {
                // Drive the visual from the mounted item's data entries.
                _mountedFlashlight.isHeldByMe = false;
                _mountedFlashlight.isHeld = true;
                _mountedFlashlight.ConfigItem(_mountedData, player.refs != null ? player.refs.view : null);
                _mountedLight = LightRef(_mountedFlashlight);
            }

            // The mesh is hidden locally too; only the light is visible.
            foreach (Renderer renderer in _mountedObject.GetComponentsInChildren<Renderer>(true))
            {
                renderer.forceRenderingOff = true;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
            }
            if (_mountedLight != null)
                _mountedLight.shadowNearPlane = 0.65f;

            bool useThirdPerson = ThirdPersonCamera.IsActive && player.refs != null && player.refs.headPos != null;
            AttachLocalVisual(player, useThirdPerson);
            UpdateHeldItemShadows(player);
        }
        catch (Exception ex)
        {
            // The item stays mounted with no object, so Tick tries the spawn again on the next
            // frame.
            NativeOptionsAudioVideoPlugin.Log.LogWarning($"ShoulderFlashlight SpawnMountedVisual: {ex.Message}");
            ClearVisualOnly();
        }
    }

    /// <summary>Re-attach local mesh when Right/Left side changes (no respawn).</summary>
    public static void RefreshSidePosition()
    {
        // Without a spawned object only the properties are resynced, which still publishes the new
        // side.
        if (_mountedObject != null && Player.localPlayer != null)
        {
            bool third = ThirdPersonCamera.IsActive && Player.localPlayer.refs != null &&
                         Player.localPlayer.refs.headPos != null;
            AttachLocalVisual(Player.localPlayer, third);
        }
        SyncMountedProperties();
    }

    /// <summary>
    /// Local mesh: head offsets in third person;
    /// camera offsets in first person.
    /// </summary>
    private static void AttachLocalVisual(Player player, bool thirdPerson)
    {
        // Third person uses the same head offsets as remote copies; first person uses camera
        // offsets of 0.14 sideways, 0.24 down and 0.04 back, with the light 0.28 ahead.
        if (_mountedObject == null)
            return;

        bool rightSide = ModConfig.ShoulderFlashlightRightSide == null || ModConfig.ShoulderFlashlightRightSide.Value;
        Transform t = _mountedObject.transform;
        _localVisualThirdPerson = thirdPerson;

        if (thirdPerson && player.refs != null && player.refs.headPos != null)
        {
            t.SetParent(player.refs.headPos, false);
            t.localPosition = new Vector3(rightSide ? 0.17f : -0.17f, -0.24f, 0.14f);
            t.localRotation = Quaternion.identity;
            t.localScale = Vector3.one;
            if (_mountedLight != null)
            {
                _mountedLight.transform.localPosition = new Vector3(0f, 0f, 0.24f);
                _mountedLight.transform.localRotation = Quaternion.identity;
                _mountedLight.shadowNearPlane = 0.65f;
            }
        }
        else if (MainCamera.instance != null)
        {
            float side = rightSide ? 0.14f : -0.14f;
            t.SetParent(MainCamera.instance.transform, false);
            t.localPosition = new Vector3(side, -0.24f, -0.04f);
            t.localRotation = Quaternion.identity;
            t.localScale = Vector3.one;
            if (_mountedLight != null)
            {
                _mountedLight.transform.localPosition = new Vector3(0f, 0f, 0.28f);
                _mountedLight.transform.localRotation = Quaternion.identity;
                _mountedLight.shadowNearPlane = 0.65f;
            }
        }
    }

    /// <summary>
    /// Aims along the camera's flattened forward, falling back to the player's forward and then to
    /// world forward when either is nearly vertical.
    /// </summary>
    internal static void ComputeSafeDropPose(Player player, out Vector3 pos, out Quaternion rot)
    {
        Transform? cam = MainCamera.instance != null ? MainCamera.instance.transform : null;
        bool alive = player.data != null && !player.data.dead;
        Vector3 fwd = cam != null ? cam.forward : player.transform.forward;
        fwd.y = 0f;
        if (fwd.sqrMagnitude < 0.001f) { fwd = player.transform.forward; fwd.y = 0f; }
        fwd = fwd.sqrMagnitude > 0.001f ? fwd.normalized : Vector3.forward;

        Vector3 center = GetPlayerCenter(player);
        // A living player drops from the camera; otherwise from 0.45 above the center.
        Vector3 start = alive && cam != null
            ? cam.position
            : center + Vector3.up * 0.45f;
        int mask = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
        float dist = 0.55f;
        // The ray reaches 0.8; on a hit the drop point is pulled back 0.28 but kept at least 0.12
        // out, e.g. a wall at 0.5 gives 0.22.
        if (Physics.Raycast(start, fwd, out RaycastHit hit, dist + 0.25f, mask, QueryTriggerInteraction.Ignore))
            dist = Mathf.Max(0.12f, hit.distance - 0.28f);
        pos = start + fwd * dist;
        // Casts down 4 from 0.6 above the point and keeps the drop at least 0.6 above the ground;
        // with no ground it stays at least 0.35 above the center.
        if (Physics.Raycast(pos + Vector3.up * 0.6f, Vector3.down, out RaycastHit gh, 4.0f, mask, QueryTriggerInteraction.Ignore))
            pos.y = Mathf.Max(pos.y, gh.point.y + 0.6f);
        else
            pos.y = Mathf.Max(pos.y, center.y + 0.35f);
        rot = Quaternion.LookRotation(fwd, Vector3.up);
    }

    /// <summary>
    /// The item and data are copied before ClearAll nulls the fields that hold them.
    /// </summary>
    public static void TryDropMounted(Player player, bool showHint = true)
    {
        // With no player the item stays mounted, to be dropped once one is present.
        if (!HasMounted || player == null)
            return;

        Item? item = _mountedItem;
        ItemInstanceData? data = _mountedData;
        ClearAll();

        if (player == null || item == null || data == null)
            return;

        try
        {
            ComputeSafeDropPose(player, out Vector3 pos, out Quaternion rot);
            // The pickup is requested with the mounted data, so charge and on-state carry over to
            // the dropped item.
            player.RequestCreatePickup(item, data, pos, rot);
            if (showHint)
                ShowHelmetHint($"Dropped shoulder {item.GetLocalizedDisplayName()}");
        }
        catch (Exception ex)
        {
            NativeOptionsAudioVideoPlugin.Log.LogWarning($"ShoulderFlashlight Drop: {ex.Message}");
        }
    }

    /// <summary>
    /// Shows the text for 2.5s when the helmet display exists; any exception is swallowed.
    /// </summary>
    private static void ShowHelmetHint(string text)
    {
        try
        {
            if (HelmetText.Instance != null)
                HelmetText.Instance.SetHelmetText(text, 2.5f);
        }
        catch { }
    }
}
