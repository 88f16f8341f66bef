// The start, in one place for the example and the tests: the loader's part, then the game's, driven frame by frame.
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Example;

public static class HostBoot
{
    // The loader starts the plug-ins of the folder (their Awake runs), then the game creates its persistent objects.
    public static void Start(string pluginFolder, string configFolder)
    {
        Chainloader.Start(pluginFolder, configFolder);
        GameBoot.CreateGame();
        EngineLoop.Frame();
    }

    public static void LoadScene(string name)
    {
        SceneManager.LoadScene(name);
        EngineLoop.Frame();
    }

    public static void Run(float seconds) => EngineLoop.Run(seconds);

    public static void Quit() => EngineLoop.Quit();
}
