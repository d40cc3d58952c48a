/*
 * Runs scripted climbs on the simulated engine and checks what the stalker plug-in does to the
 * game's own Scoutmaster: claiming it, setting its pace, publishing and waiting out the head
 * start, choosing and chasing targets, relocating it when stuck or lost, rampaging, rushing, and
 * shutting down after an error. Each scenario writes config text through Climb, creates the
 * plug-in with Load, advances simulated time with Engine.Run or Engine.Step, and then inspects
 * positions, component fields, room custom properties, sent network events and log lines. The last
 * group of facts calls the pure policy types directly with chosen numbers, so each threshold is
 * checked on both sides of its boundary.
 */
using System;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace PeakStalker.Tests;

public class ClimbTests : World
{
    [Fact]
    public void BeforeTheUnlockTheNativeStalkerStaysIdleAndUnclaimed()
    {
        // locked: true leaves the room's unlock flag unset, which is the only difference from the
        // other scenarios.
        Scoutmaster native = Climb("", locked: true);
        Plugin plugin = Load();
        Vector3 start = native.transform.position;
        // Three seconds give the plug-in time to act if it were going to, so the unchanged target,
        // position and spawn flag show it left the game's stalker alone.
        Engine.Run(3f);
        Assert.Null(native.currentTarget);
        Assert.Equal(start, native.transform.position);
        Assert.True(native.preventSpawning);
        Assert.Null(plugin.Enemy);
    }

    [Fact]
    public void ClaimSetsPaceAndWaitsOutThePublishedHeadStartThenReleasesOnGameOver()
    {
        // The settings are appended after the migration markers that Climb writes, so this head
        // start survives the load unchanged.
        Scoutmaster native = Climb("[Pursuit]\nHeadStartSeconds = 5\n");
        Plugin plugin = Load();
        Vector3 start = native.transform.position;
        // Two seconds is inside the five-second head start, so the stalker is already claimed but
        // must not have moved yet.
        Engine.Run(2f);
        Assert.Same(native, plugin.Enemy);
        var movement = native.GetComponent<CharacterMovement>();
        // The restored values checked after game over are 10 and 1, so these figures are the
        // claimed pace, not the game's defaults.
        Assert.Equal(7.5f, movement.movementForce, 3);
        Assert.Equal(.55f, native.GetComponent<CharacterClimbing>().climbSpeed, 3);
        var room = PhotonNetwork.CurrentRoom.CustomProperties;
        // The head start is published as two room times, and only their difference is checked
        // against the configured 5 seconds.
        Assert.Equal(5.0, (double)room[BeachWarning.UntilKey] - (double)room[BeachWarning.StartKey], 3);
        Assert.Equal(start, native.transform.position);

        // Two plus four seconds passes the five-second head start, so the stalker should have left
        // its start.
        Engine.Run(4f);
        Assert.NotEqual(start, native.transform.position);
        Character.localCharacter.gameOver = true;
        // A little over a second after game over is enough for the release, which restores both
        // pace fields and clears Enemy.
        Engine.Run(1.1f);
        Assert.Null(plugin.Enemy);
        Assert.Equal(10f, movement.movementForce);
        Assert.Equal(1f, native.GetComponent<CharacterClimbing>().climbSpeed);
    }

    [Fact]
    public void PursuitRelocatesNearTheTargetChasesAndSkipsPlayersAtALitCampfire()
    {
        // The friend stands at the origin like the local scout, but it is not the local character.
        Character friend = Scenes.Player("Friend", Vector3.zero, false);
        Scoutmaster native = Climb("[Pursuit]\nHeadStartSeconds = 0\n", false, friend);
        Load();
        // With no head start, seven seconds cover the first relocation and the start of pursuit.
        Engine.Run(7f);
        Assert.Contains("Requested a terrain-checked recovery", Log);
        Assert.Contains("Stalker is pursuing", Log);
        // Exactly one event with this code, so the arrival cue is not sent again on later frames.
        Assert.Single(PhotonNetwork.Sent, e => e.Code == 191); // the arrival cue for guests
        Character scout = Character.localCharacter;
        Assert.Same(scout, native.currentTarget); // the nearer of the two, ties to the first
        float gap = Vector3.Distance(native.transform.position, scout.transform.position);
        // The relocation lands between 25 and 90 m from the target, well outside the 16 m used for
        // the campfire below.
        Assert.InRange(gap, 25f, 90f);
        Engine.Run(1f);
        Assert.True(Vector3.Distance(native.transform.position, scout.transform.position) < gap);

        // Held still, with the friend 16 m behind it at a lit campfire: the friend is skipped
        // until the fire goes out.
        native.GetComponent<CharacterMovement>().enabled = false;
        // The horizontal direction from the scout to the stalker, so the fire is placed on the
        // stalker's far side, 16 m from it.
        Vector3 behind = native.transform.position - scout.transform.position;
        behind.y = 0;
        // An Alpine fire is used because a Beach fire is never a ward (see the campfire facts
        // below).
        Campfire fire = Scenes.Fire(native.transform.position + behind.normalized * 16f, Segment.Alpine);
        friend.transform.position = fire.transform.position;
        // The friend is now much nearer than the scout, who is at least 25 m away, yet the scout
        // stays the target while the fire is lit.
        Engine.Run(1.5f);
        Assert.Same(scout, native.currentTarget);
        fire.Lit = false;
        Engine.Run(1.5f);
        Assert.Same(friend, native.currentTarget);
    }

