/*
 * Transpiler on PlayerControllerB.DestroyItemInSlot, applied only when both plugin GUIDs are
 * loaded. It runs at the last priority, so it sees the method after the other plugins'
 * transpilers. It looks for the pair ldarg.1 followed by a call to UpdateSlotIcons from the
 * DestroyItemInSlotFix assembly, and rewrites the pair into instructions that load
 * HUDManager.Instance.itemSlotIcons[slot] and set its enabled to false. On any failure it returns
 * the instructions it was given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace RENLELIO.Controller;

// DestroyItemInSlotFix replaces the stock icon line in DestroyItemInSlot with a call to its own
// UpdateSlotIcons(slot), which keeps DawnLib's DestroyItemInSlot fix from applying when both are
// installed. Put the stock line back: HUDManager.Instance.itemSlotIcons[slot].enabled = false.
[Absorbed]
[HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DestroyItemInSlot))]
internal static class BaconDestroyItemSlot
{
    private const string DawnLib = "com.github.teamxiaolan.dawnlib";
    private const string SlotFix = "JacobG5.DestroyItemInSlotFix";

    private static bool Prepare() => Bacon.Sub("BaconFixer 슬롯 아이템 파괴",
        "DawnLib과 DestroyItemInSlotFix가 함께 있을 때 DawnLib 수정이 끝까지 적용되게")
        && Bacon.Has(DawnLib) && Bacon.Has(SlotFix);

    [HarmonyPriority(Priority.Last)]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var list = instructions.ToList();
        try
        {
            var getInstance = AccessTools.PropertyGetter(typeof(HUDManager), nameof(HUDManager.Instance));
            var icons = AccessTools.Field(typeof(HUDManager), nameof(HUDManager.itemSlotIcons));
            var enabledSetter = AccessTools.PropertySetter(typeof(Behaviour), nameof(Behaviour.enabled));
            // If a game member cannot be found, the method is returned as it was received.
            if (getInstance == null || icons == null || enabledSetter == null) return list;
            // The loop starts at 1 because each match needs the instruction before it.
            for (int i = 1; i < list.Count; i++)
            {
                var ins = list[i];
                // A call that carries labels or exception blocks is left alone, since only the
                // preceding instruction's labels and blocks are carried over.
                if (ins.opcode != OpCodes.Call || !(ins.operand is MethodInfo m) || m.Name != "UpdateSlotIcons"
                    || m.DeclaringType == null || m.DeclaringType.Assembly.GetName().Name != "DestroyItemInSlotFix"
                    || list[i - 1].opcode != OpCodes.Ldarg_1 || ins.labels.Count > 0 || ins.blocks.Count > 0) continue;
                // Labels and blocks on the removed ldarg.1 move to the first new instruction, so
                // jumps that targeted the old line land on the new one.
                var replacement = new CodeInstruction(OpCodes.Call, getInstance).MoveLabelsFrom(list[i - 1]).MoveBlocksFrom(list[i - 1]);
                // Two instructions come out and six go in: Instance, its itemSlotIcons array, the
                // slot argument, the element, the constant 0 as false, and then the enabled
                // setter.
                list.RemoveRange(i - 1, 2);
                list.InsertRange(i - 1, new[] {
                    replacement,
                    new CodeInstruction(OpCodes.Ldfld, icons),
                    new CodeInstruction(OpCodes.Ldarg_1),
                    new CodeInstruction(OpCodes.Ldelem_Ref),
                    new CodeInstruction(OpCodes.Ldc_I4_0),
                    new CodeInstruction(OpCodes.Callvirt, enabledSetter)});
                // With the match at i, the new block spans i-1 to i+4. Adding 4 here, plus the
                // loop's own increment, resumes the search just after the inserted code.
                i += 4;
                Bacon.Once("destroyitem", "restored the vanilla icon lines DestroyItemInSlotFix replaced, so DawnLib's DestroyItemInSlot fix can apply");
            }
        }
        catch (Exception e) { Bacon.Warn("destroy item in slot", e); return instructions; }
        return list;
    }
}
