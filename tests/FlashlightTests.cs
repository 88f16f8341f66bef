// Issue 15 (shoulder flashlight) and issue 12 item 4 (its battery badge on the hotbar), driven as the game and the
// user would: pickups picked up, slots selected with 1-3, the key F tapped or held, settings changed in the game.
using System;
using System.Linq;
using DefaultNamespace;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Zorro.Settings;
using CW_NativeOptionsAudioVideo;

using static Tests.GameUi;

namespace Tests;

/// <summary>
/// These tests change shared game state (inventory, cursor, Photon room, settings), so each one
/// calls Arrange first and Cleanup in finally.
/// </summary>
[Collection("Game")]
public class FlashlightTests(GameFixture game)
{
    private const int HoldFrames = 40; // 0.67 s at 60 fps, past the 0.55 s hold time

    private static PlayerInventory Inventory => Me.GetComponent<PlayerInventory>();
    /// <summary>
    /// Tests count these to follow drops and spawns, so any pickup holding the flashlight item
    /// counts, whatever its position.
    /// </summary>
    private static Pickup[] FlashlightPickups =>
        UnityEngine.Object.FindObjectsByType<Pickup>(FindObjectsSortMode.None)
            .Where(p => p.itemInstance != null && p.itemInstance.item == GameScenes.FlashlightItem).ToArray();
    /// <summary>
    /// The worn light is found by its GameObject name, and is null while nothing is mounted.
    /// </summary>
    private static GameObject Mounted => UnityEngine.Object.FindObjectsByType<Flashlight>(FindObjectsSortMode.None)
        .Select(f => f.gameObject).FirstOrDefault(g => g.name == "CWMod_ShoulderFlashlight");

    private static T Entry<T>(ItemInstanceData data) where T : ItemDataEntry
    {
        // The bool result is ignored, so callers get whatever TryGetEntry leaves in the out value.
        data.TryGetEntry(out T entry);
        return entry;
    }

    // A pickup lying next to the player, picked up as the game does.
    private void PickUp(Item item, ItemInstanceData data)
    {
        // The pickup is made one metre ahead, and Interact has the player take it the way a real
        // pickup would, with one frame to settle.
        var pickup = PickupHandler.CreatePickup(item.id, data, Me.transform.position + Vector3.forward, Quaternion.identity);
        pickup.Interact(Me);
        game.Frames(1);
    }

    private void Tap()
    {
        // Down for one frame and up for one frame is far shorter than the hold time, so the
        // plug-in reads a tap.
        Input.PressKey(KeyCode.F);
        game.Frames(1);
        Input.ReleaseKey(KeyCode.F);
        game.Frames(1);
    }

    private void Hold()
    {
        // Kept down for HoldFrames before release, so the plug-in reads a hold (a drop), not a
        // tap.
        Input.PressKey(KeyCode.F);
        game.Frames(HoldFrames);
        Input.ReleaseKey(KeyCode.F);
        game.Frames(1);
    }

    // Picks a flashlight up into the first free slot, selects that slot with its number key and taps F.
    private ItemInstanceData MountByTap(ItemInstanceData data = null)
    {
        // Without data of its own, each call mounts a new flashlight with a fresh id.
        data ??= new ItemInstanceData(Guid.NewGuid());
        // The slot index decides the number key: slot 0 is Alpha1, slot 2 is Alpha3, because Alpha
        // keys are consecutive KeyCode values.
        Inventory.TryGetFeeSlot(out int slot);
        PickUp(GameScenes.FlashlightItem, data);
        Input.PressKey(KeyCode.Alpha1 + slot);
        game.Frames(1);
        Input.ReleaseKey(KeyCode.Alpha1 + slot);
        game.Frames(1);
        // The flashlight must be in hand before the tap, so the tap mounts it rather than toggling
        // a light already worn.
        Assert.Same(GameScenes.FlashlightItem, Me.data.currentItem.item);
        Tap();
        game.Frames(1); // the mounted flashlight's first update
        Assert.NotNull(Mounted);
        return data;
    }

    // The battery badge HudOverlay puts beside the hotbar (under the hotbar's parent).
    private static GameObject Badge
    {
        get
        {
            // Single fails the test unless exactly one hotbar exists.
            var hotbar = UnityEngine.Object.FindObjectsByType<HotbarUI>(FindObjectsSortMode.None).Single();
            return Child(hotbar.transform.parent, "CWMod_ShoulderBatteryBadge")?.gameObject;
        }
    }

