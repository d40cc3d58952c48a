/*
 * Shows a fading head-start warning on each client, timed by a start and a deadline that the
 * master client stores as room custom properties in PhotonNetwork.Time. Publish and Clear write
 * those properties only on the master client. GetOrPublish returns a stored valid deadline or
 * computes and publishes a new one. BeachWarning checks the properties in each Update and sets a
 * visible flag; OnGUI recomputes the fade and draws a shadowed heading and countdown.
 * BeachWarningClock holds the timing arithmetic both use.
 */
using System;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace PeakStalker
{
    internal static class BeachWarningClock
    {
        /// <summary>
        /// Whole seconds left, rounded up and kept within 0–600, e.g. 12.3 s left shows 13 and a
        /// past deadline shows 0.
        /// </summary>
        internal static int Remaining(double until, double now)
        {
            return (int)Math.Ceiling(Math.Max(0d, Math.Min(600d, until - now)));
        }

        /// <summary>
        /// Alpha rises over the first 0.8 s, holds at 1 until 2 s after the deadline, then falls to
        /// 0 at 4 s. Example: start 0, until 30, now 32.5 gives min(1, 40.6, 0.75) = 0.75.
        /// </summary>
        internal static float Fade(double start, double until, double now)
        {
            if (now < start || now >= until + 4d)
            {
                return 0f;
            }
            return (float)Math.Min(1d, Math.Min((now - start) / 0.8, (until + 4d - now) / 2d));
        }
    }

    // On-screen head-start countdown, driven by a deadline the host shares through room properties.
    public sealed class BeachWarning : MonoBehaviour
    {
        internal const string StartKey = "peakStalker.headStartStart.v9";
        internal const string UntilKey = "peakStalker.headStartUntil.v9";
        private ConfigEntry<bool> show;
        private GUIStyle title;
        private GUIStyle text;
        /// <summary>
        /// Last room seen, compared by reference so cached times reset when the client changes
        /// rooms.
        /// </summary>
        private object room;
        private double start;
        private double until;
        /// <summary>
        /// Computed once per Update so OnGUI, which can run several times a frame, returns early
        /// cheaply.
        /// </summary>
        private bool visible;

        internal void Initialize(ConfigFile config)
        {
            show = config.Bind(
                "Warnings",
                "BeachCountdown",
                true,
                "Show a fading warning during the unlocked run's actual head start. Shared host deadline; does not change pursuit timing.");
        }

        internal static void Publish(float duration)
        {
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
            {
                return;
            }
            // PhotonNetwork.Time is the server-synchronised clock, so every client measures
            // against the same deadline.
            double now = PhotonNetwork.Time;
            Room current = PhotonNetwork.CurrentRoom;
            Hashtable properties = new Hashtable
            {
                { StartKey, now },
                { UntilKey, now + duration }
            };
            current.SetCustomProperties(properties);
        }

        internal static void Clear()
        {
            if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient)
            {
                Room current = PhotonNetwork.CurrentRoom;
                // A zero start fails the positive-start checks in GetOrPublish and Update, so
                // clearing hides the warning and forces a new deadline.
                Hashtable properties = new Hashtable
                {
                    { StartKey, 0d },
                    { UntilKey, 0d }
                };
                current.SetCustomProperties(properties);
            }
        }

        internal static double GetOrPublish(float duration)
        {
            object startValue, untilValue;
            // Stored values are reused only if start is a positive double and until is a finite
            // double not before start.
            if (PhotonNetwork.InRoom
                && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(StartKey, out startValue)
                && startValue is double && (double)startValue > 0d
                && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(UntilKey, out untilValue)
                && untilValue is double
                && !double.IsNaN((double)untilValue) && !double.IsInfinity((double)untilValue)
                && (double)untilValue >= (double)startValue)
            {
                return (double)untilValue;
            }
            // On a client that is not the master, Publish writes nothing, so this deadline stays
            // local.
            double deadline = PhotonNetwork.Time + duration;
            Publish(duration);
            return deadline;
        }

        private void Update()
        {
            // Cleared first so every early return hides the warning.
            visible = false;
            Character local = Character.localCharacter;
            if (show == null || !show.Value || !PhotonNetwork.InRoom || !local || local.inAirport || local.gameOver || !HauntedSession.Unlocked)
            {
                return;
            }
            if (!ReferenceEquals(room, PhotonNetwork.CurrentRoom))
            {
                room = PhotonNetwork.CurrentRoom;
                start = until = 0d;
            }
            object startValue, untilValue;
            if (!PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(StartKey, out startValue)
                || !PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(UntilKey, out untilValue)
                || !(startValue is double) || !(untilValue is double))
            {
                return;
            }
            start = (double)startValue;
            until = (double)untilValue;
            // Rejects non-finite values, unset or cleared starts, and spans over 600.01 s.
            if (double.IsNaN(start) || double.IsNaN(until) || double.IsInfinity(start) || double.IsInfinity(until)
                || start <= 0d || until < start || until - start > 600.01)
            {
                return;
            }
            // visible turns false once the fade ends, 4 s after the deadline.
            visible = BeachWarningClock.Fade(start, until, PhotonNetwork.Time) > 0f;
        }

        private void OnGUI()
        {
            if (!visible)
            {
                return;
            }
            Character local = Character.localCharacter;
            // Repeats the Update checks against the character's state at draw time.
            if (!local || local.inAirport || local.gameOver || !HauntedSession.Unlocked)
            {
                return;
            }
            double now = PhotonNetwork.Time;
            float alpha = BeachWarningClock.Fade(start, until, now);
            if (alpha <= 0f)
            {
                return;
            }
            // GUI.skin is only usable inside OnGUI, so the styles are built on the first draw.
            if (title == null)
            {
                title = new GUIStyle(GUI.skin.label);
                title.alignment = TextAnchor.MiddleCenter;
                title.fontStyle = FontStyle.Bold;
                text = new GUIStyle(title);
                text.fontStyle = FontStyle.Normal;
            }
            // Sizes scale with screen height against 1080, clamped; e.g. 720 gives 0.667 and a
            // title size of 17.
            float scale = Mathf.Clamp(Screen.height / 1080f, 0.65f, 1.5f);
            title.fontSize = Mathf.RoundToInt(26f * scale);
            text.fontSize = Mathf.RoundToInt(19f * scale);
            title.normal.textColor = new Color(1f, 0.68f, 0.61f);
            text.normal.textColor = new Color(0.98f, 0.92f, 0.86f);
            int remaining = BeachWarningClock.Remaining(until, now);
            // After the deadline, remaining is 0 and the final message shows through the rest of
            // the fade.
            string heading = remaining > 0 ? "IT FOLLOWED YOU." : "YOUR HEAD START IS OVER.";
            string body = remaining > 0 ? "You have " + remaining + " seconds to run before it starts chasing." : "Keep moving.";
            Color previousColor = GUI.color;
            try
            {
                // A negative depth draws this label over other IMGUI windows; Unity reads it when
                // the callback ends, so it is not put back.
                GUI.depth = -100;
                float top = Screen.height * 0.17f;
                // Drop shadow first, then the text itself.
                GUI.color = new Color(0f, 0f, 0f, alpha * 0.85f);
                GUI.Label(new Rect(2f, top + 2f, Screen.width, 40f * scale), heading, title);
                GUI.Label(new Rect(2f, top + 40f * scale + 2f, Screen.width, 32f * scale), body, text);
                GUI.color = new Color(1f, 1f, 1f, alpha);
                GUI.Label(new Rect(0f, top, Screen.width, 40f * scale), heading, title);
                GUI.Label(new Rect(0f, top + 40f * scale, Screen.width, 32f * scale), body, text);
            }
            finally
            {
                // GUI colour is global, so it is restored even if drawing throws.
                GUI.color = previousColor;
            }
        }
    }
}
