/*
 * Patches the constructor of MrovLib's BuyableUnlockable, found by reflection, so that a row whose
 * Price is not above zero gets the largest itemCost among its terminal nodes. Prepare resolves the
 * constructor, the Nodes, Node, NodeConfirm and Unlockable fields and the Price and Name
 * properties once, and caches them in static fields. TargetMethod hands the cached constructor to
 * Harmony, and Postfix reads and writes through the same handles, so Prepare must succeed before
 * either of them runs.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace RENLELIO.Controller;

// MrovLib's store rows can record an unlockable's price as $0. Patch BuyableUnlockable's constructor
// and fill the price from the terminal nodes that belong to the item.
[Absorbed]
[HarmonyPatch]
internal static class BaconStorePrice
{
    /// <summary>
    /// Caches the outcome of Prepare in three states: null means not tried yet, false means
    /// resolution failed, and true means every handle below is set.
    /// </summary>
    private static bool? ready;
    private static ConstructorInfo ctor;
    private static FieldInfo fNodes, fNode, fConfirm, fUnlockable;
    private static PropertyInfo pPrice, pName;

    private static bool Prepare()
    {
        if (!Bacon.Sub("BaconFixer 상점 가격", "MrovLib 상점 표에서 $0으로 보이는 해금 아이템 가격을 실제 값으로")
            || !Bacon.Has("MrovLib")) return false;
        if (ready.HasValue) return ready.Value;
        // Set to false before any lookup, so if resolution stops early, later Prepare calls return
        // false at once instead of repeating the lookups.
        ready = false;
        var asm = Chainloader.PluginInfos["MrovLib"].Instance?.GetType().Assembly;
        Type buyable = asm?.GetType("MrovLib.ContentType.BuyableUnlockable", false);
        var thing = asm?.GetType("MrovLib.ContentType.BuyableThing", false);
        var rel = asm?.GetType("MrovLib.ContentType.RelatedNodes", false);
        if (buyable == null || thing == null || rel == null) return Bacon.Skip("store price", "MrovLib layout changed");
        // Only the overload taking (Terminal, RelatedNodes) is patched, and Postfix relies on its
        // first argument being the Terminal it receives as __0.
        ctor = AccessTools.Constructor(buyable, new[] { typeof(Terminal), rel });
        fNodes = AccessTools.Field(thing, "Nodes");
        fNode = AccessTools.Field(rel, "Node");
        fConfirm = AccessTools.Field(rel, "NodeConfirm");
        fUnlockable = AccessTools.Field(buyable, "Unlockable");
        pPrice = AccessTools.Property(thing, "Price");
        pName = AccessTools.Property(thing, "Name");
        // Price must have a setter because Postfix writes it back; pName may stay null because it
        // is only read with the null-conditional operator.
        if (ctor == null || fNodes == null || fNode == null || fConfirm == null || fUnlockable == null
            || pPrice == null || pPrice.SetMethod == null) return Bacon.Skip("store price", "MrovLib layout changed");
        ready = true;
        return true;
    }

    private static MethodBase TargetMethod() => ctor;

    // Use the highest cost any of the item's terminal nodes carries, falling back to the keyword nodes
    // that point at the same ship unlockable. A row that still comes to $0 stays $0.
    private static void Postfix(object __instance, Terminal __0)
    {
        try
        {
            // A price already above zero is left untouched; the cast expects Price to be an int.
            if ((int)pPrice.GetValue(__instance) > 0) return;
            var n = fNodes.GetValue(__instance);
            var node = n != null ? fNode.GetValue(n) as TerminalNode : null;
            var confirm = n != null ? fConfirm.GetValue(n) as TerminalNode : null;
            var unlockable = fUnlockable.GetValue(__instance) as UnlockableItem;
            // Candidates are combined with Mathf.Max, so node 0, confirm 60 and shopSelectionNode
            // 0 give 60.
            int price = 0;
            if (node != null) price = Mathf.Max(price, node.itemCost);
            if (confirm != null) price = Mathf.Max(price, confirm.itemCost);
            if (unlockable != null && unlockable.shopSelectionNode != null) price = Mathf.Max(price, unlockable.shopSelectionNode.itemCost);
            // The keyword search runs only when nothing positive was found and the node refers to
            // a ship unlockable, that is, an ID of zero or above.
            if (price <= 0 && node != null && node.shipUnlockableID >= 0)
            {
                // If the constructor received a null Terminal, any Terminal in the scene is used
                // instead.
                var t = __0 != null ? __0 : UnityEngine.Object.FindObjectOfType<Terminal>();
                var keywords = t != null && t.terminalNodes != null ? t.terminalNodes.allKeywords : null;
                if (keywords != null)
                    foreach (var kw in keywords)
                        if (kw != null && kw.compatibleNouns != null)
                            foreach (var noun in kw.compatibleNouns)
                                if (noun != null && noun.result != null && noun.result.shipUnlockableID == node.shipUnlockableID)
                                    price = Mathf.Max(price, noun.result.itemCost);
            }
            // When no positive price is found, the row keeps its original value and nothing is
            // logged.
            if (price <= 0) return;
            pPrice.SetValue(__instance, price);
            // The label comes from Name, then the unlockable's name, then "?", and the same label
            // forms the Once key.
            var name = (pName?.GetValue(__instance) as string) ?? unlockable?.unlockableName ?? "?";
            Bacon.Once("price|" + name, $"store price for '{name}' was $0 in MrovLib, now ${price}");
        }
        catch (Exception e) { Bacon.Warn("store price", e); }
    }
}
