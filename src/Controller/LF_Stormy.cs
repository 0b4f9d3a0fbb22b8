/*
 * Keeps the storm weather's conductive-metal list in step with items that appear or disappear
 * during the day, and can empty the list and the current target when the weather is disabled.
 * BeginDay records the running weather instance and a time 15 seconds later. Item Start adds
 * conductive metal only after that time, and item OnDestroy removes entries. OnDisable drops the
 * active reference, so later item events do nothing.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using RENLELIO.Gift;
using UnityEngine;

namespace RENLELIO.Controller
{
    // 폭풍우(StormyWeather) 금속 목록 — 원본 ModSync.Weather.StormyWeather 와 동일:
    // onDisable 에서 금속 목록과 대상 타격물 비우기.
    [Absorbed]
    [HarmonyPatch]
    internal static class LF_Stormy
    {
        /// <summary>
        /// Only one instance is tracked; each BeginDay replaces it.
        /// </summary>
        static StormyWeather active;
        static float gatherAt;

        /// <summary>
        /// The field reference reaches the private list directly, so Clear, Add and Remove change
        /// the weather's own list.
        /// </summary>
        static readonly AccessTools.FieldRef<StormyWeather, List<GrabbableObject>> Metal =
            AccessTools.FieldRefAccess<StormyWeather, List<GrabbableObject>>("metalObjects");
        static readonly AccessTools.FieldRef<StormyWeather, GrabbableObject> Target =
            AccessTools.FieldRefAccess<StormyWeather, GrabbableObject>("targetingMetalObject");

        static bool Prepare() => LF.Prep();

        [HarmonyPostfix]
        [HarmonyPatch(typeof(StormyWeather), "BeginDay")]
        static void BeginDay(StormyWeather __instance)
        {
            active = __instance;
            // For example, a day beginning at time 100 ignores items that start before time 115.
            gatherAt = Time.time + 15f; // 시작 직후 일괄 수집이 끝날 때까지 대기
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(StormyWeather), "OnDisable")]
        static void OnDisable(StormyWeather __instance)
        {
            try
            {
                // Released before the setting check, so the stale reference is dropped even when
                // reset is off.
                if (active == __instance) active = null;
                if (!LF.StormReset.Value) return;
                Metal(__instance)?.Clear();
                // Assigning through the field reference writes the private target field.
                Target(__instance) = null;
            }
            catch (Exception e) { Ctl.Warn("LethalFixes stormy disable", e); }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(GrabbableObject), "Start")]
        static void ItemStart(GrabbableObject __instance)
        {
            try
            {
                // A disabled but not yet cleared weather object adds nothing.
                if (active == null || !LF.StormNewItems.Value || !active.isActiveAndEnabled) return;
                if (Time.time < gatherAt) return; // 시작 시 일괄 수집 중 — 중복·과거물품 제외(원본 방식)
                var item = __instance.itemProperties;
                if (item == null || !item.isConductiveMetal) return;
                var list = Metal(active);
                // The Contains check keeps one item from being listed twice.
                if (list != null && !list.Contains(__instance)) list.Add(__instance);
            }
            catch (Exception e) { Ctl.Warn("LethalFixes stormy item", e); }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(GrabbableObject), "OnDestroy")]
        static void ItemDestroy(GrabbableObject __instance)
        {
            try
            {
                if (active == null || !LF.StormDestroyed.Value) return;
                Metal(active)?.Remove(__instance);
            }
            catch (Exception e) { Ctl.Warn("LethalFixes stormy destroy", e); }
        }
    }
}
