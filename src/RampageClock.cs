/*
 * Times when a rampage may start, how long it lasts and the cooldown after it, using only the
 * times the caller passes in. Step arms the clock on its first active call and then rolls once per
 * interval. Trigger, DeferRoll and SetActiveDuration let callers start, postpone or restretch a
 * rampage, and an inactive Step clears everything.
 */
using System;

namespace PeakStalker;

/// <summary>Deterministic state machine for interruptible rampage.</summary>
internal sealed class RampageClock
{
    internal float NextRoll, Until, CooldownUntil;
    private bool started;

    internal void Reset()
    {
        started = false;
        NextRoll = Until = CooldownUntil = 0f;
    }

    internal bool Step(float now, bool active, float interval, float chance,
        float duration, float cooldown, Func<float> roll)
    {
        if (!active) { Reset(); return false; }
        if (!started) { started = true; NextRoll = now + interval; return false; }
        if (now < NextRoll || now < Until || now < CooldownUntil) return false;
        NextRoll = now + interval;
        if (roll() >= chance) return false;
        return Trigger(now, duration, cooldown, interval);
    }

    internal bool Trigger(float now, float duration, float cooldown, float interval)
    {
        if (!started || now < Until || now < CooldownUntil) return false;
        Until = now + duration;
        CooldownUntil = Until + cooldown;
        // With now 10, duration 5, cooldown 20 and interval 30, Until is 15, CooldownUntil is 35
        // and NextRoll is 65.
        NextRoll = CooldownUntil + interval;
        return true;
    }

    internal bool IsRampaging(float now) { return started && now < Until; }

    internal void DeferRoll(float now, float cooldown, float interval)
    {
        started = true;
        CooldownUntil = Math.Max(CooldownUntil, now + cooldown);
        NextRoll = Math.Max(NextRoll, CooldownUntil + interval);
    }

    internal void SetActiveDuration(float now, float duration, float cooldown, float interval)
    {
        if (!IsRampaging(now)) return;
        Until = now + duration;
        CooldownUntil = Until + cooldown;
        NextRoll = CooldownUntil + interval;
    }

    internal static float Speed(float normal, float sprint, float unseenBoost,
        bool unseen, bool rampaging, float sprintFraction)
    {
        float maximum = Math.Max(normal, sprint * sprintFraction);
        // Outside a rampage the unseen boost scales only the normal speed and is capped by the
        // sprint-derived maximum. With normal 4, sprint 10, fraction 0.8 and boost 1.5, an unseen
        // pursuer moves at 6, and a rampaging one at 8.
        if (!rampaging) return Math.Min(maximum, normal * (unseen ? unseenBoost : 1f));
        return maximum;
    }
}