    [Fact]
    public void RecoveryRelocatesStalledLostFallenAndVanishedStalkers()
    {
        // A 10 s stall delay and a 300 m emergency distance, so the steps below cross each limit
        // by a small margin.
        Scoutmaster native = Climb("[Pursuit]\nHeadStartSeconds = 0\n[Recovery]\nDelaySeconds = 10\nEmergencyDistance = 300\n");
        Plugin plugin = Load();
        Engine.Run(7f);
        // Counts relocations so far, so the stall check below can require exactly one more.
        int relocations = Logged("Requested a terrain-checked recovery");

        // Stuck out of sight for the delay.
        native.GetComponent<CharacterMovement>().enabled = false;
        // Movement is off, so the stalker cannot make progress from 60 m along the shore.
        native.transform.position = Scenes.Shore + new Vector3(60, 0, 0);
        // Eleven seconds is just past the 10 s delay, giving exactly one more terrain-checked
        // recovery.
        Engine.Run(11f);
        Assert.Equal(relocations + 1, Logged("Requested a terrain-checked recovery"));
        native.GetComponent<CharacterMovement>().enabled = true;

        // Far beyond the emergency distance, then fallen far below the lowest player.
        native.transform.position = Scenes.Shore + new Vector3(400, 0, 0);
        // 400 m is past the 300 m emergency distance, so one emergency recovery is requested on
        // the next frame.
        Engine.Run(1f);
        Assert.Equal(1, Logged("Requested emergency terrain recovery 45-65m from lowest player Scout"));
        Assert.InRange(Vector3.Distance(native.transform.position, Scenes.Shore), 40f, 66f);
        // The five-second wait comes before the drop, so the second emergency recovery starts from
        // a settled position.
        Engine.Run(5f);
        // A 130 m drop below the lowest player gives the second emergency recovery, checked by the
        // running count.
        native.transform.position += Vector3.down * 130f;
        Engine.Run(1f);
        Assert.Equal(2, Logged("Requested emergency terrain recovery"));

        // A biome change opens the transition window; a stalker left under an unloaded biome is
        // detached and reactivated.
        new GameObject("MapHandler").AddComponent<MapHandler>().GoToSegment(Segment.Tropics);
        Assert.Contains("Biome changed", Log);
        var biome = new GameObject("Beach segment");
        // Parenting under an object that is then deactivated leaves the stalker inactive in the
        // hierarchy without disabling it directly.
        native.transform.SetParent(biome.transform, true);
        biome.SetActive(false);
        Engine.Run(1.1f);
        Assert.True(native.gameObject.activeInHierarchy);
        Assert.Contains("Reactivated stalker left in unloaded biome hierarchy", Log);

        // Vanished with the biome: a replacement 200 m below the lowest player after 5 seconds.
        PhotonNetwork.Destroy(native.gameObject);
        // Four seconds after the stalker is destroyed there is still no replacement, because the
        // replacement waits five seconds.
        Engine.Run(4f);
        Assert.Empty(UnityEngine.Object.FindObjectsByType<Scoutmaster>(FindObjectsSortMode.None));
        // 4 + 2.1 s passes the five-second wait, so exactly one replacement exists.
        Engine.Run(2.1f);
        Scoutmaster replacement = Assert.Single(UnityEngine.Object.FindObjectsByType<Scoutmaster>(FindObjectsSortMode.None));
        // The first instantiation data entry marks the object as a replacement made by the
        // plug-in.
        Assert.Equal("local.peak.stalker.recovered.v1.0.2", replacement.GetComponent<PhotonView>().InstantiationData[0]);
        Assert.Contains("created one room-owned replacement", Log);
        Engine.Run(1f);
        // One more second lets the plug-in claim the replacement as its Enemy.
        Assert.Same(replacement, plugin.Enemy);
    }

