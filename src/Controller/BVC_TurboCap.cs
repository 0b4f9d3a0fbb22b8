/*
 * Transpilers that replace fixed boost caps in VehicleController with the configured BVC.Turbo. In
 * AddTurboBoost, the first integer constant 5 becomes a call to Cap. In ReactToDamage, the first
 * float 5 that is directly followed by a division becomes a call to CapF. Each transpiler logs a
 * warning and leaves the method unchanged when its pattern is not found.
 */
using HarmonyLib;
using RENLELIO.Gift;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;

namespace RENLELIO.Controller
{
    /// <summary>최대 부스트량.
    /// 원본의 부스트 상한 상수 5를 설정값으로 바꾼다.</summary>
    [Absorbed]
    [HarmonyPatch] internal static class BVC_TurboCap
    {
        static bool Prepare() { if (!BVC.On) return false; BVC.BindNumbers(); return true; }

        static int Cap() => BVC.Turbo;                       // 5가 나오던 자리에 넣는다

        static float CapF() => BVC.Turbo;

        // 충전 상한 5 를 설정값으로 바꾼다
        [HarmonyPatch(typeof(VehicleController), "AddTurboBoost"), HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Add(IEnumerable<CodeInstruction> instructions)
        {
            var list = instructions.ToList(); bool done = false;
            for (int i = 0; i < list.Count && !done; i++)
                if (list[i].opcode == OpCodes.Ldc_I4_5) { list[i] = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(BVC_TurboCap), nameof(Cap))).MoveLabelsFrom(list[i]); done = true; }
            if (!done) Plugin.Log.LogWarning("controller: AddTurboBoost cap not found");
            return list;
        }

        // 미터 표시의 ÷5 를 캡에 맞춰 바꾼다
        [HarmonyPatch(typeof(VehicleController), "ReactToDamage"), HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Meter(IEnumerable<CodeInstruction> instructions)
        {
            var list = instructions.ToList(); bool done = false;
            for (int i = 0; i + 1 < list.Count && !done; i++)
                if (list[i].opcode == OpCodes.Ldc_R4 && list[i].operand is float f && f == 5f && list[i + 1].opcode == OpCodes.Div)
                { list[i] = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(BVC_TurboCap), nameof(CapF))).MoveLabelsFrom(list[i]); done = true; }
            if (!done) Plugin.Log.LogWarning("controller: turbo meter cap not found");
            return list;
        }
    }
}
