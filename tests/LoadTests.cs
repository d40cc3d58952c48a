/*
 * Checks what a plug-in load does to the config file and to its own setup: writing every section
 * with its one-time migrations on a first load, keeping user edits on later loads, setting up only
 * the config and the menu label when turned off, and timing the main-menu label and silhouette.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace PeakStalker.Tests;

public class LoadTests : World
{
    [Fact]
    public void FirstLoadWritesEverySectionWithMigrationsAndASecondLoadKeepsUserEdits()
    {
        Load();
        string text = File.ReadAllText(ConfigFile);
        foreach (string section in new[] { "General", "Appearance", "Pursuit", "Recovery", "Rush", "Rampage", "Campfires", "SuperRampage",
                     "AirportMirror", "AirportGate", "Audio", "VisualFX", "MainMenu", "BingBong", "Warnings" })
            Assert.Contains("[" + section + "]", text);
        // Each migration ran once: 0.75 x 0.9 x 0.95, the doubled mirror event, the final cooldown.
        Assert.Contains("PlayerWalkSpeedFraction = 0.6412", text);
        Assert.Contains("EventSeconds = 90", text);
        Assert.Contains("CooldownSeconds = 20", text);
        Assert.Contains("V8BalanceApplied = true", text);
        Assert.Contains("Peak Stalker 1.0.2 loaded", Log);

        // Reset clears the engine but not the config folder, so the second load reads the edited
        // file and must not apply the migrations again.
        Engine.Reset();
        File.WriteAllText(ConfigFile, text.Replace("PlayerWalkSpeedFraction = 0.64124995", "PlayerWalkSpeedFraction = 0.5")
            .Replace("EventSeconds = 90", "EventSeconds = 60"));
        Load();
        text = File.ReadAllText(ConfigFile);
        Assert.Contains("PlayerWalkSpeedFraction = 0.5", text);
        Assert.Contains("EventSeconds = 60", text);
    }

    [Fact]
    public void DisabledLoadSetsUpOnlyTheConfigAndTheMenuLabel()
    {
        Settings("[General]\nEnabled = false\n");
        var plugin = Load();
        Assert.NotNull(plugin.GetComponent<MenuVersionLabel>());
        Assert.Null(plugin.GetComponent<HauntedEffects>());
        Assert.Null(plugin.GetComponent<HauntedMirror>());
        Assert.False(Harmony.HasAnyPatches("local.peak.stalker"));
        Assert.DoesNotContain("loaded", Log);
        // The migration marker is written even when the plug-in is turned off.
        Assert.Contains("V8BalanceApplied = true", File.ReadAllText(ConfigFile));
    }

    [Fact]
    public void MenuShowsTheVersionLabelAndTheSilhouetteAfterTwentySeconds()
    {
        new GameObject("MainMenu").AddComponent<MainMenuMainPage>();
        Load();
        Assert.True(Harmony.HasAnyPatches("local.peak.stalker"));
        Engine.Run(2f);
        Assert.Contains("Peak Stalker v1.0.2", GUI.Drawn);
        Assert.DoesNotContain(GUI.Drawn, d => d is Texture2D);
        // Two plus nineteen seconds passes the twenty-second mark, so exactly one texture is now
        // drawn.
        Engine.Run(19f);
        var shadow = Assert.Single(GUI.Drawn.OfType<Texture2D>());
        Assert.Equal(8, shadow.width);
    }
}
