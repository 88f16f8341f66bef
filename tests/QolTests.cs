// Issue 14: the player quality-of-life jobs through the started plug-in, the player driven with keys and frames as the
// user would: lobby tweaks, drone rescue, sprint, diving bell edge, third person camera, floor guard, other mods.
// (Job 5, the mouse wheel hotbar, is tested with the missing classes in MissingClassesTests.)
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using CW_NativeOptionsAudioVideo;
using Example;
using Photon.Pun;
using TMPro;
using UnityEngine;
using Xunit;
using Zorro.Settings;
using Object = UnityEngine.Object;

using static Tests.GameUi;

namespace Tests;

[Collection("Game")]
public class QolTests(GameFixture game)
{
    private static PlayerInventory Inventory => Me.GetComponent<PlayerInventory>();

    private void Tap(KeyCode key)
    {
        Input.PressKey(key);
        game.Frames(1);
        Input.ReleaseKey(key);
    }

    // Half a second of sprinting forward, then one jump: distance run, stamina left, jump height.
    private (float dist, float stamina, float jump) RunAndJump()
    {
        var start = Me.transform.position;
        Input.PressKey(KeyCode.W);
        Input.PressKey(KeyCode.LeftShift);
        game.Frames(30);
        Input.ReleaseKey(KeyCode.W);
        Input.ReleaseKey(KeyCode.LeftShift);
        game.Frames(1);
        var dist = (Me.transform.position - start).magnitude;
        var stamina = Me.data.currentStamina;

        var ground = Me.transform.position.y;
        var top = ground;
        Input.PressKey(KeyCode.Space);
        for (var i = 0; i < 240; i++)
        {
            if (i == 20) Input.ReleaseKey(KeyCode.Space);
            game.Frames(1);
            top = Mathf.Max(top, Me.transform.position.y);
        }
        return (dist, stamina, top - ground);
    }

    [Fact]
    public void LobbyStaminaSpeedAndJumpOnlyInSurfaceScene()
    {
        Get<LobbyMoveSpeedSetting>().SetValue(2f, Handler);
        Get<LobbyJumpMultiplierSetting>().SetValue(2f, Handler);
        try
        {
            var lobby = RunAndJump();
            HostBoot.LoadScene("FactoryScene");
            GameScenes.SpawnPlayer(PhotonNetwork.LocalPlayer, Vector3.zero);
            game.Frames(1);
            var other = RunAndJump();

            Assert.True(lobby.stamina > 9.95f, $"stamina {lobby.stamina}"); // refilled to 10 before each step
            Assert.True(other.stamina < 9.7f, $"stamina {other.stamina}");
            Assert.Equal(2f, lobby.dist / other.dist, 2);
            Assert.True(lobby.jump > 2f * other.jump, $"jump {lobby.jump} vs {other.jump}");
        }
        finally
        {
            Get<LobbyMoveSpeedSetting>().SetValue(1f, Handler);
            Get<LobbyJumpMultiplierSetting>().SetValue(1f, Handler);
            HostBoot.LoadScene("SurfaceScene");
        }
    }

