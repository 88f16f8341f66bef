// Stand-in for the game: the surface lobby (room stats, spawners, shop), the upload screen, the
// views HUD, deals, modals and the recording-related item data.
using System;
using System.Collections.Generic;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.Video;

public class ModalOption
{
    public string text;
    public Action onClick;

    public ModalOption(string text, Action onClick = null)
    {
        this.text = text;
        this.onClick = onClick;
    }
}

/// <summary>The centred message box; the last one shown stays readable.</summary>
public class Modal
{
    public static string LastTitle, LastBody;
    public static ModalOption[] LastOptions;
    public static Action LastOnClosed;
    public static int ShownCount;

    /// <summary>
    /// In this stub nothing is drawn and no option is ever clicked: the call only records its
    /// arguments and counts it, and neither an option's onClick nor onClosed ever runs, where the
    /// game puts the box on screen for the player to answer.
    /// </summary>
    public static void Show(string title, string body, ModalOption[] options, Action onClosed = null)
    {
        LastTitle = title;
        LastBody = body;
        LastOptions = options;
        LastOnClosed = onClosed;
        ShownCount++;
    }
}

public class RoomStatsHolder
{
    public bool IsQuotaDay { get; set; }
    public int CurrentDay { get; set; } = 1;
    public int CurrentQuota { get; set; }
    public int QuotaToReach { get; set; } = 100;
    public int Money { get; set; }

    public void AddQuota(int quotaToAdd) => CurrentQuota += quotaToAdd;

    public void AddMoney(int money) => Money += money;
}

public enum TimeOfDay { Day, Evening }

public static class TimeOfDayHandler
{
    public static TimeOfDay TimeOfDay;
}

public static class GameAPI
{
    public static int CurrentDay => SurfaceNetworkHandler.RoomStats?.CurrentDay ?? 0;
}

public class PickupSpawner : MonoBehaviour
{
    public Item ItemToSpawn;
}

public class SurfaceNetworkHandler : MonoBehaviour
{
    public static SurfaceNetworkHandler Instance;
    public static RoomStatsHolder RoomStats;
    private PickupSpawner m_VideoCameraSpawner;

    private void Awake()
    {
        Instance = this;
        RoomStats ??= new RoomStatsHolder();
        m_VideoCameraSpawner = GetComponentInChildren<PickupSpawner>();
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>True when a video camera is in the world.</summary>
    public bool CheckIfCameraIsPresent(bool includeBrokencamera) =>
        FindObjectsByType<VideoCamera>(FindObjectsSortMode.None).Length > 0;
}

public struct PersistentObjectInfo
{
    public Item Item { get; }
    public ItemInstanceData InstanceData { get; }

    public PersistentObjectInfo(Item item, ItemInstanceData instanceData)
    {
        Item = item;
        InstanceData = instanceData;
    }
}

/// <summary>Items kept between days in the lobby.</summary>
public class PersistentObjectsHolder : RetrievableSingleton<PersistentObjectsHolder>
{
    private List<PersistentObjectInfo> m_PersistentObjects = new List<PersistentObjectInfo>();
}

public class VideoInfoEntry : ItemDataEntry
{
    public VideoHandle videoID;
    public float maxTime = 90f;
    public float timeLeft = 90f;
    public bool isRecording;
}

/// <summary>Per network player data, found through the player's avatar.</summary>
public class GlobalPlayerData
{
    public PlayerInventory inventory;

    public static bool TryGetPlayerData(Photon.Realtime.Player player, out GlobalPlayerData data)
    {
        data = null;
        if (PlayerHandler.instance == null) return false;
        foreach (var p in PlayerHandler.instance.players)
        {
            if (p == null || p.refs.view == null || !Equals(p.refs.view.Owner, player)) continue;
            if (!p.TryGetInventory(out PlayerInventory inventory)) return false;
            data = new GlobalPlayerData { inventory = inventory };
            return true;
        }
        return false;
    }
}

public class DivingBell : MonoBehaviour
{
    public Transform itemSpawns;
}

public class ShopHandler : MonoBehaviour
{
    public static ShopHandler Instance;
    private PhotonView m_PhotonView;

