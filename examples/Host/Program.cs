// The host's part: builds a scene, adds Plugin to a GameObject as the loader does, and runs frames.
// Usage: dotnet run --project examples/Host -- menu|airport|run
using System;
using System.IO;
using System.Linq;
using BepInEx;
using PeakStalker;
using UnityEngine;

string scene = args.Length > 0 ? args[0] : "menu";
UnityEngine.Random.InitState(7);
Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "peak-stalker-example", scene);
if (Directory.Exists(Paths.ConfigPath)) Directory.Delete(Paths.ConfigPath, true);
new GameObject("GUIManager").AddComponent<GUIManager>();

switch (scene)
{
    case "menu":
        new GameObject("MainMenu").AddComponent<MainMenuMainPage>();
        Load();
        Run(25f);
        break;
    default:
        Console.WriteLine("Unknown scene '" + scene + "'; scenes: menu, airport, run");
        return 1;
}
return 0;

static void Load() { new GameObject("BepInEx_Manager").AddComponent<Plugin>(); }

// Runs frames and prints what the screen shows whenever it changes.
static void Run(float seconds)
{
    string shown = "";
    for (float t = 0; t < seconds; t += 1f / 30f)
    {
        Engine.Step();
        string now = string.Join(" | ", GUI.Drawn.Distinct().Select(d => d is Texture tex ? "texture " + tex.width + "x" + tex.height : d.ToString()));
        if (now != shown) Console.WriteLine("[Screen  " + Time.time.ToString("F1") + "s] " + (now.Length > 0 ? now : "(nothing)"));
        shown = now;
    }
}
