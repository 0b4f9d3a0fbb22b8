/*
 * Prefix on GrabbableObject.SetScrapValue. When the object has no ScanNodeProperties anywhere
 * below it, inactive children included, it builds a child named ScanNode with a trigger
 * BoxCollider and a node filled from the item's data. The check runs on every call, so later calls
 * find the added node and do nothing.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace RENLELIO.Controller;

// Some modded scrap ships without a ScanNodeProperties child, so it can't be scanned and code that
// expects a scan node fails on it. When such an item gets its scrap value, give it a default node.
[Absorbed]
[HarmonyPatch(typeof(GrabbableObject), "SetScrapValue")]
internal static class BaconScanNode
{
    private const int ScanLayer = 22;

    private static bool Prepare() => Bacon.Sub("BaconFixer 스캔 노드", "스캔 노드 없는 모드 폐품에 스캔 노드를 붙임");

    private static void Prefix(GrabbableObject __instance)
    {
        try
        {
            if (__instance == null || __instance.GetComponentInChildren<ScanNodeProperties>(true) != null) return;
            // The child is parented with worldPositionStays false, so it sits at the item's local
            // origin.
            var go = new GameObject("ScanNode") { layer = ScanLayer };
            go.transform.SetParent(__instance.transform, false);
            go.AddComponent<BoxCollider>().isTrigger = true;
            var node = go.AddComponent<ScanNodeProperties>();
            // The header falls back to the GameObject's name when itemProperties is null, and it
            // also serves as the log key.
            node.headerText = __instance.itemProperties != null ? __instance.itemProperties.itemName : __instance.name;
            node.nodeType = 2;
            node.minRange = 1;
            node.maxRange = 13;
            node.requiresLineOfSight = true;
            node.creatureScanID = -1;
            Bacon.Once("scan|" + node.headerText, $"'{node.headerText}' had no scan node, added one");
        }
        catch (Exception e) { Bacon.Warn("scan node", e); }
    }
}
