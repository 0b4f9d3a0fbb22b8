/*
 * Sets the ship lever hold time to 4 seconds when the ship is in its ship phase, no days remain
 * before the deadline, and the level has time; otherwise it restores the previous hold time. Start
 * records the lever's hold time as the default unless it already equals 4. Each time holding
 * begins, the hold time is set from the current state.
 */
using System;
using HarmonyLib;
using RENLELIO.Gift;

namespace RENLELIO.Controller
{
    // 이륙 레버 홀드 시간 — 원본 ModSync.Level 과 동일: 마감일 착륙만 4.0초
    [Absorbed]
    [HarmonyPatch]
    internal static class LF_Lever
    {
        /// <summary>
        /// A value of -1 means no default has been recorded yet, so 0.7 is used as the fallback.
        /// </summary>
        static float defaultHold = -1f;

        static bool Prepare() => LF.Prep();

        [HarmonyPostfix]
        [HarmonyPatch(typeof(StartMatchLever), "Start")]
        static void Start(StartMatchLever __instance)
        {
            if (__instance.triggerScript != null && __instance.triggerScript.timeToHold != 4f)
                defaultHold = __instance.triggerScript.timeToHold;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(StartMatchLever), "BeginHoldingInteractOnLever")]
        static void Hold(StartMatchLever __instance)
        {
            try
            {
                if (!LF.Lever.Value) return;
                var trigger = __instance.triggerScript;
                var sp = __instance.playersManager;
                var tod = TimeOfDay.Instance;
                if (trigger == null || sp == null || tod == null) return;
                if (sp.inShipPhase && tod.daysUntilDeadline <= 0 && sp.currentLevel != null && sp.currentLevel.planetHasTime)
                    trigger.timeToHold = 4f;
                else if (trigger.timeToHold == 4f)
                    trigger.timeToHold = defaultHold > 0f ? defaultHold : 0.7f;
            }
            catch (Exception e) { Ctl.Warn("LethalFixes lever", e); }
        }
    }
}