    /// <summary>
    /// Only direct children are searched, and the result is null when no child has that name.
    /// </summary>
    private static Transform Child(Transform parent, string name) =>
        Enumerable.Range(0, parent.childCount).Select(parent.GetChild).FirstOrDefault(c => c.name == name);

    /// <summary>
    /// Passing true also finds the text while the badge is inactive.
    /// </summary>
    private static string BadgeText => Badge.GetComponentInChildren<TMPro.TextMeshProUGUI>(true).text;

    /// <summary>
    /// Values saved by Arrange that Cleanup puts back.
    /// </summary>
    private bool _cursor;
    private int _slot;
    private ItemDescriptor[] _slots;
    private Pickup[] _pickups;

    // Starts from an empty inventory and a hidden cursor, as in play (a shown cursor means a menu is open).
    private void Arrange()
    {
        _cursor = Cursor.visible;
        _slot = Me.data.selectedItemSlot;
        // Cloned so that the clear below and the test's pickups do not change the saved copy.
        _slots = (ItemDescriptor[])Inventory.slots.Clone();
        // A snapshot of the pickups already present, so Cleanup removes only those the test made.
        _pickups = UnityEngine.Object.FindObjectsByType<Pickup>(FindObjectsSortMode.None);
        Cursor.visible = false;
        Array.Clear(Inventory.slots);
        game.Frames(1);
    }

    // Puts everything back: no mounted light, no new pickups, the inventory and slot, the offline room, the cursor.
    private void Cleanup()
    {
        // Releases F in case an assertion failed partway through a hold.
        Input.ReleaseKey(KeyCode.F);
        PhotonNetwork.GoOffline();
        Me.data.dead = false;
        ShoulderFlashlight.ClearAll();
        _slots.CopyTo(Inventory.slots, 0);
        Me.data.selectedItemSlot = _slot;
        HelmetText.Instance.SetHelmetText("", 0f);
        // Except against the snapshot leaves the scene's own pickups in place.
        foreach (var p in UnityEngine.Object.FindObjectsByType<Pickup>(FindObjectsSortMode.None).Except(_pickups))
            UnityEngine.Object.Destroy(p.gameObject);
        Cursor.visible = _cursor;
        // Unity destroys objects at the end of a frame, so frames must pass before the next test.
        game.Frames(2);
    }

    [Fact]
    public void TapWhileHoldingMountsFlashlightOnChest()
    {
        Arrange();
        try
        {
            var data = new ItemInstanceData(Guid.NewGuid());
            // An OnOffEntry set to on makes the light start on after mounting.
            data.AddDataEntry(new OnOffEntry { on = true });
            MountByTap(data);

            // Mounting takes the flashlight out of its slot and out of the hand.
            Assert.Null(Inventory.slots[0].item);
            Assert.Null(Me.data.currentItem);
            Assert.Same(MainCamera.instance.transform, Mounted.transform.parent);
            var light = Mounted.GetComponentInChildren<Light>(true);
            Assert.True(light.enabled);
            Assert.Contains("Flashlight", HelmetText.Instance.textMesh.text);
            // The helmet text names the key as a word of its own.
            Assert.Matches(@"\bF\b", HelmetText.Instance.textMesh.text);

            Entry<OnOffEntry>(data).on = false; // the item's own on/off
            game.Frames(1);
            // The worn light follows the item's entry on the next frame.
            Assert.False(light.enabled);
        }
        finally { Cleanup(); }
    }

