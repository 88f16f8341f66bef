/*
 * Keeps one item, taken out of the local player's inventory, in static fields as the mounted item.
 * It spawns a stripped copy of the item's prefab under the camera or the head, and drives its
 * light from the item's on/off and battery entries. Tick runs every frame: it refreshes remote
 * copies on a throttle, keeps the local copy on the right parent, publishes the item id and on
 * state as Photon custom properties, and reads the key as a tap (mount or toggle) or a hold
 * (drop). Dropping clears all state first and then requests a pickup at a pose found by raycasts.
 */
#nullable disable
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Rendering;

namespace CW_NativeOptionsAudioVideo
{
    /// <summary>Flashlight montada en el pecho del jugador.</summary>
    internal static class ShoulderFlashlight
    {
        /// <summary>
        /// Custom property keys read back in TickRemoteVisuals. The item key holds the item id as a
        /// byte, or null when nothing is mounted. The on key holds a bool, or null when nothing is
        /// mounted.
        /// </summary>
        internal const string ShoulderItemPropKey = "CWMod_ShoulderItem";
        internal const string ShoulderOnPropKey = "CWMod_ShoulderOn";

        /// <summary>
        /// The item and its instance data are the real mounted state, and HasMounted needs both.
        /// The object, flashlight and light fields below are only the local visual, rebuilt by
        /// SpawnMountedVisual. They can be null while an item is still mounted, for example after a
        /// scene load.
        /// </summary>
        private static Item _mountedItem;
        private static ItemInstanceData _mountedData;
        private static GameObject _mountedObject;
        private static Flashlight _mountedFlashlight;
        private static Light _mountedLight;
        /// <summary>
        /// The mode used at the last attach. Tick compares it so that a switch of camera mode
        /// forces a re-attach.
        /// </summary>
        private static bool _localVisualThirdPerson;
        /// <summary>
        /// Instance id of the held item whose shadows are switched off. 0 means none, and 0 is also
        /// what a null held item maps to.
        /// </summary>
        private static int _suppressedItemId;
        /// <summary>
        /// Key hold time in unscaled seconds. _holdHandled is set once a hold has dropped the item,
        /// so the later key release is not also taken as a tap.
        /// </summary>
        private static float _holdTimer;
        private static bool _holdHandled;
        /// <summary>
        /// Earliest unscaled time at which MarkRecharging may mark the battery dirty again.
        /// </summary>
        private static float _nextDirtySyncTime;
        /// <summary>
        /// Last values published by SyncMountedProperties, compared to skip sends that change
        /// nothing.
        /// </summary>
        private static bool _lastSyncedOn;
        private static float _nextRemoteSyncTime;
        /// <summary>
        /// Starts far in the past so that IsCharging, with its 0.25 s window, reads false until a
        /// recharge is reported.
        /// </summary>
        private static float _lastRechargeTime = -10f;
        /// <summary>
        /// -1 means the last publish carried no item, so ClearAll only sends a clear when something
        /// was published before.
        /// </summary>
        private static int _lastSyncedItemId = -1;

        /// <summary>
        /// Each renderer whose shadows were switched off, with its original mode, so
        /// RestoreHeldItemShadows can put back exactly that mode.
        /// </summary>
        private static readonly List<(Renderer Renderer, ShadowCastingMode Original)> SuppressedHeldShadows =
            new List<(Renderer Renderer, ShadowCastingMode Original)>(8);
        /// <summary>
        /// Remote copies keyed by Photon actor number; at most one copy per actor.
        /// </summary>
        private static readonly Dictionary<int, RemoteVisual> RemoteVisuals = new Dictionary<int, RemoteVisual>(4);
        /// <summary>
        /// Scratch collections reused on every remote pass. Stale actors are first gathered in a
        /// buffer because removing entries while enumerating the dictionary keys would throw.
        /// </summary>
        private static readonly HashSet<int> ActiveRemoteActors = new HashSet<int>();
        private static readonly List<int> StaleActorsBuffer = new List<int>(4);
        /// <summary>
        /// Pickups seen by the master client, stamped with unscaled time and appended in time
        /// order.
        /// </summary>
        private static readonly List<RecentPickup> RecentHostPickups = new List<RecentPickup>(8);

        /// <summary>
        /// Looked up once when the class is first used. The field is null when Player has no method
        /// named Center.
        /// </summary>
        private static readonly Func<Player, Vector3> PlayerCenterFn = BuildPlayerCenterDelegate();

        private static Func<Player, Vector3> BuildPlayerCenterDelegate()
        {
            var mi = AccessTools.Method(typeof(Player), "Center");
            return mi == null ? null : AccessTools.MethodDelegate<Func<Player, Vector3>>(mi);
        }

