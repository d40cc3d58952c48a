/*
 * Tracks whether a long-range rush is under way, using a gap between its start and end distances.
 */
using System;

namespace PeakStalker;

/// <summary>Persists the distinct long approach and closing sprint across AI target reevaluations.</summary>
internal sealed class RushPhase
{
    internal bool Active { get; private set; }

    internal bool Step(bool eligible, float nearest, float trigger)
    {
        if (!eligible || float.IsNaN(nearest) || float.IsInfinity(nearest))
        {
            Reset();
            return false;
        }
        if (Active)
        {
            if (nearest <= 75f) Active = false;
            return false;
        }
        // Step returns true only on the call that starts the rush, beyond the larger of trigger
        // and 76. The rush stays active until the distance falls to 75 or below.
        if (nearest > Math.Max(76f, trigger)) { Active = true; return true; }
        return false;
    }

    internal void Reset() { Active = false; }
}
