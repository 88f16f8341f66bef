// Stand-in for the game engine (Unity): input, cursor, screen, application, logging, scenes and UnityEvents.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Escape = 27, Space = 32, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51,
        A = 97, D = 100, F = 102, G = 103, M = 109, S = 115, V = 118, W = 119, LeftShift = 304
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new(), down = new(), up = new();
        static Vector2 scroll;

        // Driver API: the key counts as pressed/released during the next frame.
        public static void PressKey(KeyCode key) { if (held.Add(key)) down.Add(key); }
        public static void ReleaseKey(KeyCode key) { if (held.Remove(key)) up.Add(key); }
        public static void SetMouseScroll(float y) => scroll = new Vector2(0f, y);

        internal static void EndFrame() { down.Clear(); up.Clear(); scroll = Vector2.zero; }

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        public static Vector2 mouseScrollDelta => scroll;
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
    }

    public static class Screen
    {
        /// <summary>
        /// These sizes are fixed at 1920 by 1080 here, whereas Unity reports the real size of the
        /// game window or display.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum SystemLanguage
    {
        English, Russian, Spanish
    }

    public static class Application
    {
        static string dataDir;

        // Driver API: the URLs OpenURL was asked to open.
        public static List<string> OpenedURLs { get; } = new();
        public static void OpenURL(string url) => OpenedURLs.Add(url);

        // Settable here so the driver can pick the machine's language and the save folder.
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;
        public static string persistentDataPath
        {
            get
            {
                dataDir ??= Path.Combine(Path.GetTempPath(), "unity-standin", "persistent");
                Directory.CreateDirectory(dataDir);
                return dataDir;
            }
            set => dataDir = value;
        }
        public static bool isPlaying => true;
        /// <summary>
        /// The value is only stored here, and EngineLoop never reads it; in Unity, setting it
        /// changes how often frames run.
        /// </summary>
        public static int targetFrameRate { get; set; } = -1;

        public static event Action quitting;
        internal static void RaiseQuitting() => quitting?.Invoke();
    }

    public static class Debug
    {
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> calls = new();
        protected Delegate[] Calls => calls.ToArray();
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => calls.Add(call);
        public void Invoke() { foreach (UnityAction c in Calls) c(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> c in Calls) c(arg0); }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public struct Scene
    {
        internal string sceneName;
        public string name => sceneName;
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        // Stand-in only: plays the scene file's part, creating the scene's objects before sceneLoaded fires.
        public static event UnityAction<Scene> sceneContents;

        // Single mode: destroys the root objects not kept by DontDestroyOnLoad, then fires sceneLoaded.
        public static void LoadScene(string sceneName)
        {
            // Unlike Unity, which finishes a Single-mode load on the next frame, this stub clears
            // the old root objects with DestroyImmediate, builds the new scene and fires
            // sceneLoaded before LoadScene returns.
            var scene = new Scene { sceneName = sceneName };
            foreach (var g in Object.live.OfType<GameObject>().Where(g => g && g.transform.parent == null && !g.ddol).ToArray())
                Object.DestroyImmediate(g);
            sceneContents?.Invoke(scene);
            sceneLoaded?.Invoke(scene, LoadSceneMode.Single);
        }
    }
}
