/*
 * Turns off the shadows of the light inside two named items, and restores them when the
 * PropShadows setting is switched back on. The first shadow mode seen for each item name is cached
 * and reused on restore. New items are handled in a GrabbableObject.Start postfix. A
 * setting-change handler, registered once, re-applies the setting to every grabbable object in the
 * scene.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using RENLELIO.Gift;
using UnityEngine;

namespace RENLELIO.Controller
{
    // 소품 조명 그림자 — 원본 ModSync.Item 패치(포스트픽스 + 설정 변경 시 씬 갱신).
    // 랜턴/호흡기 Light 의 shadows 만 끄고 켜기(원본: PropLightShadows).
    [Absorbed]
    [HarmonyPatch]
    internal static class LF_PropShadows
    {
        static readonly HashSet<string> Items = new HashSet<string> { "FancyLamp", "LungApparatus" };
        static readonly Dictionary<string, LightShadows> original = new Dictionary<string, LightShadows>();
        /// <summary>
        /// Guards against subscribing the handler twice if Prepare runs more than once.
        /// </summary>
        static bool hooked;

        static bool Prepare()
        {
            if (!LF.Prep()) return false;
            if (!hooked)
            {
                hooked = true;
                LF.PropShadows.SettingChanged += delegate
                {
                    try { foreach (var g in UnityEngine.Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None)) Apply(g); }
                    catch (Exception e) { Ctl.Warn("LethalFixes prop shadows", e); }
                };
            }
            return true;
        }

        static void Apply(GrabbableObject g)
        {
            if (g == null || g.itemProperties == null) return;
            string n = g.itemProperties.name;
            if (!Items.Contains(n)) return;
            var light = g.GetComponentInChildren<Light>();
            if (light == null) return;
            // Only the first value seen for a name is stored. Later items with the same name
            // restore to that value rather than to their own.
            if (!original.ContainsKey(n)) original[n] = light.shadows;
            light.shadows = LF.PropShadows.Value ? original[n] : LightShadows.None;
        }

        // 원본: Item, GrabbableObject.Start — 소품이 생길 때 조명 그림자 갱신
        [HarmonyPostfix]
        [HarmonyPatch(typeof(GrabbableObject), "Start")]
        static void ItemStart(GrabbableObject __instance)
        {
            // Applied only while the setting is off, so new items keep their prefab shadows when
            // it is on.
            try { if (!LF.PropShadows.Value) Apply(__instance); }
            catch (Exception e) { Ctl.Warn("LethalFixes prop shadows", e); }
        }
    }
}
