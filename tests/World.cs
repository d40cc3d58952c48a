using System;
using System.IO;
using System.Linq;
using BepInEx;
using Photon.Pun;
using PeakStalker;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeakStalker.Tests;

/// <summary>
/// Tests share the engine's static state, so each starts from an empty world with its own config
/// folder, and records what the plug-in logs.
/// </summary>
public abstract class World : IDisposable
{
    readonly StringWriter log = new StringWriter();
    readonly TextWriter console = Console.Out;
    protected readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "peak-stalker-tests", Guid.NewGuid().ToString("N"));

    protected World()
    {
        Engine.Reset();
        PhotonNetwork.LeaveRoom();
        Character.localCharacter = null;
        Paths.ConfigPath = ConfigDir;
        UnityEngine.Random.InitState(1);
        Console.SetOut(log);
    }

    public void Dispose()
    {
        Engine.Reset();
        PhotonNetwork.LeaveRoom();
        Console.SetOut(console);
    }

    protected string Log => log.ToString();
    /// <summary>How many logged lines contain the text.</summary>
    protected int Logged(string text) => Log.Split('\n').Count(l => l.Contains(text));

    /// <summary>Runs frames while the game's Scoutmaster.Chase throws.</summary>
    protected static void RunWhileChaseThrows(float seconds)
    {
        var faults = new HarmonyLib.Harmony("tests.fault");
        try
        {
            faults.Patch(HarmonyLib.AccessTools.Method(typeof(Scoutmaster), "Chase"), new HarmonyLib.HarmonyMethod(typeof(World), nameof(Throw)));
            Engine.Run(seconds);
        }
        finally { faults.UnpatchAll("tests.fault"); }
    }

    static bool Throw() => throw new InvalidOperationException("injected");
    protected string ConfigFile => Path.Combine(ConfigDir, "local.peak.stalker.cfg");

    /// <summary>Writes settings before the plug-in loads, as a user editing the .cfg would.</summary>
    protected void Settings(string text)
    {
        Directory.CreateDirectory(ConfigDir);
        File.WriteAllText(ConfigFile, text);
    }

    protected static Plugin Load() => new GameObject("BepInEx_Manager").AddComponent<Plugin>();

    /// <summary>
    /// A hosted run on the beach with the one-time migrations marked done, so the given settings
    /// hold; the room's unlock flag is set, as after the mirror event, unless locked.
    /// </summary>
    protected Scoutmaster Climb(string settings, bool locked = false, params Character[] others)
    {
        Settings("[General]\nV8BalanceApplied = true\nFinalBalanceApplied = true\n[Rampage]\nBalanceRevision = 1\n" + settings);
        PhotonNetwork.CreateRoom("run");
        if (!locked) PhotonNetwork.CurrentRoom.CustomProperties["peakStalker.mirrorUnlocked.v8"] = true;
        Character scout = Scenes.Player("Scout", Vector3.zero, true);
        return Scenes.Beach(new[] { scout }.Concat(others).ToArray());
    }
}