    // A flashlight (battery) or camera (footage) lost in a killbox, below the map or far off the island: removed, and
    // the shop drone brings a pickup that carries the same data.
    [Theory]
    [InlineData("killbox")]
    [InlineData("below the map")]
    [InlineData("far off")]
    public void LostItemComesBackByShopDroneWithItsData(string where)
    {
        var data = new ItemInstanceData(Guid.NewGuid());
        data.AddDataEntry(new BatteryEntry { m_charge = 42f, m_maxCharge = 100f });
        data.AddDataEntry(new VideoInfoEntry { timeLeft = 30f });
        var item = where == "killbox" ? GameScenes.CameraItem : GameScenes.FlashlightItem;
        var pos = where switch { "below the map" => new Vector3(0f, -20f, 0f), "far off" => new Vector3(80f, 1f, 0f), _ => new Vector3(3f, 1f, 3f) };
        var others = Object.FindObjectsByType<Pickup>(FindObjectsSortMode.None);
        var lost = PickupHandler.CreatePickup(item.id, data, pos, Quaternion.identity);
        var killbox = Object.FindFirstObjectByType<ItemKillbox>();
        try
        {
            if (where == "killbox") // the physics engine's message for the pickup's collider entering the killbox
                typeof(ItemKillbox).GetMethod("OnTriggerEnter", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(killbox, new object[] { lost.GetComponent<Collider>() });
            for (var i = 0; i < 180 && lost != null; i++) game.Frames(1);

            Assert.True(lost == null);
            var back = Object.FindObjectsByType<Pickup>(FindObjectsSortMode.None).Except(others).Single();
            Assert.Equal(item, back.itemInstance.item);
            Assert.True((back.transform.position - ShopHandler.Instance.transform.position).magnitude < 1f);
            Assert.Contains($"[Lobby Drone Rescue] '{item.name}' rescatado", game.Log);

            back.Interact(Me);
            Assert.Contains(Inventory.slots, s => s.data == data);
        }
        finally
        {
            for (var i = 0; i < Inventory.slots.Length; i++)
                if (Inventory.slots[i].data == data) Inventory.slots[i] = default;
            foreach (var box in Object.FindObjectsByType<DroneBox>(FindObjectsSortMode.None)) Object.Destroy(box.gameObject);
            foreach (var p in Object.FindObjectsByType<Pickup>(FindObjectsSortMode.None).Except(others)) Object.Destroy(p.gameObject);
            game.Frames(1);
        }
    }

    // Shift with S (backwards) sprints only while the setting is on; turning it off gives the game's forward-only rule.
    [Fact]
    public void SprintInAnyDirection()
    {
        var start = Me.transform.position;
        bool SprintBackwards()
        {
            Input.PressKey(KeyCode.S);
            Input.PressKey(KeyCode.LeftShift);
            game.Frames(3);
            var sprinting = Me.data.isSprinting;
            Input.ReleaseKey(KeyCode.S);
            Input.ReleaseKey(KeyCode.LeftShift);
            game.Frames(2);
            return sprinting;
        }
        try
        {
            Assert.False(SprintBackwards());
            Get<AnyDirectionSprintSetting>().SetValue(true, Handler);
            Assert.True(SprintBackwards());
            Get<AnyDirectionSprintSetting>().SetValue(false, Handler);
            Assert.False(SprintBackwards());
        }
        finally
        {
            Get<AnyDirectionSprintSetting>().SetValue(false, Handler);
            Me.transform.position = start;
        }
    }

    // The bell's detector sphere has a 1.5 m radius; the player's centre 1.6 m away counts as inside, unless a wall is
    // between.
    [Fact]
    public void PlayerAtDivingBellInnerEdgeCountsAsInside()
    {
        var detector = Object.FindFirstObjectByType<DiveBellPlayerDetector>();
        var sphere = detector.transform.GetChild(0).position;
        var inside = (HashSet<Player>)typeof(DiveBellPlayerDetector)
            .GetField("m_players", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(detector);
        var wall = new GameObject("Wall") { layer = 8 };
        var start = Me.transform.position;
        try
        {
            Me.transform.position = sphere + new Vector3(1.6f, -1.25f, 0f); // centre (head - 0.45) level with the sphere's
            game.Frames(1);
            Assert.Contains(Me, inside);

            wall.AddComponent<BoxCollider>().size = new Vector3(0.1f, 3f, 3f);
            wall.transform.position = sphere + new Vector3(0.8f, 0f, 0f);
            game.Frames(1);
            Assert.DoesNotContain(Me, inside);
        }
        finally
        {
            Me.transform.position = start;
            Object.Destroy(wall);
            game.Frames(1);
        }
    }

    // V toggles; the camera sits the set distance behind the eyes, closer before a wall, back at the eyes on death,
    // spectating, the setting turned off and a scene load.
    [Fact]
    public void ThirdPersonCameraToggleDistanceWallsAndExits()
    {
        var cam = MainCamera.instance.transform;
        float Behind(int frames = 60)
        {
            game.Frames(frames);
            return (cam.position - (Me.transform.position + Vector3.up * 1.6f)).magnitude;
        }
        var cursor = Cursor.visible;
        Cursor.visible = false;
        var wall = new GameObject("Wall") { layer = 8 };
        try
        {
            Assert.Equal(0f, Behind(1), 3);
            Tap(KeyCode.V);
            Assert.InRange(Behind(), 2.6f, 2.7f);
            Get<ThirdPersonDistanceSetting>().SetValue(4f, Handler);
            Assert.InRange(Behind(), 4f, 4.1f);

            wall.AddComponent<BoxCollider>().size = new Vector3(4f, 4f, 0.2f);
            wall.transform.position = Me.transform.position + new Vector3(0f, 1.6f, -1.2f);
            Assert.InRange(Behind(), 0.25f, 1f);
            Object.Destroy(wall);

            Me.data.dead = true;
            Assert.Equal(0f, Behind(1), 3);
            Me.data.dead = false;
            Assert.InRange(Behind(), 4f, 4.1f);
            Spectate.spectating = true;
            Assert.Equal(0f, Behind(1), 3);
            Spectate.spectating = false;
            Assert.InRange(Behind(), 4f, 4.1f);

            Get<ThirdPersonEnabledSetting>().SetValue(false, Handler);
            Assert.Equal(0f, Behind(1), 3);
            Tap(KeyCode.V);
            Assert.Equal(0f, Behind(), 3);
            Get<ThirdPersonEnabledSetting>().SetValue(true, Handler);

            Tap(KeyCode.V);
            Assert.InRange(Behind(), 4f, 4.1f);
            HostBoot.LoadScene("SurfaceScene");
            Assert.Equal(0f, Behind(), 3);
        }
        finally
        {
            Me.data.dead = Spectate.spectating = false;
            Get<ThirdPersonEnabledSetting>().SetValue(true, Handler);
            Get<ThirdPersonDistanceSetting>().SetValue(2.6f, Handler);
            if (ThirdPersonCamera.IsActive) Tap(KeyCode.V);
            Cursor.visible = cursor;
            if (wall != null) Object.Destroy(wall);
            game.Frames(1);
        }
    }

    // The body sunk 1.5 m (hold point under the floor): the flashlight comes out above the floor on equip, and again
    // when the body sinks while it is held.
    [Fact]
    public void HeldItemUnderTheFloorIsLifted()
    {
        var torso = Me.refs.ragdoll.GetBodypart(BodypartType.Torso).transform;
        float Bottom() => Me.data.currentItem.GetComponent<BoxCollider>().bounds.min.y;
        try
        {
            torso.localPosition = new Vector3(0f, -1.5f, 0f);
            Inventory.slots[0] = new ItemDescriptor(GameScenes.FlashlightItem, new ItemInstanceData(Guid.NewGuid()));
            Me.data.selectedItemSlot = 0;
            game.Frames(1);
            Assert.True(Bottom() >= 0f, $"bottom {Bottom()}");

            game.Frames(40);
            torso.localPosition = new Vector3(0f, -1.5f, 0f);
            game.Frames(5);
            Assert.True(Bottom() >= 0f, $"bottom {Bottom()}");
        }
        finally
        {
            torso.localPosition = Vector3.zero;
            Inventory.slots[0] = default;
            game.Frames(1);
        }
    }

    // Other mods (a score HUD and the others ModCompat names), registered as the loader registers a loaded plug-in, are
    // detected at the next scan, logged once, and the views HUD and the extraction machine leave their parts to them.
    [Fact]
    public void OtherModsAreDetectedOnceAndGetTheirParts()
    {
        var mods = new[] { "TrueScore HUD", "Video Progress Bar", "Shoulder Light", "Third Person View" };
        string Guid(string name) => "com.someone." + name.Replace(" ", "").ToLowerInvariant();
        string Views() => Object.FindFirstObjectByType<UI_Views>().GetComponent<TMP_Text>().text;
        try
        {
            foreach (var name in mods)
            {
                var info = new PluginInfo();
                typeof(PluginInfo).GetProperty("Metadata").SetValue(info, new BepInPlugin(Guid(name), name, "1.0.0"));
                Chainloader.PluginInfos[Guid(name)] = info;
            }
            NewRun();
            HostBoot.LoadScene("SurfaceScene");
            HostBoot.LoadScene("SurfaceScene"); // no second scan in the same run
            game.Frames(2);

            foreach (var name in mods)
                Assert.Single(game.Log.Split('\n'), l => l.Contains($"[ModCompat] Detectado '{name}'"));
            Assert.Matches(@"^\S+/\S+ Views$", Views()); // the game's one line, no score box of ours
            Assert.Equal(0, Object.FindFirstObjectByType<VideoExtractionMachine>().screen.childCount); // no bar of ours
        }
        finally
        {
            foreach (var name in mods) Chainloader.PluginInfos.Remove(Guid(name));
            NewRun();
            HostBoot.LoadScene("SurfaceScene");
            game.Frames(2);
        }
        Assert.Contains("Score)", Views()); // as at the boot: the score box is ours again
    }

    // ModCompat scans the loader's list once per run, at the first scene load, which the shared boot has passed (a
    // score HUD registered before it would change every other test). This puts ModCompat back as a new run has it.
    private static void NewRun()
    {
        typeof(ModCompat).GetField("_scanned", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
        foreach (var p in typeof(ModCompat).GetProperties(BindingFlags.Static | BindingFlags.Public))
            p.SetValue(null, p.PropertyType == typeof(bool) ? false : null);
    }
}
