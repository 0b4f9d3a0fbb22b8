/*
 * Three classes work together here. BaconOffNavMeshTick wraps EnemyAI.DoAIInterval: its Prefix
 * clears moveTowardsDestination for an enabled agent that is off the NavMesh and records this in
 * __state, and its Finalizer sets the flag back after the method. BaconOffNavMeshPath answers
 * SetDestinationToPosition with false for an off-mesh agent when checkForPath is set. Both report
 * through BaconOffNavMesh.Report, which keys its message by enemy type.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace RENLELIO.Controller;

// DoAIInterval steers the agent toward its destination whenever moveTowardsDestination is set, which
// throws every tick for an enemy whose agent is not on a NavMesh. Clear the flag for the call so the
// rest of the AI keeps running, and put it back afterwards.
[Absorbed]
[HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.DoAIInterval))]
internal static class BaconOffNavMeshTick
{
    private static bool Prepare() => Bacon.Sub("BaconFixer 내비메시 밖 적", "내비메시 밖 적의 반복 오류를 적 종류마다 한 줄로");

    private static void Prefix(EnemyAI __instance, out bool __state)
    {
        // __state starts false, so the Finalizer restores only a flag this Prefix actually
        // cleared, even when the try block throws.
        __state = false;
        try
        {
            var agent = __instance.agent;
            if (__instance.moveTowardsDestination && agent != null && agent.enabled && !agent.isOnNavMesh)
            {
                __instance.moveTowardsDestination = false;
                __state = true;
                BaconOffNavMesh.Report(__instance);
            }
        }
        catch (Exception e) { Bacon.Warn("off nav mesh", e); }
    }

    /// <summary>
    /// A Finalizer runs even when DoAIInterval throws, so the flag is not lost. Because it returns
    /// void, any exception passes on unchanged.
    /// </summary>
    private static void Finalizer(EnemyAI __instance, bool __state)
    {
        if (__state && __instance != null) __instance.moveTowardsDestination = true;
    }
}

// SetDestinationToPosition with checkForPath calculates a path, which throws for an agent off the
// NavMesh. For such an agent clear the path and report that no path was found.
[Absorbed]
[HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.SetDestinationToPosition))]
internal static class BaconOffNavMeshPath
{
    private static bool Prepare() => Bacon.Sub("BaconFixer 내비메시 밖 적", "내비메시 밖 적의 반복 오류를 적 종류마다 한 줄로");

    private static bool Prefix(EnemyAI __instance, Vector3 position, bool checkForPath, ref bool __result)
    {
        try
        {
            var agent = __instance.agent;
            // A call without checkForPath, or with an agent on the mesh, goes to the stock method.
            if (!checkForPath || agent == null || agent.isOnNavMesh) return true;
            var rm = RoundManager.Instance;
            if (rm != null) rm.GetNavMeshPosition(position, rm.navHit, 1.75f, __instance.agentMask);
            // path1 is created if absent and emptied, so code that reads it afterwards finds no
            // corners.
            if (__instance.path1 == null) __instance.path1 = new NavMeshPath();
            __instance.path1.ClearCorners();
            // Only enabled agents are reported, but a disabled one is still answered with false.
            if (agent.enabled) BaconOffNavMesh.Report(__instance);
            __result = false;
            return false;
        }
        catch (Exception e) { Bacon.Warn("off nav mesh path", e); return true; }
    }
}

internal static class BaconOffNavMesh
{
    /// <summary>
    /// The enemy type's name, or the GameObject's name when there is none, serves as both label and
    /// Once key, so every enemy of one type shares one key.
    /// </summary>
    public static void Report(EnemyAI e)
    {
        var type = e.enemyType != null ? e.enemyType.enemyName : e.name;
        Bacon.Once("offmesh|" + type, $"'{type}' is off the nav mesh; it can't path until it's back on (errors muted)");
    }
}
