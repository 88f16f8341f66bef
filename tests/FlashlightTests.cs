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

namespace Tests;

[Collection("Game")]
public class FlashlightTests(GameFixture game)
{
    private const int HoldFrames = 40; // 0.67 s at 60 fps, past the 0.55 s hold time

    private static Player Me => Player.localPlayer;
    private static PlayerInventory Inventory => Me.GetComponent<PlayerInventory>();
    private static Pickup[] FlashlightPickups =>
        UnityEngine.Object.FindObjectsByType<Pickup>(FindObjectsSortMode.None)
            .Where(p => p.itemInstance != null && p.itemInstance.item == GameScenes.FlashlightItem).ToArray();
    private static GameObject Mounted => UnityEngine.Object.FindObjectsByType<Flashlight>(FindObjectsSortMode.None)
        .Select(f => f.gameObject).FirstOrDefault(g => g.name == "CWMod_ShoulderFlashlight");

    private static T Entry<T>(ItemInstanceData data) where T : ItemDataEntry
    {
        data.TryGetEntry(out T entry);
        return entry;
    }

    // A pickup lying next to the player, picked up as the game does.
    private void PickUp(Item item, ItemInstanceData data)
    {
        var pickup = PickupHandler.CreatePickup(item.id, data, Me.transform.position + Vector3.forward, Quaternion.identity);
        pickup.Interact(Me);
        game.Frames(1);
    }

    private void Tap()
    {
        Input.PressKey(KeyCode.F);
        game.Frames(1);
        Input.ReleaseKey(KeyCode.F);
        game.Frames(1);
    }

    private void Hold()
    {
        Input.PressKey(KeyCode.F);
        game.Frames(HoldFrames);
        Input.ReleaseKey(KeyCode.F);
        game.Frames(1);
    }

    // Picks a flashlight up into slot 1, selects it with the key 1 and taps F: it goes onto the chest.
    private ItemInstanceData MountByTap()
    {
        var data = new ItemInstanceData(Guid.NewGuid());
        PickUp(GameScenes.FlashlightItem, data);
        Input.PressKey(KeyCode.Alpha1);
        game.Frames(1);
        Input.ReleaseKey(KeyCode.Alpha1);
        game.Frames(1);
        Assert.NotNull(Me.data.currentItem);
        Tap();
        return data;
    }

    // Puts everything back: no mounted light, no pickups, an empty inventory, the offline room.
    private void Cleanup()
    {
        Input.ReleaseKey(KeyCode.F);
        PhotonNetwork.GoOffline();
        Me.data.dead = false;
        ShoulderFlashlight.ClearAll();
        Array.Clear(Inventory.slots);
        foreach (var p in UnityEngine.Object.FindObjectsByType<Pickup>(FindObjectsSortMode.None))
            UnityEngine.Object.Destroy(p.gameObject);
        Cursor.visible = true;
        game.Frames(2);
    }

    private static void Arrange()
    {
        Cursor.visible = false; // in play the cursor is hidden
    }

    [Fact]
    public void TapWhileHoldingMountsFlashlightOnChest()
    {
        Arrange();
        try
        {
            var data = new ItemInstanceData(Guid.NewGuid());
            data.AddDataEntry(new OnOffEntry { on = true });
            PickUp(GameScenes.FlashlightItem, data);
            Input.PressKey(KeyCode.Alpha1);
            game.Frames(1);
            Input.ReleaseKey(KeyCode.Alpha1);
            game.Frames(1);
            Assert.NotNull(Me.data.currentItem);

            Tap();

            Assert.Null(Inventory.slots[0].item);
            Assert.Null(Me.data.currentItem);
            var mounted = Mounted;
            Assert.NotNull(mounted);
            Assert.Same(MainCamera.instance.transform, mounted.transform.parent);
            var light = mounted.GetComponentInChildren<Light>(true);
            Assert.True(light.enabled);
            Assert.Contains("Flashlight", HelmetText.Instance.textMesh.text);
            Assert.Contains("F", HelmetText.Instance.textMesh.text);

            Entry<OnOffEntry>(data).on = false; // the item's own on/off
            game.Frames(1);
            Assert.False(light.enabled);
        }
        finally { Cleanup(); }
    }
}
