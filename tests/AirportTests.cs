/*
 * Tests the airport encounter in a simulated scene. It covers a mirror that freezes, corrupts and
 * restores, a gate-trapped enemy that breaks out near a player and pursues for a limited time, and
 * a placement key that saves the aimed spot to config. It also tests the pure helpers for pixel
 * corruption, compositing, the event envelope and the escape roll. Scene tests build the airport,
 * optionally write Settings first, call Load, then advance simulated time with Engine.Run or
 * Engine.Step before asserting. Network effects are read from PhotonNetwork.Sent and room
 * properties, or injected with PhotonNetwork.Deliver.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace PeakStalker.Tests;

public class AirportTests : World
{
    /// <summary>
    /// First throws when no renderer has the name, so a missing scene object fails the test at
    /// lookup rather than at a later assertion.
    /// </summary>
    static MeshRenderer Named(string name) => UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None).First(r => r.name == name);
    /// <summary>
    /// The cast assumes a Texture2D; its only caller passes the frozen mirror texture, which is
    /// asserted to be one first.
    /// </summary>
    static Color32[] Pixels(Texture t) => ((Texture2D)t).GetPixels32();

    [Fact]
    public void MirrorFreezesCorruptsUnlocksAndRestores()
    {
        // Every test that calls Load builds the scene before it.
        Scenes.Airport();
        Load();
        Light lamp = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None).First(l => l.name == "CeilingLamp");
        MeshRenderer mirror = Named("MirrorSurface");
        Material live = mirror.sharedMaterials[0];
        Engine.Run(.5f);
        Input.Press(KeyCode.F8);
        Engine.Run(1f);

        // After F8 the mirror's first material holds a still Texture2D under _BaseMap, where the
        // guest test expects a RenderTexture while nothing has started.
        Texture frozen = mirror.sharedMaterials[0].GetTexture("_BaseMap");
        Assert.IsType<Texture2D>(frozen);
        Color32 before = Pixels(frozen)[0];
        // The snapshot's first pixel is the same colour later expected as the restored ambient
        // light.
        Assert.Equal((Color32)new Color(.55f, .5f, .45f), before);
        Assert.True(HauntedSession.Unlocked);
        // The host both records the unlock in room properties and sends exactly one code 190 event
        // whose second element is true; the F9 stop sends that slot as false.
        Assert.Equal(true, PhotonNetwork.CurrentRoom.CustomProperties["peakStalker.mirrorUnlocked.v8"]);
        var start = Assert.Single(PhotonNetwork.Sent, e => e.Code == 190);
        Assert.Equal(true, ((object[])start.CustomData)[1]);

        // Thirty seconds later the same snapshot has lost green and blue, the lamp is dimmer than
        // 1 and a flesh layer renderer has been added.
        Engine.Run(30f);
        Color32 after = Pixels(frozen)[0];
        Assert.True(after.g < before.g && after.b < before.b);
        Assert.True(lamp.intensity < 1f);
        Assert.Contains(UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None), r => r.name == "PeakStalker_AirportFleshLayer");

        // A single step after F9 is enough to put back the original material instance, the lamp
        // intensity and the ambient colour.
        Input.Press(KeyCode.F9);
        Engine.Step();
        Assert.Same(live, mirror.sharedMaterials[0]);
        Assert.Equal(1f, lamp.intensity);
        Assert.Equal(new Color(.55f, .5f, .45f), RenderSettings.ambientLight);
        Assert.Equal(false, ((object[])PhotonNetwork.Sent.Last().CustomData)[1]);
    }

    [Fact]
    public void GuestStartsOnlyFromTheMastersWellFormedEvent()
    {
        Scenes.Airport();
        // The guest setup relies on this rejoin; the final unlock check depends on this client not
        // being master.
        PhotonNetwork.LeaveRoom();
        PhotonNetwork.JoinRoom("airport");
        Load();
        MeshRenderer mirror = Named("MirrorSurface");
        Engine.Run(.5f);
        int master = PhotonNetwork.CurrentRoom.MasterClientId;
        // The accepted payload has five elements: the identifier, two true flags, the gate
        // position and a backward facing.
        object[] good = { "local.peak.stalker.mirror.v5.2", true, true, new Vector3(0, 0, 25.2f), Vector3.back };
        // Each rejected event breaks one thing: a sender that is not master, a different
        // identifier, or a missing fifth element. After each, the mirror must still show the live
        // RenderTexture.
        foreach (var bad in new[]
        {
            new EventData { Code = 190, Sender = master + 5, CustomData = good },
            new EventData { Code = 190, Sender = master, CustomData = new object[] { "other", true, true, Vector3.zero, Vector3.back } },
            new EventData { Code = 190, Sender = master, CustomData = new object[] { "local.peak.stalker.mirror.v5.2", true, true, Vector3.zero } },
        })
        {
            PhotonNetwork.Deliver(bad);
            Engine.Run(.2f);
            Assert.IsType<RenderTexture>(mirror.sharedMaterials[0].GetTexture("_BaseMap"));
        }
        PhotonNetwork.Deliver(new EventData { Code = 190, Sender = master, CustomData = good });
        Engine.Run(.2f);
        Assert.IsType<Texture2D>(mirror.sharedMaterials[0].GetTexture("_BaseMap"));
        Assert.False(HauntedSession.Unlocked); // only the master writes the unlock
    }

    [Fact]
    public void GateStagesTheTrappedStalkerAndBreaksOutNearAPlayer()
    {
        // Every breakout test writes EscapeChance = 1 before the scene loads.
        Settings("[AirportGate]\nEscapeChance = 1\n");
        Character scout = Scenes.Airport();
        Plugin plugin = Load();
        Engine.Run(2f);
        Scoutmaster trapped = Assert.Single(UnityEngine.Object.FindObjectsByType<Scoutmaster>(FindObjectsSortMode.None));
        Assert.True(NativeGateActor.Trapped(trapped));
        Assert.True(trapped.GetComponent<StalkerVisual>());
        Assert.Equal(new Vector3(0, 0, 25.2f), trapped.transform.position);
        // At nine seconds the enemy still exists because the scout is far away; the policy test
        // shows a roll also needs a nearby player and at least eight seconds.
        Engine.Run(7f);
        Assert.True(trapped); // nobody near the gate yet
        int trappedView = trapped.GetComponent<PhotonView>().ViewID;

        // At z = 16 the scout is 9.2 units from the trapped enemy at z = 25.2.
        scout.transform.position = new Vector3(0, 0, 16);
        Engine.Run(2f);
        // The Unity bool conversion is false once destroyed. A different Scoutmaster becomes the
        // only one, the fence renderer and collider turn off, and the room property keeps the
        // trapped view's ID.
        Assert.False(trapped);
        Assert.False(Named("CourtGateFence").enabled);
        Assert.False(Named("CourtGateFence").GetComponent<BoxCollider>().enabled);
        Scoutmaster airport = Assert.Single(UnityEngine.Object.FindObjectsByType<Scoutmaster>(FindObjectsSortMode.None));
        Assert.Same(airport, plugin.AirportEnemy);
        Assert.True(Plugin.Controls(airport));
        Assert.Equal(trappedView, PhotonNetwork.CurrentRoom.CustomProperties["peakStalker.gateBreak.v8.3"]);
    }

    [Fact]
    public void AirportPursuitChasesTheNearestPlayerAndEndsSeventySecondsAfterTheBreakout()
    {
        Settings("[AirportGate]\nEscapeChance = 1\n");
        Character scout = Scenes.Airport();
        Character other = Scenes.Player("Other", new Vector3(0, 0, 40), false);
        other.inAirport = true;
        Plugin plugin = Load();
        scout.transform.position = new Vector3(0, 0, 16);
        Engine.Run(10f);
        Scoutmaster airport = plugin.AirportEnemy;
        Assert.True(airport);
        Engine.Run(3f);
        Assert.Same(scout, airport.currentTarget);
        // Marking the scout dead makes the enemy switch to the other player within two seconds.
        // The shrinking distance then shows it is actually moving.
        scout.data.dead = true;
        Engine.Run(2f);
        Assert.Same(other, airport.currentTarget);
        float gap = Vector3.Distance(airport.transform.position, other.transform.position);
        Engine.Run(3f);
        Assert.True(Vector3.Distance(airport.transform.position, other.transform.position) < gap);
        Assert.Contains("Stalker is pursuing Scout.", Log);

        // Simulated time reaches 82 seconds (10 + 3 + 2 + 3 + 64). By then the enemy is destroyed,
        // the plugin reference is cleared and the fence is enabled again.
        Engine.Run(64f);
        Assert.False(airport);
        Assert.Null(plugin.AirportEnemy);
        Assert.True(Named("CourtGateFence").enabled);
    }

    [Fact]
    public void AirportFailureRemovesOnlyThatStalker()
    {
        Settings("[AirportGate]\nEscapeChance = 1\n");
        Character scout = Scenes.Airport();
        Plugin plugin = Load();
        scout.transform.position = new Vector3(0, 0, 16);
        Engine.Run(12f);
        Scoutmaster airport = plugin.AirportEnemy;
        Assert.True(airport);
        // Only this enemy is removed when the chase fails. Harmony patches and the plugin instance
        // survive.
        RunWhileChaseThrows(2f);
        Assert.False(airport);
        Assert.Contains("Airport pursuit failed and was removed", Log);
        Assert.True(Harmony.HasAnyPatches("local.peak.stalker"));
        Assert.True(Plugin.Instance);
    }

    [Fact]
    public void PlacementKeySavesTheAimedSpotBehindTheGate()
    {
        // With the scout at z = 10 looking straight along +z, the aimed spot is saved as z = 25.
        // The regex allows a trailing fraction, and the facing points back along -z.
        Scenes.Airport().transform.position = new Vector3(0, 0, 10);
        Load();
        Camera.main.transform.localRotation = Quaternion.LookRotation(Vector3.forward, Vector3.up);
        Engine.Run(.5f);
        Input.Press(KeyCode.F10);
        Engine.Step();
        string text = File.ReadAllText(ConfigFile);
        Assert.Matches(@"Position = 0, 0, 25(\.0+\d*)?\n", text);
        Assert.Contains("Facing = -0, -0, -1", text);
        Assert.Contains("Gate stalker location saved", Log);
    }

    [Fact]
    public void PlacementFallsBackToTheDiscoveredGateWhenTheSavedSpotIsAway()
    {
        Scenes.Airport();
        // GateEncounter is driven directly here, without Load, against its own config file.
        var config = new ConfigFile(Path.Combine(ConfigDir, "gate.cfg"), true);
        var gate = new GateEncounter();
        gate.Initialize(config, new ManualLogSource("test"));
        // A saved spot at z = 10 is rejected, so the discovered gate at z = 25.2 facing back is
        // used. A spot at (1, 0, 26), about 1.28 units from the gate, is kept as saved.
        config.Bind("AirportGate", "Position", Vector3.zero, "").Value = new Vector3(0, 0, 10);
        Assert.True(gate.Placement(out Vector3 p, out Vector3 f));
        Assert.Equal(new Vector3(0, 0, 25.2f), p);
        Assert.Equal(Vector3.back, f);
        config.Bind("AirportGate", "Position", Vector3.zero, "").Value = new Vector3(1, 0, 26);
        Assert.True(gate.Placement(out p, out _));
        Assert.Equal(new Vector3(1, 0, 26), p);
    }

    [Fact]
    public void CorruptCopiesAtZeroDisplacesMaskedPixelsAndHoldsStillWithReducedMotion()
    {
        int w = 512, h = 4;
        // Red is column / 2, which stays in 0..255 for 512 columns. A pixel drawn from another
        // column therefore shows up as a red difference.
        var source = Enumerable.Range(0, w * h).Select(i => new Color32((byte)(i % w / 2), 100, 50, 255)).ToArray();
        var mask = new bool[w * h];
        var output = new Color32[w * h];
        // At zero progress the output is an exact copy even with nothing masked.
        MirrorImage.Corrupt(source, output, mask, w, h, 0f, false, true);
        Assert.Equal(source, output);

        // At full progress row 3 swings two columns: pixel 10 samples column 12, which is masked,
        // so it is drawn as a revealed player pixel; without motion it stays a plain copy.
        int i = 3 * w + 10;
        mask[i + 2] = true;
        MirrorImage.Corrupt(source, output, mask, w, h, 1f, false);
        Assert.NotEqual(source[i], output[i]);
        // The neighbour at column 9 still matches its source.
        Assert.Equal(source[i - 1], output[i - 1]);
        MirrorImage.Corrupt(source, output, mask, w, h, 1f, true);
        Assert.Equal(source[i], output[i]);
        // The masked pixel at column 12 is itself altered even when motion is off.
        Assert.NotEqual(source[i + 2], output[i + 2]);
    }

    [Fact]
    public void CompositeBlendsTheApparitionOverAllButPlayersAndEmptyPixels()
    {
        var image = new[] { new Color32(0, 0, 0, 255), new Color32(0, 0, 0, 255), new Color32(0, 0, 0, 255) };
        var monster = new[] { new Color32(200, 200, 200, 255), new Color32(200, 200, 200, 0), new Color32(200, 200, 200, 255) };
        // At 0.1 strength every red channel stays 0.
        MirrorComposition.Composite(image, monster, new[] { false, false, true }, .1f);
        Assert.All(image, c => Assert.Equal(0, c.r));
        MirrorComposition.Composite(image, monster, new[] { false, false, true }, 1f);
        // With strength 1, 200 × 0.87 gives 174 over black.
        Assert.Equal(174, image[0].r); // 87% of the way
        // Pixel 1 has zero apparition alpha and pixel 2 is masked as a player, so both stay black.
        Assert.Equal(0, image[1].r);
        Assert.Equal(0, image[2].r);
    }

    [Fact]
    public void EnvelopeRisesAfterFourSecondsAndFadesOverTheLastSixteen()
    {
        // A start of 10 with 0 gives a 30 second event, while 36 with 90 gives 90.
        Assert.Equal(30f, EventEnvelope.Duration(10f, 0f));
        Assert.Equal(90f, EventEnvelope.Duration(36f, 90f));
        // With start 10 the level is 0 at 4 and full at 14. It then fades over the last sixteen
        // seconds, from 14 to 30, so 22 is the midpoint at 0.5 and 30 is back at 0.
        Assert.Equal(0f, EventEnvelope.Level(4f, 10f, 0f));
        Assert.Equal(1f, EventEnvelope.Level(14f, 10f, 0f), 3);
        Assert.Equal(.5f, EventEnvelope.Level(22f, 10f, 0f), 3);
        Assert.Equal(0f, EventEnvelope.Level(30f, 10f, 0f));
    }

    [Fact]
    public void OnlyTheHostRollsOnceNearTheGateAfterEightSeconds()
    {
        // The true case has the host, not yet rolled, a player near and eight seconds elapsed.
        // Each later case flips one of these, and 7.9 seconds fails.
        Assert.True(GateEscapePolicy.CanAttempt(true, false, true, 8f));
        Assert.False(GateEscapePolicy.CanAttempt(false, false, true, 8f));
        Assert.False(GateEscapePolicy.CanAttempt(true, true, true, 8f));
        Assert.False(GateEscapePolicy.CanAttempt(true, false, false, 8f));
        Assert.False(GateEscapePolicy.CanAttempt(true, false, true, 7.9f));
    }
}