        /// <summary>
        /// Uses the delegate when it exists. Any exception it throws is swallowed and the fallback
        /// is used. Example of the fallback: a head at y = 1.7 gives a center at y = 1.25.
        /// </summary>
        internal static Vector3 GetPlayerCenter(Player player)
        {
            if (PlayerCenterFn != null)
            {
                try { return PlayerCenterFn(player); } catch { }
            }

            // Copia del cuerpo vanilla de Player.Center.
            if (player.refs?.headPos != null)
                return player.refs.headPos.position - Vector3.up * 0.45f;
            return player.transform.position + Vector3.up * 1f;
        }

        /// <summary>
        /// Accessors for private Flashlight fields, found by name. They read the live mounted
        /// flashlight, and also a remote copy's light and trigger before its Flashlight component
        /// is destroyed.
        /// </summary>
        private static readonly AccessTools.FieldRef<Flashlight, OnOffEntry> OnOffRef =
            AccessTools.FieldRefAccess<Flashlight, OnOffEntry>("m_onOffEntry");
        private static readonly AccessTools.FieldRef<Flashlight, BatteryEntry> BatteryRef =
            AccessTools.FieldRefAccess<Flashlight, BatteryEntry>("m_batteryEntry");
        private static readonly AccessTools.FieldRef<Flashlight, Light> LightRef =
            AccessTools.FieldRefAccess<Flashlight, Light>("m_light");
        private static readonly AccessTools.FieldRef<Flashlight, GameObject> TriggerRef =
            AccessTools.FieldRefAccess<Flashlight, GameObject>("trigger");

        public static bool HasMounted => _mountedItem != null && _mountedData != null;

        internal static Item MountedItem => _mountedItem;

        /// <summary>
        /// Stays true only for 0.25 s after the last MarkRecharging call, so the recharge path must
        /// keep calling it for the state to last.
        /// </summary>
        public static bool IsCharging => HasMounted && Time.unscaledTime - _lastRechargeTime < 0.25f;

        public static bool IsMountedOn
        {
            get
            {
                if (!HasMounted)
                    return false;

                // Prefers the live entries on the spawned flashlight. Here a missing battery
                // counts as charged, and a charge of exactly 0 reads as off.
                if (_mountedFlashlight != null)
                {
                    var onOff = OnOffRef(_mountedFlashlight);
                    var battery = BatteryRef(_mountedFlashlight);
                    return onOff is { on: true } && (battery == null || battery.m_charge > 0f);
                }

                // Used when no visual is spawned: the entries are read from the stored instance
                // data. If there is no battery entry, the on flag alone decides.
                if (_mountedData != null && _mountedData.TryGetEntry<OnOffEntry>(out var entry))
                {
                    if (_mountedData.TryGetEntry<BatteryEntry>(out var batteryEntry))
                        return entry.on && batteryEntry.m_charge > 0f;

                    return entry.on;
                }

                return false;
            }
        }

        /// <summary>Batería del montado (0-1) para el HUD.</summary>
        public static float MountedBatteryFraction
        {
            get
            {
                // A missing entry, or a max charge of 0.0001 or less, reports full so that nothing
                // is divided by zero. Example: charge 30 of a max of 120 gives 0.25.
                var entry = GetMountedBatteryEntry();
                if (entry == null || entry.m_maxCharge <= 0.0001f)
                    return 1f;
                return Mathf.Clamp01(entry.m_charge / entry.m_maxCharge);
            }
        }

        /// <summary>
        /// Same order as IsMountedOn: first the battery entry of the spawned flashlight, then the
        /// entry in the stored data, else null.
        /// </summary>
        internal static BatteryEntry GetMountedBatteryEntry()
        {
            if (!HasMounted)
                return null;

            if (_mountedFlashlight != null)
            {
                var flashlightBattery = BatteryRef(_mountedFlashlight);
                if (flashlightBattery != null)
                    return flashlightBattery;
            }

            if (_mountedData != null && _mountedData.TryGetEntry<BatteryEntry>(out var entry))
                return entry;
            return null;
        }

        /// <summary>
        /// Without a visual, returns a point 0.25 above the player center.
        /// </summary>
        internal static Vector3 GetMountedWorldPos(Player player)
        {
            if (_mountedObject != null)
                return _mountedObject.transform.position;

            return GetPlayerCenter(player) + Vector3.up * 0.25f;
        }

        /// <summary>El parche de recarga nos notifica: sincronizamos al cambiar y de forma periódica.</summary>
        internal static void MarkRecharging(BatteryEntry entry)
        {
            // The recharge time is stamped on every call, but the battery is marked dirty only
            // when the 0.4 s throttle has passed or the charge is within 0.01 of max, so the final
            // full value is still sent. Example: a call at t=10 marks dirty; a call at 10.2 is
            // skipped unless the charge is nearly full; a call at 10.4 marks dirty again.
            _lastRechargeTime = Time.unscaledTime;

            var now = Time.unscaledTime;
            if (now >= _nextDirtySyncTime || entry.m_charge >= entry.m_maxCharge - 0.01f)
            {
                _nextDirtySyncTime = now + 0.4f;
                entry.SetDirty();
            }
        }

