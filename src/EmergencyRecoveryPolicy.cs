/*
 * Two small pure helpers: a threshold test for whether an emergency recovery should run now, and a
 * fade-in, fade-out curve for a timed event.
 */
using UnityEngine;

namespace PeakStalker {
    internal static class EmergencyRecoveryPolicy {
        internal static bool Needed(bool eligible, float nearest, float belowLowest, bool transition, bool visible, float now, float retryAt, float extreme) {
            // A non-finite nearest or a pending retry time blocks recovery before any threshold is
            // checked.
            if (!eligible || float.IsNaN(nearest) || float.IsInfinity(nearest) || now < retryAt)
                return false;
            if (nearest > extreme || belowLowest > 120f)
                return true;
            return transition && !visible && (nearest > 100f || belowLowest > 40f);
        }
    }

    internal static class EventEnvelope {
        internal static float Level(float elapsed, float rise, float total) {
            var duration = Mathf.Max(total, rise + 20f);
            // Rises over rise after a delay of 4 and falls over the last 16 before duration.
            // Example: rise 10 and total 25 give duration 30; at elapsed 22, arrive is 1 and
            // recede is 0.5.
            var recede = Mathf.Clamp01((duration - elapsed) / 16f);
            var arrive = Mathf.Clamp01((elapsed - 4f) / rise);
            return Mathf.SmoothStep(0f, 1f, arrive) * Mathf.SmoothStep(0f, 1f, recede);
        }

        internal static float Duration(float rise, float total) => Mathf.Max(total, rise + 20f);
    }
}
