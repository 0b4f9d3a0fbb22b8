/*
 * Patches the MoveNext of the turnOnLights and FlickerPoweredLights iterators on RoundManager, so
 * the Prefix runs each time either coroutine resumes. Each run removes the entries of
 * allPoweredLightsAnimators that compare equal to null.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RENLELIO.Controller;

// RoundManager keeps powered lights as a plain list of Animators. When a light is destroyed mid-game
// the list keeps the dead reference, and the light coroutines throw on it. Drop destroyed entries
// before each step of those coroutines.
[Absorbed]
[HarmonyPatch]
internal static class BaconDestroyedLights
{
    private static bool Prepare() => Bacon.Sub("BaconFixer 지워진 조명", "지워진 조명 때문에 건물 일부가 어둡게 남는 문제 수정");

    // Both coroutines walk the list, so patch the MoveNext of each.
    private static readonly Predicate<Animator> gone = a => a == null;
    /// <summary>
    /// A name that cannot be found is reported through Skip and left unpatched; the other coroutine
    /// is still patched.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (var name in new[] { "turnOnLights", "FlickerPoweredLights" })
        {
            var m = AccessTools.Method(typeof(RoundManager), name);
            var next = m != null ? AccessTools.EnumeratorMoveNext(m) : null;
            if (next != null) yield return next;
            else Bacon.Skip("destroyed lights", "RoundManager." + name + " not found");
        }
    }

    private static void Prefix()
    {
        try
        {
            var list = RoundManager.Instance != null ? RoundManager.Instance.allPoweredLightsAnimators : null;
            if (list == null || list.Count == 0) return;
            // Unity's overloaded == makes a destroyed Animator equal null, so the predicate
            // catches destroyed entries. The list is changed in place, so the resuming coroutine
            // already sees it trimmed.
            int removed = list.RemoveAll(gone);
            if (removed > 0) Bacon.Once("lights", $"removed {removed} destroyed light(s) from the powered lights list");
        }
        catch (Exception e) { Bacon.Warn("destroyed lights", e); }
    }
}
