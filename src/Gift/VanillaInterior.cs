/*
 * Restricts generated interiors to a fixed set of flow asset names when Plugin.VanillaInterior is
 * on. Before a floor is generated, the level's interior candidate list is trimmed to vanilla
 * entries. Just before DunGen generates, a second check swaps any non-vanilla flow for a
 * rarity-weighted vanilla pick seeded from the map seed, so the same seed always yields the same
 * pick. Both steps get their candidates from VanillaChoices. Separately, the host resends its
 * settings before each game start.
 */
using System.Collections.Generic;
using System.Linq;
using DunGen;
using DunGen.Graph;
using HarmonyLib;
using UnityEngine;

namespace RENLELIO.Gift {
    // 바닐라 인테리어 = Level1Flow~3 + 베리언트. 에셋 이름으로만 판별.
    public static class VanillaInterior {
        static readonly HashSet<string> Flows = new HashSet<string> {
            "Level1Flow", "Level2Flow", "Level3Flow", "Level1Flow3Exits", "Level1FlowExtraLarge"
        };
        public static bool IsVanilla(DungeonFlow f) { return f != null && Flows.Contains(f.name); }
        // 그 레벨이 쓸 수 있는 인테리어 후보 중 바닐라만.
        // 바닐라가 하나도 없으면 Level1Flow 하나(rarity 100), 그것도 없으면 null.
        public static IntWithRarity[] VanillaChoices(RoundManager rm, SelectableLevel lv) {
            IndoorMapType[] types = rm.dungeonFlowTypes;
            if (types == null) return null;
            IntWithRarity[] cur = (lv != null) ? lv.dungeonFlowTypes : null;
            if (cur == null) cur = new IntWithRarity[0];
            // An entry survives only if its id indexes rm.dungeonFlowTypes and that type's flow
            // name is in the set. Null entries and out-of-range ids are dropped.
            IntWithRarity[] keep = cur.Where(x => x != null && x.id >= 0 && x.id < types.Length &&
                IsVanilla(types[x.id]?.dungeonFlow)).ToArray();
            if (keep.Length > 0) return keep;
            int idx = System.Array.FindIndex(types, t => t?.dungeonFlow != null && t.dungeonFlow.name == "Level1Flow");
            // The fallback is the index of the first type whose flow is named Level1Flow, given
            // rarity 100.
            return idx >= 0 ? new[] { new IntWithRarity(idx, 100, null) } : null;
        }
    }

    // 층 생성 직전 selectableLevel.dungeonFlowTypes에서 비바닐라 타입을 빼고 바닐라만 남김.
    [HarmonyPatch(typeof(RoundManager), "GenerateNewFloor")]
    internal static class VanillaInteriorFilter {
        /// <summary>
        /// Runs after other prefixes on this method, so entries they add are filtered too.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(RoundManager __instance) {
            try {
                if (!Plugin.VanillaInterior) return;
                SelectableLevel lv = __instance.currentLevel;
                if (lv == null) return;
                IntWithRarity[] keep = VanillaInterior.VanillaChoices(__instance, lv);
                // The array is replaced only when the result differs from the current entries. A
                // null result leaves the level untouched.
                if (keep != null && (lv.dungeonFlowTypes == null || !keep.SequenceEqual(lv.dungeonFlowTypes)))
                    lv.dungeonFlowTypes = keep;
            } catch (System.Exception e) { Plugin.Log.LogWarning("vanilla interior: " + e.Message); }
        }
    }

    // 안전망: 던전 생성 직전 현재 DungeonFlow가 비바닐라면 바닐라 후보 중 rarity 가중치로 골라 교체.
    [HarmonyPatch(typeof(RuntimeDungeon), nameof(RuntimeDungeon.Generate))]
    internal static class VanillaInteriorGuard {
        private static void Prefix(RuntimeDungeon __instance) {
            try {
                if (!Plugin.VanillaInterior) return;
                RoundManager rm = RoundManager.Instance;
                DungeonGenerator gen = __instance.Generator;
                if (rm == null || gen == null || gen.DungeonFlow == null) return;
                if (VanillaInterior.IsVanilla(gen.DungeonFlow)) return;
                IntWithRarity[] keep = VanillaInterior.VanillaChoices(rm, rm.currentLevel);
                if (keep == null) return;
                System.Random sel = new System.Random(StartOfRound.Instance.randomMapSeed + 911);
                // Each weight is at least 1, so zero or negative rarities still get a chance.
                // Example: rarities 300 and 100 give a total of 400. A pick of 350 minus 300 is
                // 50, and minus 100 is -50, which selects the second entry.
                int total = keep.Sum(c => Mathf.Max(1, c.rarity));
                int pick = sel.Next(total);
                int idx = keep[0].id;
                foreach (IntWithRarity c in keep) {
                    pick -= Mathf.Max(1, c.rarity);
                    if (pick < 0) { idx = c.id; break; }
                }
                Plugin.Log.LogInfo("[RENLELIO] 바닐라 인테리어만: " + gen.DungeonFlow.name + " → " + rm.dungeonFlowTypes[idx].dungeonFlow.name);
                gen.DungeonFlow = rm.dungeonFlowTypes[idx].dungeonFlow;
                // currentDungeonType is kept in step with the flow actually used.
                rm.currentDungeonType = idx;
            } catch (System.Exception e) { Plugin.Log.LogWarning("vanilla interior guard: " + e.Message); }
        }
    }

    // 설정 동기화 보강: 매 출항 직전 호스트가 설정을 한 번 더 보냄.
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.StartGame))]
    internal static class CfgSyncOnStart {
        /// <summary>
        /// Any exception is swallowed, so a failed resend never stops the game from starting.
        /// </summary>
        private static void Prefix() { try { if (Plugin.IsHost) Net.SendCfg(); } catch { } }
    }
}