    [Fact]
    public void PaceRampagesOnTheTestKeySuperRampagesWithShiftAndRushesWhenFar()
    {
        // A trigger of 80 m means the 120 m offset below starts a rush and the 50 m offset ends
        // it.
        Scoutmaster native = Climb("[Pursuit]\nHeadStartSeconds = 0\n[Rush]\nTriggerDistance = 80\n");
        Load();
        Engine.Run(7f);
        var movement = native.GetComponent<CharacterMovement>();
        // F7 with LeftShift held starts the super rampage rather than the plain one.
        Input.Press(KeyCode.F7, KeyCode.LeftShift);
        Engine.Step();
        Assert.Contains("Super rampage started for 8 seconds.", Log);
        // The room property holds the room time at which the super rampage ends, so it is ahead of
        // the clock while it runs.
        Assert.True((double)PhotonNetwork.CurrentRoom.CustomProperties[HauntedSession.SuperKey] > PhotonNetwork.Time);
        Assert.Contains(PhotonNetwork.Sent, e => e.Code == 189);
        Engine.Run(2f);
        // The pace eases toward its target, so after two seconds it is only checked to be above
        // 25, not at 37.
        Assert.True(movement.movementForce > 25f); // easing toward 20 x 1.85
        // Nine seconds in all passes the eight-second super rampage, so its end time is now behind
        // the room clock.
        Engine.Run(7f);
        Assert.True((double)PhotonNetwork.CurrentRoom.CustomProperties[HauntedSession.SuperKey] < PhotonNetwork.Time);

        // The test key is refused during the cooldown that follows.
        Input.Press(KeyCode.F7);
        Engine.Step();
        // "ampage" matches both "Rampage started" and "Super rampage started", so a count still at
        // one shows the second press started nothing.
        Assert.Equal(1, Logged("ampage started"));

        // 120 m from the shore is past the 80 m trigger, so a rush starts and its event is sent.
        native.transform.position = Scenes.Shore + new Vector3(0, 0, 120);
        Engine.Run(1f);
        Assert.Contains("Catch-up rush started", Log);
        Assert.Contains(PhotonNetwork.Sent, e => e.Code == 192);
        // At 50 m the distance has dropped well inside the trigger, so the rush ends.
        native.transform.position = Scenes.Shore + new Vector3(0, 0, 50);
        Engine.Run(1f);
        Assert.Contains("Catch-up rush ended", Log);
    }

    [Fact]
    public void ClimbFailureDisablesThePluginRestoresTheStalkerAndRemovesEveryPatch()
    {
        Scoutmaster native = Climb("[Pursuit]\nHeadStartSeconds = 0\n");
        Load();
        Engine.Run(7f);
        // Chase throws on every frame for one second, which drives the plug-in's error handling.
        RunWhileChaseThrows(1f);
        Assert.Contains("Stalker disabled after an error", Log);
        Assert.Equal(10f, native.GetComponent<CharacterMovement>().movementForce);
        Assert.False(Harmony.HasAnyPatches("local.peak.stalker"));
        // Unity's bool conversion is false for a destroyed object, so this shows the stalker
        // itself survives the shutdown.
        Assert.True(native);
    }

