/*
 * Sweeps every ParticleSystem returned by Resources.FindObjectsOfTypeAll, inactive ones included,
 * and sets the main stop action of each sub-emitter system to None. Sweep runs from a sceneLoaded
 * handler added in Prepare and from the Postfix on FinishGeneratingNewLevelClientRpc. The seen
 * set, shared by both, holds instance IDs so that each sub-emitter is examined at most once for
 * the life of the process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RENLELIO.Controller;

// Unity warns about sub-emitters whose stop action is not None and ignores the value anyway. Set it to
// None on every sub-emitter once, after each scene load and each level generation, so the warning stops
// with no visible change.
[Absorbed]
[HarmonyPatch(typeof(RoundManager), nameof(RoundManager.FinishGeneratingNewLevelClientRpc))]
internal static class BaconSubEmitterStop
{
    /// <summary>
    /// Keeps repeated Prepare calls from adding a second sceneLoaded handler.
    /// </summary>
    private static bool hooked;
    private static readonly HashSet<int> seen = new HashSet<int>();

    private static bool Prepare()
    {
        if (!Bacon.Sub("BaconFixer 서브 이미터 경고", "비 효과 등의 서브 이미터 정지 동작 경고 제거 (보이는 것 동일)")) return false;
        if (!hooked)
        {
            hooked = true;
            // The handler is never removed, so it keeps sweeping after every scene load.
            SceneManager.sceneLoaded += (scene, mode) => Sweep("scene " + scene.name);
        }
        return true;
    }
    private static void Postfix() => Sweep("level generated");

    private static void Sweep(string when)
    {
        try
        {
            int fixedCount = 0;
            var names = new List<string>();
            foreach (var ps in Resources.FindObjectsOfTypeAll<ParticleSystem>())
            {
                if (ps == null) continue;
                var sub = ps.subEmitters;
                // A disabled sub-emitter module is passed over without marking its children as
                // seen, so a later sweep can still reach them.
                if (!sub.enabled) continue;
                for (int i = 0, n = sub.subEmittersCount; i < n; i++)
                {
                    var child = sub.GetSubEmitterSystem(i);
                    // A child is marked seen before its stop action is checked, so one already at
                    // None is not looked at again, and a child shared by several parents is
                    // handled once.
                    if (child == null || !seen.Add(child.GetInstanceID())) continue;
                    var main = child.main;
                    if (main.stopAction == ParticleSystemStopAction.None) continue;
                    main.stopAction = ParticleSystemStopAction.None;
                    fixedCount++;
                    // At most six names are kept, and the trailing ellipsis appears whenever more
                    // were fixed than named; for example, 9 fixed with 6 named adds it.
                    if (names.Count < 6) names.Add(ps.transform.root.name + "/" + child.name);
                }
            }
            if (fixedCount > 0)
                RENLELIO.Gift.Plugin.Log.LogInfo($"controller/bacon: ({when}) cleared {fixedCount} sub-emitter stop action(s) Unity ignores and warns about: "
                    + string.Join(", ", names.Distinct()) + (fixedCount > names.Count ? " ..." : ""));
        }
        catch (Exception e) { Bacon.Warn("sub-emitter stop", e); }
    }
}
