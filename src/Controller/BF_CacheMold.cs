/*
 * Harmony patch that rewrites each listed game method so its
 * Object.FindObjectOfType<MoldSpreadManager>() call becomes a call to the BF.Mold getter. Prepare
 * gates the patch, TargetMethods supplies the methods, and Transpiler swaps the call in their IL.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Object = UnityEngine.Object;

namespace RENLELIO.Controller;

[Absorbed]
[HarmonyPatch]
static class BF_CacheMold
{
    /// <summary>
    /// When this returns false Harmony applies nothing, so no listed method is rewritten.
    /// </summary>
    static bool Prepare() => BF.Ready() && BF.F("CacheLookups");
    static IEnumerable<MethodBase> TargetMethods()
    {
        (Type type, string name)[] methods =
        [
            (typeof(BushWolfEnemy), "Update"),
            (typeof(GameNetworkManager), "SaveGameValues"),
            (typeof(RoundManager), "GenerateNewLevelClientRpc"),
            (typeof(RoundManager), "ResetEnemyVariables"),
            (typeof(RoundManager), "SpawnWeedEnemies"),
            (typeof(RoundManager), "SpawnRandomOutsideEnemy"),
            (typeof(StartOfRound), "ResetMoldStates")
        ];
        foreach (var (type, name) in methods)
        {
            var method = AccessTools.Method(type, name);
            // Methods missing from the loaded game are skipped instead of failing the patch.
            if (method != null) yield return method;
        }
    }
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
    {
        var find = AccessTools.Method(typeof(Object), nameof(Object.FindObjectOfType), [], [typeof(MoldSpreadManager)]);
        var get = AccessTools.PropertyGetter(typeof(BF), nameof(BF.Mold));

        foreach (var instr in code)
        {
            if (instr.Calls(find))
            {
                // Only the call target changes, so the getter must take no arguments and leave a
                // MoldSpreadManager-compatible value on the stack.
                instr.opcode = OpCodes.Call;
                instr.operand = get;
            }
            yield return instr;
        }
    }
}
