/*
 * Widens what the shovel, knife and shotgun can hit and frees shovels stuck mid-swing, with every
 * patch gated on MeleeFix.On. The shovel and knife prefixes add the MeleeFix.Terrain layer bit to
 * the weapon's hit mask on each activation. The shovel prefix also records button releases in
 * releasedAt, keyed by instance ID, so the next press can tell whether a swing never finished. The
 * shotgun transpiler rewrites ShootGun in three places and passes the hit count and the ear value
 * to MeleeFix helpers, with a warning if any site is missing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using RENLELIO.Gift;
using UnityEngine;

namespace RENLELIO.Controller
{
    /// <summary>삽: 나무(지형)도 맞게 하고, 멈춘 휘두르기를 풀어 준다.</summary>
    [HarmonyPatch(typeof(Shovel), nameof(Shovel.ItemActivate))]
    [Absorbed]
    internal static class ShovelActivatePatch
    {
        private static readonly AccessTools.FieldRef<Shovel, int> mask = AccessTools.FieldRefAccess<Shovel, int>("shovelMask");
        private static readonly AccessTools.FieldRef<Shovel, PlayerControllerB> prev = AccessTools.FieldRefAccess<Shovel, PlayerControllerB>("previousPlayerHeldBy");
        private static readonly AccessTools.FieldRef<Shovel, Coroutine> routine = AccessTools.FieldRefAccess<Shovel, Coroutine>("reelingUpCoroutine");
        /// <summary>
        /// Holds the last release time per shovel instance and is read on the next press to judge
        /// whether the swing is stuck.
        /// </summary>
        private static readonly Dictionary<int, float> releasedAt = new Dictionary<int, float>();

        private static bool Prepare() => MeleeFix.On;

        private static void Prefix(Shovel __instance, bool buttonDown)
        {
            try
            {
                // ORing the bit can be repeated, so after the first activation the mask no longer
                // changes.
                if (MeleeFix.Trees.Value)
                    mask(__instance) |= 1 << MeleeFix.Terrain;

                if (!MeleeFix.Unstick.Value || __instance.playerHeldBy == null || !__instance.reelingUp) return;
                var id = __instance.GetInstanceID();
                if (!buttonDown)
                {
                    releasedAt[id] = Time.time;
                    return;
                }

                // A changed holder means the running coroutine belongs to someone else's swing.
                // Stuck example: released at 10.0 s and pressed at 11.2 s gives 1.2, which is not
                // over 1.5, so nothing happens; a press at 11.6 s gives 1.6 and the swing is
                // reset.
                var swapped = prev(__instance) != __instance.playerHeldBy;
                var stuck = !__instance.isHoldingButton && releasedAt.TryGetValue(id, out var at) && Time.time - at > 1.5f;
                if (!swapped && !stuck) return;

                // The coroutine is stopped, its field nulled and reelingUp cleared, so the game's
                // ItemActivate, which still runs after this prefix, sees no swing in progress.
                var co = routine(__instance);
                if (co != null) __instance.StopCoroutine(co);
                routine(__instance) = null;
                __instance.reelingUp = false;
                releasedAt.Remove(id);
                Plugin.Log.LogInfo("[컨트롤러] 멈춘 삽 복구" + (swapped ? " (휘두르던 사람이 바뀜)" : ""));
            }
            catch (Exception e) { MeleeFix.Warn("shovel", e); }
        }
    }

    /// <summary>칼: 나무(지형)도 맞게 한다.</summary>
    [HarmonyPatch(typeof(KnifeItem), nameof(KnifeItem.ItemActivate))]
    [Absorbed]
    internal static class KnifeActivatePatch
    {
        private static readonly AccessTools.FieldRef<KnifeItem, int> mask = AccessTools.FieldRefAccess<KnifeItem, int>("knifeMask");

        private static bool Prepare() => MeleeFix.On;

        private static void Prefix(KnifeItem __instance)
        {
            try
            {
                if (MeleeFix.Trees.Value)
                    mask(__instance) |= 1 << MeleeFix.Terrain;
            }
            catch (Exception e) { MeleeFix.Warn("knife", e); }
        }
    }

    /// <summary>산탄총: 맞은 대상 버퍼 확장, 대상 정리, 이명 세기 조정.</summary>
    [HarmonyPatch(typeof(ShotgunItem), nameof(ShotgunItem.ShootGun))]
    [Absorbed]
    internal static class ShotgunShootPatch
    {
        private static bool Prepare() => MeleeFix.On;

        /// <summary>
        /// Builds a load of the local that a stloc wrote, using ldloca.s when the address is asked
        /// for. The short stloc.0–3 forms carry no operand, so their index comes from the opcode.
        /// </summary>
        private static CodeInstruction LoadLocal(CodeInstruction store, bool address)
        {
            var op = address ? OpCodes.Ldloca_S : OpCodes.Ldloc_S;
            if (store.operand is LocalBuilder local) return new CodeInstruction(op, local);
            int index;
            if (store.opcode == OpCodes.Stloc_0) index = 0;
            else if (store.opcode == OpCodes.Stloc_1) index = 1;
            else if (store.opcode == OpCodes.Stloc_2) index = 2;
            else if (store.opcode == OpCodes.Stloc_3) index = 3;
            else index = Convert.ToInt32(store.operand);
            return new CodeInstruction(op, (byte)index);
        }

        /// <summary>
        /// Two stores count as the same local only when both opcode and operand match.
        /// </summary>
        private static bool SameLocal(CodeInstruction x, CodeInstruction y)
        {
            return x.opcode == y.opcode && Equals(x.operand, y.operand);
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            var codes = new List<CodeInstruction>(code);
            var buffer = false;
            var targets = false;
            var ears = false;
            CodeInstruction earStore = null;
            for (var k = 0; k < codes.Count; k++)
            {
                var c = codes[k];
                // The hit buffer's size constant of 10 becomes 50. Labels move to the new
                // instruction so branches that targeted the old one still land on it.
                if (!buffer && c.opcode == OpCodes.Newarr && Equals(c.operand, typeof(RaycastHit))
                    && k > 0 && CodeInstructionExtensions.LoadsConstant(codes[k - 1], 10L))
                {
                    codes[k - 1] = CodeInstructionExtensions.MoveLabelsFrom(new CodeInstruction(OpCodes.Ldc_I4, 50), codes[k - 1]);
                    buffer = true;
                    continue;
                }

                if (!targets && c.opcode == OpCodes.Call && c.operand is MethodInfo method
                    && method.Name == "SphereCastNonAlloc" && k + 1 < codes.Count
                    && CodeInstructionExtensions.IsStloc(codes[k + 1]))
                {
                    // Right after SphereCastNonAlloc's hit count is stored, PrepShotgun receives
                    // the shotgun, ShootGun's first argument and the address of that count, so it
                    // can change the count in place. Adding 5 to k moves past the store and the
                    // four inserted instructions.
                    codes.InsertRange(k + 2, new[]
                    {
                        new CodeInstruction(OpCodes.Ldarg_0),
                        new CodeInstruction(OpCodes.Ldarg_1),
                        LoadLocal(codes[k + 1], true),
                        new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(MeleeFix), "PrepShotgun")),
                    });
                    targets = true;
                    k += 5;
                    continue;
                }

                // The first 0.8 constant stored to a local marks the ear variable. Its store is
                // kept so the later 0.5 written to the same local can be found.
                if (earStore == null && c.opcode == OpCodes.Ldc_R4 && c.operand is float near
                    && Mathf.Approximately(near, 0.8f) && k + 1 < codes.Count
                    && CodeInstructionExtensions.IsStloc(codes[k + 1]))
                {
                    earStore = codes[k + 1];
                    continue;
                }

                if (!ears && earStore != null && c.opcode == OpCodes.Ldc_R4 && c.operand is float far
                    && Mathf.Approximately(far, 0.5f) && k + 1 < codes.Count && SameLocal(codes[k + 1], earStore))
                {
                    // With 0.5 already on the stack, the local's current value is pushed and
                    // EarSeverity is called on both, so the store that follows saves its result
                    // instead of plain 0.5.
                    codes.InsertRange(k + 1, new[]
                    {
                        LoadLocal(earStore, false),
                        new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(MeleeFix), "EarSeverity")),
                    });
                    ears = true;
                    k += 2;
                }
            }

            if (!buffer || !targets || !ears)
                Plugin.Log.LogWarning($"[컨트롤러] 근접 무기 수정: 산탄총 일부 패치 위치 못 찾음 (버퍼 {buffer}, 대상정리 {targets}, 이명 {ears})");
            return codes;
        }
    }
}