    [Fact]
    public void TapTogglesHoldDropsInFrontAndFeatureOffOrDeathDrops()
    {
        Arrange();
        var handler = GameHandler.Instance.SettingsHandler;
        var feature = handler.GetSetting<ShoulderFlashlightSetting>();
        bool wasOn = feature.Value;
        feature.SetValue(true, handler);
        try
        {
            var data = MountByTap();
            var light = Mounted.GetComponentInChildren<Light>(true);
            // This data has no OnOffEntry of its own, so the mounted light starts off.
            Assert.False(light.enabled);
            Tap();
            Assert.True(light.enabled);
            // The tap writes its state into the item's data, not only into the light.
            Assert.True(Entry<OnOffEntry>(data).on);
            Tap();
            Assert.False(light.enabled);

            Hold();
            Assert.Null(Mounted);
            var dropped = Assert.Single(FlashlightPickups).transform.position;
            var cam = MainCamera.instance.transform;
            // Forward is flattened to the ground plane so the drop distance is measured
            // horizontally.
            var flat = new Vector3(cam.forward.x, 0f, cam.forward.z).normalized;
            var ahead = Vector3.Dot(dropped - cam.position, flat);
            Assert.InRange(ahead, 0.5f, 0.6f);                   // 0.55 m ahead of the eyes
            Assert.InRange(dropped.y, 0.6f, cam.position.y + 0.01f); // at least 0.6 m over the floor

            MountByTap();
            feature.SetValue(false, handler);
            game.Frames(1);
            Assert.Null(Mounted);
            // Turning the feature off drops the worn light, which joins the one dropped by the
            // hold.
            Assert.Equal(2, FlashlightPickups.Length);
            feature.SetValue(true, handler);

            MountByTap();
            Me.data.dead = true;
            game.Frames(1);
            Assert.Null(Mounted);
            // Death drops it too, so a third pickup is now on the ground.
            Assert.Equal(3, FlashlightPickups.Length);
        }
        finally
        {
            feature.SetValue(wasOn, handler);
            Cleanup();
        }
    }

    [Fact]
    public void FlashlightPickedUpWithFullInventoryMountsDirectly()
    {
        Arrange();
        try
        {
            // Three cameras fill every slot, which the test takes as the full inventory.
            for (int i = 0; i < 3; i++)
                PickUp(GameScenes.CameraItem, new ItemInstanceData(Guid.NewGuid()));
            Assert.All(Inventory.slots, s => Assert.Same(GameScenes.CameraItem, s.item));

            var data = new ItemInstanceData(Guid.NewGuid());
            PickUp(GameScenes.FlashlightItem, data);

            // With no free slot the flashlight leaves no pickup and goes straight onto the chest.
            Assert.Empty(FlashlightPickups);
            Assert.NotNull(Mounted);
            Assert.All(Inventory.slots, s => Assert.Same(GameScenes.CameraItem, s.item));
            Assert.NotNull(Entry<BatteryEntry>(data)); // the pickup's own data rides on the chest
            Assert.Contains("Flashlight", HelmetText.Instance.textMesh.text);
        }
        finally { Cleanup(); }
    }

    [Fact]
    public void BatteryDrainsWhileOnAndRechargesAtStation()
    {
        Arrange();
        GameObject station = null;
        try
        {
            // Half charge: 50 of 100.
            var battery = new BatteryEntry { m_charge = 50f, m_maxCharge = 100f };
            var data = new ItemInstanceData(Guid.NewGuid());
            data.AddDataEntry(battery);
            MountByTap(data);
            Tap();
            game.Frames(120);
            float drained = battery.m_charge;
            // About two units used in 120 frames (two seconds at 60 fps) with the light on; 50
            // minus 2 gives the badge's 48%.
            Assert.InRange(drained, 47.5f, 48.5f);
            Assert.Equal("[F] ON 48%", BadgeText);

            // A recharge station placed one metre ahead of the player's centre.
            station = new GameObject("BatteryRechargeStation");
            station.transform.position = Me.Center() + Vector3.forward;
            station.AddComponent<BatteryRechargeStation>();
            game.Frames(30);

            Assert.InRange(battery.m_charge, drained + 4f, drained + 5f); // 10/s for 0.5 s, less the drain
            // The rise of just over four from about 48 shows as 52%.
            Assert.Equal("[F] CHG 52%", BadgeText);
        }
        finally
        {
            UnityEngine.Object.Destroy(station);
            Cleanup();
        }
    }

    [Fact]
    public void MountedFlashlightIsSavedWithInventory()
    {
        Arrange();
        try
        {
            MountByTap();
            PickUp(GameScenes.CameraItem, new ItemInstanceData(Guid.NewGuid()));

            var saved = SaveLoadHandler.SerializeInventoryItems(Inventory);

            // The inventory camera comes first and the worn flashlight after it, so the mounted
            // item is saved along with the slots.
            Assert.Equal(new byte[] { GameScenes.CameraItem.id, GameScenes.FlashlightItem.id },
                saved.Select(s => s.itemID).ToArray());
        }
        finally { Cleanup(); }
    }

