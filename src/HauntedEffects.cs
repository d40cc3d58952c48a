/*
 * Plays proximity horror audio and a screen-static effect around a chasing Scoutmaster, and keeps
 * the peers in a Photon room in step. The master client calls BroadcastSpawn, BroadcastRampage or
 * BroadcastRush, which start the effect locally and send a reliable event to the others. On
 * receiving clients, OnEvent only records the view ID and end time, and LateUpdate later resolves
 * that ID to a Scoutmaster. Each frame LateUpdate turns the distance to the enemy into a 0–1
 * strength and drives the material static, heartbeat, directional scream and rampage volumes from
 * it. It resets all run state when the local player no longer qualifies.
 */
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using System;
using System.Reflection;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace PeakStalker
{
    /// <summary>
    /// Implements IOnEventCallback so that, once Initialize registers it, Photon delivers custom
    /// events to OnEvent.
    /// </summary>
    public sealed class HauntedEffects : MonoBehaviour, IOnEventCallback
    {
        /// <summary>
        /// Each event code is paired with a tag string, and receivers check both, so a foreign
        /// event reusing the same code is ignored.
        /// </summary>
        const byte RushEvent = 192;
        const string RushTag = "local.peak.stalker.rush.v1";
        const byte RampageEvent = 189;
        const string RampageTag = "local.peak.stalker.rampage.v6";
        /// <summary>
        /// Set by OnEvent and consumed with pendingRageView; it selects the 600 metre range when
        /// the pending rampage finally plays.
        /// </summary>
        bool pendingRush;
        AudioSource rage;
        AudioClip rageClip;
        /// <summary>
        /// Zero means nothing pending; LateUpdate retries each frame until the view resolves or the
        /// end time passes.
        /// </summary>
        int pendingRageView;
        /// <summary>
        /// Absolute end on the shared PhotonNetwork.Time clock, so a late resolution plays only the
        /// remaining part.
        /// </summary>
        double pendingRageEnd;
        ConfigEntry<float> rageVolume;
        const byte EventCode = 191;
        const string Tag = "local.peak.stalker.v4";
        /// <summary>
        /// Reflection handles read in Activate; both Instance and Static flags are given, so the
        /// lookup succeeds either way the field is declared.
        /// </summary>
        static readonly FieldInfo Mat = typeof(Scoutmaster).GetField("mat", BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic);
        static readonly FieldInfo StrengthId = typeof(Scoutmaster).GetField("STRENGTHID", BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic);
        static readonly FieldInfo GrainId = typeof(Scoutmaster).GetField("GRAINMULTID", BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic);

        ConfigEntry<bool> heartbeat;
        ConfigEntry<bool> vignette;
        ConfigEntry<float> volume;
        ConfigEntry<float> cueVolume;
        ConfigEntry<float> screamVolume;
        ConfigEntry<float> fadeSeconds;
        /// <summary>
        /// heart loops the heartbeat and sting plays the arrival cue, both unpositioned; throat
        /// plays positioned screams at the enemy.
        /// </summary>
        AudioSource heart, sting, throat;
        GameObject throatObject;
        AudioClip scream;
        /// <summary>
        /// Smoothed square root of strength, shared by the heartbeat and scream volumes.
        /// </summary>
        float audioGain;
        /// <summary>
        /// Earliest Time.time at which an ordinary scream may start; cue, rampage, stop and reset
        /// all push it forward.
        /// </summary>
        float nextScream;
        AudioClip beat;
        AudioClip cue;
        Scoutmaster enemy;
        Character body;
        /// <summary>
        /// Spawn view ID awaiting resolution; zero means none.
        /// </summary>
        int pendingView;
        /// <summary>
        /// Proximity level from 0 to 1, eased at most 0.5 per second.
        /// </summary>
        float strength;
        /// <summary>
        /// Makes the arrival cue play once per run until ResetRun clears it.
        /// </summary>
        bool announced;
        bool broken;
        bool loggedHeartbeat;
        Material staticMaterial;
        /// <summary>
        /// Values the material had before this class wrote to it, put back by RestoreStatic.
        /// </summary>
        float oldStrength, oldGrain;
        int currentStrengthId, currentGrainId;

        /// <summary>
        /// Must run before the audio works; FadeAudio checks fadeSeconds for null so it tolerates
        /// frames before this call.
        /// </summary>
        public void Initialize(ConfigFile config)
        {
            heartbeat = config.Bind("Audio", "HeartbeatEnabled", true,
                "Supplied heartbeat ambience grows louder within 50 metres, retaining its recorded pace.");
            volume = config.Bind("Audio", "HeartbeatVolume", 0.55f,
                new ConfigDescription("Maximum heartbeat loudness.", new AcceptableValueRange<float>(0f, 1f)));
            cueVolume = config.Bind("Audio", "SpawnCueVolume", 0.45f,
                new ConfigDescription("Haunted arrival sound loudness; zero disables it.", new AcceptableValueRange<float>(0f, 1f)));
            fadeSeconds = config.Bind("Audio", "FadeSeconds", 2.5f,
                new ConfigDescription("Fade time for proximity and scene changes.", new AcceptableValueRange<float>(0.25f, 10f)));
            screamVolume = config.Bind("Audio", "StalkerScreamVolume", 0.55f,
                new ConfigDescription("Occasional directional screams from the pursuing stalker.", new AcceptableValueRange<float>(0f, 1f)));
            vignette = config.Bind("VisualFX", "SpawnVignette", true,
                "Brief slow darkening at arrival. Suppressed when photosensitivity is enabled.");
            rageVolume = config.Bind("Audio", "RampageScreamVolume", 0.45f, new ConfigDescription("Dedicated rampage scream, audible up to 110 metres.", new AcceptableValueRange<float>(0f, 1f)));
            // One-time cap: while the marker is false, a stored 0.8 becomes 0.45 and 0.3 stays,
            // then the marker is saved so later user changes are kept.
            var applied = config.Bind("Audio", "V7VolumeApplied", false, "Internal marker for the one-time v7 rampage volume reduction.");
            if (!applied.Value) { rageVolume.Value = Mathf.Min(rageVolume.Value, .45f); applied.Value = true; config.Save(); }
            beat = Sound(false);
            cue = Sound(true);
            heart = gameObject.AddComponent<AudioSource>();
            sting = gameObject.AddComponent<AudioSource>();
            Configure(heart);
            Configure(sting);
            heart.clip = beat;
            heart.loop = true;
            heart.volume = 0f;
            scream = HorrorAudio.Clip(HorrorAudio.Scream(), "Supplied monster recording");
            // Separate child object so throat and rage can be moved to the enemy's centre while
            // heart and sting stay on this object.
            throatObject = new GameObject("PeakStalker_DirectionalScream");
            throatObject.transform.SetParent(transform, false);
            throat = throatObject.AddComponent<AudioSource>();
            Configure(throat);
            // Linear rolloff: full volume within 3 metres, fading to silence at 65.
            throat.spatialBlend = 1f;
            throat.rolloffMode = AudioRolloffMode.Linear;
            throat.minDistance = 3f;
            throat.maxDistance = 65f;
            throat.volume = 0f;
            rageClip = HorrorAudio.Clip(HorrorAudio.Rampage(), "Supplied rampage scream");
            // Shares throatObject, so the rampage scream follows the same position as ordinary
            // screams.
            rage = throatObject.AddComponent<AudioSource>();
            Configure(rage);
            rage.spatialBlend = 1f;
            rage.rolloffMode = AudioRolloffMode.Linear;
            rage.minDistance = 8f;
            rage.maxDistance = 110f;
            rage.volume = 0f;
            rage.clip = rageClip;
            Debug.Log("Peak Stalker " + Plugin.Version + " supplied audio ready: heartbeat=" + heartbeat.Value + ", heartbeat volume=" + volume.Value + ", arrival volume=" + cueVolume.Value + ", rampage volume=" + rageVolume.Value);
            // Matched by RemoveCallbackTarget in OnDestroy.
            PhotonNetwork.AddCallbackTarget(this);
        }

        /// <summary>
        /// Shared defaults: unpositioned, non-looping, no doppler, priority 32 (Unity treats lower
        /// numbers as more important); callers override spatial settings afterwards.
        /// </summary>
        static void Configure(AudioSource source)
        {
            source.playOnAwake = false;
            source.loop = false;
            source.spatialBlend = 0f;
            source.dopplerLevel = 0f;
            source.priority = 32;
            source.volume = 1f;
        }

        /// <summary>
        /// Returns silently without a PhotonView, since peers could not resolve the enemy; sends to
        /// Others because the sender has already activated locally.
        /// </summary>
        public void BroadcastSpawn(Scoutmaster scout)
        {
            var view = scout.GetComponent<PhotonView>();
            if (!view) return;
            Activate(scout, true);
            PhotonNetwork.RaiseEvent(EventCode, new object[] { Tag, view.ViewID },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
        }

        /// <summary>
        /// Sends an absolute end time rather than the duration, so each receiver computes how much
        /// is left on the shared clock.
        /// </summary>
        public void BroadcastRampage(Scoutmaster scout, float duration)
        {
            var view = scout.GetComponent<PhotonView>();
            if (!view) return;
            PlayRampage(scout, duration);
            PhotonNetwork.RaiseEvent(RampageEvent, new object[] { RampageTag, view.ViewID, PhotonNetwork.Time + duration },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
        }

        public void BroadcastRush(Scoutmaster scout)
        {
            var view = scout.GetComponent<PhotonView>();
            if (!view) return;
            // Capped at the clip length and 30 seconds; a 42 second clip gives 30.
            float duration = Mathf.Min(rageClip.length, 30f);
            PlayRampage(scout, duration, true);
            PhotonNetwork.RaiseEvent(RushEvent, new object[] { RushTag, view.ViewID, PhotonNetwork.Time + duration },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
        }

        /// <summary>
        /// Zero or negative durations are ignored. The window is kept in local Time.time, and
        /// volume starts at 0 so UpdateRage can ramp it in.
        /// </summary>
        void PlayRampage(Scoutmaster scout, float duration, bool rush = false)
        {
            if (duration <= 0f) return;
            Activate(scout, false);
            rageStarted = Time.time;
            rageUntil = Time.time + duration;
            rage.volume = 0f;
            rage.maxDistance = rush ? 600 : 110;
            rage.Play();
            // Holds ordinary screams off until 8 seconds after the rampage ends.
            nextScream = Time.time + duration + 8f;
        }

        /// <summary>
        /// Target is the volume times a 0.3 second attack ramp times a release ramp over the final
        /// fadeSeconds. With 0.45 and 2.5 seconds, 1 second before the end that gives 0.45 × 1 ×
        /// 0.4 = 0.18.
        /// </summary>
        void UpdateRage(bool active)
        {
            if (!rage) return;
            float now = Time.time;
            float target = active && now < rageUntil ? rageVolume.Value * Mathf.Clamp01((now - rageStarted) / .3f) * Mathf.Clamp01((rageUntil - now) / fadeSeconds.Value) : 0;
            // The change is limited to 1/fadeSeconds per second, so with defaults the rise to 0.45
            // takes about 1.1 seconds, longer than the 0.3 second ramp.
            rage.volume = Mathf.MoveTowards(rage.volume, target, Time.unscaledDeltaTime / fadeSeconds.Value);
            // Stops only once the source is silent and the window is over or inactive, so the tail
            // is never cut.
            if (rage.volume < .001f && (!active || now >= rageUntil)) rage.Stop();
        }

        /// <summary>
        /// Accepts only correctly shaped, correctly tagged data sent by the current master client;
        /// anything else returns silently. It stores pending values only, because the view may not
        /// exist locally yet.
        /// </summary>
        public void OnEvent(EventData e)
        {
            if (e.Code == RampageEvent || e.Code == RushEvent)
            {
                if (!(e.CustomData is object[] data) || data.Length != 3 || !(data[0] is string tag) ||
                    tag != (e.Code == RushEvent ? RushTag : RampageTag) || !(data[1] is int view) || !(data[2] is double until) ||
                    PhotonNetwork.CurrentRoom == null || e.Sender != PhotonNetwork.CurrentRoom.MasterClientId) return;
                // A later event overwrites one LateUpdate has not yet processed.
                pendingRush = e.Code == RushEvent;
                pendingRageView = view;
                pendingRageEnd = until;
                return;
            }
            if (e.Code != EventCode) return;
            if (!(e.CustomData is object[] data2) || data2.Length != 2 || !(data2[0] is string spawnTag) ||
                spawnTag != Tag || !(data2[1] is int viewID))
            {
                return;
            }
            if (PhotonNetwork.CurrentRoom == null || e.Sender != PhotonNetwork.CurrentRoom.MasterClientId) return;
            pendingView = viewID;
        }

        /// <summary>
        /// Sets enemy even when the scout has no Character; body then stays null and LateUpdate
        /// fades. When the material changes, the previous one is restored before the new one's
        /// originals are captured.
        /// </summary>
        void Activate(Scoutmaster scout, bool arrival)
        {
            enemy = scout;
            body = scout.GetComponent<Character>();
            if (!body) return;
            var nextMaterial = Mat.GetValue(scout) as Material;
            if (nextMaterial != staticMaterial)
            {
                RestoreStatic();
                staticMaterial = nextMaterial;
                if (staticMaterial)
                {
                    currentStrengthId = (int)StrengthId.GetValue(scout);
                    currentGrainId = (int)GrainId.GetValue(scout);
                    oldStrength = staticMaterial.GetFloat(currentStrengthId);
                    oldGrain = staticMaterial.GetFloat(currentGrainId);
                }
            }
            if (arrival && !announced)
            {
                announced = true;
                spawnAt = Time.time;
                sting.volume = 1f;
                sting.PlayOneShot(cue, cueVolume.Value);
                // The first scream comes no sooner than 2 seconds after the cue ends.
                nextScream = Time.time + cue.length + 2f;
                Debug.Log("Peak Stalker arrival cue played; volume=" + cueVolume.Value);
            }
        }

        /// <summary>
        /// Returns false when no GUIManager instance exists.
        /// </summary>
        static bool Photosensitive()
        {
            return GUIManager.instance && GUIManager.instance.photosensitivity;
        }

        /// <summary>
        /// Once broken is set, later frames only fade audio.
        /// </summary>
        void LateUpdate()
        {
            if (broken)
            {
                FadeAudio();
                return;
            }
            try
            {
                var localPlayer = Character.localCharacter;
                // Requires a room and a living local character, either in the airport with an
                // AirportEnemy or outside it with the session unlocked.
                bool playerCanFeelIt = PhotonNetwork.InRoom &&
                    localPlayer &&
                    (localPlayer.inAirport || HauntedSession.Unlocked) &&
                    (!localPlayer.inAirport || (Plugin.Instance && Plugin.Instance.AirportEnemy)) &&
                    !localPlayer.gameOver;
                if (!playerCanFeelIt)
                {
                    ResetRun();
                    return;
                }
                if (pendingRageView != 0)
                {
                    // Example: an end of 105.0 at a network time of 103.5 plays 1.5 seconds; an
                    // expired entry is dropped, and an unresolved view is retried next frame.
                    float remaining = (float)(pendingRageEnd - PhotonNetwork.Time);
                    if (remaining <= 0f) pendingRageView = 0;
                    else
                    {
                        var view = PhotonView.Find(pendingRageView);
                        var scout = view ? view.GetComponent<Scoutmaster>() : null;
                        if (scout) { PlayRampage(scout, Mathf.Min(remaining, 30f), pendingRush); pendingRageView = 0; }
                    }
                }
                if (pendingView != 0)
                {
                    var view = PhotonView.Find(pendingView);
                    var scout = view ? view.GetComponent<Scoutmaster>() : null;
                    if (scout) { Activate(scout, true); pendingView = 0; }
                }
                // Non-master clients that missed the spawn event adopt an enemy with a target, a
                // torso and a distance under 90 metres, without the arrival cue.
                if (!enemy && !PhotonNetwork.IsMasterClient)
                {
                    Scoutmaster source = localPlayer.inAirport && Plugin.Instance && Plugin.Instance.AirportEnemy
                        ? Plugin.Instance.AirportEnemy
                        : (Scoutmaster.GetPrimaryScoutmaster(out Scoutmaster primary) ? primary : null);
                    if (source && source.currentTarget)
                    {
                        var sourceBody = source.GetComponent<Character>();
                        if (sourceBody && sourceBody.refs != null && sourceBody.refs.ragdoll &&
                            sourceBody.refs.ragdoll.partDict.ContainsKey(BodypartType.Torso) &&
                            Vector3.Distance(sourceBody.Center, localPlayer.Center) < 90f)
                            Activate(source, false);
                    }
                }
                if (!enemy || !body) { FadeAudio(); return; }
                // Without a torso or player data, it returns without fading and leaves the volumes
                // as they were.
                if (body.refs == null || !body.refs.ragdoll || !body.refs.ragdoll.partDict.ContainsKey(BodypartType.Torso) || localPlayer.data == null) return;
                // InverseLerp(50, 5, d) gives 0 at 50 metres or more, 1 at 5 or less and 0.5 at
                // 27.5; it is 0 when dead or a ghost.
                float target = localPlayer.data.dead || localPlayer.IsGhost ? 0f :
                    Mathf.InverseLerp(50f, 5f, Vector3.Distance(body.Center, localPlayer.Center));
                strength = Mathf.MoveTowards(strength, target, Time.deltaTime / 2f);
                if (staticMaterial)
                {
                    staticMaterial.SetFloat(currentStrengthId, strength);
                    // Grain is forced to 0 under photosensitivity while strength still applies.
                    staticMaterial.SetFloat(currentGrainId, Photosensitive() ? 0f : 1f);
                }
                // The square root makes audio rise earlier; a strength of 0.25 gives a gain target
                // of 0.5.
                audioGain = Mathf.MoveTowards(audioGain, Mathf.Sqrt(strength), Time.unscaledDeltaTime / fadeSeconds.Value);

                heart.volume = (heartbeat.Value ? volume.Value : 0f) * audioGain;
                throatObject.transform.position = body.Center;
                // Ordinary screams are silenced during the rampage window so the two recordings
                // never overlap.
                throat.volume = Mathf.MoveTowards(throat.volume,
                    Time.time < rageUntil ? 0f : screamVolume.Value * audioGain,
                    Time.unscaledDeltaTime / fadeSeconds.Value);
                UpdateRage(!localPlayer.data.dead && !localPlayer.IsGhost);
                if (Time.time < rageUntil && throat.volume < .001f && throat.isPlaying) throat.Stop();
                if (heartbeat.Value && target > 0f && !heart.isPlaying)
                {
                    heart.Play();
                    if (!loggedHeartbeat)
                    {
                        loggedHeartbeat = true;
                        Debug.Log("Supplied heartbeat ambience started, with proximity fade.");
                    }
                }
                if (heart.volume < .001f && (!heartbeat.Value || target <= 0f)) heart.Stop();
                // A target above 0.2 means closer than 41 metres; after each scream the cooldown
                // is the clip length plus 3 seconds.
                if (Time.time >= rageUntil && target > .2f && !throat.isPlaying && Time.time >= nextScream)
                {
                    throat.PlayOneShot(scream);
                    nextScream = Time.time + scream.length + 3f;
                }
                // Cuts a scream once it has faded out of range and delays the next by 3 seconds.
                if (throat.volume < .001f && target <= 0f && throat.isPlaying)
                {
                    throat.Stop();
                    nextScream = Time.time + 3f;
                }
            }
            catch (Exception ex)
            {
                // Stays set for this component's lifetime, so one failure turns the effect off for
                // the rest of the session.
                broken = true;
                ResetRun();
                Debug.LogWarning("Peak Stalker atmosphere disabled safely: " + ex);
            }
        }

        /// <summary>
        /// -100 means no window, since Time.time is never below it.
        /// </summary>
        float rageUntil = -100f;
        float rageStarted = -100f;

        /// <summary>
        /// Draws 12 stacked translucent frames for 3.5 seconds after spawnAt, with alpha peaking at
        /// 0.025 per layer at 1.75 seconds. Overlap darkens the outer edge most; the widest top and
        /// bottom bands reach 9.2% of screen height.
        /// </summary>
        void OnGUI()
        {
            if (broken || vignette == null || !vignette.Value || Photosensitive()) return;
            float age = Time.time - spawnAt;
            if (age < 0f || age > 3.5f) return;
            var c = GUI.color;
            float strengthBlend = Mathf.Sin((age / 3.5f) * Mathf.PI) * 0.025f;
            for (int i = 0; i < 12; i++)
            {
                GUI.color = new Color(0f, 0f, 0f, strengthBlend);
                float h = Screen.height * (0.015f + i * 0.007f), w = Screen.width * (0.012f + i * 0.005f);
                GUI.DrawTexture(new Rect(0, 0, Screen.width, h), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(0, Screen.height - h, Screen.width, h), Texture2D.whiteTexture);
                // Side bars start below the top band and end above the bottom one, so corners are
                // not darkened twice.
                GUI.DrawTexture(new Rect(0, h, w, Screen.height - 2 * h), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(Screen.width - w, h, w, Screen.height - 2 * h), Texture2D.whiteTexture);
            }
            // Restores the saved GUI colour so later OnGUI drawing is unaffected.
            GUI.color = c;
        }

        /// <summary>
        /// Puts back the captured values and forgets the material, so LateUpdate stops writing to
        /// it.
        /// </summary>
        void RestoreStatic()
        {
            if (staticMaterial)
            {
                staticMaterial.SetFloat(currentStrengthId, oldStrength);
                staticMaterial.SetFloat(currentGrainId, oldGrain);
            }
            staticMaterial = null;
        }

        /// <summary>
        /// Used while there is no enemy, after a failure and on reset; it eases gain to 0 and stops
        /// each source once it falls below 0.001.
        /// </summary>
        void FadeAudio()
        {
            if (fadeSeconds == null) return;
            UpdateRage(false);
            audioGain = Mathf.MoveTowards(audioGain, 0f, Time.unscaledDeltaTime / fadeSeconds.Value);
            if (heart)
            {
                heart.volume = volume.Value * audioGain;
                if (audioGain < .001f) heart.Stop();
            }
            if (throat)
            {
                throat.volume = screamVolume.Value * audioGain;
                if (audioGain < .001f) throat.Stop();
            }
            if (sting)
            {
                // Sting fades on its own, because Activate sets it to full volume independently of
                // audioGain.
                sting.volume = Mathf.MoveTowards(sting.volume, 0f, Time.unscaledDeltaTime / fadeSeconds.Value);
                if (sting.volume < .001f) sting.Stop();
            }
        }

        /// <summary>
        /// Called every frame while the player does not qualify, so its FadeAudio call keeps
        /// fading; clearing announced lets the next run play its arrival cue again.
        /// </summary>
        void ResetRun()
        {
            RestoreStatic();
            enemy = null;
            body = null;
            pendingView = 0;
            pendingRageView = 0;
            pendingRush = false;
            rageUntil = -100f;
            announced = false;
            loggedHeartbeat = false;
            strength = 0f;
            spawnAt = -100f;
            FadeAudio();
            nextScream = Time.time + 8f;
        }

        static AudioClip Sound(bool arrival)
        {
            return HorrorAudio.Clip(arrival ? HorrorAudio.Arrival() : HorrorAudio.Ambience(), arrival ? "Supplied monster arrival" : "Supplied heartbeat ambience");
        }

        /// <summary>
        /// Destroying throatObject also removes the throat and rage sources attached to it.
        /// </summary>
        void OnDestroy()
        {
            PhotonNetwork.RemoveCallbackTarget(this);
            ResetRun();
            if (beat) Destroy(beat);
            if (cue) Destroy(cue);
            if (heart) Destroy(heart);
            if (sting) Destroy(sting);
            if (throatObject) Destroy(throatObject);
            if (scream) Destroy(scream);
            if (rageClip) Destroy(rageClip);
        }
        float spawnAt = -100f;
    }
}
