/*
 * Checks what players see and hear from the stalker plug-in: the head-start countdown, the opening
 * recording, the host's heartbeat and shader distortion, the events a guest accepts from the
 * master, the replacement model on the ragdoll, the super-rampage colour grade, and the fading of
 * the game's fear music. Scene facts load the plug-in on a run built by Climb and sample GUI
 * draws, audio sources, materials and logs as simulated time passes. The rest call the countdown
 * clock, the room deadline and the audio reader directly, with the reader fed malformed streams
 * through a temporary Harmony prefix.
 */
using System;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace PeakStalker.Tests;

public class PresentationTests : World
{
    /// <summary>
    /// Single throws when no source or more than one source has that clip name, so a missing or
    /// duplicated source fails the fact.
    /// </summary>
    static AudioSource Source(string clip) => UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Single(s => s.clip && s.clip.name == clip);

    [Fact]
    public void CountdownShowsTheSecondsLeftThenTheEndForFourSeconds()
    {
        Climb("[Pursuit]\nHeadStartSeconds = 5\n");
        Load();
        Engine.Run(1f);
        Assert.Contains("IT FOLLOWED YOU.", GUI.Drawn);
        // The seconds shown are rounded up, as CountdownClockRoundsUpClampsAndFades shows.
        Assert.Contains("You have 5 seconds to run before it starts chasing.", GUI.Drawn);
        Engine.Run(5f);
        Assert.Contains("YOUR HEAD START IS OVER.", GUI.Drawn);
        Engine.Run(4f);
        // The end message stays for four seconds, after which nothing is drawn.
        Assert.Empty(GUI.Drawn);
    }

    [Fact]
    public void CountdownStaysHiddenWhenTurnedOff()
    {
        Climb("[Pursuit]\nHeadStartSeconds = 5\n[Warnings]\nBeachCountdown = false\n");
        Load();
        Engine.Run(1f);
        Assert.Empty(GUI.Drawn);
    }

    [Fact]
    public void OpeningRecordingPlaysOnceAndDrivesTheNearestMouthUntilItEnds()
    {
        // A 20 s head start keeps the stalker from moving while the recording plays.
        Climb("[Pursuit]\nHeadStartSeconds = 20\n");
        var mouth = new GameObject("BingBong").AddComponent<BingBongMouth>();
        mouth.transform.position = Scenes.Shore + new Vector3(0, 0, 5);
        mouth.audioSource = mouth.gameObject.AddComponent<AudioSource>();
        mouth.animator = mouth.gameObject.AddComponent<Animator>();
        // The preset offset must come back once the recording ends, which shows the plug-in
        // restored the mouth.
        mouth.timeOffset = 7f;
        Load();
        Engine.Run(.3f);
        AudioSource voice = Source("Supplied Bing Bong opening line");
        Assert.True(voice.isPlaying);
        Assert.True(mouth.canPlay);
        Assert.InRange(mouth.timeOffset, 0f, .3f);
        Engine.Run(1f);
        Assert.False(voice.isPlaying);
        Assert.False(mouth.canPlay);
        Assert.Equal(7f, mouth.timeOffset);
        Engine.Run(3f);
        // Three more seconds pass after the recording ends, and the start line is still logged
        // once, so it does not replay.
        Assert.Equal(1, Logged("Bing Bong opening recording started"));
    }

