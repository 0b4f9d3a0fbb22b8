/*
 * Prefix on every NavMeshBuilder method named BuildNavMeshData, UpdateNavMeshData or
 * UpdateNavMeshDataAsync that takes a List<NavMeshBuildSource> named sources. Before the bake it
 * removes the unreadable mesh sources from that list in place, collecting names not seen before
 * into fresh. It then logs one line with up to eight of those names and clears fresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace RENLELIO.Controller;

// NavMeshBuilder logs an error for every mesh source that isn't readable and then skips it. Remove
// those sources before the bake: the result is the same, and each mesh name is logged only once.
[Absorbed]
[HarmonyPatch]
internal static class BaconNavMeshSources
{
    private static bool Prepare() => Bacon.Sub("BaconFixer 읽기 불가 메시", "내비메시 굽기 때 읽기 불가 메시 오류 제거 (결과 동일)");

    private static IEnumerable<MethodBase> TargetMethods()
    {
        var found = AccessTools.GetDeclaredMethods(typeof(NavMeshBuilder))
            .Where(m => m.Name == "BuildNavMeshData" || m.Name == "UpdateNavMeshData" || m.Name == "UpdateNavMeshDataAsync")
            .Where(m => m.GetParameters().Any(p => p.Name == "sources"
                && p.ParameterType == typeof(List<NavMeshBuildSource>)))
            .Cast<MethodBase>().ToList();
        if (found.Count == 0) Bacon.Skip("nav mesh sources", "Unity bake methods not found");
        return found;
    }

    /// <summary>
    /// named holds every mesh name reported so far for the life of the process; fresh holds only
    /// the names that are new in the current Prefix call.
    /// </summary>
    private static readonly HashSet<string> named = new HashSet<string>();
    private static readonly List<string> fresh = new List<string>();

    private static void Prefix(List<NavMeshBuildSource> sources)
    {
        try
        {
            if (sources == null || sources.Count == 0) return;
            // The predicate fills fresh as a side effect while RemoveAll runs.
            int removed = sources.RemoveAll(unreadable);
            // A bake that removes only meshes already named logs nothing. The logged count covers
            // all removals, so 10 removed with 3 new names prints 10 and lists those 3.
            if (fresh.Count > 0)
            {
                RENLELIO.Gift.Plugin.Log.LogInfo($"controller/bacon: left {removed} unreadable mesh(es) out of a nav mesh bake (Unity skips them anyway): "
                    + string.Join(", ", fresh.Take(8)) + (fresh.Count > 8 ? " ..." : ""));
                fresh.Clear();
            }
        }
        catch (Exception e) { Bacon.Warn("nav mesh sources", e); }
    }

    private static readonly Predicate<NavMeshBuildSource> unreadable = Unreadable;
    private static bool Unreadable(NavMeshBuildSource s)
    {
        // Only Mesh-shaped sources whose sourceObject is a live Mesh that is not readable are
        // removed; other shapes and readable meshes stay.
        if (s.shape != NavMeshBuildSourceShape.Mesh || !(s.sourceObject is Mesh mesh) || mesh == null || mesh.isReadable) return false;
        if (named.Add(mesh.name)) fresh.Add(mesh.name);
        return true;
    }
}
