/*
 * Rewrites the IL of CadaverBloomAI.Start and three ShowerTrigger methods so each
 * FindObjectOfType<CadaverGrowthAI> call instead reads the static BF.Cadaver field. Prepare
 * applies the patch only when BF.Ready and the CacheLookups flag are both true. TargetMethods
 * yields only the methods that resolve, and Transpiler edits the matching instructions in place.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace RENLELIO.Controller;

// CadaverBloomAI.Start, ShowerTrigger add/remove/Update: replace FindObjectOfType<CadaverGrowthAI> with the cached BF.Cadaver.
[Absorbed]
[HarmonyPatch]
internal static class BF_CacheCadaver
{
    static bool Prepare()
    {
        return BF.Ready() && BF.F("CacheLookups");
    }

    static IEnumerable<MethodBase> TargetMethods()
    {
        foreach ((System.Type type, string name) in new[]
        {
            (typeof(CadaverBloomAI), "Start"),
            (typeof(ShowerTrigger), "AddPlayerToShower"),
            (typeof(ShowerTrigger), "RemovePlayerFromShower"),
            (typeof(ShowerTrigger), "Update")
        })
        {
            // A name that does not resolve is skipped, so the patch still applies to the methods
            // that do exist.
            if (AccessTools.Method(type, name) is { } method)
            {
                yield return method;
            }
        }
    }

    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
    {
        MethodInfo find = AccessTools.Method(typeof(Object), nameof(Object.FindObjectOfType), [], [typeof(CadaverGrowthAI)]);
        FieldInfo field = AccessTools.Field(typeof(BF), nameof(BF.Cadaver));

        foreach (CodeInstruction instruction in code)
        {
            if (instruction.Calls(find))
            {
                // The generic call takes no arguments and pushes one reference, as ldsfld does, so
                // the stack stays balanced. Reusing the same instruction object keeps any labels
                // or blocks attached to it.
                instruction.opcode = OpCodes.Ldsfld;
                instruction.operand = field;
            }

            yield return instruction;
        }
    }
}