    [Fact]
    public void HostAtmosphereRisesWithClosenessAndAnnouncesTheArrivalOnce()
    {
        Scoutmaster native = Climb("[Pursuit]\nHeadStartSeconds = 0\n");
        Load();
        Engine.Run(8f);
        Assert.Equal(1, Logged("arrival cue played"));
        AudioSource heart = Source("Supplied heartbeat ambience");
        Assert.True(heart.isPlaying);
        Assert.True(heart.volume > 0f);
        // The material is read from a private static field by reflection, since the effect shows
        // only in its _Strength value.
        var mat = (Material)typeof(Scoutmaster).GetField("mat", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        Assert.True(mat.GetFloat(Shader.PropertyToID("_Strength")) > 0f);

        native.GetComponent<CharacterMovement>().enabled = false;
        // At 70 m with movement off the stalker stays far away, so the atmosphere should drop to
        // nothing.
        native.transform.position = Scenes.Shore + new Vector3(0, 0, 70);
        Engine.Run(6f);
        Assert.Equal(0f, mat.GetFloat(Shader.PropertyToID("_Strength")));
        Assert.False(heart.isPlaying);
        Assert.Equal(1, Logged("arrival cue played"));
    }

    [Fact]
    public void GuestAdoptsANearStalkerAndPlaysOnlyTheMastersEvents()
    {
        Scoutmaster native = Climb("[Pursuit]\nHeadStartSeconds = 0\n");
        native.transform.position = Scenes.Shore + new Vector3(0, 0, 30);
        // Another actor is made master, so this client runs as a guest.
        PhotonNetwork.SetMasterClient(PhotonNetwork.LocalActorNr + 1);
        Load();
        Engine.Run(3f);
        Assert.Same(Character.localCharacter, native.currentTarget); // the game's own chase
        Assert.True(Source("Supplied heartbeat ambience").isPlaying);
        Assert.DoesNotContain("arrival cue played", Log);

        int master = PhotonNetwork.CurrentRoom.MasterClientId, view = native.GetComponent<PhotonView>().ViewID;
        // None of these three is accepted: the first is from a non-master sender, the second
        // carries a different tag, and the rampage's end time of 5 is not ahead of the room clock.
        PhotonNetwork.Deliver(new EventData { Code = 191, Sender = master + 1, CustomData = new object[] { "local.peak.stalker.v4", view } });
        PhotonNetwork.Deliver(new EventData { Code = 191, Sender = master, CustomData = new object[] { "local.peak.stalker.v3", view } });
        PhotonNetwork.Deliver(new EventData { Code = 189, Sender = master, CustomData = new object[] { "local.peak.stalker.rampage.v6", view, 5f } });
        Engine.Run(.5f);
        Assert.DoesNotContain("arrival cue played", Log);
        Assert.False(Source("Supplied rampage scream").isPlaying);

        // The master's event with the v4 tag and an end time five seconds ahead of the room clock
        // is accepted.
        PhotonNetwork.Deliver(new EventData { Code = 191, Sender = master, CustomData = new object[] { "local.peak.stalker.v4", view } });
        PhotonNetwork.Deliver(new EventData { Code = 189, Sender = master, CustomData = new object[] { "local.peak.stalker.rampage.v6", view, PhotonNetwork.Time + 5 } });
        Engine.Run(.5f);
        Assert.Contains("arrival cue played", Log);
        Assert.True(Source("Supplied rampage scream").isPlaying);
    }

    [Fact]
    public void ModelFollowsTheRagdollAndDetachesWhenAPartGoes()
    {
        Scoutmaster native = Climb("[Pursuit]\nHeadStartSeconds = 30\n");
        Load();
        Engine.Run(1.1f);
        Assert.True(native.GetComponent<StalkerVisual>());
        Assert.Contains("Mimic v4 sculpt attached", Log);
        Transform root = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Single(t => t.name == "PeakStalker_Mimic_v4");
        var skin = root.GetComponentsInChildren<SkinnedMeshRenderer>().Single();
        Assert.IsType<Texture2D>(skin.sharedMaterials[0].mainTexture);
        // The grey of .5 brightened by 1.35 gives .675.
        Assert.Equal(.675f, skin.sharedMaterials[0].color.r, 3); // grey .5 brightened by 1.35
        Renderer original = native.GetComponentsInChildren<SkinnedMeshRenderer>().Single(r => r.name == "Body");
        Assert.True(original.forceRenderingOff);

        native.transform.position += new Vector3(3, 0, 0);
        Engine.Step();
        // After one step the model root sits exactly on the ragdoll's hip.
        Assert.Equal(native.GetComponent<CharacterRagdoll>().partDict[BodypartType.Hip].transform.position, root.position);

        // Removing the head leaves the rig incomplete, so the model is removed and the game's body
        // is drawn again.
        UnityEngine.Object.Destroy(native.GetComponent<CharacterRagdoll>().partDict[BodypartType.Head].gameObject);
        Engine.Step();
        Assert.False(root);
        Assert.False(original.forceRenderingOff);
        Assert.Contains("Mimic rig detached safely", Log);
    }

    [Fact]
    public void OriginalModelStaysWhenTheDistortedHumanoidIsOff()
    {
        // With the model off the stalker is still claimed but gets no StalkerVisual.
        Scoutmaster native = Climb("[Pursuit]\nHeadStartSeconds = 30\n[Appearance]\nDistortedHumanoid = false\n");
        Plugin plugin = Load();
        Engine.Run(1.1f);
        Assert.Same(native, plugin.Enemy);
        Assert.Null(native.GetComponent<StalkerVisual>());
    }

    [Fact]
    public void SuperRampageTintRisesWhileTheRoomTimeIsAheadAndGoesAfter()
    {
        Climb("[Pursuit]\nHeadStartSeconds = 300\n");
        Load();
        Engine.Step();
        // The super-rampage end time is set three seconds ahead of the room clock.
        PhotonNetwork.CurrentRoom.CustomProperties[HauntedSession.SuperKey] = PhotonNetwork.Time + 3;
        Engine.Run(1f);
        Volume grade = Assert.Single(UnityEngine.Object.FindObjectsByType<Volume>(FindObjectsSortMode.None));
        Assert.Equal(.5f, grade.weight, 1);
        GUIManager.instance = new GameObject("GUIManager").AddComponent<GUIManager>();
        GUIManager.instance.photosensitivity = true;
        Engine.Run(1f);
        // With photosensitivity on, the weight drops from .5 to .3.
        Assert.Equal(.3f, grade.weight, 3);
        Engine.Run(2f);
        // Two more seconds pass the end time, and the Volume is destroyed, so Unity's bool check
        // is false.
        Assert.False(grade);
    }

    [Fact]
    public void NativeFearMusicFadesWhileTheStalkerIsActiveAndComesBackAfter()
    {
        Climb("[Pursuit]\nHeadStartSeconds = 300\n").transform.position = Scenes.Shore + new Vector3(0, 0, 20);
        var loader = Load();
        var ambience = new GameObject("Ambience").AddComponent<MyresAmbience>();
        ambience.fearMusic = ambience.gameObject.AddComponent<AudioSource>();
        ambience.fearMusic.volume = .8f;
        Engine.Run(1f);
        // Fading at 1 per 2.5 s: .8 − 1/2.5 = .4 after one second.
        Assert.Equal(.4f, ambience.fearMusic.volume, 1); // fading at 1 per 2.5 s; the game would hold .8 at 20 m
        Engine.Run(2f);
        Assert.Equal(0f, ambience.fearMusic.volume);
        UnityEngine.Object.Destroy(loader.gameObject);
        // Destroying the plug-in's object restores the .8 volume at once.
        Assert.Equal(.8f, ambience.fearMusic.volume);
    }

    [Fact]
    public void CountdownClockRoundsUpClampsAndFades()
    {
        // The first argument is the end and the second the current time: 104.2 − 100 = 4.2 rounds
        // up to 5; a past end gives 0; 900 is clamped to 600.
        Assert.Equal(5, BeachWarningClock.Remaining(104.2, 100));
        Assert.Equal(0, BeachWarningClock.Remaining(90, 100));
        Assert.Equal(600, BeachWarningClock.Remaining(1000, 100));
        Assert.Equal(0f, BeachWarningClock.Fade(10, 20, 9.9));
        // These points fit a rise over 0.8 s from the start at 10 and a fall over the last two of
        // the four seconds after the end at 20.
        Assert.Equal(.5f, BeachWarningClock.Fade(10, 20, 10.4), 3);
        Assert.Equal(1f, BeachWarningClock.Fade(10, 20, 21));
        Assert.Equal(.5f, BeachWarningClock.Fade(10, 20, 23), 3);
        Assert.Equal(0f, BeachWarningClock.Fade(10, 20, 24));
    }

    [Fact]
    public void AnExistingValidDeadlineWinsOverANewOne()
    {
        PhotonNetwork.CreateRoom("run");
        var room = PhotonNetwork.CurrentRoom.CustomProperties;
        room[BeachWarning.StartKey] = PhotonNetwork.Time - 10;
        room[BeachWarning.UntilKey] = PhotonNetwork.Time + 60;
        // A deadline that ends after its start is kept, and the 70 s argument is ignored.
        Assert.Equal(PhotonNetwork.Time + 60, BeachWarning.GetOrPublish(70f));
        room[BeachWarning.UntilKey] = PhotonNetwork.Time - 20; // ends before it starts
        // An end before the start is invalid, so a new deadline 70 s ahead is published and
        // written back to the room.
        Assert.Equal(PhotonNetwork.Time + 70, BeachWarning.GetOrPublish(70f));
        Assert.Equal(PhotonNetwork.Time + 70, (double)room[BeachWarning.UntilKey]);
    }

    // Malformed recordings, served in place of resources named PeakStalker.Bad*.pcm.
    static bool Serve(string name, ref System.IO.Stream __result)
    {
        // As a Harmony prefix, returning true lets the real resource lookup run for every other
        // name.
        if (!name.StartsWith("PeakStalker.Bad")) return true;
        var data = new System.IO.MemoryStream();
        var w = new System.IO.BinaryWriter(data);
        // Every stream starts with the same int; a name with "Header" gets 44100 instead of 22050,
        // a name with "Length" gets 0 instead of 1, and one 16-bit zero sample follows.
        w.Write(0x41534450); w.Write(name.Contains("Header") ? 44100 : 22050); w.Write(1); w.Write(name.Contains("Length") ? 0 : 1); w.Write((short)0);
        data.Position = 0;
        __result = data;
        // Returning false skips the real lookup, so the caller gets the stream in __result.
        return false;
    }

    [Fact]
    public void RecordingsWithABadHeaderLengthOrNameThrowAndTheArrivalFadesToSilence()
    {
        // Read is private and static, so it is found and called by reflection.
        var read = typeof(Plugin).Assembly.GetType("PeakStalker.HorrorAudio").GetMethod("Read", BindingFlags.NonPublic | BindingFlags.Static);
        // Invoke wraps the thrown exception, so the inner message is the one Read raised.
        string Failure(string name) => Assert.Throws<TargetInvocationException>(() => read.Invoke(null, new object[] { name })).InnerException.Message;
        var resources = new HarmonyLib.Harmony("tests.resources");
        try
        {
            // Patches GetManifestResourceStream on the runtime type of the plug-in's assembly,
            // where the lookup actually runs.
            resources.Patch(typeof(Plugin).Assembly.GetType().GetMethod("GetManifestResourceStream", new[] { typeof(string) }),
                new HarmonyLib.HarmonyMethod(typeof(PresentationTests), nameof(Serve)));
            Assert.Equal("Invalid supplied audio header", Failure("BadHeader"));
            Assert.Equal("Invalid audio length", Failure("BadLength"));
            // A name with neither word yields a well-formed stream with one sample.
            Assert.Single((float[])read.Invoke(null, new object[] { "BadNothing" }));
        }
        finally { resources.UnpatchAll("tests.resources"); }
        // Outside the patch the name is looked up for real and is missing.
        Assert.Equal("Missing supplied audio: Nothing", Failure("Nothing"));
        float[] arrival = HorrorAudio.Arrival();
        Assert.Equal(HorrorAudio.Scream().Length, arrival.Length);
        // The arrival is as long as the scream and ends at zero, so it stops in silence.
        Assert.Equal(0f, arrival[^1]);
    }
}