    private void Awake()
    {
        Instance = this;
        m_PhotonView = GetComponent<PhotonView>();
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>The delivery drone drops a box holding the ordered items.</summary>
    [PunRPC]
    private void RPCA_SpawnDrone(byte[] itemIDs)
    {
        // In this stub the box appears at once at the handler's own position, with no drone flying
        // it in as the game has.
        var box = new GameObject("DroneBox").AddComponent<DroneBox>();
        box.transform.position = transform.position;
        box.Spawn(itemIDs);
    }
}

/// <summary>The views counter of the HUD.</summary>
public class UI_Views : MonoBehaviour
{
    private TextMeshProUGUI text;
    private string m_ViewsText = "Views";

    private void Awake() => text = GetComponent<TextMeshProUGUI>();

    private void Update()
    {
        var stats = SurfaceNetworkHandler.RoomStats;
        if (stats == null || text == null) return;
        int day = GameAPI.CurrentDay;
        text.text = BigNumbers.ViewsToString(BigNumbers.GetScoreToViews(stats.CurrentQuota, day)) + "/" +
                    BigNumbers.ViewsToString(BigNumbers.GetScoreToViews(stats.QuotaToReach, day)) + " " + m_ViewsText;
    }
}

public class Comment
{
    public string text;
}

/// <summary>The TV of the upload machine (no decoding: the video counts as played once started).</summary>
public class UploadCompleteUI : MonoBehaviour
{
    private VideoPlayer m_videoPlayer;
    private TextMeshProUGUI m_views;
    private IPlayableVideo m_lastVideo;

    private void Awake()
    {
        m_videoPlayer = GetComponent<VideoPlayer>();
        if (m_videoPlayer == null) m_videoPlayer = gameObject.AddComponent<VideoPlayer>();
        m_views = GetComponentInChildren<TextMeshProUGUI>();
    }

    public void PlayVideo(IPlayableVideo playableVideo, int views, Comment[] comments, Action onPlayed)
    {
        m_lastVideo = playableVideo;
        if (m_views != null) m_views.text = BigNumbers.ViewsToString(views) + " views";
        StartPlayer(playableVideo);
        onPlayed?.Invoke();
    }

    public void PlayVideos(IPlayableVideo[] playableVideos, Action onPlayed)
    {
        if (playableVideos == null || playableVideos.Length == 0) { onPlayed?.Invoke(); return; }
        m_lastVideo = playableVideos[0];
        StartPlayer(playableVideos[0]);
        onPlayed?.Invoke();
    }

    [PunRPC]
    public void RPCA_Replay() => StartPlayer(m_lastVideo);

    private void StartPlayer(IPlayableVideo video)
    {
        if (video != null && video.TryGetVideoPath(out string path)) m_videoPlayer.url = path;
        m_videoPlayer.Play();
    }
}

namespace Video
{
    /// <summary>The upload machine's state that shows the result: plays the video, then pays out.</summary>
    public class UploadCompleteState : MonoBehaviour
    {
        public void PlayVideo(CameraRecording recording, int score, int views, int money, Comment[] comments)
        {
            void Pay()
            {
                SurfaceNetworkHandler.RoomStats?.AddQuota(score);
                SurfaceNetworkHandler.RoomStats?.AddMoney(money);
            }
            var ui = FindFirstObjectByType<UploadCompleteUI>(FindObjectsInactive.Include);
            if (ui != null) ui.PlayVideo(recording, views, comments, Pay);
            else Pay();
        }
    }
}

public class ContentBuffer
{
    public float damage;
    public int views;
}

/// <summary>Deal: total damage taken on camera.</summary>
public class NetworkJackass_4
{
    public int ProgressInt;
    private float totalDamage;

    public void ReviewUploadContent(ContentBuffer buffer)
    {
        totalDamage += buffer.damage;
        ProgressInt = (int)totalDamage;
    }
}

/// <summary>Deal: total views of uploaded videos.</summary>
public class NetworkLongClip_6
{
    public int ProgressInt;
    private int totalViews;

    public void ReviewUploadContent(ContentBuffer buffer)
    {
        totalViews += buffer.views;
        ProgressInt = totalViews;
    }
}