    [Fact]
    public void ClientDisconnectOrQuitDropsAndHostSpawnsLeaversFlashlight()
    {
        Arrange();
        var host = new Photon.Realtime.Player(2, "Host");
        var leaver = new Photon.Realtime.Player(7, "Leaver");
        Player avatar = null;
        try
        {
            // Joined as a client of the host player, the local player is not the one who spawns
            // pickups for others.
            PhotonNetwork.JoinRoomAsClient(host);
            MountByTap();
            // Quitting drops the worn flashlight as a pickup.
            EngineLoop.Quit();
            game.Frames(1);
            Assert.Null(Mounted);
            Assert.Single(FlashlightPickups);

            MountByTap();
            // A disconnect drops it as well, making two pickups.
            ConnectionStateHandler.Disconnect();
            game.Frames(1);
            Assert.Null(Mounted);
            Assert.Equal(2, FlashlightPickups.Length);
            PhotonNetwork.GoOffline(); // now as the host
            foreach (var p in FlashlightPickups) UnityEngine.Object.Destroy(p.gameObject);

            PhotonNetwork.AddPlayer(leaver);
            avatar = GameScenes.SpawnPlayer(leaver, new Vector3(20f, 0f, 0f));
            // These custom properties tell the host that the leaver wears a flashlight that is on.
            leaver.SetCustomProperties(new Hashtable { ["CWMod_ShoulderItem"] = GameScenes.FlashlightItem.id, ["CWMod_ShoulderOn"] = true });
            // The centre is taken before the player leaves, so the spawn can be compared with
            // where the leaver stood.
            var center = avatar.Center();
            game.Frames(1);
            PhotonNetwork.RemovePlayer(leaver);
            game.Frames(1);

            // When the leaver is removed, the host spawns exactly one flashlight pickup, within
            // 1.5 m of that centre.
            var spawned = Assert.Single(FlashlightPickups);
            Assert.InRange(Vector3.Distance(spawned.transform.position, center), 0f, 1.5f);
        }
        finally
        {
            if (avatar != null) UnityEngine.Object.Destroy(avatar.gameObject);
            Cleanup();
        }
    }

    [Fact]
    public void OthersSeeMountedLightThroughCustomProperties()
    {
        Arrange();
        var other = new Photon.Realtime.Player(8, "Other");
        Player avatar = null;
        try
        {
            MountByTap();
            var mine = PhotonNetwork.LocalPlayer.CustomProperties;
            Assert.Equal(GameScenes.FlashlightItem.id, mine["CWMod_ShoulderItem"]);
            // A new flashlight has no OnOffEntry, so the property starts as false.
            Assert.Equal(false, mine["CWMod_ShoulderOn"]);
            Tap();
            // The same table is read again after the tap, so this test depends on CustomProperties
            // being changed in place.
            Assert.Equal(true, mine["CWMod_ShoulderOn"]);

            PhotonNetwork.AddPlayer(other);
            avatar = GameScenes.SpawnPlayer(other, new Vector3(5f, 0f, 0f));
            other.SetCustomProperties(new Hashtable { ["CWMod_ShoulderItem"] = GameScenes.FlashlightItem.id, ["CWMod_ShoulderOn"] = true });
            // Twelve frames give the plug-in time to notice the other player's properties and
            // build the copy under that player's head.
            game.Frames(12);
            var copy = Child(avatar.refs.headPos, "CWMod_RemoteShoulder_8");
            Assert.NotNull(copy);
            var light = copy.GetComponentInChildren<Light>(true);
            Assert.True(light.enabled);

            other.SetCustomProperties(new Hashtable { ["CWMod_ShoulderOn"] = false });
            game.Frames(12);
            Assert.False(light.enabled);

            // Null values clear both keys, which removes the remote copy.
            other.SetCustomProperties(new Hashtable { ["CWMod_ShoulderItem"] = null, ["CWMod_ShoulderOn"] = null });
            game.Frames(12);
            // Compared with == because Unity reports a destroyed object as equal to null, while
            // Assert.Null would still see the C# object.
            Assert.True(copy == null);
        }
        finally
        {
            PhotonNetwork.RemovePlayer(other);
            if (avatar != null) UnityEngine.Object.Destroy(avatar.gameObject);
            Cleanup();
        }
    }

