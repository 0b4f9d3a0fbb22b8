/*
 * Adds a Finalizer to SoftMask's MaterialReplacer.IsMaterialReplacerType, which Prepare finds by
 * its assembly-qualified name and caches in target. When that method throws, the Finalizer
 * swallows the exception and sets the result to false.
 */
using System;
using HarmonyLib;

namespace RENLELIO.Controller;

// SoftMask checks loaded types with MaterialReplacer.IsMaterialReplacerType; a type that fails to load
// throws out of that check. Treat such a type as not a replacer and note the first one.
[Absorbed]
[HarmonyPatch]
internal static class BaconSoftMaskScan
{
    private static System.Reflection.MethodInfo target;
    private static int skipped;

    private static bool Prepare()
    {
        if (!Bacon.Sub("BaconFixer SoftMask 검색", "SoftMask 타입 검색 예외로 매 프레임 오류가 나는 문제 수정")) return false;
        // The lookup is repeated only while target is still null.
        if (target == null)
        {
            var t = Type.GetType("SoftMasking.MaterialReplacer, com.olegknyazev.softmask", false);
            target = t != null ? AccessTools.Method(t, "IsMaterialReplacerType", new[] { typeof(Type) }) : null;
        }
        return target != null || Bacon.Skip("SoftMask scan", "SoftMasking.MaterialReplacer.IsMaterialReplacerType not found");
    }

    private static System.Reflection.MethodBase TargetMethod() => target;

    private static Exception Finalizer(Exception __exception, Type __0, ref bool __result)
    {
        // With no exception, the original result stands.
        if (__exception == null) return null;
        __result = false;
        // skipped counts every swallowed exception, but only the first one is logged, naming the
        // type and its assembly.
        if (skipped++ == 0)
            Bacon.Once("softmask", "SoftMask type scan skipped " + __0?.FullName + " from " + __0?.Assembly.GetName().Name + " (" + __exception.GetType().Name + ")");
        // Returning null suppresses the exception, so the caller receives false.
        return null;
    }
}
