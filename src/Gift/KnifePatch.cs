/*
 * Changes knife hits and starting credits through three patches. Before each HitKnife call, the
 * knife's hit force is set to its first-seen force plus the card bonus. Inside HitKnife, the first
 * 0.75 constant is replaced with a value chosen per knife. The terminal's starting credits are set
 * to zero before its Awake runs.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace RENLELIO.Gift {
    [HarmonyPatch(typeof(KnifeItem), nameof(KnifeItem.HitKnife))]
    internal static class KnifePatch {
        /// <summary>
        /// Keeps each knife's force as first seen, so the bonus is always added to that value and
        /// never stacks across repeated hits.
        /// </summary>
        private static readonly Dictionary<KnifeItem, int> baseForce = new Dictionary<KnifeItem, int>();
        private static void Prefix(KnifeItem __instance) {
            if (!baseForce.TryGetValue(__instance, out int baseV)) baseForce[__instance] = baseV = __instance.knifeHitForce;
            // Example: a base of 1 and a card total of 2.7 gives 1 + 2 = 3, because the cast
            // truncates. A total of -5 is clamped to 1.
            __instance.knifeHitForce = Mathf.Max(1, baseV + (int)Plugin.Sum(c => c.KnifeForce));
        }
    }

    // 긴 식칼: 기본 0.75 → 1.5 (HitKnife 안의 0.75 상수 1곳만 교체).
    [HarmonyPatch(typeof(KnifeItem), nameof(KnifeItem.HitKnife))]
    internal static class LongKnife {
        public static float Dist(KnifeItem k) {
            return k != null && k.scrapValue == 1 ? 1.5f : 0.75f;
        }
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code) {
            bool done = false;
            foreach (CodeInstruction ci in code) {
                // Only the first matching ldc.r4 is replaced. HitKnife is an instance method, so
                // ldarg.0 loads the knife and Dist leaves a float on the stack where the constant
                // was.
                if (!done && ci.opcode == OpCodes.Ldc_R4 && ci.operand is float f && Mathf.Approximately(f, 0.75f)) {
                    done = true;
                    CodeInstruction pushThis = new CodeInstruction(OpCodes.Ldarg_0);
                    pushThis.labels.AddRange(ci.labels); // 점프 대상이었다면 라벨을 달아준 명령으로 옮김
                    pushThis.blocks.AddRange(ci.blocks); // try/catch 시작에 붙어 있었다면 유지
                    yield return pushThis;
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(LongKnife), nameof(Dist)));
                    continue;
                }
                yield return ci;
            }
            // When nothing matched, the method body is emitted unchanged.
            if (!done) Plugin.Log.LogWarning("long knife: distance constant not found");
        }
    }

    // 시드 기프트: 터미널 시작 자금 0.
    [HarmonyPatch(typeof(Terminal), "Awake")]
    internal static class StartCredits {
        private static void Prefix(Terminal __instance) { __instance.startingCreditsAmount = 0; }
    }
}