    [Fact]
    public void HotbarBadgeShowsKeyStateAndPercentWhileShowBatteryOn()
    {
        Arrange();
        var handler = GameHandler.Instance.SettingsHandler;
        var show = handler.GetSetting<ShowShoulderBatteryHudSetting>();
        var key = handler.GetSetting<ShoulderFlashlightKeySetting>();
        (bool shown, int bound) = (show.Value, key.Value);
        show.SetValue(true, handler);
        // Binding F makes the badge's key label predictable.
        key.SetValue((int)KeyCode.F, handler);
        try
        {
            MountByTap();
            var badge = Badge;
            Assert.True(badge.activeInHierarchy);
            var hotbar = UnityEngine.Object.FindObjectsByType<HotbarUI>(FindObjectsSortMode.None).Single().transform;
            // The badge sits more than 30 units above the hotbar in local space.
            Assert.True(badge.transform.localPosition.y > hotbar.localPosition.y + 30f); // above the slots
            Assert.Equal("[F] OFF 100%", BadgeText);
            Tap();
            Assert.Equal("[F] ON 100%", BadgeText);

            key.SetValue((int)KeyCode.G, handler);
            game.Frames(1);
            // Rebinding the key changes the label on the next frame while the state and percentage
            // stay the same.
            Assert.Equal("[G] ON 100%", BadgeText);

            show.SetValue(false, handler);
            game.Frames(1);
            Assert.False(badge.activeInHierarchy);
            show.SetValue(true, handler);
            game.Frames(1);
            Assert.True(badge.activeInHierarchy);
        }
        finally
        {
            key.SetValue(bound, handler);
            show.SetValue(shown, handler);
            Cleanup();
        }
    }

    // Rules: tapping with another flashlight in hand swaps (the old one is dropped); with one mounted, a flashlight
    // found with a full inventory stays on the ground; while a menu shows the cursor, F neither toggles nor drops.
    [Fact]
    public void SwapFullInventoryAndMenuRules()
    {
        Arrange();
        try
        {
            var first = new ItemInstanceData(Guid.NewGuid());
            first.AddDataEntry(new OnOffEntry { on = true });
            MountByTap(first);
            // Tapping with a second flashlight in hand swaps: the worn one is dropped, which
            // leaves one pickup.
            MountByTap();
            Assert.Single(FlashlightPickups);
            Assert.False(Mounted.GetComponentInChildren<Light>(true).enabled); // the second one (off) is worn

            for (int i = 0; i < 3; i++)
                PickUp(GameScenes.CameraItem, new ItemInstanceData(Guid.NewGuid()));
            // With a light already worn and every slot full, this flashlight stays where it was
            // created, making two pickups.
            PickUp(GameScenes.FlashlightItem, new ItemInstanceData(Guid.NewGuid()));
            Assert.Equal(2, FlashlightPickups.Length);

            // A visible cursor stands for an open menu.
            Cursor.visible = true;
            Tap();
            Hold();
            Assert.NotNull(Mounted);
            Assert.False(Mounted.GetComponentInChildren<Light>(true).enabled);
            Assert.Equal(2, FlashlightPickups.Length);
        }
        finally { Cleanup(); }
    }

    // A hold facing a wall close ahead drops the flashlight between the player and the wall, not inside it.
    [Fact]
    public void DropFacingNearWallLandsBeforeIt()
    {
        Arrange();
        GameObject wall = null;
        try
        {
            MountByTap();
            var cam = MainCamera.instance.transform;
            wall = new GameObject("Wall") { layer = 8 };
            // The wall is 0.2 thick and centred 0.5 ahead, so its near face is 0.4 from the eyes.
            wall.AddComponent<BoxCollider>().size = new Vector3(4f, 4f, 0.2f);
            wall.transform.position = cam.position + cam.forward * 0.5f; // its face 0.4 ahead
            // Turning the wall to face along the camera's forward puts its broad side toward the
            // player.
            wall.transform.rotation = Quaternion.LookRotation(cam.forward, Vector3.up);

            Hold();

            var dropped = Assert.Single(FlashlightPickups).transform.position;
            // Measured along the full camera forward, the direction the wall was placed in.
            float ahead = Vector3.Dot(dropped - cam.position, cam.forward);
            Assert.InRange(ahead, 0.1f, 0.15f); // 0.12 m: the 0.28 m skin backs it off the face
        }
        finally
        {
            UnityEngine.Object.Destroy(wall);
            Cleanup();
        }
    }
}
