// Stand-in for the game: main camera, HUD (helmet UI, hotbar, objective), score tables and render features.
using CurvedUI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;

public class MainCamera : MonoBehaviour
{
    public static MainCamera instance;
    public Camera Cam;
    private float baseFOV = 70f;

    private void Awake()
    {
        instance = this;
        Cam = GetComponent<Camera>();
    }

    private void Update()
    {
        if (Cam != null) Cam.fieldOfView = GetFov();
    }

    public float GetFov() => baseFOV;
}

// Puts the camera at the local player's eyes.
public class MainCameraMovement : MonoBehaviour
{
    private void LateUpdate()
    {
        var player = Player.localPlayer;
        if (player != null) transform.position = player.transform.position + Vector3.up * 1.6f;
    }
}

public class UserInterface : Singleton<UserInterface>
{
    private HotbarUI hotbarUI;
    public NextStepUI nextStepUI;

    protected override void Awake()
    {
        base.Awake();
        hotbarUI = GetComponentInChildren<HotbarUI>(true);
        nextStepUI = GetComponentInChildren<NextStepUI>(true);
    }

    // The HUD as the game's scene holds it: a curved world-space helmet canvas with the views counter and the hotbar
    // (3 slots).
    internal static void Build(GameObject root)
    {
        var helmet = Child(root.transform, "HelmetUI");
        helmet.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
        helmet.AddComponent<CurvedUISettings>();

        var helmetText = Child(helmet.transform, "HelmetText");
        helmetText.AddComponent<TextMeshProUGUI>();
        helmetText.AddComponent<HelmetText>();
        var days = Child(helmet.transform, "DaysLeft");
        days.AddComponent<TextMeshProUGUI>().text = "3 DAYS LEFT";
        days.AddComponent<UI_DaysLeft>();
        var next = Child(helmet.transform, "NextStep");
        Child(next.transform, "Objective").AddComponent<TextMeshProUGUI>();
        next.AddComponent<NextStepUI>();
        // The views counter with its header row just above it.
        var total = Child(helmet.transform, "Total");
        total.AddComponent<TextMeshProUGUI>().text = "Total";
        ((RectTransform)total.transform).anchoredPosition = new Vector2(0f, 80f);
        var views = Child(helmet.transform, "UI_Views");
        ((RectTransform)views.transform).anchoredPosition = new Vector2(0f, 50f);
        views.AddComponent<TextMeshProUGUI>();
        views.AddComponent<UI_Views>();

        var inventory = Child(helmet.transform, "Inventory");
        ((RectTransform)inventory.transform).sizeDelta = new Vector2(400f, 120f);
        var hotbar = Child(inventory.transform, "Hotbar");
        ((RectTransform)hotbar.transform).sizeDelta = new Vector2(200f, 60f);
        for (int i = 0; i < 3; i++)
        {
            var slot = Child(hotbar.transform, "Slot " + (i + 1));
            var rt = (RectTransform)slot.transform;
            rt.sizeDelta = new Vector2(60f, 60f);
            rt.anchoredPosition = new Vector2(i * 70f, 0f);
            Child(slot.transform, "Keybind").AddComponent<TextMeshProUGUI>().text = (i + 1).ToString();
            Child(slot.transform, "Icon").AddComponent<Image>();
            slot.AddComponent<HotbarSlotUI>();
        }
        hotbar.AddComponent<HotbarUI>();
        root.AddComponent<UserInterface>();
    }

    private static GameObject Child(Transform parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go;
    }
}

public class HotbarUI : MonoBehaviour
{
    private HotbarSlotUI[] slots;

    private void Awake() => slots = GetComponentsInChildren<HotbarSlotUI>(true);
}

public class HotbarSlotUI : MonoBehaviour
{
    private TextMeshProUGUI m_keybind;
    private Image m_icon;

    private void Awake()
    {
        m_keybind = GetComponentInChildren<TextMeshProUGUI>(true);
        m_icon = GetComponentInChildren<Image>(true);
    }
}

public class NextStepUI : MonoBehaviour
{
    private TextMeshProUGUI objectiveText;

    private void Awake() => objectiveText = GetComponentInChildren<TextMeshProUGUI>(true);
}

public class UI_DaysLeft : MonoBehaviour { }

// The helmet's message line: shows a text for a while.
public class HelmetText : MonoBehaviour
{
    public static HelmetText Instance;
    public TextMeshProUGUI textMesh;
    private float timeLeft;

    private void Awake()
    {
        Instance = this;
        textMesh = GetComponent<TextMeshProUGUI>();
    }

    public void SetHelmetText(string text, float time)
    {
        textMesh.text = text;
        timeLeft = time;
    }

    private void Update()
    {
        if (timeLeft > 0f && (timeLeft -= Time.deltaTime) <= 0f) textMesh.text = "";
    }
}

// The game's score and views tables.
public class BigNumbers : SingletonAsset<BigNumbers>
{
    public float BarnacleBallScore = 8f, BigSlapAgro = 15f, BigSlapPeaceful = 10f, EarScore = 6f, FlickerScore = 14f,
        JelloScore = 4f, KnifoScore = 7f, bombsScore = 9f, spiderScore = 8f, larvaScore = 6f, walloScore = 7f,
        mimeScore = 8f, wormScore = 5f, fireMonsterScore = 10f, blackHoleBotScore = 10f, snailSpawnerScore = 5f,
        streamerScore = 10f, harpoonerScore = 9f, robotButton = 6f, dogScore = 8f, camCreepScore = 6f,
        eyeGuyScore = 4f, MouthScore = 4f, SlurperScore = 4f, SnatchoScore = 6f, ToolkitWhiskScore = 6f,
        WeepingScoreIdle = 5f, WeepingScoreSuccuess = 12f, WeepingScoreFail = 3f, WeepingScoreCaptured = 15f,
        ZombieScore = 3f, puffoScore = 6f, playerFallScore = 2f, playerRagdollScore = 3f, playerDeathScore = 10f;

    // Views grow by a fifth with each day.
    public static int GetScoreToViews(float score, int day)
        => Mathf.RoundToInt(score * 100f * Mathf.Pow(1.2f, Mathf.Max(0, day - 1)));

    public static string ViewsToString(int views)
    {
        if (views >= 1000000) return (views / 1000000f).ToString("0.#") + "M";
        if (views >= 1000) return (views / 1000f).ToString("0.#") + "K";
        return views.ToString();
    }

    public static int GetMonsterBudgetForDayFirstWave(int day) => 10 + 2 * day;
    public static int GetMonsterBudgetForSecondWave(int day) => 5 + 2 * day;
    public static int GetBiggestMonsterPurchaseForDay(int day) => Mathf.Min(4 + 2 * day, 15);
}

public class BudgetCost : MonoBehaviour
{
    public int Cost;
}

// Clones the high-fidelity render feature while enabled.
public class RenderFeatureHandler : MonoBehaviour
{
    private ScriptableObject m_HighFidelity;
    private ScriptableObject jelly;

    private void Start()
    {
        jelly = Instantiate(m_HighFidelity);
        jelly.name = m_HighFidelity.name + " (jelly)";
    }

    private void OnDisable()
    {
        Destroy(jelly);
        jelly = null;
    }
}
