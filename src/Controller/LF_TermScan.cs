/*
 * Before terminal text is post-processed, replaces the [scanForItems] token with a scrap count and
 * value computed here. In ship phase it sums all scrap. Otherwise it counts scrap outside the ship
 * and elevator, using either exact values or a seeded per-item estimate held near each item's real
 * value. The game's own handling then finds no token left to fill.
 */
using System;
using HarmonyLib;
using RENLELIO.Gift;
using UnityEngine;

namespace RENLELIO.Controller
{
    // [scanForItems] — 원본: 스캔 명령(매 실행마다 계산)과 동일한 결과를 모드가 짐작한다
    [Absorbed]
    [HarmonyPatch(typeof(Terminal), "TextPostProcess")]
    internal static class LF_TermScan
    {
        static bool Prepare() => LF.Prep();

        static void Prefix(ref string modifiedDisplayText)
        {
            try
            {
                bool allScrap = LF.TermScan.Value;
                bool ragdolls = LF.ScanBodies.Value;
                if (!allScrap && !ragdolls) return;
                // Text without the token is left untouched.
                if (modifiedDisplayText == null || !modifiedDisplayText.Contains("[scanForItems]")) return;
                var sp = StartOfRound.Instance;
                var rm = RoundManager.Instance;
                if (sp == null || rm == null) return;
                bool exact = LF.ExactScan.Value; // 정확 값 표시 여부
                // The value multiplier applies only when TermScan is on; with ragdolls alone, raw
                // values are used.
                float multiplier = allScrap ? rm.scrapValueMultiplier : 1f;
                // Seeding from the map seed plus 91 makes the estimate repeat for the same map, as
                // long as FindObjectsOfType returns items in the same order.
                var rng = new System.Random(sp.randomMapSeed + 91);
                int before = 0, totalBefore = 0;
                var items = UnityEngine.Object.FindObjectsOfType<GrabbableObject>();
                foreach (var g in items)
                {
                    if (g == null || g.itemProperties == null || !g.itemProperties.isScrap) continue;
                    // With ScanBodies on, ragdolls are left out of every count.
                    if (ragdolls && g is RagdollGrabbableObject) continue;
                    if (sp.inShipPhase) { totalBefore += g.scrapValue; before++; continue; }
                    if (g.isInShipRoom || g.isInElevator) continue;
                    if (exact) totalBefore += g.scrapValue;
                    else
                    {
                        var item = g.itemProperties;
                        // The upper bound of Next is exclusive. For example, min 20 and max 60
                        // draw a value from 20 to 59.
                        int raw = item.maxValue > item.minValue ? rng.Next(item.minValue, item.maxValue) : item.minValue;
                        int val = (int)(raw * multiplier);
                        // The window widens with each counted item. The first item, with before at
                        // 0, always counts its real value. For the third item, with before at 2
                        // and a real value of 50, the estimate is clamped to between 38 and 68.
                        totalBefore += Mathf.Clamp(val, g.scrapValue - 6 * before, g.scrapValue + 9 * before);
                    }
                    before++;
                }
                string result = sp.inShipPhase
                    ? $"There are {before} objects in the ship, totalling at ${totalBefore}."
                    : exact
                        ? $"There are {before} objects outside the ship, totalling at an exact value of ${totalBefore}."
                        : $"There are {before} objects outside the ship, totalling at an approximate value of ${totalBefore}.";
                modifiedDisplayText = modifiedDisplayText.Replace("[scanForItems]", result);
            }
            catch (Exception e) { Ctl.Warn("LethalFixes terminal scan", e); }
        }
    }
}
