/*
 * Holds three Harmony patch classes together with Bacon, which gates them. Each patch class
 * decides in Prepare whether Harmony applies it. Bacon.Sub reads a per-item config value once,
 * caches it and logs when it is off, and Bacon.Once logs a given key only once. The clock prefix
 * turns hide requests into show requests while a round is away from the ship. The type-name prefix
 * serves TypeByName from a lock-guarded cache that its postfix fills, including misses, and an
 * AssemblyLoad handler clears those misses. The audio prefix makes every worker thread hold one
 * monitor until the Harmony finalizer releases it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using BepInEx.Bootstrap;
using UnityEngine;
using Unity.Netcode;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

namespace RENLELIO.Controller
{
    /// <summary>항상 표시 시계(원본 AlwaysShowClock 대체). 함선 단계가 아닐 때 HUD 시계를 숨기려는 호출을
    /// 보이기로 바꿔, 시설 안에서도 시계가 보이게 한다.</summary>
    [Absorbed]
    [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.SetClockVisible))]
    internal static class AlwaysShowClock
    {
        private const string Key = "시계 항상 표시";
        /// <summary>
        /// Harmony applies this class only when Prepare returns true, so the result of Ctl.Use
        /// decides whether the patch exists at all.
        /// </summary>
        static bool Prepare() => Ctl.Use(Key, "행성에 있는 동안 시설 안에서도 HUD 시계 표시 (원본 AlwaysShowClock 대체, 재시작 후 적용)",
            "AUniqueName.AlwaysShowClock", "AlwaysShowClock");
        static void Prefix(ref bool visible)
        {
            try
            {
                var sor = StartOfRound.Instance;
                // Only hide requests are changed: false with inShipPhase false becomes true, while
                // requests during the ship phase, show requests, and calls made before
                // StartOfRound.Instance exists pass through unchanged.
                if (!visible && sor != null && !sor.inShipPhase) visible = true;
            }
            catch (Exception e) { Ctl.Warn("clock", e); }
        }
    }

    /// <summary>BaconFixer 내장판. 모드팩 공통 오류 수정 묶음을 설정 하나(BaconFixer)로 끄고 켜며,
    /// 항목마다 따로 끄는 칸도 있다.</summary>
    internal static class Bacon
    {
        /// <summary>
        /// This is evaluated again on every read, and Sub consults it before using its cache.
        /// </summary>
        public static bool On => Ctl.Use("BaconFixer", "모드팩 공통 오류 수정 묶음 (BaconFixer 내장판). 원본이 깔려 있으면 자동으로 꺼짐", "baconfixer", "BaconFixer");
        /// <summary>
        /// Caches each item's value so that its config entry is bound and its off message is logged
        /// once.
        /// </summary>
        private static readonly Dictionary<string, bool> subs = new Dictionary<string, bool>();
        /// <summary>항목별로 따로 끄는 칸. 묶음 전체가 꺼져 있으면 항상 꺼짐이며, 설정으로 끈 항목은 로그에 남는다.</summary>
        public static bool Sub(string key, string desc)
        {
            // While the bundle is off, nothing is cached, so a later call checks On again.
            if (!On) return false;
            if (subs.TryGetValue(key, out var have)) return have;
            have = Ctl.Bind(key, true, desc).Value;
            if (!have) RENLELIO.Gift.Plugin.Log.LogInfo("controller: BaconFixer part '" + key + "' off by config");
            subs[key] = have;
            return have;
        }
        /// <summary>해당 GUID의 플러그인이 올라와 있는지.</summary>
        public static bool Has(string guid) => Chainloader.PluginInfos.ContainsKey(guid);
        /// <summary>
        /// The lock covers only the set insert, so concurrent callers log each key once and the
        /// logging itself happens outside the lock.
        /// </summary>
        public static void Once(string key, string msg, bool warn = false)
        {
            lock (said) { if (!said.Add(key)) return; }
            if (warn) RENLELIO.Gift.Plugin.Log.LogWarning("controller/bacon: " + msg);
            else RENLELIO.Gift.Plugin.Log.LogInfo("controller/bacon: " + msg);
        }
        public static void Warn(string where, Exception e) => Ctl.Warn("bacon " + where, e);
        /// <summary>
        /// Returns false so that a Prepare method can return this directly, which skips its patch
        /// and logs the reason once for each fix.
        /// </summary>
        public static bool Skip(string fix, string why) { Once("skip|" + fix, fix + ": " + why + ", skipped"); return false; }
        private static readonly HashSet<string> said = new HashSet<string>();
    }

    /// <summary>AccessTools.TypeByName는 찾을 때마다 모든 어셈블리를 훑는다. 결과를 기억해 두고,
    /// 어셈블리가 새로 올라오면 실패 결과만 지운다.</summary>
    [Absorbed]
    [HarmonyPatch]
    internal static class BaconTypeByName
    {
        private static MethodInfo target;
        /// <summary>
        /// Ensures the AssemblyLoad handler is added only once even if Prepare runs again.
        /// </summary>
        private static bool hooked;
        private static bool Prepare()
        {
            if (!Bacon.Sub("BaconFixer 타입 검색 캐시", "이름으로 타입을 찾는 결과를 기억해 첫 터미널 사용 때 멈춤을 없앰")) return false;
            target = target ?? AccessTools.Method(typeof(AccessTools), "TypeByName", new[] { typeof(string) });
            if (target == null) return Bacon.Skip("TypeByName cache", "HarmonyX TypeByName(string) not found");
            if (!hooked)
            {
                hooked = true;
                // A newly loaded assembly may define names that earlier failed, so only cached
                // misses are dropped; found types stay cached. Dynamic assemblies do not clear
                // anything.
                AppDomain.CurrentDomain.AssemblyLoad += (s, a) => { if (!a.LoadedAssembly.IsDynamic) { lock (gate) { foreach (var k in misses) cache.Remove(k); misses.Clear(); } } };
            }
            return true;
        }
        private static System.Reflection.MethodBase TargetMethod() => target;
        /// <summary>
        /// Ordinal keys match names exactly and case-sensitively. A null value records a miss, and
        /// a lookup that hits it returns null without searching.
        /// </summary>
        private static readonly Dictionary<string, Type> cache = new Dictionary<string, Type>(StringComparer.Ordinal);
        private static readonly List<string> misses = new List<string>();
        private static readonly object gate = new object();
        /// <summary>
        /// Runs ahead of normal-priority prefixes; when it returns false, the original search is
        /// skipped.
        /// </summary>
        [HarmonyPriority(Priority.HigherThanNormal)]
        static bool Prefix(string name, ref Type __result, out bool __state)
        {
            // __state is set to true only when the original must run, which tells the Postfix to
            // cache whatever that search returns.
            __state = false;
            if (string.IsNullOrEmpty(name)) return true;
            try
            {
                lock (gate) { if (cache.TryGetValue(name, out var hit)) { __result = hit; return false; } }
                Type t = null;
                try { t = Type.GetType(name, false); } catch { }
                // Searches loaded assemblies in the order returned and stops at the first type
                // found, ignoring assemblies that throw.
                if (t == null) foreach (var a in AppDomain.CurrentDomain.GetAssemblies()) { try { t = a.GetType(name, false); } catch { t = null; } if (t != null) break; }
                if (t != null) { Remember(name, t); __result = t; return false; }
            }
            catch (Exception e) { Bacon.Warn("TypeByName cache", e); return true; } // 캐시가 스스로 문제를 만들면 원본대로 검색한다
            __state = true;
            return true;
        }
        /// <summary>
        /// Stores the original's result even when it is null, so a repeated unknown name skips the
        /// search until a new assembly loads.
        /// </summary>
        static void Postfix(string name, Type __result, bool __state) { if (__state && !string.IsNullOrEmpty(name)) Remember(name, __result); }
        /// <summary>
        /// Null results are also listed in misses, so the AssemblyLoad handler can remove exactly
        /// those entries.
        /// </summary>
        private static void Remember(string name, Type t) { lock (gate) { cache[name] = t; if (t == null) misses.Add(name); } }
    }

    /// <summary>메인 스레드가 아닌 곳에서 소리 클립을 만들거나 요청을 정리하는 호출을 한 번에 하나씩 돌게 한다
    /// (DownloadHandlerAudioClip.GetContent, UnityWebRequest.Dispose).</summary>
    [Absorbed]
    [HarmonyPatch]
    internal static class BaconAudioThreads
    {
        private static Thread main;
        private static readonly object turn = new object();
        /// <summary>
        /// main is set only once, to the thread that first runs Prepare. Until then the Prefix
        /// locks nothing.
        /// </summary>
        private static bool Prepare() { if (!Bacon.Sub("BaconFixer 소리 로딩 직렬화", "여러 스레드가 동시에 소리를 만들다 종료 때 튕기는 문제 방지 (시작 로딩이 조금 느려짐)")) return false; if (main == null) main = Thread.CurrentThread; return true; }
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            var get = AccessTools.Method(typeof(UnityEngine.Networking.DownloadHandlerAudioClip), "GetContent", new[] { typeof(UnityEngine.Networking.UnityWebRequest) });
            var dispose = AccessTools.Method(typeof(UnityEngine.Networking.UnityWebRequest), "Dispose");
            if (get != null) yield return get;
            if (dispose != null) yield return dispose;
        }
        private static void Prefix(out bool __state)
        {
            // Calls on the main thread never wait, so only worker threads queue on turn.
            bool second = main != null && Thread.CurrentThread != main;
            // Monitor is reentrant, so nested patched calls on the same worker thread enter again
            // without blocking.
            if (second) Monitor.Enter(turn);   // 메인 스레드는 잠그지 않는다
            __state = second;
            if (second) Bacon.Once("audio", "sound clips are made on worker threads; they now take turns");
        }
        /// <summary>
        /// __state ensures Exit runs only on threads that entered, which is never the main thread.
        /// </summary>
        private static void Finalizer(bool __state) { if (__state) Monitor.Exit(turn); }   // 예외로 끝나도 반드시 놓는다
    }
}
