/*
 * Takes over LethalModDataLib's parameterless RegisterModDataAttributes. Prepare finds it and the
 * four-argument overload by reflection and binds the overload as a delegate, and TargetMethod
 * returns the parameterless one to Harmony. The Prefix then walks the loader's plugin list itself,
 * feeds every type of each loaded plugin assembly to the delegate, and returns false so the stock
 * scan does not run. If the walk throws, the Prefix returns true and the stock scan runs instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace RENLELIO.Controller;

// LethalModDataLib registers save data for the types of every loaded plugin. Replace that scan with one
// that skips plugins which failed to load, so the remaining registrations still complete. Registration
// for a single plugin goes through the library's own per-type method.
[Absorbed]
[HarmonyPatch]
internal static class BaconModData
{
    private const string LibGuid = "MaxWasUnavailable.LethalModDataLib";
    /// <summary>
    /// Caches the outcome of Prepare: null when not tried, false when failed, true when all and one
    /// are set.
    /// </summary>
    private static bool? ready;
    private static MethodInfo all;
    private static Action<string, Type, object, string> one;

    private static bool Prepare()
    {
        if (!Bacon.Sub("BaconFixer 모드 데이터 등록", "로드 실패한 플러그인이 있어도 LethalModDataLib 저장 항목 등록을 끝까지")
            || !Bacon.Has(LibGuid)) return false;
        if (ready.HasValue) return ready.Value;
        ready = false;
        var lib = Chainloader.PluginInfos[LibGuid].Instance?.GetType().Assembly
            .GetType("LethalModDataLib.Features.ModDataAttributeCollector", false);
        all = lib != null ? AccessTools.Method(lib, "RegisterModDataAttributes", Type.EmptyTypes) : null;
        var per = lib != null ? AccessTools.Method(lib, "RegisterModDataAttributes", new[] { typeof(string), typeof(Type), typeof(object), typeof(string) }) : null;
        if (all == null || per == null || per.ReturnType != typeof(void)) return Bacon.Skip("mod data", "LethalModDataLib layout changed");
        // The delegate is bound with no instance; if binding throws, the patch is skipped with the
        // exception message.
        try { one = AccessTools.MethodDelegate<Action<string, Type, object, string>>(per, null); }
        catch (Exception e) { return Bacon.Skip("mod data", "delegate failed: " + e.Message); }
        ready = true;
        return true;
    }

    private static MethodBase TargetMethod() => all;

    // Replaces the stock scan; falls back to it if this one fails.
    private static bool Prefix()
    {
        try
        {
            int ok = 0, skipped = 0;
            var seen = new HashSet<Assembly>();
            // ToList takes a snapshot, so the loop does not enumerate the live plugin dictionary
            // while registration runs.
            foreach (var entry in Chainloader.PluginInfos.Values.ToList())
            {
                var plugin = entry?.Instance as BaseUnityPlugin;
                // A missing or non-BaseUnityPlugin instance counts as skipped.
                if (plugin == null) { skipped++; continue; } // the loader already explained why it failed
                var asm = plugin.GetType().Assembly;
                // Several plugins can share one assembly. Each assembly is scanned once, under the
                // GUID of the first plugin met, and a repeat counts as neither ok nor skipped.
                if (!seen.Add(asm)) continue;
                Type[] types;
                // A partial load still yields the types that did load, with the null entries
                // dropped; any other failure counts the plugin as skipped.
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                catch { skipped++; continue; }
                // Each type is passed with the plugin's GUID and null for the remaining two
                // arguments.
                foreach (var type in types) one(entry.Metadata.GUID, type, null, null);
                ok++;
            }
            // Logs only when at least one plugin was skipped; for example, 40 scanned and 2
            // skipped gives one line with both counts.
            if (skipped > 0) Bacon.Once("moddata", $"mod data: scanned {ok} plugin assemblies, skipped {skipped} plugin(s) that failed to load");
            return false;
        }
        catch (Exception e) { Bacon.Warn("mod data", e); return true; }
    }
}
