// Stand-in for the game: Zorro.Core singletons, the modding attributes, GameHandler and the boot helper.
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Zorro.Settings;

namespace Zorro.Core
{
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; private set; }

        protected virtual void Awake()
        {
            Instance = (T)this;
            OnCreated();
        }

        protected virtual void OnCreated() { }
    }

    // A data asset: created on first access.
    public class SingletonAsset<T> : ScriptableObject where T : SingletonAsset<T>
    {
        private static T _instance;

        public static T Instance
        {
            get
            {
                if (_instance == null) _instance = CreateInstance<T>();
                return _instance;
            }
        }
    }

    public static class GuidExtensions
    {
        // 22 file-name-safe characters (base64 of the 16 bytes).
        public static string ToShortString(this Guid guid)
            => Convert.ToBase64String(guid.ToByteArray()).TrimEnd('=').Replace('/', '_').Replace('+', '-');
    }
}

namespace Zorro.Core.Serizalization
{
    // The namespace is imported by the plug-in; nothing in it is called.
    public interface IBinarySerializable { }
}

// A scene singleton found on first access.
public abstract class RetrievableSingleton<T> : MonoBehaviour where T : MonoBehaviour
{
    private static T _instance;

    public static T Instance
    {
        get
        {
            if (_instance == null)
            {
                var found = FindObjectsByType<T>(FindObjectsSortMode.None);
                _instance = found.Length > 0 ? found[0] : null;
            }
            return _instance;
        }
    }
}

[AttributeUsage(AttributeTargets.Class)]
public class ContentWarningPluginAttribute : Attribute
{
    public string GUID { get; }
    public string Version { get; }
    public bool VanillaCompatible { get; }

    public ContentWarningPluginAttribute(string guid, string version, bool vanillaCompatible)
    {
        GUID = guid;
        Version = version;
        VanillaCompatible = vanillaCompatible;
    }
}

public class GameHandler : MonoBehaviour
{
    public static GameHandler Instance { get; private set; }
    public SettingsHandler SettingsHandler { get; private set; }

    private void Awake()
    {
        Instance = this;
        SettingsHandler = new SettingsHandler();
    }
}

// Stand-in only: builds the persistent objects that the game's scenes hold.
public static class GameBoot
{
    public static void CreateGame()
    {
        if (GraphicsSettings.defaultRenderPipeline == null)
            GraphicsSettings.defaultRenderPipeline = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();

        Persist("GameHandler").AddComponent<GameHandler>();

        var cam = Persist("MainCamera");
        cam.AddComponent<Camera>();
        cam.AddComponent<AudioListener>();
        cam.AddComponent<MainCamera>();
        cam.AddComponent<MainCameraMovement>();
        cam.AddComponent<RenderFeatureHandler>();

        UserInterface.Build(Persist("UserInterface", typeof(RectTransform)));
        Persist("SettingsMenu", typeof(RectTransform)).AddComponent<SettingsMenu>();
        Persist("AudioLoopHandler").AddComponent<AudioLoopHandler>();
        Persist("RecordingsHandler").AddComponent<RecordingsHandler>();
        GameScenes.Register();
    }

    private static GameObject Persist(string name, params Type[] components)
    {
        var go = new GameObject(name, components);
        UnityEngine.Object.DontDestroyOnLoad(go);
        return go;
    }
}
