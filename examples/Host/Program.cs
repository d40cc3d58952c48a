// The host's part: builds a scene, adds Plugin to a GameObject as the loader does, and runs frames.
// Usage: dotnet run --project examples/Host -- menu|airport|run
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using PeakStalker;
using UnityEngine;

string scene = args.Length > 0 ? args[0] : "menu";
UnityEngine.Random.InitState(7);
Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "peak-stalker-example", scene);
if (Directory.Exists(Paths.ConfigPath)) Directory.Delete(Paths.ConfigPath, true);
Directory.CreateDirectory(Paths.ConfigPath);
new GameObject("GUIManager").AddComponent<GUIManager>();

switch (scene)
{
    case "menu":
        new GameObject("MainMenu").AddComponent<MainMenuMainPage>();
        Load();
        Run(25f);
        break;
    case "airport":
        // As a user who set the gate to always break out would have it.
        File.WriteAllText(Path.Combine(Paths.ConfigPath, "local.peak.stalker.cfg"), "[AirportGate]\nEscapeChance = 1\n");
        Character scout = Scenes.Airport();
        Load();
        Run(.5f);
        Input.Press(KeyCode.F8);
        Run(6f);
        Console.WriteLine("[Host] The scout walks to the gate.");
        Renderer fence = GameObject.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None).First(r => r.name == "CourtGateFence");
        Renderer mirror = GameObject.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None).First(r => r.name == "MirrorSurface");
        string seen = "";
        Run(85f, () =>
        {
            Scenes.Walk(scout, new Vector3(0, 0, 18));
            string now = "stalkers " + GameObject.FindObjectsByType<Scoutmaster>(FindObjectsSortMode.None).Length + ", gate " + (fence.enabled ? "shown" : "hidden")
                + ", mirror " + (mirror.sharedMaterials[0].GetTexture("_BaseMap") is RenderTexture ? "live" : "frozen");
            if (now != seen) Console.WriteLine("[Host    " + Time.time.ToString("F1") + "s] " + now);
            seen = now;
        });
        break;
    case "run":
        Character host = Scenes.Airport();
        Character friend = Scenes.Player("Friend", new Vector3(2, 0, 0), false);
        friend.inAirport = true;
        Load();
        Run(.5f);
        Input.Press(KeyCode.F8);
        Run(3f);
        Console.WriteLine("[Host] The run starts: the players land on the beach.");
        Scenes.Beach(host, friend);
        Run(80f);
        Console.WriteLine("[Host] F7: test rampage.");
        Input.Press(KeyCode.F7);
        Run(20f);
        break;
    default:
        Console.WriteLine("Unknown scene '" + scene + "'; scenes: menu, airport, run");
        return 1;
}
return 0;

static void Load() { new GameObject("BepInEx_Manager").AddComponent<Plugin>(); }

// Runs frames, doing the host's part before each, and prints what the screen shows when it changes.
static void Run(float seconds, Action each = null)
{
    string shown = "";
    for (float t = 0; t < seconds; t += 1f / 30f)
    {
        each?.Invoke();
        Engine.Step();
        string now = string.Join(" | ", GUI.Drawn.Distinct().Select(d => d is Texture tex ? "texture " + tex.width + "x" + tex.height : d.ToString()));
        // A countdown is shown when it starts and every ten seconds, not every second.
        if (now != shown && (Regex.Replace(now, @"\d", "") != Regex.Replace(shown, @"\d", "") || now.Contains("0 seconds"))) Console.WriteLine("[Screen  " + Time.time.ToString("F1") + "s] " + (now.Length > 0 ? now : "(nothing)"));
        shown = now;
    }
}