        public static void OnSceneLoaded(string sceneName)
        {
            // Pickup history and remote copies are always dropped. The mounted item survives a
            // scene load, except when the scene name contains MainMenu (ignoring case); then
            // everything is cleared, including the published properties. In other scenes only the
            // visual is destroyed, and Tick spawns it again once a camera exists.
            RecentHostPickups.Clear();
            ClearRemoteVisuals();
            _nextRemoteSyncTime = 0f;
            _lastRechargeTime = -10f;

            if (sceneName.IndexOf("MainMenu", StringComparison.OrdinalIgnoreCase) >= 0)
                ClearAll();
            else
                ClearVisualOnly();
            HudOverlay.RefreshVisibility();
        }

        public static void ClearAll()
        {
            bool wasMounted = _mountedItem != null;
            // The visual is cleared before the fields are nulled. The forced publish tells other
            // players to remove their copy. Hold timers are left unchanged.
            ClearVisualOnly();
            _mountedItem = null;
            _mountedData = null;
            _lastRechargeTime = -10f;

            if (wasMounted || _lastSyncedItemId != -1)
                SyncMountedProperties(force: true);

            HudOverlay.RefreshVisibility();
        }

        public static void ClearRemoteVisuals()
        {
            // Destroys every remote root, then empties the dictionary in one step after the loop,
            // so the dictionary is not changed while it is enumerated.
            foreach (var kvp in RemoteVisuals)
            {
                if (kvp.Value.Root != null)
                    UnityEngine.Object.Destroy(kvp.Value.Root);
            }

            RemoteVisuals.Clear();
        }

        /// <summary>
        /// Sends only when the id or on state changed, unless forced. Outside a room it resets the
        /// last id to -1, so the first sync after joining publishes again. The last-sent fields are
        /// set before the send, so if the send throws, the exception is swallowed and the same
        /// values are not retried until they change or a forced call comes.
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
                bool isOn = itemId >= 0 && IsMountedOn;

                if (!force && itemId == _lastSyncedItemId && isOn == _lastSyncedOn)
                    return;

