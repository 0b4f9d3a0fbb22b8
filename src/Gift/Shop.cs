/*
 * Turns the terminal's buyable items, vehicles and ship unlockables into cards in Plugin.All, and
 * carries out what those cards give. Shop items go straight into the terminal's dropship order
 * list while it holds fewer than 12 entries; the rest wait in Pending until Refill finds the order
 * list empty. Vehicles wait in PendingVehicles until the dropship holds no vehicle, and any other
 * game item waits in PendingScrap until DropScrap spawns it inside a given ItemDropship. Upgrades
 * and decor are identified by their index in the unlockables list, and their prices and terminal
 * nodes are found by scanning the shop keywords. Refill and RefillVehicle only act on the host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Unity.Netcode;
using UnityEngine;
using Random = UnityEngine.Random;

namespace RENLELIO.Gift;

public static class Shop
{
    /// <summary>
    /// Lookups ignore case, and Ko returns any name not listed here unchanged.
    /// </summary>
    static readonly Dictionary<string, string> KoNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Walkie-talkie"] = "무전기", ["Flashlight"] = "손전등", ["Shovel"] = "삽", ["Lockpicker"] = "자물쇠 따개",
        ["Pro-flashlight"] = "프로 손전등", ["Stun grenade"] = "기절 수류탄", ["Boombox"] = "붐박스",
        ["TZP-Inhalant"] = "TZP 흡입제", ["Zap gun"] = "전기 충격기", ["Jetpack"] = "제트팩",
        ["Extension ladder"] = "연장 사다리", ["Radar-booster"] = "레이더 부스터", ["Spray paint"] = "스프레이 페인트",
        ["Weed killer"] = "제초제", ["Belt bag"] = "벨트 가방", ["Stop sign"] = "정지 표지판",
        ["Kitchen knife"] = "식칼", ["Shotgun"] = "산탄총", ["Ammo"] = "탄약", ["Key"] = "열쇠",
        ["Cruiser"] = "크루저", ["Company Cruiser"] = "회사 크루저", ["Teleporter"] = "텔레포터",
        ["Inverse Teleporter"] = "역 텔레포터", ["Loud horn"] = "확성 경적", ["Signal translator"] = "신호 번역기",
    };
    /// <summary>
    /// These names count as ship upgrades even when the unlockable's own flags would not qualify
    /// them.
    /// </summary>
    static readonly HashSet<string> Upgrades = new(StringComparer.OrdinalIgnoreCase)
        { "Teleporter", "Inverse Teleporter", "Loud horn", "Signal translator" };

    /// <summary>
    /// Scrap value written to every item that DropScrap spawns from a name that ended in "*".
    /// </summary>
    public const int SpecialValue = 1;

    /// <summary>
    /// Removes and rebuilds the i_, v_ and u_ cards on each call, so repeated calls replace cards
    /// rather than duplicate them. Without a Terminal it returns after removing only the item
    /// cards, and earlier v_ and u_ cards stay in place.
    /// </summary>
    public static void BuildCards()
    {
        Plugin.All.RemoveAll(c => c.Id.StartsWith("i_"));
        var term = UnityEngine.Object.FindObjectOfType<Terminal>();
        if (term == null) return;
        // Null entries and items worth zero credits are skipped, and ordering by name keeps the
        // card order stable between builds.
        foreach (var it in term.buyableItemsList.Where(i => i != null && i.creditsWorth > 0)
                     .OrderBy(i => i.itemName))
        {
            int v = it.creditsWorth;
            // Rarity bands by credit price are below 30, 30–79, 80–199, 200–399, and 400 or more.
            // For example, a 60-credit item falls in the second band, 희귀.
            var rarity = v < 30 ? Rarity.일반 : v < 80 ? Rarity.희귀 : v < 200 ? Rarity.고급 : v < 400 ? Rarity.서사 : Rarity.전설;
            // Pro-flashlight is pinned to 고급 whatever its price.
            if (it.itemName == "Pro-flashlight") rarity = Rarity.고급;
            // GiveItems holds the plain English item name, which Give later matches against
            // buyableItemsList. Membership in Plugin.Hot only changes the description text here.
            Plugin.All.Add(new Card
            {
                Id = "i_" + it.itemName, Category = "보급", Rarity = rarity,
                Stack = true, MaxStack = 0, Consumable = true,
                Name = "보급: " + Ko(it.itemName),
                Desc = "함선에 " + Ko(it.itemName) + (Plugin.Hot.Contains("i_" + it.itemName) ? " 1~3개 지급" : " 1개 지급"),
                GiveItems = new[] { it.itemName },
            });
        }
        Plugin.All.RemoveAll(c => c.Id.StartsWith("v_"));
        // A vehicle needs a display name, because that name becomes both the card id and the name
        // Give matches against buyableVehicles.
        if (term.buyableVehicles != null)
            foreach (var v in term.buyableVehicles.Where(v => v != null && v.creditsWorth > 0 && !string.IsNullOrEmpty(v.vehicleDisplayName)))
            {
                int cr = v.creditsWorth;
                var rarity = cr < 30 ? Rarity.일반 : cr < 80 ? Rarity.희귀 : cr < 200 ? Rarity.고급 : cr < 400 ? Rarity.서사 : Rarity.전설;
                Plugin.All.Add(new Card
                {
                    Id = "v_" + v.vehicleDisplayName, Category = "차량", Rarity = rarity,
                    Stack = true, MaxStack = 0, Consumable = true,
                    Name = "차량: " + Ko(v.vehicleDisplayName),
                    Desc = "드랍쉽으로 " + Ko(v.vehicleDisplayName) + " 배달",
                    GiveItems = new[] { v.vehicleDisplayName },
                });
            }

        Plugin.All.RemoveAll(c => c.Id.StartsWith("u_"));
        var unlocks = StartOfRound.Instance?.unlockablesList?.unlockables;
        // With no unlockables list, no upgrade cards are made, but the item and vehicle cards
        // built above remain.
        if (unlocks == null) return;
        foreach (var u in unlocks.Where(u => IsUpgrade(u)))
        {
            // The price falls back to 300 when no terminal node carries a positive cost, which
            // puts the card in the 서사 band (200–399).
            int p0 = PriceOf(unlocks.IndexOf(u), 300);
            var rarity = p0 < 200 ? Rarity.고급 : p0 < 400 ? Rarity.서사 : Rarity.전설;
            Plugin.All.Add(new Card
            {
                Id = "u_" + u.unlockableName, Category = "함선 업그레이드", Rarity = rarity,
                Name = "업그레이드: " + Ko(u.unlockableName),
                Desc = "함선에 " + Ko(u.unlockableName) + " 설치",
                Unlock = u.unlockableName,
            });
        }
    }

    /// <summary>
    /// Each hit records the Korean/English pair through Loc.Add before returning the Korean name.
    /// Null and unlisted names come back as given.
    /// </summary>
    public static string Ko(string n)
    {
        if (n == null || !KoNames.TryGetValue(n, out var k)) return n;
        Loc.Add(k, n);
        return k;
    }

    // 함선 업그레이드(텔레포터 등) — 나머지 unlockables는 장식
    public static bool IsUpgrade(UnlockableItem u) =>
        u != null && !u.alreadyUnlocked && !string.IsNullOrEmpty(u.unlockableName) &&
        (Upgrades.Contains(u.unlockableName) ||
         (u.alwaysInStock && u.unlockableType != 0 &&
          PriceOf(StartOfRound.Instance.unlockablesList.unlockables.IndexOf(u), 0) > 0));

    /// <summary>
    /// Finds the unlockable by name, ignoring case, and applies the same test as the overload. If
    /// nothing matches, only the fixed Upgrades set decides, whatever the unlock state.
    /// </summary>
    public static bool IsUpgrade(string n)
    {
        var u = StartOfRound.Instance?.unlockablesList?.unlockables
            ?.FirstOrDefault(x => x != null && string.Equals(x.unlockableName, n, StringComparison.OrdinalIgnoreCase));
        return u != null ? IsUpgrade(u) : (n != null && Upgrades.Contains(n));
    }
    /// <summary>
    /// Decor is any still-locked unlockable that is not an upgrade but has a terminal node, so an
    /// unlockable with no node is neither decor nor an upgrade.
    /// </summary>
    public static bool IsDecor(UnlockableItem u) => u != null && !u.alreadyUnlocked && !IsUpgrade(u) &&
                                                   NodeFor(StartOfRound.Instance.unlockablesList.unlockables.IndexOf(u)) != null;

    /// <summary>
    /// Prefers the unlockable's own shopSelectionNode. Otherwise it scans every keyword's
    /// compatible nouns for a node that points at this index and is not the buy step itself. It
    /// returns null for an out-of-range index or when no Terminal is found.
    /// </summary>
    public static TerminalNode NodeFor(int idx)
    {
        var list = StartOfRound.Instance?.unlockablesList?.unlockables;
        if (list == null || idx < 0 || idx >= list.Count) return null;
        if (list[idx].shopSelectionNode != null) return list[idx].shopSelectionNode;
        var keywords = UnityEngine.Object.FindObjectOfType<Terminal>()?.terminalNodes?.allKeywords;
        if (keywords == null) return null;
        foreach (var k in keywords)
            foreach (var cn in k?.compatibleNouns ?? Enumerable.Empty<CompatibleNoun>())
                if (cn?.result != null && cn.result.shipUnlockableID == idx && !cn.result.buyUnlockable) return cn.result;
        return null;
    }

    // 장식 선정 목록에 넣고 비용만 0으로
    public static void FreeDecor(Terminal t, TerminalNode node)
    {
        if (node == null) return;
        // The cost is zeroed before the index check, so a node with an invalid shipUnlockableID is
        // still left free.
        node.itemCost = 0;
        var list = StartOfRound.Instance?.unlockablesList?.unlockables;
        int idx = node.shipUnlockableID;
        if (list == null || idx < 0 || idx >= list.Count) return;
        var sel = list[idx].shopSelectionNode;
        // Adds the selection node to the terminal's current decor selection at most once, so it
        // can be picked without creating duplicates.
        if (t != null && t.ShipDecorSelection != null && sel != null && !t.ShipDecorSelection.Contains(sel))
            t.ShipDecorSelection.Add(sel);
        // Follow-up option nodes for the same unlockable are zeroed too, so every step of that
        // purchase costs nothing.
        foreach (var cn in node.terminalOptions ?? Array.Empty<CompatibleNoun>())
            if (cn?.result != null && cn.result.shipUnlockableID == idx) cn.result.itemCost = 0;
    }

    /// <summary>
    /// Tries NodeFor's node first, then any keyword node for this index. Only positive costs count,
    /// so a node priced at zero still leads to the fallback.
    /// </summary>
    public static int PriceOf(int idx, int fallback)
    {
        var n = NodeFor(idx);
        if (n != null && n.itemCost > 0) return n.itemCost;
        var keywords = UnityEngine.Object.FindObjectOfType<Terminal>()?.terminalNodes?.allKeywords;
        if (keywords != null)
            foreach (var k in keywords)
                foreach (var cn in k?.compatibleNouns ?? Enumerable.Empty<CompatibleNoun>())
                    if (cn?.result != null && cn.result.shipUnlockableID == idx && cn.result.itemCost > 0) return cn.result.itemCost;
        return fallback;
    }

    // 함선 업그레이드/장식 해금
    public static void Unlock(string name)
    {
        var sor = StartOfRound.Instance;
        var list = sor?.unlockablesList?.unlockables;
        if (list == null) return;
        int idx = list.FindIndex(u => u != null && string.Equals(u.unlockableName, name, StringComparison.OrdinalIgnoreCase));
        // Unknown names and unlockables that players have already unlocked do nothing.
        if (idx < 0 || list[idx].hasBeenUnlockedByPlayer) return;
        var term = UnityEngine.Object.FindObjectOfType<Terminal>();
        // Goes through the game's own purchase RPC, passing the current group credits, or 0 when
        // no Terminal exists.
        sor.BuyShipUnlockableServerRpc(idx, term != null ? term.groupCredits : 0);
    }

    public static void AddCredits(int n)
    {
        var t = UnityEngine.Object.FindObjectOfType<Terminal>();
        if (t == null) return;
        // The total is clamped at zero. For example, 50 credits with n = -80 gives 0, not -30.
        t.groupCredits = Mathf.Max(0, t.groupCredits + n);
        t.SyncGroupCreditsServerRpc(t.groupCredits, t.numberOfItemsInDropship);
    }

    /// <summary>
    /// Appends one buyable index to the dropship order and syncs the new item count, leaving
    /// credits unchanged.
    /// </summary>
    static void Load(Terminal term, int idx)
    {
        term.orderedItemsFromTerminal.Add(idx);
        term.numberOfItemsInDropship++;
        term.SyncGroupCreditsServerRpc(term.groupCredits, term.numberOfItemsInDropship);
    }

    /// <summary>
    /// Item indexes held back because the order list already had 12 entries.
    /// </summary>
    public static readonly Queue<int> Pending = new();
    /// <summary>
    /// Game items paired with their scrap flag, all emptied at once by DropScrap.
    /// </summary>
    public static readonly Queue<(Item item, bool scrap)> PendingScrap = new();
    /// <summary>
    /// Vehicle indexes, which RefillVehicle sends one at a time.
    /// </summary>
    public static readonly Queue<int> PendingVehicles = new();
    /// <summary>
    /// Tops up only after the previous order has gone and the order list is empty, then loads up to
    /// 12. For example, 15 pending items give 12 now and 3 on a later call.
    /// </summary>
    public static void Refill()
    {
        if (Pending.Count == 0 || !Plugin.IsHost) return;
        var term = UnityEngine.Object.FindObjectOfType<Terminal>();
        if (term == null || term.orderedItemsFromTerminal.Count > 0) return;
        while (Pending.Count > 0 && term.orderedItemsFromTerminal.Count < 12)
            Load(term, Pending.Dequeue());
    }

    // 보급: 상점 아이템·차량(이름 끝 * = 스크랩화 공장 물건) / 아니면 게임 안의 아이템(스크랩·저주 소품)
    public static void Give(string itemName)
    {
        // A trailing "*" skips the shop lookup and forces the game-item path. TrimEnd strips every
        // trailing asterisk, not just one.
        bool scrap = itemName.EndsWith("*");
        if (scrap) itemName = itemName.TrimEnd('*');
        var term = UnityEngine.Object.FindObjectOfType<Terminal>();
        if (term != null && !scrap)
        {
            // A shop item goes into the order directly while the list is below 12; otherwise it
            // waits in Pending for Refill.
            int ti = Array.FindIndex(term.buyableItemsList, i => i != null && string.Equals(i.itemName, itemName, StringComparison.OrdinalIgnoreCase));
            if (ti >= 0)
            {
                if (term.orderedItemsFromTerminal.Count < 12) Load(term, ti);
                else Pending.Enqueue(ti);
                return;
            }
            int vi = term.buyableVehicles == null ? -1 : Array.FindIndex(term.buyableVehicles, v => v != null && string.Equals(v.vehicleDisplayName, itemName, StringComparison.OrdinalIgnoreCase));
            // Tries the vehicle at once. RefillVehicle leaves it queued if the dropship already
            // holds a vehicle or this side is not the host.
            if (vi >= 0) { PendingVehicles.Enqueue(vi); RefillVehicle(); return; }
        }
        // This path is also reached when no Terminal exists or the name matches neither shop list.
        // Any game item with a spawn prefab is queued here.
        var all = StartOfRound.Instance?.allItemsList?.itemsList;
        if (all == null) return;
        var it = all.FirstOrDefault(i => i != null && string.Equals(i.itemName, itemName, StringComparison.OrdinalIgnoreCase));
        if (it == null || it.spawnPrefab == null) { Plugin.Log.LogWarning("item not found: " + itemName); return; }
        PendingScrap.Enqueue((it, scrap));
    }

    public static void RefillVehicle()
    {
        // Sends at most one vehicle per call.
        if (PendingVehicles.Count == 0 || !Plugin.IsHost) return;
        var term = UnityEngine.Object.FindObjectOfType<Terminal>();
        if (term == null || term.vehicleInDropship) return;     // 드랍쉽에 이미 차량이 있으면 대기
        // The index is dequeued before the RPC runs, so if the RPC throws, that vehicle is logged
        // and not retried.
        try { term.BuyVehicleServerRpc(PendingVehicles.Dequeue(), term.groupCredits, false); }
        catch (Exception e) { Plugin.Log.LogWarning("vehicle give: " + e.Message); }
    }

    // 대기열 스크랩을 지금 드랍쉽 안에 전부 쏟아낸다
    public static void DropScrap(ItemDropship ship)
    {
        // n wraps around the spawn positions, so with 4 positions the fifth item shares the first
        // position.
        int n = 0;
        while (PendingScrap.Count > 0)
        {
            var (item, scrap) = PendingScrap.Dequeue();
            var t = ship.itemSpawnPositions[n++ % ship.itemSpawnPositions.Length];
            var go = UnityEngine.Object.Instantiate(item.spawnPrefab, t.position, t.rotation, RoundManager.Instance.spawnedScrapContainer);
            var grab = go.GetComponent<GrabbableObject>();
            if (grab != null) grab.fallTime = 0f;
            var no = go.GetComponent<NetworkObject>();
            // The object must be spawned on the network before a NetworkObjectReference to it can
            // be sent in the value sync below.
            no.Spawn(destroyWithScene: default);
            // Only items given with "*" get SpecialValue; others keep the value their prefab gives
            // them.
            if (scrap && grab != null) RoundManager.Instance.SyncScrapValuesClientRpc(new NetworkObjectReference[] { no }, new[] { SpecialValue });
        }
    }

    /// <summary>
    /// Places the item within one unit of the first player spawn point, parented to the elevator
    /// and flagged as in the ship room.
    /// </summary>
    static void SpawnInShip(Item item)
    {
        var pos = StartOfRound.Instance.playerSpawnPositions[0].position + new Vector3(Random.Range(-1f, 1f), 0.5f, Random.Range(-1f, 1f));
        var go = UnityEngine.Object.Instantiate(item.spawnPrefab, pos, Quaternion.identity, StartOfRound.Instance.elevatorTransform);
        var g = go.GetComponent<GrabbableObject>();
        if (g != null) { g.fallTime = 0f; g.isInShipRoom = true; g.isInElevator = true; }
        go.GetComponent<NetworkObject>().Spawn();
    }

    // 가격 있는 항목 n개를 배달 대기열에
    public static void Grant(int n)
    {
        var t = UnityEngine.Object.FindObjectOfType<Terminal>();
        if (t == null) return;
        var cheap = Enumerable.Range(0, t.buyableItemsList.Length).Where(i => t.buyableItemsList[i].creditsWorth > 0).ToList();
        for (int i = 0; i < n && cheap.Count > 0; i++)
            t.orderedItemsFromTerminal.Add(cheap[Random.Range(0, cheap.Count)]);
        t.numberOfItemsInDropship = t.orderedItemsFromTerminal.Count;
    }
}
