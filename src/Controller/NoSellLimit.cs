/*
 * Lifts the cap on how many items the company deposit desk accepts by rewriting the IL of
 * PlaceItemOnCounter. Harmony applies the patch only when Prepare, through Ctl.Use, returns true.
 * Transpiler then finds the constant that follows the length of the deskObjectsContainer array,
 * raises it to int.MaxValue, and logs whether that spot was found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using RENLELIO.Gift;

namespace RENLELIO.Controller
{
    /// <summary>판매대에 올릴 수 있는 개수 제한 해제(원본 NoSellLimit 대체).</summary>
    [HarmonyPatch(typeof(DepositItemsDesk), nameof(DepositItemsDesk.PlaceItemOnCounter))]
    [Absorbed]
    internal static class NoSellLimit
    {
        private const string Key = "판매대 제한 없음";

        private static bool Prepare()
        {
            return Ctl.Use(
                Key,
                "회사 판매대에 올리는 물건 수 제한 해제 (원본 NoSellLimit 대체, 재시작 후 적용)",
                Ctl.GuidSellLimit, "NoSellLimit");
        }

        /// <summary>
        /// At most one site is rewritten. If the pattern is absent or the field lookup throws, the
        /// method keeps the game's IL.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var codes = instructions.ToList();
            var hit = false;
            try
            {
                var field = AccessTools.Field(typeof(DepositItemsDesk), "deskObjectsContainer");
                for (var k = 0; k < codes.Count && !hit; k++)
                {
                    if (codes[k].opcode != OpCodes.Ldlen) continue;
                    var j = k + 1;
                    if (j < codes.Count && codes[j].opcode == OpCodes.Conv_I4) j++;
                    if (j >= codes.Count) continue;
                    // The constant must come right after ldlen, with at most one conv.i4 between
                    // them.
                    if (codes[j].opcode != OpCodes.Ldc_I4 && codes[j].opcode != OpCodes.Ldc_I4_S) continue;
                    var hitField = false;
                    // A length counts only if its array was loaded from deskObjectsContainer
                    // within the four instructions before it.
                    for (var m = Math.Max(0, k - 4); m < k; m++)
                        if (CodeInstructionExtensions.LoadsField(codes[m], field)) hitField = true;
                    if (!hitField) continue;
                    // The long ldc.i4 form is forced because ldc.i4.s holds only a signed byte and
                    // cannot carry int.MaxValue.
                    codes[j].opcode = OpCodes.Ldc_I4;
                    codes[j].operand = int.MaxValue;
                    hit = true;
                }
            }
            catch (Exception e) { Ctl.Warn("sell limit", e); }
            if (hit) Plugin.Log.LogInfo("controller: deposit desk item limit removed");
            else Plugin.Log.LogWarning("controller: deposit desk item limit not found, left vanilla");
            return codes;
        }
    }
}