    [Fact]
    public void RampageClockSchedulesRollsCooldownsAndDeferrals()
    {
        var clock = new RampageClock();
        // The first step only schedules the first roll one 45 s interval ahead: 0 + 45.
        Assert.False(clock.Step(0f, true, 45f, 1f, 12f, 20f, () => 0f)); // first step only schedules
        Assert.Equal(45f, clock.NextRoll);
        Assert.False(clock.Step(44f, true, 45f, 1f, 12f, 20f, () => 0f));
        // A roll of .9 fails against a .5 chance, so the next roll moves one interval on: 45 + 45
        // = 90.
        Assert.False(clock.Step(45f, true, 45f, .5f, 12f, 20f, () => .9f)); // failed roll waits an interval
        Assert.Equal(90f, clock.NextRoll);
        // A roll of .1 passes the .5 chance at 90, starting a 12 s rampage that lasts until 102.
        Assert.True(clock.Step(90f, true, 45f, .5f, 12f, 20f, () => .1f));
        Assert.True(clock.IsRampaging(101f));
        // At 110 the rampage ended at 102 and the 20 s cooldown runs until 122, so a manual
        // trigger is refused.
        Assert.False(clock.Trigger(110f, 12f, 20f, 45f)); // during the cooldown
        clock.DeferRoll(110f, 5f, 10f);
        // After the rampage at 90 the next roll sits at 90 + 12 + 20 + 45 = 167, later than 110 +
        // 5 + 10 = 125, so it is kept.
        Assert.Equal(167f, clock.NextRoll); // already later than 110 + 5 + 10
        clock.DeferRoll(200f, 30f, 45f);
        // Here the deferral is later, so the next roll moves to 200 + 30 + 45 = 275.
        Assert.Equal(275f, clock.NextRoll);
        // Stepping with the second argument false clears the schedule to 0 and reports no rampage.
        Assert.False(clock.Step(300f, false, 45f, 1f, 12f, 20f, () => 0f));
        Assert.Equal(0f, clock.NextRoll);

        // A plain rampage scales the base pace: 10 × 1.15 = 11.5, and the last multiplier is not
        // applied.
        Assert.Equal(11.5f, RampageClock.Speed(10f, 20f, 1.15f, true, false, 1.3f), 3);
        Assert.Equal(10f, RampageClock.Speed(10f, 8f, 1.15f, true, false, 1f)); // the boost never passes the sprint cap
        // A super rampage takes the cap times the last multiplier: 20 × 1.3 = 26.
        Assert.Equal(26f, RampageClock.Speed(10f, 20f, 1.15f, false, true, 1.3f), 3);
    }

    [Fact]
    public void RushHasHysteresisAndResetsOnBadDistances()
    {
        var rush = new RushPhase();
        // 76 m is below the 60 m trigger plus the start margin the comment names, so no rush
        // starts.
        Assert.False(rush.Step(true, 76f, 60f)); // never starts at 76 or closer
        // Step returns true only on the step that starts a rush: 151 is past the 150 trigger.
        Assert.True(rush.Step(true, 151f, 150f));
        // At 100 the rush stays active but Step returns false, since it did not start on this
        // step.
        Assert.False(rush.Step(true, 100f, 150f));
        Assert.True(rush.Active);
        // 75 m ends the rush.
        rush.Step(true, 75f, 150f);
        Assert.False(rush.Active);
        rush.Step(true, 200f, 150f);
        // A NaN distance ends an active rush.
        rush.Step(true, float.NaN, 150f);
        Assert.False(rush.Active);
        rush.Step(true, 200f, 150f);
        // Passing false as the first argument ends an active rush even at 200 m.
        rush.Step(false, 200f, 150f);
        Assert.False(rush.Active);
    }

    [Fact]
    public void SwitchAndRecoverFollowTheirThresholds()
    {
        // A nearer candidate, 7.9 against 10, wins when the lock time (third argument) is 0.
        Assert.True(PursuitPolicy.Switch(10f, 7.9f, 0f, 1f, false, 0f, 1f));
        Assert.False(PursuitPolicy.Switch(10f, 7.9f, 5f, 1f, false, 0f, 1f)); // locked
        // With the fifth argument true and the sixth above the seventh, a candidate up to 12.5
        // still wins over 10, but 12.6 does not.
        Assert.True(PursuitPolicy.Switch(10f, 12.5f, 0f, 1f, true, .3f, .2f));
        Assert.False(PursuitPolicy.Switch(10f, 12.6f, 0f, 1f, true, .3f, .2f));
        // When the seventh argument (.5) is above the sixth (.3), even the nearer 9 is refused.
        Assert.False(PursuitPolicy.Switch(10f, 9f, 0f, 1f, true, .3f, .5f));

        // 200 − 80 = 120 seconds without progress meets the 120 delay; with 16 against the 15
        // limit and both flags false, recovery is allowed.
        Assert.True(PursuitPolicy.Recover(200f, 0f, 80f, 120f, 16f, 300f, false, false));
        Assert.False(PursuitPolicy.Recover(200f, 0f, 81f, 120f, 16f, 300f, false, false)); // progress too recent
        Assert.False(PursuitPolicy.Recover(200f, 0f, 80f, 120f, 15f, 300f, false, false));
        Assert.False(PursuitPolicy.Recover(200f, 0f, 80f, 120f, 16f, 300f, true, false));
        Assert.False(PursuitPolicy.Recover(200f, 0f, 80f, 120f, 16f, 300f, false, true));
    }

