/*
 * Stages a networked Scoutmaster behind an airport gate and, after a single host-side roll, can
 * let it break out into a pursuit. The host probes every half second for a gate spot, either a
 * saved config position or one found next to a basketball court, and spawns a room object that
 * carries the encounter timing in its instantiation data; other clients adopt that object by
 * reading the same data. The roll result travels through two room custom properties holding the
 * actor's ViewID, and each client reads them in Update to break through, hide the gate and start a
 * 70-second window. Restore undoes all of this and holds off new probes for 5 seconds.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace PeakStalker;

internal sealed class GateEncounter
{
    ConfigEntry<bool> enabled;
    ConfigEntry<float> escapeChance, triggerDistance;
    ConfigEntry<Vector3> position, facing;
    ConfigEntry<KeyCode> markKey;
    ConfigFile config;
    ManualLogSource log;
    GameObject actor, native, spawnAnchor;
    NativeGateActor staged;
    AudioSource voice;
    AudioClip scream;
    /// <summary>
    /// nextScream, nextProbe and quietUntil use Time.unscaledTime, while the encounter times below
    /// use PhotonNetwork.Time, so every client measures age and remaining time against the same
    /// shared clock.
    /// </summary>
    float nextScream, nextProbe, quietUntil;
    double encounterStarted, encounterUntil;
    /// <summary>
    /// attempted stops this client from staging or adopting again until Restore runs; escaped marks
    /// that the breakout has already happened here.
    /// </summary>
    bool attempted, plannedEscape, escaped, escapeAttempted;
    Vector3 eventPosition, eventFacing;
    Renderer gate;
    /// <summary>
    /// gateVisible and the collider states are saved by HideGate, so Restore can put back the
    /// gate's earlier states instead of forcing it on.
    /// </summary>
    bool gateVisible;
    Collider[] gateColliders;
    bool[] gateColliderStates;

    internal void Initialize(ConfigFile c, ManualLogSource logger)
    {
        config = c; log = logger;
        enabled = c.Bind("AirportGate", "Enabled", true,
            "The native stalker is always staged behind the gate; proximity can trigger breakout.");
        escapeChance = c.Bind("AirportGate", "EscapeChance", .5f,
            new ConfigDescription("Host roll per approach encounter.", new AcceptableValueRange<float>(0, 1)));
        triggerDistance = c.Bind("AirportGate", "TriggerDistance", 12f,
            new ConfigDescription("Any living airport player within this distance of the gate can trigger it.", new AcceptableValueRange<float>(3, 25)));
        position = c.Bind("AirportGate", "Position", Vector3.zero, "Optional stalker feet position; F10 sets it behind the gate.");
        facing = c.Bind("AirportGate", "Facing", Vector3.forward, "Direction the trapped stalker faces.");
        markKey = c.Bind("AirportGate", "PlacementKey", KeyCode.F10, "Aim at the gate and press F10 to calibrate.");
    }

    internal bool CheckPlacement()
    {
        if (!Input.GetKeyDown(markKey.Value) || !Camera.main) return false;
        Camera c = Camera.main;
        if (!Physics.Raycast(c.transform.position, c.transform.forward, out RaycastHit hit, 18f))
        { log.LogWarning("Gate placement: aim at the gate within 18m and press " + markKey.Value); return false; }
        // The direction is flattened to the horizontal, so the stalker stands beyond the aimed
        // surface on the far side from the camera rather than above or below it.
        Vector3 outward = hit.point - c.transform.position; outward.y = 0;
        if (outward.sqrMagnitude < .01f) return false; outward.Normalize();
        Vector3 p = hit.point + outward * 1.1f;
        // Casts 15 m down from 4 m above the point; a normal.y above .6 accepts only ground tilted
        // less than about 53 degrees, and otherwise the local character's height is used.
        if (Physics.Raycast(p + Vector3.up * 4f, Vector3.down, out RaycastHit ground, 15f) && ground.normal.y > .6f) p.y = ground.point.y;
        else p.y = Character.localCharacter.transform.position.y;
        // Runs before gate is replaced, so a previously hidden gate gets its saved states back.
        Restore();
        gate = hit.collider.GetComponent<Renderer>();
        position.Value = p; facing.Value = -outward; config.Save();
        // Clearing attempted lets the host stage again at the new spot on a later probe, once
        // Restore's 5-second quiet period has passed.
        DestroyActor(); attempted = false;
        log.LogInfo("Gate stalker location saved behind aimed gate: " + p);
        return true;
    }

    /// <summary>
    /// Host-only roll; an EscapeChance of 0 never succeeds.
    /// </summary>
    internal bool Roll() => UnityEngine.Random.value < escapeChance.Value;

    internal bool Placement(out Vector3 p, out Vector3 f)
    {
        p = position.Value; f = facing.Value;
        // A zero vector means no position has been saved.
        if (p != Vector3.zero)
        {
            if (!gate)
            {
                float bestDistance = float.MaxValue;
                foreach (MeshRenderer r in UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
                {
                    string rn = r.name.ToLowerInvariant();
                    float d2 = (r.bounds.ClosestPoint(p) - p).sqrMagnitude;
                    // 20.25 is 4.5 squared, so only gate or fence renderers within 4.5 m of the
                    // saved point and taller than .8 m qualify, and the nearest one wins.
                    if ((rn.Contains("gate") || rn.Contains("fence")) && d2 < bestDistance && d2 < 20.25f && r.bounds.size.y > .8f)
                    {
                        gate = r; bestDistance = d2;
                    }
                }
            }
            if (gate && Vector3.Distance(gate.bounds.ClosestPoint(p), p) <= 4.5f) return true;
            // A saved point that is not near a gate falls back to court-based discovery, and p and
            // f are overwritten with the discovered values.
            if (Locate(out p, out f)) { log.LogWarning("Saved gate position was away from a gate; using discovered basketball gate at " + p); return true; }
            return false;
        }
        return Locate(out p, out f);
    }

    internal void Begin(bool escape, Vector3 p, Vector3 f) { eventPosition = p; eventFacing = f; }

    internal void Update(float unused)
    {
        if (!enabled.Value || !PhotonNetwork.InRoom) return;
        if (!actor && !escaped)
        {
            foreach (Scoutmaster s in UnityEngine.Object.FindObjectsByType<Scoutmaster>(FindObjectsSortMode.None))
            {
                if (!NativeGateActor.Trapped(s)) continue;
                PhotonView pv = s.GetComponent<PhotonView>();
                object[] d = pv.InstantiationData;
                // Matches only the six-element array that Spawn sends, and only while its end time
                // is still ahead on the network clock.
                if (d.Length == 6 && d[1] is double started && d[2] is double until && d[3] is bool escape && until > PhotonNetwork.Time)
                {
                    encounterStarted = started; encounterUntil = until; plannedEscape = escape;
                    Adopt(s.gameObject);
                    attempted = true;
                    break;
                }
            }
        }
        if (!actor && !attempted && PhotonNetwork.IsMasterClient && Time.unscaledTime >= quietUntil && Time.unscaledTime >= nextProbe)
        {
            // Limits the host's search to one attempt every half second.
            nextProbe = Time.unscaledTime + .5f;
            if (Placement(out Vector3 p, out Vector3 f))
            {
                eventPosition = p; eventFacing = f; plannedEscape = false; escapeAttempted = false;
                // 36000 s is ten hours, so the staged actor stays until a breakout or Restore ends
                // it.
                encounterStarted = PhotonNetwork.Time; encounterUntil = encounterStarted + 36000;
                // Zeroing both properties keeps a ViewID left over from an earlier encounter from
                // matching the new actor.
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable
                {
                    ["peakStalker.gateBreak.v8.3"] = 0,
                    ["peakStalker.gateAttempt.v8.3"] = 0
                });
                attempted = true; Spawn();
            }
        }
        float age = (float)(PhotonNetwork.Time - encounterStarted);
        float remaining = (float)(encounterUntil - PhotonNetwork.Time);
        if (escaped && remaining <= 0f) { Restore(); return; }
        if (!actor)
        {
            // Runs on a client that has no actor, for example after its adopted actor was
            // destroyed at breakout: it learns of the escape from the room property once the
            // pursuing enemy exists.
            if (!escaped && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue("peakStalker.gateBreak.v8.3", out object roomBreak) && roomBreak is int roomBreakId && roomBreakId > 0 && Plugin.Instance && Plugin.Instance.AirportEnemy)
            { escaped = true; encounterUntil = PhotonNetwork.Time + 70.0; HideGate(); }
            return;
        }
        if (remaining <= 0f) { Restore(); return; }
        // Fades in over the first 2 s and out over the last 2 s. For example, at age 1 s with
        // plenty of time left, the clamp gives .5, SmoothStep gives .5 and the volume is .275.
        float act = Mathf.SmoothStep(0f, 1f, Mathf.Min(Mathf.Clamp01(age / 2f), Mathf.Clamp01(remaining / 2f)));
        if (staged && staged.Visual) staged.Visual.SetAirportFade(act);
        if (voice)
        {
            voice.volume = .55f * act;
            if (act > .3f && !voice.isPlaying && Time.unscaledTime >= nextScream)
            {
                voice.PlayOneShot(scream);
                // The next scream can start only after the clip ends plus 3 s.
                nextScream = Time.unscaledTime + scream.length + 3f;
            }
        }

        PhotonView av = actor.GetComponent<PhotonView>();
        // Seeing an attempt already recorded for this actor's ViewID blocks a second roll on this
        // client while that record stands.
        if (av && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue("peakStalker.gateAttempt.v8.3", out object attemptValue) && attemptValue is int attemptId && attemptId == av.ViewID) escapeAttempted = true;
        if (GateEscapePolicy.CanAttempt(PhotonNetwork.IsMasterClient, escapeAttempted, NearGate(actor.transform.position), age))
        {
            escapeAttempted = true;
            plannedEscape = Roll();
            // Both properties are written together; the break property gets the ViewID only on a
            // successful roll and is 0 otherwise.
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable
            {
                ["peakStalker.gateAttempt.v8.3"] = av.ViewID,
                ["peakStalker.gateBreak.v8.3"] = plannedEscape ? av.ViewID : 0
            });
        }
        bool breakout = av && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue("peakStalker.gateBreak.v8.3", out object breakValue) && breakValue is int breakId && breakId == av.ViewID;
        // The host also acts on its own plannedEscape without waiting for the property change to
        // come back.
        if (!escaped && (breakout || (PhotonNetwork.IsMasterClient && plannedEscape)))
            BreakThrough();
    }

    bool NearGate(Vector3 p)
    {
        foreach (Character c in UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None))
        {
            if (!Plugin.RigReady(c) || !c.inAirport || c.isBot || c.isScoutmaster || c.IsGhost || c.gameOver || c.data.dead) continue;
            // Distance is measured to the gate's bounds, or to the actor's position when no gate
            // is known.
            Vector3 g = gate ? gate.bounds.ClosestPoint(c.Center) : p;
            if (Vector3.Distance(c.Center, g) <= triggerDistance.Value) return true;
        }
        return false;
    }

    void Spawn()
    {
        Vector3 at = eventPosition;
        Vector3 forward = eventFacing;
        if (forward.sqrMagnitude < .01f) forward = Vector3.forward;
        // The anchor outlives the spawn: it serves as the character's spawnPoint and is moved by
        // BreakThrough to the pursuer's position.
        spawnAnchor = new GameObject("PeakStalker_GateSpawnAnchor");
        spawnAnchor.transform.position = at;
        spawnAnchor.transform.rotation = Quaternion.LookRotation(forward, Vector3.up);
        try
        {
            // The order of the data array must match how Update reads it on the other clients.
            GameObject g = PhotonNetwork.InstantiateRoomObject("Character_Scoutmaster", at, spawnAnchor.transform.rotation, 0,
                new object[] { NativeGateActor.Tag, encounterStarted, encounterUntil, plannedEscape, at, spawnAnchor.transform.rotation });
            Character c = g.GetComponent<Character>();
            if (c && c.data != null) c.data.spawnPoint = spawnAnchor.transform;
            Adopt(g);
            log.LogInfo("Native gate stalker staged continuously at " + at);
        }
        catch
        {
            // Clears partial state before the exception propagates.
            Restore();
            throw;
        }
    }
    void Adopt(GameObject instance)
    {
        actor = instance;
        staged = actor.GetComponent<NativeGateActor>();
        // An adopted instance may already carry the component; otherwise it is added and
        // initialized here.
        if (!staged) { staged = actor.AddComponent<NativeGateActor>(); staged.Initialize(log); }
        GameObject voiceObject = new GameObject("PeakStalker_GateVoice");
        voiceObject.transform.SetParent(actor.transform, false);
        voiceObject.transform.localPosition = new Vector3(0, 2.2f, 0);
        voice = voiceObject.AddComponent<AudioSource>();
        voice.playOnAwake = false;
        // Fully 3D sound that fades linearly to silence between 3 m and 50 m.
        voice.spatialBlend = 1f;
        voice.rolloffMode = AudioRolloffMode.Linear;
        voice.minDistance = 3f;
        voice.maxDistance = 50f;
        voice.dopplerLevel = 0f;
        voice.priority = 40;
        // Each adoption creates a fresh clip; DestroyActor releases it, or the next adoption
        // when the host destroyed the actor first.
        if (scream) UnityEngine.Object.Destroy(scream);
        scream = HorrorAudio.Clip(HorrorAudio.Gate(), "Supplied trapped fence monster");
        // The first scream waits at least 1 s after adoption.
        nextScream = Time.unscaledTime + 1f;
    }
    bool Locate(out Vector3 p, out Vector3 forward)
    {
        p = Vector3.zero; forward = Vector3.forward; Transform court = null; float bestDistance = float.MaxValue;
        Vector3 c = Character.localCharacter.Center;
        foreach (Transform t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
        {
            string n = t.name.ToLowerInvariant();
            if (!n.Contains("basket") && !n.Contains("hoop") && !n.Contains("court")) continue;
            float d = (t.position - c).sqrMagnitude;
            // 22500 is 150 squared, so courts farther than 150 m from the local character are
            // ignored.
            if (d < bestDistance && d < 22500f) { court = t; bestDistance = d; }
        }
        if (!court) return false;
        gate = null; bestDistance = float.MaxValue;
        foreach (MeshRenderer r in UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
        {
            string n = r.name.ToLowerInvariant();
            if (!n.Contains("gate") && !n.Contains("fence") && !n.Contains("barrier")) continue;
            float d = (r.bounds.center - court.position).sqrMagnitude;
            // 484 is 22 squared, so a gate must lie within 22 m of the court.
            if (d < bestDistance && d < 484f) { gate = r; bestDistance = d; }
        }
        if (!gate) return false;
        Vector3 outward = gate.bounds.center - court.position; outward.y = 0;
        if (outward.sqrMagnitude < .01f) return false;
        // Picks the gate's thinner horizontal axis as the outward direction. For example, bounds
        // of 0.2 by 6 choose x, with its sign pointing away from the court.
        outward = gate.bounds.size.x < gate.bounds.size.z
            ? Vector3.right * Mathf.Sign(outward.x)
            : Vector3.forward * Mathf.Sign(outward.z);
        if (outward.sqrMagnitude < .01f) outward = Vector3.forward;
        // Half the gate's thickness along that axis, so p lands 1.1 m past the far face.
        float extent = (Mathf.Abs(outward.x) * gate.bounds.size.x + Mathf.Abs(outward.z) * gate.bounds.size.z) * .5f;
        p = gate.bounds.center + outward * (extent + 1.1f);
        p.y = gate.bounds.min.y;
        forward = -outward;
        if (Physics.Raycast(p + Vector3.up * 4f, Vector3.down, out RaycastHit ground, 15f) && ground.normal.y > .6f) p.y = ground.point.y;
        return true;
    }
    void BreakThrough()
    {
        if (!actor) return;
        // The pursuer appears 2.5 m ahead of the trapped actor, facing the same way.
        Vector3 p = actor.transform.position + actor.transform.forward * 2.5f;
        Quaternion r = actor.transform.rotation;
        escaped = true; encounterUntil = PhotonNetwork.Time + 70.0;
        HideGate();
        DestroyActor();
        // Every client hides its gate and drops its actor, but only the host creates the pursuing
        // room object.
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
        native = PhotonNetwork.InstantiateRoomObject("Character_Scoutmaster", p, r, 0, new object[] { "local.peak.stalker.airport" });
        Character character = native.GetComponent<Character>();
        if (spawnAnchor)
        {
            spawnAnchor.transform.position = p;
            if (character && character.data != null) character.data.spawnPoint = spawnAnchor.transform;
        }
        Scoutmaster controller = native.GetComponent<Scoutmaster>();
        // The pursuit needs the Scoutmaster controller, so a missing one throws here instead of
        // starting without it.
        if (!controller) throw new InvalidOperationException("Airport Scoutmaster controller missing");
        if (Plugin.Instance)
        {
            Plugin.Instance.BeginAirportPursuit(controller);
        }
        log.LogInfo("Gate stalker broke through and began native airport pursuit.");
    }
    void HideGate()
    {
        // The gate may not have been found yet on this client, so Placement is used to look it up.
        if (!gate) Placement(out _, out _);
        if (!gate) return;
        gateVisible = gate.enabled;
        gate.enabled = false;
        gateColliders = gate.GetComponents<Collider>();
        gateColliderStates = new bool[gateColliders.Length];
        for (int i = 0; i < gateColliders.Length; i++)
        {
            gateColliderStates[i] = gateColliders[i].enabled;
            gateColliders[i].enabled = false;
        }
    }
    internal void Restore()
    {
        // Only the host resets the shared properties.
        if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient)
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable
            {
                ["peakStalker.gateBreak.v8.3"] = 0,
                ["peakStalker.gateAttempt.v8.3"] = 0
            });
        DestroyActor(); attempted = false; escaped = false; escapeAttempted = false;
        // Keeps the host from probing again for 5 seconds.
        quietUntil = Time.unscaledTime + 5f;
        if (gate && gateColliderStates != null) gate.enabled = gateVisible;
        if (gateColliders != null)
            for (int i = 0; i < gateColliders.Length; i++)
                if (gateColliders[i]) gateColliders[i].enabled = gateColliderStates[i];
        gateColliders = null; gateColliderStates = null;
        if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient)
        {
            // Falls back to the plugin's current airport enemy when no pursuer reference is kept
            // here.
            GameObject d = native;
            if (!d && Plugin.Instance && Plugin.Instance.AirportEnemy) d = Plugin.Instance.AirportEnemy.gameObject;
            if (d) PhotonNetwork.Destroy(d);
        }
        if (Plugin.Instance) Plugin.Instance.EndAirportPursuit();
        native = null;
        if (spawnAnchor) UnityEngine.Object.Destroy(spawnAnchor);
        spawnAnchor = null;
    }
    void DestroyActor()
    {
        // The fade takes ownership of the clip; without a voice the clip is destroyed directly.
        if (voice)
            AudioRetire.Fade(voice.gameObject, 2.5f, scream);
        else if (scream) UnityEngine.Object.Destroy(scream);
        if (actor && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient) PhotonNetwork.Destroy(actor);
        actor = null;
        staged = null;
        voice = null; scream = null;
    }
}

internal static class GateEscapePolicy
{
    /// <summary>
    /// Host only, once per actor, with a qualifying player near the gate, and at least 8 s after
    /// the encounter started.
    /// </summary>
    internal static bool CanAttempt(bool host, bool attempted, bool nearby, float age)
        => host && !attempted && nearby && age >= 8f;
}
