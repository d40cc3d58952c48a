/*
 * Plays a bundled voice recording once for each shared start time in a Photon room, and lets the
 * nearest BingBongMouth lip-sync with it. Initialize binds the two settings and must run before
 * Update does anything. Each Update reads a double start time from the room's custom properties
 * and starts the clip at the offset already elapsed on the network clock. It then borrows the
 * closest mouth and keeps its timing in step with the voice. Leaving, dying or a closed setting
 * fades the voice through Stop and hands the mouth back with its saved timing restored.
 */
using System;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;

namespace PeakStalker {
    public sealed class BingBongIntro : MonoBehaviour {
        ConfigEntry<bool> enabledSetting;
        ConfigEntry<float> volume;
        AudioSource voice;
        AudioClip clip;
        object room;
        /// <summary>
        /// Start time already handled, where -1 means none yet; it is compared by exact value, so
        /// each new start time is acted on once.
        /// </summary>
        double played = -1;
        float nextMouth;
        BingBongMouth mouth;
        /// <summary>
        /// Mouth timing values saved when a mouth is taken, written back by ReleaseMouth.
        /// </summary>
        float originalOffset, originalMultiplier;
        bool broken;
        internal void Initialize(ConfigFile config) {
            enabledSetting = config.Bind("BingBong", "OpeningLine", true, "Play the supplied recording once at the start of the haunted beach run, tied to the shared head-start clock.");
            volume = config.Bind("BingBong", "VoiceVolume", 0.85f, new ConfigDescription("Opening recording volume.", new AcceptableValueRange<float>(0f, 1f)));
        }
        void Update() {
            if (broken || enabledSetting == null)
                return;
            try {
                var me = Character.localCharacter;
                if (!PhotonNetwork.InRoom || !me || me.inAirport || me.gameOver || !enabledSetting.Value || !HauntedSession.Unlocked) {
                    Stop();
                    // Only leaving the room forgets the room and the handled start; other closed
                    // gates keep them, so the same start is not replayed when the gate reopens.
                    if (!PhotonNetwork.InRoom) {
                        room = null;
                        played = -1;
                    }
                    return;
                }
                // A different room object counts as a new session, so the once-per-start guard is
                // cleared.
                if (!ReferenceEquals(room, PhotonNetwork.CurrentRoom)) {
                    Stop();
                    room = PhotonNetwork.CurrentRoom;
                    played = -1;
                }
                if (!Plugin.RigReady(me) || me.data.dead || me.IsGhost) {
                    Stop();
                    return;
                }
                object raw;
                if (PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(BeachWarning.StartKey, out raw) && raw is double start) {
                    double elapsed = PhotonNetwork.Time - start;
                    // played is set even when the line is too late to hear, so a late joiner
                    // checks each start only once. Example: start 100.0 and PhotonNetwork.Time
                    // 103.5 give elapsed 3.5, and playback begins 3.5 into the clip.
                    if (start > 0 && start != played && !double.IsNaN(start) && !double.IsInfinity(start) && elapsed >= 0) {
                        played = start;
                        // The bound is the length of HorrorAudio.BingBong() divided by 22050.0;
                        // past it the start is marked but nothing plays.
                        if (elapsed < HorrorAudio.BingBong().Length / 22050.0)
                            Play((float)elapsed);
                    }
                }
                if (!voice || !voice.isPlaying) {
                    ReleaseMouth();
                    return;
                }
                voice.volume = volume.Value;
                // Searches for a mouth at most every half second while none is held; Play resets
                // nextMouth to 0 so the first search is immediate.
                if (!mouth && Time.unscaledTime >= nextMouth) {
                    nextMouth = Time.unscaledTime + .5f;
                    // Squared distance, so only mouths within 25 units of the player's center
                    // qualify, and the nearest wins.
                    float best = 25f * 25f;
                    foreach (var candidate in UnityEngine.Object.FindObjectsByType<BingBongMouth>(FindObjectsSortMode.None)) {
                        if (candidate && candidate.isActiveAndEnabled && candidate.audioSource && candidate.animator) {
                            float s = (candidate.transform.position - me.Center).sqrMagnitude;
                            if (s < best) {
                                mouth = candidate;
                                best = s;
                            }
                        }
                    }
                    if (mouth) {
                        originalOffset = mouth.timeOffset;
                        originalMultiplier = mouth.timeMultiplier;
                        // Aligns the mouth with the voice's current position; the multiplier
                        // undoes the mouth's own source pitch, with |pitch| floored at 0.05, so
                        // pitch 2 gives 0.5.
                        mouth.timeOffset = voice.time;
                        mouth.timeMultiplier = 1f / Mathf.Max(.05f, Mathf.Abs(mouth.audioSource.pitch));
                        mouth.SampleAudioClip(clip);
                    }
                }
            } catch (Exception exception) {
                // The flag is never cleared, so one failure disables the intro for this
                // component's lifetime.
                broken = true;
                Stop();
                // No later Update finishes the fade, so the voice is halted here.
                if (voice)
                    voice.Stop();
                Debug.LogWarning("Bing Bong opening line disabled safely: " + exception.Message);
            }
        }
        void Play(float offset) {
            if (!clip)
                clip = HorrorAudio.Clip(HorrorAudio.BingBong(), "Supplied Bing Bong opening line");
            if (!voice) {
                voice = gameObject.AddComponent<AudioSource>();
                voice.playOnAwake = false;
                voice.loop = false;
                voice.spatialBlend = 0f;
                voice.dopplerLevel = 0f;
                // Non-spatial with no doppler; priority 24 sits well toward the important end of
                // Unity's 0 to 256 scale.
                voice.priority = 24;
            }
            ReleaseMouth();
            voice.clip = clip;
            voice.volume = volume.Value;
            voice.pitch = 1f;
            // Keeps the start at least 0.1 before the end, and at 0 for clips shorter than that.
            voice.time = Mathf.Clamp(offset, 0f, Mathf.Max(0f, clip.length - .1f));
            voice.Play();
            nextMouth = 0f;
            Debug.Log("Bing Bong opening recording started with the beach head start.");
        }
        void ReleaseMouth() {
            if (mouth) {
                // canPlay off and the animator value zeroed leave the mouth closed once the
                // borrowed timing is undone.
                mouth.canPlay = false;
                mouth.timeOffset = originalOffset;
                mouth.timeMultiplier = originalMultiplier;
                if (mouth.animator)
                    mouth.animator.SetFloat(mouth.animValue, 0f);
            }
            mouth = null;
        }
        void Stop() {
            if (voice && voice.isPlaying) {
                // One fade step per call: volume drops by frame time / 0.35, so from 1 it takes
                // about 0.35 of unscaled time of repeated Update calls to fall below 0.001 and
                // stop.
                voice.volume = Mathf.MoveTowards(voice.volume, 0f, Time.unscaledDeltaTime / .35f);
                if (voice.volume < .001f)
                    voice.Stop();
            }
            ReleaseMouth();
        }
        void OnDestroy() {
            // Destroys only the AudioSource and clip this component created itself.
            Stop();
            if (voice)
                Destroy(voice);
            if (clip)
                Destroy(clip);
        }
    }
}