                _lastSyncedItemId = itemId;
                _lastSyncedOn = isOn;
                var props = new Hashtable
                {
                    [ShoulderItemPropKey] = itemId >= 0 ? (object)(byte)itemId : null,
                    [ShoulderOnPropKey] = itemId >= 0 ? (object)isOn : null
                };
                PhotonNetwork.LocalPlayer.SetCustomProperties(props);
            }
            catch { }
        }

        internal static void NoteHostPickup(Pickup pickup)
        {
            // Only the master client records pickups. Pickups without an item instance or item are
            // ignored.
            if (pickup == null || !PhotonNetwork.IsMasterClient)
                return;

            try
            {
                if (pickup.itemInstance == null || pickup.itemInstance.item == null)
                    return;

                float now = Time.unscaledTime;
                // Walks backwards so that RemoveAt does not shift entries not yet visited; entries
                // older than 3 s are pruned before the new one is added.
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
        /// Scans from newest to oldest, pruning entries older than maxAge along the way. It returns
        /// at the first match, so older entries past the match stay until a later call. Distances
        /// are compared squared: a maxDist of 1.5 is compared as 2.25.
        /// </summary>
        internal static bool WasRecentlyDroppedNear(byte itemId, Vector3 pos, float maxDist, float maxAge)
        {
            float now = Time.unscaledTime;
            float maxDistSqr = maxDist * maxDist;
            for (int i = RecentHostPickups.Count - 1; i >= 0; i--)
            {
                var recent = RecentHostPickups[i];
                if (now - recent.Time > maxAge)
                {
                    RecentHostPickups.RemoveAt(i);
                    continue;
                }

                if (recent.ItemId == itemId && (recent.Pos - pos).sqrMagnitude <= maxDistSqr)
                    return true;
            }

            return false;
        }

        private static void ClearVisualOnly()
        {
            // Leaves the mounted item and data in place, so HasMounted stays true and Tick can
            // spawn the visual again. Held-item shadows are restored first so that no renderer is
            // left with shadows off.
            RestoreHeldItemShadows();

            if (_mountedObject != null)
                UnityEngine.Object.Destroy(_mountedObject);

            _mountedObject = null;
            _mountedFlashlight = null;
            _mountedLight = null;
            _localVisualThirdPerson = false;
        }

        /// <summary>
        /// Called every tick, but works only when the held item's instance id changes. It restores
        /// the previous item's renderers, then switches off shadows on each renderer of the new
        /// item that casts them and records its original mode. Renderers that are already Off are
        /// not recorded, so a restore never touches them.
        /// </summary>
        private static void UpdateHeldItemShadows(Player player)
        {
            var held = player.data?.currentItem;
            int instanceId = held != null ? held.GetInstanceID() : 0;
            if (instanceId == _suppressedItemId)
                return;

            RestoreHeldItemShadows();

            if (held == null)
                return;

            _suppressedItemId = instanceId;
            var renderers = held.GetComponentsInChildren<Renderer>(true);
            foreach (var renderer in renderers)
            {
                if (renderer == null)
                    continue;

                var mode = renderer.shadowCastingMode;
                if (mode == ShadowCastingMode.Off)
                    continue;

                SuppressedHeldShadows.Add((renderer, mode));
                renderer.shadowCastingMode = ShadowCastingMode.Off;
            }
        }

        private static void RestoreHeldItemShadows()
        {
            // Renderers destroyed in the meantime are skipped. Clearing the id lets the next
            // update treat the held item as new.
            for (int i = 0; i < SuppressedHeldShadows.Count; i++)
            {
                var entry = SuppressedHeldShadows[i];
                if (entry.Renderer != null)
                    entry.Renderer.shadowCastingMode = entry.Original;
            }

            SuppressedHeldShadows.Clear();
            _suppressedItemId = 0;
        }

        /// <summary>
        /// Cada tick corre el update local; el remoto va en un throttle propio y barato.
        /// </summary>
        public static void Tick()
        {
            // The remote pass runs before the enabled check, so other players' copies keep
            // updating even when this feature is off locally.
            if (Time.unscaledTime >= _nextRemoteSyncTime)
            {
                // 150 ms: los visuales remotos no necesitan 30 Hz.
                _nextRemoteSyncTime = Time.unscaledTime + 0.15f;
                TickRemoteVisuals();
            }

            // A missing config entry counts as disabled; a mounted item is then dropped on the
            // first tick.
            if (ModConfig.ShoulderFlashlightEnabled == null || !ModConfig.ShoulderFlashlightEnabled.Value)
            {
                if (HasMounted)
                    TryDropMounted(Player.localPlayer, showHint: true);
                return;
            }

            Player player = Player.localPlayer;
            if (player == null || player.data == null || !player.IsLocal)
                return;

            // A dead player drops the mounted item and skips the rest of the tick.
            if (player.data.dead && HasMounted)
            {
                TryDropMounted(player, showHint: true);
                return;
            }

            // Spawns the visual again after it was lost, for example after a scene load, once a
            // main camera exists.
            if (HasMounted && _mountedObject == null && MainCamera.instance != null)
                SpawnMountedVisual(player);

            if (HasMounted && _mountedObject != null)
            {
                BatteryEntry battery = GetMountedBatteryEntry();
                // A negative charge is clamped to 0.
                if (battery != null && battery.m_charge < 0f)
                    battery.m_charge = 0f;

                // Third person needs a head transform; otherwise the copy goes under the camera.
                // It is re-attached when the parent differs or when the recorded mode differs.
                bool desiredThird = ThirdPersonCamera.IsActive && player.refs?.headPos != null;
                Transform attachTarget = desiredThird
                    ? player.refs.headPos
                    : (MainCamera.instance != null ? MainCamera.instance.transform : null);

                if (attachTarget != null && (_mountedObject.transform.parent != attachTarget
                    || _localVisualThirdPerson != desiredThird))
                {
                    AttachLocalVisual(player, desiredThird);
                }

                UpdateHeldItemShadows(player);
                SyncMountedProperties();
            }

            // While input is locked or the cursor is visible, the hold state is reset, so a press
            // that started in a menu can neither drop nor toggle later.
            if (player.HasLockedInput() || Cursor.visible)
            {
                _holdTimer = 0f;
                _holdHandled = false;
                return;
            }

            KeyCode key = ModConfig.ShoulderFlashlightKey != null ? ModConfig.ShoulderFlashlightKey.Value : KeyCode.F;
            // The key-down frame resets the timer without adding time. Later held frames add
            // unscaled delta time, and at 0.55 s a mounted item is dropped once. A release without
            // a drop is a tap. Example: held for 0.3 s gives a tap; held for 0.6 s drops at 0.55
            // and the release only resets. A long hold with nothing mounted never sets
            // _holdHandled, so its release still taps.
            if (Input.GetKeyDown(key))
            {
                _holdTimer = 0f;
                _holdHandled = false;
            }
            else if (Input.GetKey(key))
            {
                _holdTimer += Time.unscaledDeltaTime;
                if (!_holdHandled && _holdTimer >= 0.55f && HasMounted)
                {
                    _holdHandled = true;
                    TryDropMounted(player, showHint: true);
                    return;
                }
            }
            else if (Input.GetKeyUp(key) && !_holdHandled)
            {
                HandleTap(player);
                _holdTimer = 0f;
                _holdHandled = false;
            }
            else if (Input.GetKeyUp(key))
            {
                _holdTimer = 0f;
                _holdHandled = false;
            }
        }

        private static void TickRemoteVisuals()
        {
            // Outside a room, or with no player list, every remote copy is destroyed.
            if (!PhotonNetwork.InRoom || PlayerHandler.instance == null || PlayerHandler.instance.players == null)
            {
                if (RemoteVisuals.Count > 0)
                    ClearRemoteVisuals();
                return;
            }

            ActiveRemoteActors.Clear();
            var players = PlayerHandler.instance.players;
            for (int i = 0; i < players.Count; i++)
            {
                Player remote = players[i];
                // Skipped players are not marked active, so any copy they had is removed by the
                // stale sweep below.
                if (remote == null || remote.IsLocal || remote.data == null || remote.refs == null
                    || remote.refs.view == null || remote.refs.view.Owner == null || remote.refs.headPos == null)
                    continue;

                int actor = remote.refs.view.Owner.ActorNumber;
                ActiveRemoteActors.Add(actor);

                if (remote.data.dead)
                {
                    RemoveRemoteVisual(actor);
                    continue;
                }

                var props = remote.refs.view.Owner.CustomProperties;
                // A missing property, or an item value that is not a byte (such as the null
                // published on clear), removes the copy.
                if (props == null || !props.TryGetValue(ShoulderItemPropKey, out var itemObj)
                    || !(itemObj is byte itemId))
                {
                    RemoveRemoteVisual(actor);
                    continue;
                }

                // A missing or non-bool on value reads as off.
                bool isOn = props.TryGetValue(ShoulderOnPropKey, out var onObj) && onObj is true;

                // A copy is rebuilt when it is missing, when its root was destroyed, or when the
                // published item id changed.
                if (!RemoteVisuals.TryGetValue(actor, out var remoteVis) || remoteVis == null
                    || remoteVis.Root == null || remoteVis.ItemId != itemId)
                {
                    RemoveRemoteVisual(actor);
                    // If creation fails, no entry is stored, so creation is tried again on the
                    // next pass, 0.15 s later.
                    remoteVis = CreateRemoteVisual(actor, itemId, remote.refs.headPos, isOn);
                    if (remoteVis != null)
                        RemoteVisuals[actor] = remoteVis;
                    continue;
                }

                // Re-parents when the player's head transform changed.
                if (remoteVis.Root.transform.parent != remote.refs.headPos)
                    AttachRemoteTransform(remoteVis, remote.refs.headPos);

                // Light state is touched only on change, not on every pass.
                if (remoteVis.IsOn != isOn)
                {
                    remoteVis.IsOn = isOn;
                    ApplyRemoteLightState(remoteVis, isOn);
                }
            }

            if (RemoteVisuals.Count > 0)
            {
                // Actors with copies that were not seen in this pass, such as players who left,
                // are removed.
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
        /// Spawns the item prefab and reads its light and trigger through the field accessors. It
        /// then destroys the Flashlight component, so the light changes only through
        /// ApplyRemoteLightState. Prefabs without a Flashlight use their first Light. The copy is
        /// stripped down until only the light and the trigger collider are active. Returns null for
        /// an unknown id or on any exception.
        /// </summary>
        private static RemoteVisual CreateRemoteVisual(int actor, byte itemId, Transform headPos, bool isOn)
        {
            try
            {
                if (!ItemDatabase.TryGetItemFromID(itemId, out Item item) || item == null || item.itemObject == null)
                    return null;

                var root = UnityEngine.Object.Instantiate(item.itemObject);
                root.name = "CWMod_RemoteShoulder_" + actor;

                Light light = null;
                GameObject triggerObj = null;

                var flashlight = root.GetComponentInChildren<Flashlight>(true);
                if (flashlight != null)
                {
                    light = LightRef(flashlight);
                    triggerObj = TriggerRef(flashlight);
                    UnityEngine.Object.Destroy(flashlight);
                }
                else
                    light = root.GetComponentInChildren<Light>(true);

                // Colliders under the trigger are kept as enabled triggers, and all others are
                // destroyed. With no trigger, every collider is destroyed.
                foreach (var col in root.GetComponentsInChildren<Collider>(true))
                {
                    // Solo se conservan los colliders del trigger, siempre como trigger.
                    if (triggerObj != null && col.transform.IsChildOf(triggerObj.transform))
                    {
                        col.isTrigger = true;
                        col.enabled = true;
                    }
                    else
                    {
                        UnityEngine.Object.Destroy(col);
                    }
                }

                // Conservar SOLO el Rigidbody del objeto de trigger, kinematic y sin gravedad.
                foreach (var rb in root.GetComponentsInChildren<Rigidbody>(true))
                {
                    // Only the trigger object's own Rigidbody is kept, made kinematic and without
                    // gravity; all other bodies are destroyed.
                    if (triggerObj != null && rb.gameObject == triggerObj)
                    {
                        rb.isKinematic = true;
                        rb.useGravity = false;
                        continue;
                    }
                    UnityEngine.Object.Destroy(rb);
                }

                foreach (var interact in root.GetComponentsInChildren<Interactable>(true))
                    interact.enabled = false;

                // Makes sure the trigger has a kinematic Rigidbody without gravity, adding one
                // when the prefab had none.
                if (triggerObj != null)
                {
                    var rb = triggerObj.GetComponent<Rigidbody>();
                    if (rb == null) rb = triggerObj.AddComponent<Rigidbody>();
                    if (rb != null)
                    {
                        rb.isKinematic = true;
                        rb.useGravity = false;
                    }
                }

                // The ItemInstance and battery displays are destroyed, so the copy is not taken
                // for a real item.
                var itemInst = root.GetComponent<ItemInstance>();
                if (itemInst != null)
                    UnityEngine.Object.Destroy(itemInst);

                var batteryDisplays = root.GetComponentsInChildren<BatteryDisplay>(true);
                foreach (var display in batteryDisplays)
                    UnityEngine.Object.Destroy(display);

                // forceRenderingOff hides every mesh while the Light component still lights the
                // scene, and no mesh casts shadows.
                foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
                {
                    renderer.forceRenderingOff = true;
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                }

                if (light != null)
                    light.shadowNearPlane = 0.65f;

                // Beam and Bright are left null here, so on these copies only the light and the
                // trigger follow the on state.
                var remoteVis = new RemoteVisual
                {
                    Root = root,
                    ItemId = itemId,
                    IsOn = isOn,
                    Light = light,
                    Beam = null,
                    Bright = null,
                    Trigger = triggerObj
                };

                AttachRemoteTransform(remoteVis, headPos);
                ApplyRemoteLightState(remoteVis, isOn);
                return remoteVis;
            }
            catch (Exception e)
            {
                NativeOptionsAudioVideoPlugin.Log.LogWarning($"ShoulderFlashlight CreateRemoteVisual: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Puts the copy 0.24 below and 0.14 in front of the head, and the light 0.24 further
        /// forward. These are the same offsets the local third-person copy uses. The offsets are
        /// applied again on every re-parent.
        /// </summary>
        private static void AttachRemoteTransform(RemoteVisual rv, Transform headPos)
        {
            if (rv.Root == null)
                return;

            var rootTransform = rv.Root.transform;
            rootTransform.SetParent(headPos, false);
            rootTransform.localPosition = new Vector3(0f, -0.24f, 0.14f);
            rootTransform.localRotation = Quaternion.identity;
            rootTransform.localScale = Vector3.one;

            if (rv.Light != null)
            {
                rv.Light.transform.localPosition = new Vector3(0f, 0f, 0.24f);
                rv.Light.transform.localRotation = Quaternion.identity;
                rv.Light.shadowNearPlane = 0.65f;
            }
        }

        /// <summary>
        /// Each part is switched only if present. The trigger's SetActive is called only when its
        /// active state differs.
        /// </summary>
        private static void ApplyRemoteLightState(RemoteVisual rv, bool isOn)
        {
            if (rv.Light != null)
                rv.Light.enabled = isOn;
            if (rv.Beam != null)
                rv.Beam.enabled = isOn;
            if (rv.Bright != null)
                rv.Bright.enabled = isOn;
            if (rv.Trigger != null && rv.Trigger.activeSelf != isOn)
                rv.Trigger.SetActive(isOn);
        }

        /// <summary>
        /// Does nothing for an actor with no copy.
        /// </summary>
        private static void RemoveRemoteVisual(int actor)
        {
            if (RemoteVisuals.TryGetValue(actor, out var remoteVis))
            {
                if (remoteVis.Root != null)
                    UnityEngine.Object.Destroy(remoteVis.Root);
                RemoteVisuals.Remove(actor);
            }
        }

        /// <summary>
        /// Holding a flashlight comes first: it is removed from the selected slot and mounted, and
        /// any item already mounted is dropped before the new one is stored. If nothing is held, or
        /// the removal fails, the tap toggles the mounted flashlight. With neither, the tap does
        /// nothing.
        /// </summary>
        private static void HandleTap(Player player)
        {
            ItemInstance held = player.data.currentItem;
            Flashlight flashlight = held != null ? held.GetComponentInChildren<Flashlight>() : null;

            if (held != null && flashlight != null && player.TryGetInventory(out PlayerInventory inventory))
            {
                int slot = player.data.selectedItemSlot;
                ItemDescriptor descriptor = default;
                if (inventory.TryRemoveItemFromSlot(slot, ref descriptor)
                    && descriptor.item != null)
                {
                    if (HasMounted)
                        TryDropMounted(player, showHint: true);

                    MountDirect(player, descriptor.item, descriptor.data);
                    return;
                }
            }

            if (HasMounted && _mountedFlashlight != null)
            {
                OnOffEntry onOff = OnOffRef(_mountedFlashlight);
                if (onOff != null)
                {
                    // The entry is flipped and marked dirty, and the light and trigger are updated
                    // at once instead of waiting for the item's own update. The forced sync then
                    // shows the new state to others.
                    onOff.on = !onOff.on;
                    onOff.SetDirty();

                    if (_mountedLight != null)
                    {
                        BatteryEntry battery = BatteryRef(_mountedFlashlight);
                        // A missing battery counts as a charge of 1, so the light follows the on
                        // flag alone.
                        float charge = battery != null ? battery.m_charge : 1f;
                        bool emit = onOff.on && charge > 0f;
                        _mountedLight.enabled = emit;
                        GameObject trigger = TriggerRef(_mountedFlashlight);
                        if (trigger != null && trigger.activeSelf != emit)
                            trigger.SetActive(emit);
                    }

                    SyncMountedProperties(force: true);
                }
            }
        }

        /// <summary>
        /// Overwrites any mounted item without dropping it, so callers must drop first, as
        /// HandleTap does. Null data is replaced with new instance data under a fresh Guid. The
        /// hint text is picked by ModLocale.Pick from the English, Spanish and Russian strings,
        /// with the bound key in it.
        /// </summary>
        internal static void MountDirect(Player player, Item item, ItemInstanceData data)
        {
            if (player == null || item == null)
                return;

            _mountedItem = item;
            _mountedData = data ?? new ItemInstanceData(Guid.NewGuid());
            SpawnMountedVisual(player);
            SyncMountedProperties(force: true);
            HudOverlay.RefreshVisibility();

            KeyCode key = ModConfig.ShoulderFlashlightKey != null ? ModConfig.ShoulderFlashlightKey.Value : KeyCode.F;
            string name = item.GetLocalizedDisplayName();
            ShowHelmetHint(ModLocale.Pick(
                $"Chest: {name} (Tap {key} = ON/OFF, Hold = Drop)",
                $"Pecho: {name} (Toque {key} = ON/OFF, Mantener = Soltar)",
                $"На груди: {name} ({key} = ВКЛ/ВЫКЛ, Удерж. = Бросить)"));
        }

        /// <summary>
        /// Always starts with ClearVisualOnly, so there is never more than one local copy. Without
        /// an item, data, prefab or main camera it returns with no visual, and Tick tries again.
        /// Unlike a remote copy, it keeps the Flashlight and configures it with the mounted data
        /// and the player's view; IsMountedOn and GetMountedBatteryEntry then read that
        /// flashlight's entries. On an exception the partial visual is cleared.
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
                _mountedFlashlight = _mountedObject.GetComponentInChildren<Flashlight>(true);
                GameObject triggerObj = _mountedFlashlight != null ? TriggerRef(_mountedFlashlight) : null;

                // Same stripping as for remote copies: only the trigger's colliders and Rigidbody
                // are kept, and interactables are disabled.
                foreach (var col in _mountedObject.GetComponentsInChildren<Collider>(true))
                {
                    if (triggerObj != null && col.transform.IsChildOf(triggerObj.transform))
                    {
                        col.isTrigger = true;
                        col.enabled = true;
                    }
                    else
                        UnityEngine.Object.Destroy(col);
                }

                // Mantener solo el Rigidbody del trigger.
                foreach (var rb in _mountedObject.GetComponentsInChildren<Rigidbody>(true))
                {
                    if (triggerObj != null && rb.gameObject == triggerObj)
                    {
                        rb.isKinematic = true;
                        rb.useGravity = false;
                        continue;
                    }
                    UnityEngine.Object.Destroy(rb);
                }

                foreach (var interact in _mountedObject.GetComponentsInChildren<Interactable>(true))
                    interact.enabled = false;

                if (triggerObj != null)
                {
                    var rb = triggerObj.GetComponent<Rigidbody>();
                    if (rb == null) rb = triggerObj.AddComponent<Rigidbody>();
                    if (rb != null)
                    {
                        rb.isKinematic = true;
                        rb.useGravity = false;
                    }
                }

                // The ItemInstance is only disabled here, not destroyed as on remote copies.
                var itemInst = _mountedObject.GetComponent<ItemInstance>();
                if (itemInst != null)
                    itemInst.enabled = false;

                if (_mountedFlashlight != null)
                {
                    _mountedFlashlight.isHeldByMe = false;
                    _mountedFlashlight.isHeld = true;
                    _mountedFlashlight.ConfigItem(_mountedData, player.refs != null ? player.refs.view : null);
                    _mountedLight = LightRef(_mountedFlashlight);
                }

                foreach (var renderer in _mountedObject.GetComponentsInChildren<Renderer>(true))
                {
                    renderer.forceRenderingOff = true;
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                }

                if (_mountedLight != null)
                    _mountedLight.shadowNearPlane = 0.65f;

                // The first attach uses the same mode rule as Tick, so Tick does not need to
                // re-attach on the next frame.
                bool useThird = ThirdPersonCamera.IsActive && player.refs?.headPos != null;
                AttachLocalVisual(player, useThird);
                UpdateHeldItemShadows(player);
            }
            catch (Exception e)
            {
                NativeOptionsAudioVideoPlugin.Log.LogWarning($"ShoulderFlashlight SpawnMountedVisual: {e.Message}");
                ClearVisualOnly();
            }
        }

        /// <summary>
        /// The mode flag is recorded before the branches run. If the head is missing, a
        /// third-person request falls back to the camera with the flag still set. Tick only asks
        /// for third person when a head exists.
        /// </summary>
        private static void AttachLocalVisual(Player player, bool thirdPerson)
        {
            if (_mountedObject == null)
                return;

            var t = _mountedObject.transform;
            _localVisualThirdPerson = thirdPerson;

            if (thirdPerson && player.refs?.headPos != null)
            {
                t.SetParent(player.refs.headPos, false);
                t.localPosition = new Vector3(0f, -0.24f, 0.14f);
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
                t.SetParent(MainCamera.instance.transform, false);
                // Under the camera the copy sits 0.24 below and 0.1 forward, with the light 0.14
                // ahead of it, which is closer than the head offsets.
                t.localPosition = new Vector3(0f, -0.24f, 0.1f);
                t.localRotation = Quaternion.identity;
                t.localScale = Vector3.one;

                if (_mountedLight != null)
                {
                    _mountedLight.transform.localPosition = new Vector3(0f, 0f, 0.14f);
                    _mountedLight.transform.localRotation = Quaternion.identity;
                    _mountedLight.shadowNearPlane = 0.65f;
                }
            }
        }

        /// <summary>Pose segura delante del personaje (dropping/resetting cerca de paredes).</summary>
        internal static void ComputeSafeDropPose(Player player, out Vector3 pos, out Quaternion rot)
        {
            Transform cam = MainCamera.instance != null ? MainCamera.instance.transform : null;
            bool alive = player.data != null && !player.data.dead;

            // Forward is flattened to the horizontal plane. It falls back to the player's forward,
            // then to world forward, when the camera or player is looking straight up or down.
            Vector3 forward = cam != null ? cam.forward : player.transform.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.001f)
            {
                forward = player.transform.forward;
                forward.y = 0f;
            }
            forward = forward.sqrMagnitude > 0.001f ? forward.normalized : Vector3.forward;

            Vector3 playerCenter = GetPlayerCenter(player);
            // A live player with a camera casts from the camera; otherwise the cast starts 0.45
            // above the player center.
            Vector3 origin = alive && cam != null
                ? cam.position
                : playerCenter + Vector3.up * 0.45f;

            float dist = 0.55f;
            const float skin = 0.28f;

            int layerMask = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMapAndClimbable);
            // Casts up to 0.8 against terrain, map and climbable layers, and backs off 0.28 from
            // any hit, but never below 0.12. Example: a wall at 0.5 gives 0.22; a wall at 0.3
            // gives 0.02, raised to 0.12; no hit keeps 0.55.
            if (Physics.Raycast(origin, forward, out RaycastHit hit, dist + 0.25f, layerMask, QueryTriggerInteraction.Ignore))
                dist = Mathf.Max(0.12f, hit.distance - skin);

            pos = origin + forward * dist;

            // Casts down 4 from 0.6 above the point, and lifts the height to at least 0.6 above
            // the floor that was hit. With no floor, the height is at least 0.35 above the player
            // center.
            if (Physics.Raycast(pos + Vector3.up * 0.6f, Vector3.down, out RaycastHit floorHit, 4f, layerMask, QueryTriggerInteraction.Ignore))
                pos.y = Mathf.Max(pos.y, floorHit.point.y + 0.6f);
            else
                pos.y = Mathf.Max(pos.y, playerCenter.y + 0.35f);

            rot = Quaternion.LookRotation(forward, Vector3.up);
        }

        /// <summary>
        /// Copies the item and data before ClearAll nulls them and publishes the clear, then
        /// requests a pickup at the computed pose. Any exception from the request is only logged,
        /// and the mounted state stays cleared. With no player the item stays mounted, to be
        /// dropped once one is present.
        /// </summary>
        public static void TryDropMounted(Player player, bool showHint = true)
        {
            if (!HasMounted || player == null)
                return;

            var item = _mountedItem;
            var data = _mountedData;
            ClearAll();

            if (player == null || item == null || data == null)
                return;

            try
            {
                ComputeSafeDropPose(player, out var dropPos, out var dropRot);
                player.RequestCreatePickup(item, data, dropPos, dropRot);

                if (showHint)
                    ShowHelmetHint($"Dropped shoulder {item.GetLocalizedDisplayName()}");
            }
            catch (Exception e)
            {
                NativeOptionsAudioVideoPlugin.Log.LogWarning($"ShoulderFlashlight Drop: {e.Message}");
            }
        }

        /// <summary>
        /// Shows the text for 2.5 s; a missing HelmetText or any exception is ignored.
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

        /// <summary>
        /// State of one remote player's copy. ItemId is compared on each pass to spot a new item,
        /// and IsOn to skip light updates that change nothing.
        /// </summary>
        private sealed class RemoteVisual
        {
            public GameObject Root;
            public byte ItemId;
            public bool IsOn;
            public Light Light;
            public MeshRenderer Beam;
            public MeshRenderer Bright;
            public GameObject Trigger;
        }

        /// <summary>
        /// One pickup recorded by the master client, with its item id, position and unscaled time.
        /// </summary>
        private struct RecentPickup
        {
            public byte ItemId;
            public Vector3 Pos;
            public float Time;
        }
    }
}
