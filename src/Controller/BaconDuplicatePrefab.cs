/*
 * Runs before NetworkPrefabs.AddPrefabRegistration. For a plain prefab carrying a NetworkObject
 * whose source hash is already a key in NetworkPrefabOverrideLinks, it reports the registration as
 * failed and skips the original method, so the existing entry stays. Every other case falls
 * through to the stock method.
 */
using System;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace RENLELIO.Controller;

// NetworkPrefabs.AddPrefabRegistration reports an error when a second prefab with an already registered
// GlobalObjectIdHash is added. Skip such a registration, keep the first one, and log one line per hash
// naming both prefabs.
[Absorbed]
[HarmonyPatch(typeof(NetworkPrefabs), "AddPrefabRegistration")]
internal static class BaconDuplicatePrefab
{
    private static bool Prepare() => Bacon.Sub("BaconFixer 중복 프리팹", "같은 네트워크 프리팹 중복 등록 오류를 해시마다 한 줄 기록으로");

    private static bool Prefix(NetworkPrefabs __instance, NetworkPrefab networkPrefab, ref bool __result)
    {
        try
        {
            // Only entries without an override are handled; a null networkPrefab yields a value
            // that is not None and also falls through.
            if (networkPrefab?.Override != NetworkPrefabOverride.None) return true;
            var prefab = networkPrefab.Prefab;
            if (prefab == null || !prefab.TryGetComponent(out NetworkObject _)) return true;
            var hash = networkPrefab.SourcePrefabGlobalObjectIdHash;
            if (__instance.NetworkPrefabOverrideLinks == null
                || !__instance.NetworkPrefabOverrideLinks.TryGetValue(hash, out var existing)) return true;
            var other = existing?.Prefab != null ? existing.Prefab.name : "?";
            // The same name means one prefab was added twice and gets a plain line; different
            // names mean a hash collision and are logged with the extra true flag.
            if (other == prefab.name)
                Bacon.Once("prefab|" + hash, $"duplicate network prefab '{prefab.name}' ({hash}) skipped");
            else
                Bacon.Once("prefab|" + hash, $"network hash {hash} is shared by '{other}' and '{prefab.name}', keeping '{other}'", true);
            // The caller sees false, the result for a registration that did not happen.
            __result = false;
            return false;
        }
        catch (Exception e) { Bacon.Warn("duplicate prefab", e); return true; }
    }
}
