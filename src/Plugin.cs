/*
 * Turns the game's Scoutmaster enemy into a host-driven stalker that follows players after a head
 * start. Awake binds and migrates the settings, adds helper components and applies the Harmony
 * patches. Update runs once a second on every client: it tags the airport enemy and attaches the
 * custom visual. On the master client it also claims a Scoutmaster, rescales that enemy's movement
 * and climbing, and sets its wake time. Tick drives each pursuit step by choosing a target,
 * handling placement, fire wards and recovery, and setting pace through UpdatePace before calling
 * the enemy's own private methods. Release restores the saved movement values and clears pursuit
 * state, and Fail either drops an airport pursuit or disables the plugin and removes its patches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using PhotonHashtable = ExitGames.Client.Photon.Hashtable;
using UnityEngine.Rendering.Universal;
namespace PeakStalker {
/// <summary>
/// Single live instance: Awake stores it in Instance and OnDestroy clears it, so the static helpers
/// below return false when no plugin exists.
/// </summary>
[BepInPlugin("local.peak.stalker", "Peak Stalker", Version)]
public sealed class Plugin : BaseUnityPlugin {
    /// <summary>
    /// Also used in the BepInPlugin attribute and the load log. The replacement-spawn tag in Update
    /// repeats the same number as a literal.
    /// </summary>
    internal const string Version = "1.0.2";
    internal static Plugin Instance;
    private ConfigEntry<bool> enabledSetting, recovery, useStalkerModel;
    private bool visualFailed;
    private HauntedEffects atmosphere;
    private HauntedMirror airportMirror;
    private ConfigEntry<float> grace, walkSpeed, climbSpeed, recoveryDelay, maxDistance;
    /// <summary>
    /// nextCheck limits Update's work to once per second. wakeAt is when the head start ends.
    /// nextTargetCheck limits ChooseTarget to once per second. lastProgress and progressPosition
    /// record when the body last moved more than 2 m, and lastRecovery is the time of the last
    /// relocation.
    /// </summary>
    private float nextCheck, wakeAt, nextTargetCheck, lastProgress, lastRecovery;
    private Vector3 progressPosition;
    /// <summary>
    /// placed becomes true once the body is within 90 m of its target. failed stops all further
    /// work. claimedThisRun allows a replacement spawn only after a climb-run enemy has been
    /// claimed. emergencySpawn makes relocation anchor on the lowest player until the first
    /// placement.
    /// </summary>
    private bool placed, failed, claimedThisRun, emergencySpawn;
    /// <summary>
    /// Captured from the claimed body before it is rescaled, so Release can write them back.
    /// </summary>
    private float originalMovementForce, originalClimbSpeed, originalDrag;
    private ConfigEntry<float> emergencyDistance;
    private ConfigEntry<bool> matchPlayerWalk;
    private ConfigEntry<float> playerWalkFraction;
    private CharacterMovement movement;
    private CharacterClimbing climbing;
    /// <summary>
    /// A negative value means no missing-enemy timer is running.
    /// </summary>
    private float missingEnemySince = -1f;
    private ConfigEntry<float> unseenBoost, rampageInterval, rampageChance, rampageDuration, rampageSprint, rampageCooldown;
    private ConfigEntry<KeyCode> rampageTest;
    private readonly RushPhase rushPhase = new RushPhase();
    private readonly RampageClock rampageClock = new RampageClock();
    /// <summary>
    /// normalForce is the stalking baseline after rescaling at claim time. sprintForce is the local
    /// player's force times its sprint multiplier. nextSightCheck limits UpdatePace's scans to
    /// every 0.5 s.
    /// </summary>
    private float normalForce, sprintForce, nextSightCheck;
    private bool unseen;
    /// <summary>
    /// A negative value means the enemy was seen on the last scan. Otherwise it holds the time it
    /// first went unseen.
    /// </summary>
    private float unseenSince = -1f;
    private ConfigEntry<float> fireRadius, switchInterval, switchChance;
    private ConfigEntry<float> rushDistance;
    private ConfigEntry<float> superChance, superDuration, superSprint;
    private ConfigEntry<bool> rushEnabled;
    private readonly CampfireWard fireWard = new CampfireWard();
    /// <summary>
    /// targetLockedUntil blocks switches for 5 s after each change. nextSwitchRoll is the earliest
    /// time of the next random switch roll.
    /// </summary>
    private float targetLockedUntil, nextSwitchRoll;
    private bool superRampage;
    /// <summary>
    /// True only around this class's own Teleport calls, so PermitTeleport lets the controlled
    /// enemy teleport just then.
    /// </summary>
    private bool relocating;
    /// <summary>
    /// Enemy is the Scoutmaster currently claimed. AirportEnemy is the one tagged with the airport
    /// instantiation string.
    /// </summary>
    internal Scoutmaster Enemy, AirportEnemy;
    private bool airportPursuit;
    private Character body, target;
    private Harmony harmony;
    /// <summary>
    /// The private Scoutmaster methods are bound once by AccessTools into typed delegates. Each
    /// signature must match exactly, or CreateDelegate throws when this class is first initialised.
    /// </summary>
    private static readonly Action<Scoutmaster, Vector3, float> WalkTowards =
        (Action<Scoutmaster, Vector3, float>)Delegate.CreateDelegate(typeof(Action<Scoutmaster, Vector3, float>),
            AccessTools.Method(typeof(Scoutmaster), "WalkTowards"));
    private static readonly Func<Scoutmaster, bool> AnyoneSees =
        (Func<Scoutmaster, bool>)Delegate.CreateDelegate(typeof(Func<Scoutmaster, bool>),
            AccessTools.Method(typeof(Scoutmaster), "AnyoneCanSeeMe"));
    private static readonly Func<Scoutmaster, Character, bool> CanSee =
        (Func<Scoutmaster, Character, bool>)Delegate.CreateDelegate(typeof(Func<Scoutmaster, Character, bool>),
            AccessTools.Method(typeof(Scoutmaster), "CanSeeTarget"));
    private static readonly Action<Scoutmaster> ResetInput = Bind("ResetInput");
    private static readonly Action<Scoutmaster> CalcVars = Bind("CalcVars");
    private static readonly Action<Scoutmaster> DoVisuals = Bind("DoVisuals");
    private static readonly Action<Scoutmaster> Chase = Bind("Chase");
    private static readonly Action<Scoutmaster, Character, float> SetTarget =
        (Action<Scoutmaster, Character, float>)Delegate.CreateDelegate(typeof(Action<Scoutmaster, Character, float>),
            AccessTools.Method(typeof(Scoutmaster), "SetCurrentTarget"));
    private static readonly Action<Scoutmaster, Character, float, float, float> Teleport =
        (Action<Scoutmaster, Character, float, float, float>)Delegate.CreateDelegate(typeof(Action<Scoutmaster, Character, float, float, float>),
            AccessTools.Method(typeof(Scoutmaster), "Teleport"));
    /// <summary>
    /// Reflection handles to private Scoutmaster fields. GetValue returns a boxed object, hence the
    /// float cast where chillForSeconds is read.
    /// </summary>
    private static readonly FieldInfo SeenTimer = AccessTools.Field(typeof(Scoutmaster), "sinceSeenTarget");
    private static readonly FieldInfo TeleportTimer = AccessTools.Field(typeof(Scoutmaster), "tpCounter");
    private static readonly FieldInfo Chill = AccessTools.Field(typeof(Scoutmaster), "chillForSeconds");
    private static readonly FieldInfo ForcedUntil = AccessTools.Field(typeof(Scoutmaster), "targetForcedUntil");
    private static readonly FieldInfo EnemyCharacter = AccessTools.Field(typeof(Scoutmaster), "character");

    /// <summary>
    /// Shared binder for the parameterless Scoutmaster methods.
    /// </summary>
    private static Action<Scoutmaster> Bind(string name) {
        return (Action<Scoutmaster>)Delegate.CreateDelegate(typeof(Action<Scoutmaster>),
            AccessTools.Method(typeof(Scoutmaster), name));
    }

    /// <summary>
    /// Binds every setting, then runs three migration blocks in order. Each block is guarded by its
    /// own stored flag, so it runs at most once per config file.
    /// </summary>
    private void Awake() {
        Instance = this;
        enabledSetting = Config.Bind("General", "Enabled", true, "Enable the stalker. Restart the game after changing settings.");
        useStalkerModel = Config.Bind("Appearance", "DistortedHumanoid", true, "Replace the Scoutmaster's visible model with a thin, distorted humanoid. Each player needs this mod to see the model. Restart after changes.");
        grace = Config.Bind("Pursuit", "HeadStartSeconds", 70f, new ConfigDescription("Head start when entering a run.", new AcceptableValueRange<float>(0f, 600f)));
        emergencyDistance = Config.Bind("Recovery", "EmergencyDistance", 600f, new ConfigDescription("Extreme separation from every living player triggers terrain-checked relocation 45-65m from the lowest player; also rescues a stalker falling below the mountain.", new AcceptableValueRange<float>(300f, 1500f)));
        rushEnabled = Config.Bind("Rush", "Enabled", true, "Catch up at super-rampage speed when far from every living player; ends within 75 metres of any living player. Climb runs only.");
        rushDistance = Config.Bind("Rush", "TriggerDistance", 150f, new ConfigDescription("Distance from the nearest living player required to enter rush. Exit stays at 75 metres.", new AcceptableValueRange<float>(80f, 600f)));
        walkSpeed = Config.Bind("Pursuit", "WalkSpeedMultiplier", 0.45f, new ConfigDescription("Multiplier for the Scoutmaster's movement force. Used when player speed matching is disabled.", new AcceptableValueRange<float>(0.1f, 1f)));
        climbSpeed = Config.Bind("Pursuit", "ClimbSpeedMultiplier", 0.55f, new ConfigDescription("Multiplier for its climbing speed.", new AcceptableValueRange<float>(0.1f, 1f)));
        matchPlayerWalk = Config.Bind("Pursuit", "MatchPlayerWalkSpeed", true, "Use player walking movement force and drag as the baseline; overrides old WalkSpeedMultiplier.");
        playerWalkFraction = Config.Bind("Pursuit", "PlayerWalkSpeedFraction", 0.75f, new ConfigDescription("Target fraction of player walking movement on level ground. V8 reduces saved values by ten percent once. Terrain/physics can vary.", new AcceptableValueRange<float>(0.1f, 1f)));
        unseenBoost = Config.Bind("Pursuit", "OutOfSightMultiplier", 1.15f, new ConfigDescription("15% faster after every living player is hidden from the stalker for 1.5 seconds. Climb runs only.", new AcceptableValueRange<float>(1f, 1.4f)));
        rampageInterval = Config.Bind("Rampage", "RollIntervalSeconds", 45f, new ConfigDescription("Host checks this often during active climb pursuit.", new AcceptableValueRange<float>(15f, 300f)));
        rampageChance = Config.Bind("Rampage", "Chance", 0.65f, new ConfigDescription("Chance per roll; .65 means 65 percent.", new AcceptableValueRange<float>(0f, 1f)));
        rampageDuration = Config.Bind("Rampage", "DurationSeconds", 12f, new ConfigDescription("Time before returning smoothly to stalking speed.", new AcceptableValueRange<float>(3f, 30f)));
        rampageSprint = Config.Bind("Rampage", "PlayerSprintFraction", 1.3f, new ConfigDescription("Approximate fraction of player sprint on level ground, using sprint movement force and matching drag.", new AcceptableValueRange<float>(0.75f, 2.5f)));
        rampageCooldown = Config.Bind("Rampage", "CooldownSeconds", 20f, new ConfigDescription("Recovery after rampage ends, before the 45-second chance timer starts again.", new AcceptableValueRange<float>(0f, 300f)));
        ConfigEntry<int> balanceRevision = Config.Bind("Rampage", "BalanceRevision", 0, "Internal one-time upgrade marker for v6.1 balance settings.");
        // A fresh config starts with all three flags unset, so every block runs in sequence and
        // later blocks overwrite earlier ones. The sprint fraction ends at 1.3, the cooldown at 20
        // and the recovery delay at 120.
        if (balanceRevision.Value < 1) {
            rampageChance.Value = 0.65f;
            rampageSprint.Value = 1.1f;
            rampageCooldown.Value = 30f;
            balanceRevision.Value = 1;
            Config.Save();
        }
        rampageTest = Config.Bind("Rampage", "TestKey", KeyCode.F7, "Host-only test: trigger a rampage during active climb pursuit.");
        recovery = Config.Bind("Recovery", "Enabled", true, "Use the game's hidden, terrain-checked relocation if the stalker is stuck or far behind.");
        recoveryDelay = Config.Bind("Recovery", "DelaySeconds", 120f, new ConfigDescription("Unseen stall time and minimum recovery interval. Normal separation does not relocate the stalker; emergency distance/fall recovery is separate.", new AcceptableValueRange<float>(10f, 300f)));
        maxDistance = Config.Bind("Recovery", "MaxDistance", 300f, "Legacy setting retained for compatibility; use Recovery.EmergencyDistance for extreme separation.");
        fireRadius = Config.Bind("Campfires", "FearRadius", 12f, new ConfigDescription("Radius around lit campfires, excluding the starting beach fire. Applies even during rampages.", new AcceptableValueRange<float>(5f, 25f)));
        switchInterval = Config.Bind("Pursuit", "TargetSwitchSeconds", 10f, new ConfigDescription("Interval between chance rolls for similarly close targets.", new AcceptableValueRange<float>(3f, 60f)));
        switchChance = Config.Bind("Pursuit", "TargetSwitchChance", 0.3f, new ConfigDescription("Chance to switch to a nearby alternative; clearly closer players are favored automatically.", new AcceptableValueRange<float>(0f, 1f)));
        superChance = Config.Bind("SuperRampage", "Chance", 0.05f, new ConfigDescription("Chance within each successful rampage. Five percent is about 3.25 percent per ordinary chance roll.", new AcceptableValueRange<float>(0f, 1f)));
        superDuration = Config.Bind("SuperRampage", "DurationSeconds", 8f, new ConfigDescription("Length of the rare sprint burst and red tint.", new AcceptableValueRange<float>(3f, 20f)));
        superSprint = Config.Bind("SuperRampage", "PlayerSprintFraction", 1.85f, new ConfigDescription("Approximate super-rampage sprint force ratio.", new AcceptableValueRange<float>(1.3f, 3f)));
        ConfigEntry<bool> v8Balance = Config.Bind("General", "V8BalanceApplied", false, "Internal v8 balance migration.");
        // Multiplies fresh values too. The default walk fraction 0.75 becomes 0.675 here and
        // 0.64125 after the final block.
        if (!v8Balance.Value) {
            // Preserve existing intent, but fix the earlier 10% overshoot once.
            playerWalkFraction.Value *= 0.9f;
            walkSpeed.Value *= 0.9f;
            rampageSprint.Value = 1.3f;
            recoveryDelay.Value = 120f;
            v8Balance.Value = true;
            Config.Save();
        }
        // Added before the Enabled check, so the menu label appears even when the stalker is off.
        gameObject.AddComponent<MenuVersionLabel>().Initialize(Config);
        ConfigEntry<bool> finalBalance = Config.Bind("General", "FinalBalanceApplied", false, "Internal one-time final release balance migration.");
        if (!finalBalance.Value) {
            grace.Value = 70f;
            playerWalkFraction.Value *= 0.95f;
            walkSpeed.Value *= 0.95f;
            rampageCooldown.Value = 20f;
            finalBalance.Value = true;
            Config.Save();
        }
        // When disabled, nothing is patched. Update still calls HauntedSession.Refresh each frame,
        // then exits at its own enabled check.
        if (!enabledSetting.Value) return;
        // Atmosphere, mirror and menu failures are each caught and only logged. Any other failure
        // here, patching included, goes to Fail, which marks the plugin failed and unpatches it.
        try {
            try {
                atmosphere = gameObject.AddComponent<HauntedEffects>();
                atmosphere.Initialize(Config);
            } catch (Exception atmosphereFailure) {
                // Removes the half-initialised component and nulls the field, so the later if
                // (atmosphere) checks skip it.
                if (atmosphere) Destroy(atmosphere);
                atmosphere = null;
                Logger.LogWarning("Atmosphere could not initialize; pursuit remains enabled. " + atmosphereFailure);
            }
            try {
                airportMirror = gameObject.AddComponent<HauntedMirror>();
                airportMirror.Initialize(Config, Logger);
            } catch (Exception mirrorFailure) {
                if (airportMirror) Destroy(airportMirror);
                airportMirror = null;
                Logger.LogWarning("Airport mirror could not initialize; pursuit unaffected. " + mirrorFailure);
            }
            try {
                MainMenuHaunting menu = gameObject.AddComponent<MainMenuHaunting>();
                menu.Initialize(Config);
            } catch (Exception menuFailure) {
                Logger.LogWarning("Menu effect unavailable; pursuit unaffected. " + menuFailure);
            }
            // The same id as the plugin GUID. UnpatchSelf in Fail and OnDestroy removes only the
            // patches made under this id.
            harmony = new Harmony("local.peak.stalker");
            gameObject.AddComponent<SuperRampageEffects>();
            gameObject.AddComponent<BingBongIntro>().Initialize(Config);
            gameObject.AddComponent<BeachWarning>().Initialize(Config);
            // Applies every Harmony-attributed patch class in this assembly.
            harmony.PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo("Peak Stalker " + Version + " loaded. Mirror freeze unlocks this run; host controls pursuit.");
        } catch (Exception ex) { Fail(ex); }
    }

    /// <summary>
    /// Refresh runs every frame, even when failed or disabled. Everything after the check runs at
    /// most once per second.
    /// </summary>
    private void Update() {
        HauntedSession.Refresh();
        if (failed || !enabledSetting.Value || Time.time < nextCheck) return;
        nextCheck = Time.time + 1f;
        // An airport enemy is recognised by the first entry of its Photon instantiation data. This
        // loop only ever sets AirportEnemy. It is cleared by EndAirportPursuit and Fail.
        foreach (Scoutmaster airport in UnityEngine.Object.FindObjectsByType<Scoutmaster>(FindObjectsSortMode.None)) {
            if (!airport) continue;
            PhotonView airportView = airport.GetComponent<PhotonView>();
            if (airportView && airportView.InstantiationData != null && airportView.InstantiationData.Length > 0 &&
                airportView.InstantiationData[0] as string == "local.peak.stalker.airport") AirportEnemy = airport;
        }

        // After one exception visualFailed stays true, so the custom model is never retried in
        // this session.
        if (useStalkerModel.Value && !visualFailed) {
            try {
                foreach (Scoutmaster scout in UnityEngine.Object.FindObjectsByType<Scoutmaster>(FindObjectsSortMode.None)) {
                    if (!scout) continue;
                    PhotonView view = scout.GetComponent<PhotonView>();
                    if (view && view.InstantiationData != null && view.InstantiationData.Length > 0 &&
                        view.InstantiationData[0] as string == "local.peak.stalker.airport") AirportEnemy = scout;
                    // Before the session unlocks, only the airport enemy gets the custom visual.
                    if (!HauntedSession.Unlocked && scout != AirportEnemy) continue;
                    // Skips scouts that already carry a visual, so each one gets a single
                    // StalkerVisual.
                    if (scout.GetComponent<StalkerVisual>()) continue;
                    Character found = scout.GetComponent<Character>();
                    if (Ready(found)) {
                        StalkerVisual visual = scout.gameObject.AddComponent<StalkerVisual>();
                        visual.Initialize(found, Logger);
                    }
                }
            } catch (Exception appearanceFailure) {
                visualFailed = true;
                Logger.LogError("Custom appearance could not load. Pursuit continues with the original model. " + appearanceFailure);
            }
        }

        try {
            Character local = Character.localCharacter;
            // A client that is not in a room or not master releases everything each second. A
            // claimed enemy is therefore dropped when the host role moves elsewhere.
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || !local) { Release(); return; }
            // An unready local rig keeps the current state without releasing it.
            if (!Ready(local)) return;
            // The && binds first, so this reads as (in airport without a tagged enemy) or game
            // over. Either case resets the run bookkeeping, and no replacement spawn is allowed
            // until a new climb claim.
            if (local.inAirport && !AirportEnemy || local.gameOver) { Release(); claimedThisRun = false; emergencySpawn = false; missingEnemySince = -1f; return; }
            if (!local.inAirport && !HauntedSession.Unlocked) { Release(); return; }
            // Claim sequence: this runs only while no enemy is held, and it releases first so no
            // stale rescaling survives.
            if (!Enemy) {
                Release();
                Scoutmaster claimed;
                if (local.inAirport) {
                    claimed = AirportEnemy;
                    if (!claimed) return;
                } else {
                    claimed = null;
                    // Takes the first live Scoutmaster that is neither gate-trapped nor the
                    // airport enemy.
                    foreach (Scoutmaster live in UnityEngine.Object.FindObjectsByType<Scoutmaster>(FindObjectsSortMode.None)) {
                        if (live && !NativeGateActor.Trapped(live) && live != AirportEnemy) { claimed = live; break; }
                    }
                    // A replacement needs an earlier claim in this run and 5 s of continuous
                    // absence. For example, absence first seen at t=100 starts the timer, and the
                    // t=105 check spawns. The spawn is a room object 200 m below the lowest valid
                    // player, tagged in its instantiation data.
                    if (!claimed) {
                        if (!claimedThisRun) return;
                        if (missingEnemySince < 0f) { missingEnemySince = Time.time; return; }
                        if (Time.time - missingEnemySince < 5f) return;
                        Character support = LowestPlayer();
                        if (!support) return;
                        GameObject recreated = PhotonNetwork.InstantiateRoomObject("Character_Scoutmaster", support.Center + Vector3.down * 200f, Quaternion.identity, 0, new object[] { "local.peak.stalker.recovered.v1.0.2" });
                        claimed = recreated.GetComponent<Scoutmaster>();
                        emergencySpawn = true;
                        missingEnemySince = -1f;
                        Logger.LogWarning("Native stalker disappeared after biome unloading; created one room-owned replacement.");
                        if (!claimed) return;
                    }
                }
                Character character = claimed.GetComponent<Character>();
                // The Character component must be the one held in the Scoutmaster's private
                // character field. Otherwise the claim is retried next second.
                if (!Ready(character) || character != (Character)EnemyCharacter.GetValue(claimed)) return;
                Enemy = claimed;
                airportPursuit = local.inAirport;
                if (!airportPursuit) claimedThisRun = true;
                missingEnemySince = -1f;
                body = character;
                movement = body.GetComponent<CharacterMovement>();
                climbing = body.GetComponent<CharacterClimbing>();
                // Originals are saved before any change. With matching on, for example, a player
                // force of 10 at fraction 0.64125 gives 6.4125, and the player's drag is copied so
                // both decelerate alike. With matching off, the enemy's own force is scaled by
                // WalkSpeedMultiplier.
                if (movement) {
                    originalMovementForce = movement.movementForce;
                    originalDrag = movement.drag;
                    CharacterMovement player = local.GetComponent<CharacterMovement>();
                    if (matchPlayerWalk.Value && player) {
                        movement.movementForce = player.movementForce * playerWalkFraction.Value;
                        movement.drag = player.drag;
                    } else movement.movementForce *= walkSpeed.Value;
                }
                normalForce = movement ? movement.movementForce : 0f;
                CharacterMovement localMove = local.GetComponent<CharacterMovement>();
                // For example, a force of 10 with a sprint multiplier of 2 gives 20. Multipliers
                // below 1 are clamped to 1, and without a local CharacterMovement the baseline is
                // used.
                sprintForce = localMove ? localMove.movementForce * Mathf.Max(1f, localMove.sprintMultiplier) : normalForce;
                if (climbing) { originalClimbSpeed = climbing.climbSpeed; climbing.climbSpeed *= climbSpeed.Value; }
                // The head start ends at a Photon network-time deadline, converted to a local
                // Time.time offset. A deadline of 500 at network time 460 wakes the enemy 40 s
                // from now. A deadline already passed clamps to now, and airport pursuit wakes at
                // once.
                wakeAt = airportPursuit ? Time.time : Time.time + Mathf.Max(0f, (float)(BeachWarning.GetOrPublish(grace.Value) - PhotonNetwork.Time));
                lastRecovery = Time.time;
                lastProgress = Time.time;
                progressPosition = body.Center;
                placed = false;
                // Clears any forced-target window and the current target, so pursuit starts with
                // no target until Tick chooses one after waking.
                ForcedUntil.SetValue(Enemy, 0f);
                SetTarget(Enemy, null, 0f);
                Logger.LogInfo("Claimed the existing Scoutmaster. Head start: " + grace.Value + " seconds.");
            }
            // Update also runs the safety check once a second after waking. A deactivated enemy is
            // first detached, keeping its world position, then reactivated, and a 30 s transition
            // window is opened for the emergency policy.
            if (Enemy && !airportPursuit && Ready(body) && Time.time >= wakeAt) {
                if (!Enemy.gameObject.activeInHierarchy) {
                    Enemy.transform.SetParent(null, true);
                    Enemy.gameObject.SetActive(true);
                    transitionUntil = Time.time + 30f;
                    Logger.LogWarning("Reactivated stalker left in unloaded biome hierarchy.");
                }
                CheckSafetyRecovery();
            }
        } catch (Exception ex) { Fail(ex); }
    }

    /// <summary>
    /// True while the plugin is active and either the session is unlocked, an airport enemy exists,
    /// or any gate actor is counted.
    /// </summary>
    internal static bool SilenceNativeAudio =>
        Instance && !Instance.failed && Instance.enabledSetting != null && Instance.enabledSetting.Value && (HauntedSession.Unlocked || Instance.AirportEnemy || NativeGateActor.Count > 0);
    /// <summary>
    /// True on a climb run before unlock for every scout except the airport enemy, judged from the
    /// local character.
    /// </summary>
    internal static bool Locked(Scoutmaster scout) {
        Character local = Character.localCharacter;
        return Instance && !Instance.failed && Instance.enabledSetting.Value && local && !local.inAirport && !HauntedSession.Unlocked && scout != Instance.AirportEnemy;
    }
    /// <summary>
    /// Host only. Each call clears the scout's input, its forced-target window and its target.
    /// </summary>
    internal static void HoldLocked(Scoutmaster scout) {
        if (!PhotonNetwork.IsMasterClient) return;
        ResetInput.Invoke(scout);
        ForcedUntil.SetValue(scout, 0f);
        if (scout.currentTarget) SetTarget(scout, null, 0f);
    }
    /// <summary>
    /// Trapped or locked scouts are refused. Scouts this plugin controls may teleport only while
    /// relocating is set, and all others keep their own behaviour.
    /// </summary>
    internal static bool PermitTeleport(Scoutmaster scout) {
        return !NativeGateActor.Trapped(scout) && !Locked(scout) && (!Controls(scout) || Instance && Instance.relocating);
    }
    /// <summary>
    /// Requires the plugin to be active, the scout to be Enemy or AirportEnemy, this client to be
    /// master and the scout's PhotonView to be owned here.
    /// </summary>
    internal static bool Controls(Scoutmaster enemy) {
        if (!Instance || Instance.failed || !Instance.enabledSetting.Value || (Instance.Enemy != enemy && Instance.AirportEnemy != enemy) || !PhotonNetwork.IsMasterClient) return false;
        PhotonView view = enemy.GetComponent<PhotonView>();
        return view && view.IsMine;
    }

    /// <summary>
    /// Accepts only ready, living, human, non-ghost players. Players in the airport count only
    /// during airport pursuit, so a climb pursuit ignores them.
    /// </summary>
    private static bool ValidTarget(Character c) {
        return Ready(c) && !c.isBot && !c.isScoutmaster && !c.isZombie && !c.IsGhost
            && !c.data.dead && !c.gameOver && (!c.inAirport || Instance && Instance.airportPursuit);
    }
    /// <summary>
    /// Guard used before touching any Character: data, input, afflictions and ragdoll must exist,
    /// with non-null torso and neck parts.
    /// </summary>
    private static bool Ready(Character c) {
        if (!c || c.data == null || !c.input || c.refs == null || !c.refs.afflictions || !c.refs.ragdoll) return false;
        Dictionary<BodypartType, Bodypart> parts = c.refs.ragdoll.partDict;
        return parts != null && parts.ContainsKey(BodypartType.Torso) && parts[BodypartType.Torso] != null
            && parts.ContainsKey(BodypartType.Neck) && parts[BodypartType.Neck] != null;
    }
    /// <summary>
    /// Fire-protected players are skipped only while some valid player stands outside the ward. If
    /// everyone sits at fires, the nearest overall is still picked, and Tick's Steer check then
    /// holds the enemy back.
    /// </summary>
    private void ChooseTarget() {
        var live = new List<Character>();
        bool hasAlternative = false;
        foreach (Character c in UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None)) {
            if (ValidTarget(c)) { live.Add(c); if (airportPursuit || !fireWard.Protects(c.Center, fireRadius.Value)) hasAlternative = true; }
        }
        Character nearest = null;
        float nearestDistance = float.PositiveInfinity;
        foreach (Character c in live) {
            if (hasAlternative && !airportPursuit && fireWard.Protects(c.Center, fireRadius.Value)) continue;
            float distance = Vector3.Distance(c.Center, body.Center);
            if (distance < nearestDistance) { nearestDistance = distance; nearest = c; }
        }
        // The roll timer advances whenever it is due, even if no roll follows.
        bool rollDue = Time.time >= nextSwitchRoll;
        if (rollDue) nextSwitchRoll = Time.time + switchInterval.Value;
        Character selected = target;
        // An invalid target, or one that has become fire-protected while others are not, is
        // replaced by the nearest outright.
        if (!ValidTarget(target) || hasAlternative && !airportPursuit && fireWard.Protects(target.Center, fireRadius.Value)) selected = nearest;
        else if (nearest && nearest != target) {
            float current = Vector3.Distance(target.Center, body.Center);
            if (PursuitPolicy.Switch(current, nearestDistance, targetLockedUntil, Time.time, false,
                switchChance.Value, 1f)) selected = nearest;
        }
        // Random switch among players within 125% of the current distance, weighted by inverse
        // squared distance, with squares below 1 clamped to 1. With the target at 20 m and others
        // at 10 m and 24 m, the weights 0.01 and about 0.00174 pick the 10 m player about 85% of
        // the time once the chance roll passes.
        if (selected == target && ValidTarget(target) && rollDue && Time.time >= targetLockedUntil) {
            float currentDistance = Vector3.Distance(target.Center, body.Center);
            float weight = 0f;
            foreach (Character c in live) {
                if (c == target || !airportPursuit && fireWard.Protects(c.Center, fireRadius.Value)) continue;
                float distance = Vector3.Distance(c.Center, body.Center);
                if (distance <= currentDistance * 1.25f) weight += 1f / Mathf.Max(1f, (c.Center - body.Center).sqrMagnitude);
            }
            if (weight > 0f && UnityEngine.Random.value < switchChance.Value) {
                // Walks the weights with the same filters and order used to sum them, so the roll
                // stays within the total.
                float roll = UnityEngine.Random.value * weight;
                foreach (Character c in live) {
                    if (c == target || !airportPursuit && fireWard.Protects(c.Center, fireRadius.Value)) continue;
                    float distance = Vector3.Distance(c.Center, body.Center);
                    if (distance > currentDistance * 1.25f) continue;
                    roll -= 1f / Mathf.Max(1f, (c.Center - body.Center).sqrMagnitude);
                    if (roll <= 0f) { selected = c; break; }
                }
            }
        }
        // Every change locks the target for 5 s and pushes the next roll a full interval away.
        if (selected != target) {
            target = selected;
            targetLockedUntil = Time.time + 5f;
            nextSwitchRoll = Time.time + switchInterval.Value;
        }
    }

    internal static bool RigReady(Character c) { return Ready(c); }
    /// <summary>
    /// Per-step pursuit. The order is reset input, wait out the head start, retarget, handle
    /// placement, fire hold and recovery, pace, visuals, and then chase or hold.
    /// </summary>
    internal void Tick() {
        try {
            if (!Ready(body) || !Ready(Character.localCharacter)) return;
            // Same precedence as in Update: (airport without airport pursuit) or game over.
            if (Character.localCharacter.inAirport && !airportPursuit || Character.localCharacter.gameOver) { Release(); return; }
            // Input is cleared every step, so only inputs set later in this step take effect.
            ResetInput(Enemy);
            if (Time.time < wakeAt) { DoVisuals(Enemy); return; }

            if (Time.time >= nextTargetCheck || !ValidTarget(target)) {
                nextTargetCheck = Time.time + 1f;
                ChooseTarget();
                // The native target is replaced only when it differs, and the forced window is
                // cleared first.
                if (Enemy.currentTarget != target) { ForcedUntil.SetValue(Enemy, 0f); SetTarget(Enemy, target, 0f); }
            }
            // With no valid target, rampage, rush and unseen state all reset and the force returns
            // to the baseline.
            if (!ValidTarget(target)) {
                rampageClock.Reset();
                rushPhase.Reset();
                unseen = false;
                unseenSince = -1f;
                if (movement) movement.movementForce = normalForce;
                DoVisuals(Enemy);
                return;
            }
            CheckSafetyRecovery();

            float distance = Vector3.Distance(body.Center, target.Center);
            // Until placed, a target over 90 m away triggers a relocation at most every 5 s,
            // unless a climb target is fire-protected. placed uses the distance measured before
            // the teleport, so it is re-measured on the next step.
            if (!placed) {
                if (distance > 90f && Time.time - lastRecovery >= 5f) {
                    if (airportPursuit || !fireWard.Protects(target.Center, fireRadius.Value)) Relocate();
                }
                placed = distance <= 90f;
                if (!placed) { DoVisuals(Enemy); return; }
                // The first placement clears emergencySpawn, so later relocations anchor on the
                // target, and it restarts the stall timer before the one-time arrival cue.
                emergencySpawn = false;
                lastProgress = Time.time;
                progressPosition = body.Center;
                if (atmosphere) {
                    try { atmosphere.BroadcastSpawn(Enemy); }
                    catch (Exception atmosphereFailure) { Logger.LogWarning("Arrival cue failed; pursuit continues. " + atmosphereFailure); }
                }
                Logger.LogInfo("Stalker is pursuing " + target.characterName + ".");
            }

            // Only movement beyond 2 m from the last recorded point (square 4) counts as progress.
            if ((body.Center - progressPosition).sqrMagnitude > 4f) {
                progressPosition = body.Center;
                lastProgress = Time.time;
            }
            // Only the held flag is used here. The safe position is recomputed below when needed.
            bool held = !airportPursuit && fireWard.Steer(body.Center, target.Center, fireRadius.Value, out _);
            // Climb-only stall recovery, decided by PursuitPolicy from the stall, distance,
            // visibility and fire-hold state.
            if (!airportPursuit && recovery.Value && PursuitPolicy.Recover(Time.time, lastRecovery, lastProgress, recoveryDelay.Value, distance, maxDistance.Value, AnyoneSees(Enemy), held)) Relocate();

            CalcVars(Enemy);
            UpdatePace();
            DoVisuals(Enemy);
            // While held, the stall timer is refreshed so waiting at a fire never counts as stuck.
            // The enemy drops off climbs and walks only when the safe point is more than 0.5 m
            // away (square 0.25).
            if (held) {
                lastProgress = Time.time;
                fireWard.Steer(body.Center, target.Center, fireRadius.Value, out Vector3 safePosition);
                if (body.data.isClimbing && climbing) climbing.StopClimbing();
                Vector3 away = safePosition - body.Center;
                if (away.sqrMagnitude > 0.25f) WalkTowards(Enemy, safePosition, 1f);
                body.input.sprintIsPressed = false;
            } else {
                // These values are forced each step before Chase.
                SeenTimer.SetValue(Enemy, 0f);
                float chill = (float)Chill.GetValue(Enemy);
                // While chillForSeconds is positive it counts down by frame time, and this step
                // returns before Chase.
                if (chill > 0f) { Chill.SetValue(Enemy, Mathf.Max(0f, chill - Time.deltaTime)); return; }
                Enemy.targetHasSeenMeCounter = Mathf.Max(Enemy.targetHasSeenMeCounter, 2f);
                Chase(Enemy);
                // Sprint input is cleared after Chase, so speed comes only from the movementForce
                // that UpdatePace sets.
                body.input.sprintIsPressed = false;
            }
        } catch (Exception ex) { Fail(ex); }
    }
    /// <summary>
    /// Climb-only pacing. Every 0.5 s it scans visibility and the nearest distance. unseen turns on
    /// after 1.5 s with no player visible, and rush steps from the nearest distance. Between scans
    /// the force eases toward its goal at max(normal, sprint) per second.
    /// </summary>
    private void UpdatePace() {
        if (airportPursuit || !movement) return;
        float now = Time.time;
        if (now >= nextSightCheck) {
            nextSightCheck = now + 0.5f;
            bool anyoneSees = false;
            float nearest = float.PositiveInfinity;
            foreach (Character c in UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None)) {
                if (!ValidTarget(c)) continue;
                nearest = Mathf.Min(nearest, Vector3.Distance(body.Center, c.Center));
                if (CanSee(Enemy, c)) anyoneSees = true;
            }
            if (anyoneSees) {
                unseenSince = -1f;
                unseen = false;
            } else {
                if (unseenSince < 0f) unseenSince = now;
                unseen = now - unseenSince >= 1.5f;
            }
            bool wasRushing = rushPhase.Active;
            // Step returns true only on the step where a rush starts, so the scream is sent once
            // per rush.
            if (rushPhase.Step(rushEnabled.Value, nearest, rushDistance.Value)) {
                Logger.LogInfo("Catch-up rush started; closest living player is " + nearest + " metres away.");
                if (atmosphere) {
                    try { atmosphere.BroadcastRush(Enemy); }
                    catch (Exception atmosphereFailure) { Logger.LogWarning("Rush scream failed; pursuit continues. " + atmosphereFailure); }
                }
            }
            if (wasRushing && !rushPhase.Active) {
                // A finished rush delays the next rampage roll by the cooldown.
                rampageClock.DeferRoll(now, rampageCooldown.Value, rampageInterval.Value);
                Logger.LogInfo("Catch-up rush ended; closest living player is " + nearest + " metres away.");
            }
        }

        if (rushPhase.Active) {
            // During a rush the rampage clock is not stepped. With sprint 20, a rampage fraction
            // of 1.3 and a super fraction of 1.85, the goal is 37.
            float speed = Mathf.Max(normalForce, sprintForce * Mathf.Max(rampageSprint.Value, superSprint.Value));
            movement.movementForce = Mathf.MoveTowards(movement.movementForce, speed, Mathf.Max(normalForce, sprintForce) * Time.deltaTime);
            return;
        }

        bool started = rampageClock.Step(now, true, rampageInterval.Value, rampageChance.Value,
            rampageDuration.Value, rampageCooldown.Value, () => UnityEngine.Random.value);
        bool forceSuper = false;
        // Host test key. Holding Shift as well forces a super rampage.
        if (Input.GetKeyDown(rampageTest.Value) && rampageClock.Trigger(now, rampageDuration.Value, rampageCooldown.Value, rampageInterval.Value)) {
            started = true;
            forceSuper = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        }
        if (started) {
            // A super rampage may arise from any started rampage, or is forced by the test key.
            superRampage = forceSuper || PursuitPolicy.Super(UnityEngine.Random.value, superChance.Value);
            float duration = superRampage ? superDuration.Value : rampageDuration.Value;
            // Overrides the clock's duration, so a super rampage ends on its own length.
            rampageClock.SetActiveDuration(now, duration, rampageCooldown.Value, rampageInterval.Value);
            // Publishes a network-time deadline for the super effects. 0 clears it.
            HauntedSession.SetSuper(superRampage ? PhotonNetwork.Time + duration : 0);
            Logger.LogInfo((superRampage ? "Super rampage" : "Rampage") + " started for " + duration + " seconds.");
            if (atmosphere) {
                try { atmosphere.BroadcastRampage(Enemy, duration); }
                catch (Exception atmosphereFailure) { Logger.LogWarning("Rampage warning failed; pursuit unaffected. " + atmosphereFailure); }
            }
        }
        float wanted = RampageClock.Speed(normalForce, sprintForce, unseenBoost.Value, unseen,
            rampageClock.IsRampaging(now), superRampage ? Mathf.Max(rampageSprint.Value, superSprint.Value) : rampageSprint.Value);
        // For example, with normal 6.4 and sprint 20 the rate is 20 per second, so reaching a goal
        // of 26 takes about one second.
        movement.movementForce = Mathf.MoveTowards(movement.movementForce, wanted, Mathf.Max(normalForce, sprintForce) * Time.deltaTime);
    }
    /// <summary>
    /// Lowest valid player by height, or null when none qualifies.
    /// </summary>
    private Character LowestPlayer() {
        Character lowest = null;
        foreach (Character c in UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None)) {
            if (ValidTarget(c) && (!lowest || c.Center.y < lowest.Center.y)) lowest = c;
        }
        return lowest;
    }
    /// <summary>
    /// Host only. Opens a 30 s transition window and delays the next safety check by 3 s while the
    /// biome loads.
    /// </summary>
    internal void BiomeChanged() {
        if (!PhotonNetwork.IsMasterClient) return;
        transitionUntil = Time.time + 30f;
        nextSafetyCheck = Time.time + 3f;
        Logger.LogInfo("Biome changed; checking stalker terrain safety after loading.");
    }

    /// <summary>
    /// nextSafetyCheck limits checks to every 0.5 s. retrySafetyAt spaces emergency teleports 5 s
    /// apart. transitionUntil marks the biome-change window.
    /// </summary>
    private float nextSafetyCheck, retrySafetyAt, transitionUntil;
    /// <summary>
    /// Shared by Update and Tick through one 0.5 s timer. below is positive when the enemy sits
    /// under the lowest player: a player at 300 and the enemy at 120 give 180. The decision itself
    /// is delegated to EmergencyRecoveryPolicy.
    /// </summary>
    private void CheckSafetyRecovery() {
        if (airportPursuit || !recovery.Value || Time.time < nextSafetyCheck) return;
        nextSafetyCheck = Time.time + 0.5f;
        Character player = null;
        float nearest = float.PositiveInfinity;
        foreach (Character c in UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None)) {
            if (!ValidTarget(c)) continue;
            nearest = Mathf.Min(nearest, Vector3.Distance(body.Center, c.Center));
            if (!player || c.Center.y < player.Center.y) player = c;
        }
        if (!player) return;
        float below = player.Center.y - body.Center.y;
        if (!EmergencyRecoveryPolicy.Needed(placed && HauntedSession.Unlocked, nearest, below,
            Time.time < transitionUntil, AnyoneSees(Enemy), Time.time, retrySafetyAt, emergencyDistance.Value)) return;
        // Set before teleporting, so a throwing teleport is not retried for 5 s.
        retrySafetyAt = Time.time + 5f;
        relocating = true;
        try {
            // The finally clears relocating even if Teleport throws. The exception then reaches
            // the caller's Fail.
            TeleportTimer.SetValue(Enemy, 6f);
            Teleport(Enemy, player, 45f, 65f, 25f);
        } finally { relocating = false; }
        lastRecovery = lastProgress = Time.time;
        progressPosition = body.Center;
        // Forces a new target choice on the next Tick.
        nextTargetCheck = 0f;
        Logger.LogInfo("Requested emergency terrain recovery 45-65m from lowest player " + player.characterName +
            "; nearest=" + nearest + ", below=" + below + ".");
    }
    /// <summary>
    /// Anchors on the target normally, with a 25-45 m range. After an emergency spawn it anchors on
    /// the lowest player at 45-65 m.
    /// </summary>
    private void Relocate() {
        relocating = true;
        try {
            TeleportTimer.SetValue(Enemy, 6f);
            // Active catch-up search continues only from the lowest living
            // player. Target-follow recovery remains necessary after capture.
            Character anchor = emergencySpawn ? LowestPlayer() : target;
            Teleport(Enemy, anchor, emergencySpawn ? 45f : 25f, emergencySpawn ? 65f : 45f, 25f);
        } finally { relocating = false; }
        lastRecovery = lastProgress = Time.time;
        progressPosition = body.Center;
        Logger.LogInfo("Requested a terrain-checked recovery 25-45m from the target, outside player view.");
    }
    /// <summary>
    /// Values are restored before the references are nulled. If nothing was claimed, movement is
    /// null and no saved zeros are written. The run flags, AirportEnemy and the missing-enemy timer
    /// are kept. The super deadline is cleared only for climb pursuit.
    /// </summary>
    private void Release() {
        if (Enemy && !airportPursuit) HauntedSession.SetSuper(0);
        if (movement) { movement.movementForce = originalMovementForce; movement.drag = originalDrag; }
        if (climbing) climbing.climbSpeed = originalClimbSpeed;
        Enemy = null; body = null; target = null; movement = null; climbing = null;
        placed = false; airportPursuit = false; rampageClock.Reset(); rushPhase.Reset(); unseen = false; unseenSince = -1f; nextSightCheck = 0f; superRampage = false;
        targetLockedUntil = nextSwitchRoll = 0f;
        fireWard.Reset();
        nextSafetyCheck = retrySafetyAt = 0f;
    }
    internal void BeginAirportPursuit(Scoutmaster enemy) {
        // nextCheck 0 lets the next Update run at once and claim the airport enemy.
        Release(); AirportEnemy = enemy; nextCheck = 0f;
    }
    internal bool FireProtected(Vector3 pos) {
        // Uses a margin 2 m wider than targeting: a radius of 12 checks 14.
        return !airportPursuit && fireWard.Protects(pos, fireRadius.Value + 2f);
    }
    internal void EndAirportPursuit() {
        if (airportPursuit) Release();
        AirportEnemy = null;
    }
    /// <summary>
    /// An airport failure is contained: the enemy is released and forgotten, its network object is
    /// destroyed if this client is host, and the plugin stays enabled. Any other failure disables
    /// the plugin for the session.
    /// </summary>
    private void Fail(Exception ex) {
        if (airportPursuit) {
            Scoutmaster scout = AirportEnemy;
            Release(); AirportEnemy = null;
            if (scout && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient) PhotonNetwork.Destroy(scout.gameObject);
            Logger.LogWarning("Airport pursuit failed and was removed; normal stalker remains available. " + ex);
            return;
        }
        failed = true;
        Release();
        if (harmony != null) harmony.UnpatchSelf();
        Logger.LogError("Stalker disabled after an error; native enemy behavior restored. " + ex);
    }
    /// <summary>
    /// Restores the claimed enemy, then the native proximity audio, then removes the patches.
    /// </summary>
    private void OnDestroy() { Release(); VanillaProximityAudio.Restore(); if (harmony != null) harmony.UnpatchSelf(); Instance = null; }
}
}
