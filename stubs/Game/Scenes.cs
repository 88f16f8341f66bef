// Stand-in for the game: the objects of its scenes and item prefabs, created in code where the game has scene
// files: MainMenu (the menu handler) and SurfaceScene (the lobby: its handlers, the upload TV, the video extraction
// machine, the diving bell with its player detector, an item killbox, the ambient loop, a floor and the local
// player with its voice). SceneManager.sceneContents calls Build before sceneLoaded, as a scene file's objects wake
// before that event. Missing art (songs, sounds, ambience) is a blank clip.
using System.Linq;
using Photon.Pun;
using Photon.Voice.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Video;

public static class GameScenes
{
    public static Item FlashlightItem;
    public static Item CameraItem;
    public static Item RadioItem;
    public static Item SoundPlayer;
    private static GameObject prefabs;

    public static void Register()
    {
        FlashlightItem = CreateItem(1, "Flashlight", Item.ItemType.Tool, Prefab<Flashlight>("Flashlight"));
        CameraItem = CreateItem(2, "Camera", Item.ItemType.Video, Prefab<VideoCamera>("Camera"));
        var radio = Prefab<ArtifactRadio>("Radio");
        foreach (var song in new[] { "RadioSong1", "RadioSong2" })
        {
            var loop = radio.AddComponent<AudioLoop>();
            loop.clip = Blank(song);
            loop.volume = 0.5f;
            loop.enabled = false;
        }
        RadioItem = CreateItem(3, "Radio", Item.ItemType.Tool, radio);
        var soundPlayer = Prefab<SoundPlayerItem>("SoundPlayer");
        soundPlayer.GetComponent<SoundPlayerItem>().sounds = Enumerable.Range(1, 24).Select(i =>
        {
            var sfx = ScriptableObject.CreateInstance<SFX_Instance>();
            sfx.name = "Sound" + i;
            sfx.clips = new[] { Blank("sound" + i) };
            return sfx;
        }).ToArray();
        SoundPlayer = CreateItem(4, "SoundPlayer", Item.ItemType.Tool, soundPlayer);
        SceneManager.sceneContents += Build;
    }

    private static AudioClip Blank(string name) => AudioClip.Create(name, 4410, 1, 44100, false);

    private static void Build(Scene scene)
    {
        if (scene.name == "MainMenu") new GameObject("MainMenuHandler").AddComponent<MainMenuHandler>();
        if (scene.name != "SurfaceScene") return;

        new GameObject("PickupHandler").AddComponent<PickupHandler>();
        var surface = new GameObject("SurfaceNetworkHandler");
        var spawner = new GameObject("VideoCameraSpawner").AddComponent<PickupSpawner>();
        spawner.ItemToSpawn = CameraItem;
        spawner.transform.SetParent(surface.transform, false);
        surface.AddComponent<SurfaceNetworkHandler>();
        var shop = new GameObject("ShopHandler", typeof(PhotonView));
        shop.AddComponent<ShopHandler>();
        var bell = new GameObject("DivingBell").AddComponent<DivingBell>();
        bell.itemSpawns = new GameObject("ItemSpawns").transform;
        bell.itemSpawns.SetParent(bell.transform, false);
        var detector = new GameObject("PlayerDetector").AddComponent<DiveBellPlayerDetector>();
        detector.transform.SetParent(bell.transform, false);
        var sphere = new GameObject("Sphere").transform;
        sphere.SetParent(detector.transform, false);
        sphere.localPosition = new Vector3(0f, 1.25f, 0f);
        sphere.localScale = Vector3.one * 3f;
        new GameObject("ItemKillbox").AddComponent<ItemKillbox>();
        var ambience = new GameObject("Ambience").AddComponent<AudioLoop>();
        ambience.clip = Blank("wind");
        ambience.volume = 0.8f;
        new GameObject("PersistentObjectsHolder").AddComponent<PersistentObjectsHolder>();
        new GameObject("PhotonGameLobbyHandler").AddComponent<PhotonGameLobbyHandler>();
        var tv = new GameObject("UploadCompleteUI");
        new GameObject("Views", typeof(RectTransform)).AddComponent<TextMeshProUGUI>().transform.SetParent(tv.transform, false);
        tv.AddComponent<UploadCompleteUI>();
        new GameObject("UploadCompleteState").AddComponent<UploadCompleteState>();
        var machine = new GameObject("VideoExtractionMachine").AddComponent<VideoExtractionMachine>();
        machine.screen = (RectTransform)new GameObject("Screen", typeof(RectTransform)).transform;
        machine.screen.SetParent(machine.transform, false);

        var floor = new GameObject("Floor") { layer = 8 };
        floor.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);
        floor.transform.position = new Vector3(0f, -0.5f, 0f);
        SpawnPlayer(PhotonNetwork.LocalPlayer, Vector3.zero);
    }

    // A player as the network spawns one: the view (with its owner) and the ragdoll exist before the Player wakes.
    public static Player SpawnPlayer(Photon.Realtime.Player owner, Vector3 position)
    {
        var go = new GameObject("Player");
        go.transform.position = position;
        go.AddComponent<PhotonView>().Owner = owner;
        var ragdoll = new GameObject("Ragdoll").AddComponent<PlayerRagdoll>();
        ragdoll.transform.SetParent(go.transform, false);
        var torso = new GameObject("Torso", typeof(Rigidbody));
        torso.transform.SetParent(ragdoll.transform, false);
        torso.AddComponent<Bodypart>().bodypartType = BodypartType.Torso;
        var head = new GameObject("Head").transform;
        head.SetParent(torso.transform, false);
        head.localPosition = new Vector3(0f, 1.7f, 0f);
        var player = go.AddComponent<Player>();
        player.refs.headPos = head;
        go.AddComponent<PlayerController>();
        go.AddComponent<PlayerItems>();
        go.AddComponent<PlayerInventory>();
        // The voice: its source, and the mic recorder that the game starts for the local player.
        var voice = new GameObject("Voice", typeof(AudioSource));
        voice.transform.SetParent(go.transform, false);
        voice.AddComponent<PlayerVoiceHandler>();
        var recorder = voice.AddComponent<Recorder>();
        if (owner.IsLocal) recorder.StartRecording();
        return player;
    }

    private static Item CreateItem(byte id, string name, Item.ItemType type, GameObject itemObject)
    {
        var item = ScriptableObject.CreateInstance<Item>();
        item.id = id;
        item.name = name;
        item.itemType = type;
        item.itemObject = itemObject;
        ItemDatabase.Items.Add(item);
        return item;
    }

    // Active under an inactive holder, as an asset outside the scene: it does not wake and no search finds it, while
    // its clones wake as items do.
    private static GameObject Prefab<T>(string name) where T : Component
    {
        if (prefabs == null)
        {
            prefabs = new GameObject("Prefabs");
            prefabs.SetActive(false);
            Object.DontDestroyOnLoad(prefabs);
        }
        var go = new GameObject(name, typeof(Rigidbody)) { layer = 12 };
        go.transform.SetParent(prefabs.transform, false);
        go.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.2f, 0.4f);
        if (typeof(T) == typeof(Flashlight))
        {
            new GameObject("Light", typeof(Light)).transform.SetParent(go.transform, false);
            var trigger = new GameObject("Trigger") { layer = 12 };
            trigger.AddComponent<BoxCollider>().isTrigger = true;
            trigger.transform.SetParent(go.transform, false);
        }
        go.AddComponent<ItemInstance>();
        go.AddComponent<T>();
        return go;
    }
}