    [Fact]
    public void EmergencyRecoveryNeedsExtremeDistanceAFallOrALooserLimitInTransition()
    {
        // 601 is past the 600 limit, and on the next line a 121 fall alone is enough.
        Assert.True(EmergencyRecoveryPolicy.Needed(true, 601f, 0f, false, true, 10f, 0f, 600f));
        Assert.True(EmergencyRecoveryPolicy.Needed(true, 50f, 121f, false, true, 10f, 0f, 600f));
        // A retry time of 11 is still ahead of the current 10, so nothing is requested yet.
        Assert.False(EmergencyRecoveryPolicy.Needed(true, 601f, 0f, false, false, 10f, 11f, 600f)); // before the retry
        Assert.False(EmergencyRecoveryPolicy.Needed(false, 601f, 0f, false, false, 10f, 0f, 600f));
        // An infinite distance is not treated as extreme, even with a 200 fall.
        Assert.False(EmergencyRecoveryPolicy.Needed(true, float.PositiveInfinity, 200f, false, false, 10f, 0f, 600f));
        // In transition a looser limit applies: 101 distance or a 41 fall is already enough.
        Assert.True(EmergencyRecoveryPolicy.Needed(true, 101f, 0f, true, false, 10f, 0f, 600f));
        Assert.True(EmergencyRecoveryPolicy.Needed(true, 50f, 41f, true, false, 10f, 0f, 600f));
        // 101 and 41 together give no recovery when the fifth argument is true in transition, or
        // when outside transition.
        Assert.False(EmergencyRecoveryPolicy.Needed(true, 101f, 41f, true, true, 10f, 0f, 600f));
        Assert.False(EmergencyRecoveryPolicy.Needed(true, 101f, 41f, false, false, 10f, 0f, 600f));
    }

    [Fact]
    public void CampfireWardSkipsTheBeachFireKeepsToItsCylinderAndDetoursForward()
    {
        Scenes.Fire(Vector3.zero, Segment.Beach);
        Scenes.Fire(new Vector3(100, 0, 0), Segment.Alpine);
        var ward = new CampfireWard();
        // The Beach fire at the origin is ignored, so even its centre is not protected.
        Assert.False(ward.Protects(Vector3.zero, 12f));
        // Around the Alpine fire the ward is a 12 m cylinder: 7.9 m up is inside, 8 m up and 12 m
        // out are not.
        Assert.True(ward.Protects(new Vector3(110, 7.9f, 0), 12f));
        Assert.False(ward.Protects(new Vector3(110, 8f, 0), 12f));
        Assert.False(ward.Protects(new Vector3(112, 0, 0), 12f));

        // Passing west of the fire from south to north, the detour steps further west and north.
        Assert.True(ward.Steer(new Vector3(95, 0, -20), new Vector3(95, 0, 20), 12f, out Vector3 goal));
        // Out from the fire (-0.243, 0, -0.970) by 2, sideways (-0.970, 0, 0.243) by 6.
        Assert.Equal(88.69f, goal.x, 2);
        Assert.Equal(-20.49f, goal.z, 2);
        // Inside the margin, the goal is straight out from the fire at radius + 3.
        Assert.True(ward.Steer(new Vector3(105, 2, 0), new Vector3(200, 0, 0), 12f, out goal));
        // From 5 m out the goal is pushed along +x to radius 12 + 3 = 15, and the start height of
        // 2 is kept.
        Assert.Equal(new Vector3(115, 2, 0), goal);
        // A path 50 m from the fire never nears the ward, so no detour is given.
        Assert.False(ward.Steer(new Vector3(50, 0, -20), new Vector3(50, 0, 20), 12f, out goal));
    }

    [Fact]
    public void SessionClearsOnEnteringTheAirportAsMasterAndANewMasterAdoptsTheRoomFlag()
    {
        PhotonNetwork.JoinRoom("run");
        Character scout = Scenes.Player("Scout", Vector3.zero, true);
        PhotonNetwork.CurrentRoom.CustomProperties["peakStalker.mirrorUnlocked.v8"] = true;
        HauntedSession.Refresh();
        // As a guest, Refresh only reads the room flag.
        Assert.True(HauntedSession.Unlocked); // a guest reads the room
        PhotonNetwork.SetMasterClient(PhotonNetwork.LocalActorNr);
        HauntedSession.Refresh();
        Assert.True(HauntedSession.Unlocked); // adopted on becoming master
        scout.inAirport = true;
        HauntedSession.Refresh();
        Assert.False(HauntedSession.Unlocked);
        // Entering the airport as master clears the local state and also writes false back into
        // the room.
        Assert.Equal(false, PhotonNetwork.CurrentRoom.CustomProperties["peakStalker.mirrorUnlocked.v8"]);
    }
}
