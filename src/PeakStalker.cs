/*
 * Harmony patches hand the Scoutmaster's Update, spawn guard, teleport and visibility check to
 * Plugin, which decides for each instance whether the game's own method runs. A prefix that
 * returns false skips that method. Locked or trapped instances are held in place, controlled ones
 * are driven by Plugin.Tick, and any other instance falls through to the original. PursuitPolicy
 * keeps the switch and recovery decisions as pure functions of the values passed in.
 */
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace PeakStalker;

[HarmonyPatch(typeof(Scoutmaster), "Update")]
internal static class PursuitPatch
{
    /// <summary>
    /// Trapped is tested before locked, and both are held rather than ticked, so Tick runs only for
    /// controlled instances that are neither.
    /// </summary>
    private static bool Prefix(Scoutmaster __instance)
    {
        if (NativeGateActor.Trapped(__instance))
        {
            Plugin.HoldLocked(__instance);
            return false;
        }
        if (Plugin.Locked(__instance))
        {
            Plugin.HoldLocked(__instance);
            return false;
        }
        if (!Plugin.Controls(__instance))
            return true;
        Plugin.Instance.Tick();
        return false;
    }
}

[HarmonyPatch(typeof(Scoutmaster), "get_preventSpawning")]
internal static class AllowTargetPatch
{
    private static bool Prefix(Scoutmaster __instance, ref bool __result)
    {
        if (Plugin.Locked(__instance))
        {
            __result = true;
            return false;
        }
        if (!Plugin.Controls(__instance))
            return true;
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(MapHandler), "GoToSegment")]
internal static class BiomeRecoveryPatch
{
    private static void Postfix()
    {
        if (Plugin.Instance != null)
            Plugin.Instance.BiomeChanged();
    }
}

[HarmonyPatch(typeof(Scoutmaster), "Teleport")]
internal static class PersistentTeleportPatch
{
    private static bool Prefix(Scoutmaster __instance)
    {
        return Plugin.PermitTeleport(__instance);
    }
}
[HarmonyPatch(typeof(Scoutmaster), "AnyoneCanSeePos")]
internal static class FirePlacementPatch
{
    private static void Postfix(Scoutmaster __instance, Vector3 pos, ref bool __result)
    {
        if (Plugin.Controls(__instance) && Plugin.Instance.FireProtected(pos))
            __result = true;
    }
}

internal static class PursuitPolicy
{
    internal static bool Switch(float current, float alternative,
        float lockedUntil, float now, bool nearRoll, float chance, float sample)
    {
        if (now < lockedUntil) return false;
        // Under 80% switches outright, e.g. current 100 and alternative 79. Otherwise a near roll
        // with a sample below chance allows up to 125%, so 110 can qualify but 126 cannot.
        if (alternative < current * 0.8f) return true;
        return nearRoll && alternative <= current * 1.25f && sample < chance;
    }

    internal static bool Recover(float now, float lastRecovery,
        float lastProgress, float delay, float distance, float maxDistance,
        bool visible, bool fireBlocked)
    {
        // Both timers must be a full delay old, e.g. a delay of 5 at now 20 needs lastRecovery and
        // lastProgress at or before 15.
        return !visible && !fireBlocked && now - lastRecovery >= delay &&
            now - lastProgress >= delay && distance > 15f;
    }

    internal static bool Super(float sample, float chance)
    {
        return sample < chance;
    }
}
