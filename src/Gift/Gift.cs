/*
 * Closes the company store and replaces it with a crew-voted talent shop and free decor at the
 * ship terminal, plus slot and emote hotkeys. TalentShop builds each day's stock from the quota
 * count and the day. It remembers which card ids were bought under that same day key, and HostBuy
 * charges the terminal's group credits. Encode and Decode carry that state through saves. The
 * ParsePlayerSentence prefix catches the shop, decor and stasis words before the game's parser
 * runs, and the StoreBlock postfix then rewrites any store result that is left. QuickSlots reads
 * the ActiveKeys binds on every player Update and calls PlayerControllerB methods through
 * reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using LethalCompanyInputUtils.Api;
using UnityEngine;
using UnityEngine.InputSystem;

namespace RENLELIO.Gift {
    // Talent shop — the Company store is closed; the talent shop sells cards.
    public static class TalentShop {
        /// <summary>
        /// Set once a zero-priced purchase goes through and kept by Encode/Decode, which ends the
        /// first-day free pick.
        /// </summary>
        public static bool FreeUsed;
        /// <summary>
        /// Set only by Open on the client that opened the shop, and Watch and Cancel act only while
        /// it is true, so only that client sends the close.
        /// </summary>
        public static bool IOpened;
        /// <summary>
        /// Base prices indexed by rarity 0 to 3; Price clamps the rarity into this range.
        /// </summary>
        static readonly int[] Base = { 120, 250, 450, 750 };
        // Talent picks sold per day: three, plus the slots granted by owned cards.
        static int Slots => 3 + Plugin.Owned.Sum(c => c.ShopSlots);
        // Quotas fulfilled so far.
        static int Weeks => TimeOfDay.Instance != null
            ? TimeOfDay.Instance.timesFulfilledQuota : 0;
        /// <summary>
        /// Example for rarity 1 after two quotas: 250 + 250*0.25*2 = 375, one discount point gives
        /// 337.5, and slot 0 with ShopDeal 0.2 gives 270. A slot of -1 skips both the free pick and
        /// the deal.
        /// </summary>
        public static int Price(Card c, int slot = -1) {
            // the first day of a fresh save grants one free pick
            if (slot >= 0 && FirstDay && !FreeUsed) return 0;
            int basePrice = Base[Mathf.Clamp((int)c.Rarity, 0, 3)];
            float price = basePrice + basePrice * 0.25f * Weeks;
            // Discount points compound, so two points multiply the price by 0.81.
            price *= Mathf.Pow(0.9f, Plugin.Owned.Sum(o => o.ShopDiscount));
            // The deal applies to the first stock slot only and is capped at 90 percent off.
            if (slot == 0) price *= 1f - Mathf.Min(0.9f, Plugin.Owned.Sum(o => o.ShopDeal));
            // Never below 1, so only the free-pick branch returns 0, and HostBuy uses that 0 to
            // set FreeUsed.
            return Mathf.Max(1, Mathf.RoundToInt(price));
        }
        /// <summary>
        /// Shapes the daily pool. Ids starting with "x_" are excluded, which keeps the sold
        /// placeholder out of it.
        /// </summary>
        static bool Sellable(Card c) => !c.Curse && !c.Special && c.Moon == null
            && !c.Id.StartsWith("x_") && (int)c.Rarity <= 3
            && c.Category != "상점";
        // A card is buyable while its family isn't banned, it isn't maxed out and its requirement is owned.
        static bool Buyable(Card c) => Sellable(c) && !Ban.Banned.Contains(Plugin.Fam(c))
            && (c.Stack ? c.MaxStack <= 0 || Plugin.Owned.Count(o => o == c) < c.MaxStack
                        : !Plugin.Owned.Contains(c))
            && (c.Available == null || c.Available())
            && (c.Requires == null || Plugin.Owned.Any(o => o.Id == c.Requires));
        /// <summary>
        /// Falls back to 0 while the round or its stats are missing.
        /// </summary>
        static int Day => StartOfRound.Instance != null && StartOfRound.Instance.gameStats != null
            ? StartOfRound.Instance.gameStats.daysSpent : 0;
        // The very first day of a save.
        public static bool FirstDay => Weeks == 0 && Day == 0;
        // the quota count and day identify "bought today"
        static string Key => Weeks + ":" + Day;
        /// <summary>
        /// The Key that the bought set belongs to. SyncKey empties the set once the quota count or
        /// the day changes, so purchases expire with no explicit reset.
        /// </summary>
        static string boughtKey = "";
        static readonly HashSet<string> bought = new HashSet<string>();
        static void SyncKey() { if (boughtKey != Key) { boughtKey = Key; bought.Clear(); } }
        /// <summary>
        /// Produces "free|key|ids", e.g. "0|2:5|a,b". SyncKey runs first, so a past day's purchases
        /// are never written out.
        /// </summary>
        public static string Encode() {
            SyncKey();
            return (FreeUsed ? "1" : "0") + "|" + boughtKey + "|" + string.Join(",", bought);
        }
        /// <summary>
        /// Null or empty input gives FreeUsed false, an empty key and no ids. The next SyncKey
        /// compares the loaded key with today's and drops the list if the day has moved on.
        /// </summary>
        public static void Decode(string s) {
            var p = (s ?? "").Split('|');
            FreeUsed = p[0] == "1";
            bought.Clear();
            boughtKey = p.Length > 1 ? p[1] : "";
            if (p.Length > 2)
                foreach (var id in p[2].Split(','))
                    if (id.Length > 0) bought.Add(id);
        }
        // first-day stock: common supply cards that hand out items
        static bool FirstDayCard(Card c) => c.Category == "보급" && c.Rarity == Rarity.일반
            && ((c.GiveItems != null && c.GiveItems.Length > 0) || c.ShopItems > 0);
        /// <summary>
        /// Does nothing but send a tip when credits are short. Otherwise it lowers the terminal
        /// credits, pushes the new total through the RPC, and records, saves and applies the card.
        /// The slot is passed so the price matches what the stock showed.
        /// </summary>
        public static void HostBuy(Card c, int slot) {
            var t = Term;
            if (c == null || t == null) return;
            int price = Price(c, slot);
            if (t.groupCredits < price) {
                Net.SendTip("재능 상점",
                    $"크레딧 부족 — {c.Name} ({price})");
                return;
            }
            t.groupCredits -= price;
            t.SyncGroupCreditsServerRpc(t.groupCredits, t.numberOfItemsInDropship);
            // Syncing before the Add puts this purchase into today's set, so a later sync cannot
            // wipe it.
            SyncKey();
            bought.Add(c.Id);
            if (price == 0) FreeUsed = true;
            Plugin.Save();
            Plugin.ApplyCard(c, true);
            Net.SendResult(c, false);
            Net.SendTip("재능 상점", $"구매: {c.Name} ({price})");
        }
        /// <summary>
        /// A scene search on every access; it returns null when no terminal exists, and HostBuy
        /// then stops while Watch cancels.
        /// </summary>
        static Terminal Term => UnityEngine.Object.FindObjectOfType<Terminal>();
        // The sale is held while the terminal is open; leaving the terminal
        // (terminalInUse drops) cancels it for everyone.
        public static void Watch() {
            if (!IOpened) return;
            // Once the vote is over or has left the shop page, the flag is dropped without
            // broadcasting a close.
            if (Vote.Offer == null || Vote.Page != Phase.Shop) { IOpened = false; return; }
            Terminal t = Term;
            if (t == null || !t.terminalInUse) Cancel();
        }
        public static void Cancel() {
            // Clearing the flag before sending means Watch and the QuitTerminal prefix together
            // still send only one close.
            if (!IOpened) return;
            IOpened = false;
            Net.SendShop(false);
        }
        public static string Open() {
            // another vote is already running
            if (Vote.Offer != null) return Loc.En ? "Another vote is in progress.\n\n" : "다른 투표가 진행 중입니다.\n\n";
            // Stock puts the x_sold card in place of bought or unbuyable cards, so a list made
            // only of placeholders (or nulls) has nothing to sell.
            if (Stock().All(c => c == null || c.Id == "x_sold"))
                return Loc.En ? "The talent shop is sold out today.\n\n" : "오늘 재능 상점 재고가 없습니다.\n\n";
            IOpened = true;
            Net.SendShop(true);
            return Loc.En ? "TALENT SHOP — the crew votes on a purchase.\nLeaving the terminal (ESC) closes the shop for everyone.\n\n"
                    : "재능 상점 — 전원 구매 투표를 시작합니다.\n터미널에서 나가면(ESC) 모두의 상점이 닫힙니다.\n\n";
        }
        public static bool Match(string raw) {
            // Lowercases and strips every whitespace character, so "Talent Shop" matches
            // "talentshop".
            var key = new string(raw.ToLowerInvariant().Where(ch => !char.IsWhiteSpace(ch)).ToArray());
            return key.Length > 0 && Keys.Contains(key);
        }
        public static List<Card> Stock() {
            SyncKey();
            // The seed depends only on the quota count and the day, and the pool is sorted by Id,
            // so clients with the same card list draw the same stock without syncing it.
            var rng = new System.Random(Weeks * 7919 + Day * 104729 + 17);
            bool first = FirstDay;
            var pool = Plugin.All.Where(c => Sellable(c) && (!first || FirstDayCard(c)))
                .OrderBy(c => c.Id).ToList();
            // The first day always has three slots and ignores slot bonuses from cards.
            int slots = first ? 3 : Slots;
            var stock = new List<Card>();
            while (pool.Count > 0 && stock.Count < slots) {
                var c = pool[rng.Next(pool.Count)];
                // Each drawn card leaves the pool before the check, so the loop always ends and a
                // rejected card is not drawn again; the stock can come out short.
                pool.Remove(c);
                // two cards of one matched pair never share a day
                if (stock.Any(p => Plugin.SameLine(p, c))) continue;
                stock.Add(c);
            }
            Card sold = Plugin.ById("x_sold");
            // Sold entries take the card's place rather than being removed, so slot positions stay
            // stable for Price's slot 0 deal.
            return stock.Select(c => bought.Contains(c.Id) || !Buyable(c)
                ? sold : c).ToList();
        }
        /// <summary>
        /// Match normalizes the input before the lookup, so every entry here must be lowercase with
        /// no spaces.
        /// </summary>
        static readonly HashSet<string> Keys = new HashSet<string> {
            "gift","gifts","giftshop","giftstore","shop","talent","talents","talentshop",
            "talentstore","tshop","perk","perks","perkshop",
            "재능","재능상점","재능샵","재능가게","재능구매","기프트","기프트샵","기프트상점",
            "선물","선물상점","상점","샵","특성","특성상점"
        };
    }

    // Quit closes an opened talent shop if the terminal is left that way.
    [HarmonyPatch(typeof(Terminal), "QuitTerminal")]
    static class TalentShopQuit {
        /// <summary>
        /// Exceptions are swallowed so that quitting the terminal is never blocked.
        /// </summary>
        static void Prefix() { try { TalentShop.Cancel(); } catch { } }
    }

    // Terminal help text lists the talent shop and free decor instead of the store.
    [HarmonyPatch(typeof(Terminal), "BeginUsingTerminal")]
    static class TalentShopHelp {
        /// <summary>
        /// Edits the shared node text in place; skipping text that already has &gt;SHOP keeps later
        /// terminal visits from inserting the entry twice.
        /// </summary>
        static void Prefix(Terminal __instance) {
            try {
                if (__instance.terminalNodes == null) return;
                bool en = Loc.En;
                string entry = en ? ">SHOP\nTalent shop: the crew votes to buy talents.\n\n" : ">SHOP\n재능 상점: 크루 투표로 재능을 구매합니다.\n\n";
                // special nodes and keyword results may both carry the
                // '>OTHER'/'>STORE' listing; patch the help text wherever it lives
                var seen = new HashSet<TerminalNode>();
                foreach (var n in __instance.terminalNodes.specialNodes)
                    if (n != null) seen.Add(n);
                foreach (var kw in __instance.terminalNodes.allKeywords)
                    if (kw?.specialKeywordResult != null) seen.Add(kw.specialKeywordResult);
                foreach (TerminalNode node in seen) {
                    string txt = node.displayText;
                    if (string.IsNullOrEmpty(txt)) continue;
                    if (txt.Contains(">SHOP")) continue;
                    int i = txt.IndexOf(">OTHER", StringComparison.Ordinal);
                    // Only text that has both the >OTHER and >STORE sections counts as the help
                    // listing.
                    if (i < 0 || !txt.Contains(">STORE")) continue;
                    txt = txt.Insert(i, entry + (en ? ">DECOR\nShip decorations and suits, free.\n\n" : ">DECOR\n꾸미기: 함선 장식과 작업복을 무료로 받습니다.\n\n"));
                    // Strip the whole company-store section.
                    int s = txt.IndexOf(">STORE", StringComparison.Ordinal);
                    // The section ends at the next line that starts with ">". The removal takes in
                    // the newline before it, so ">STORE\n..\n>OTHER" leaves ">OTHER"; a >STORE
                    // section with no later section stays.
                    int e = s < 0 ? -1 : txt.IndexOf("\n>", s + 1, StringComparison.Ordinal);
                    if (s >= 0 && e > s)
                        txt = txt.Remove(s, e + 1 - s);
                    node.displayText = txt;
                }
            } catch (Exception x) { Plugin.Log.LogWarning("shop help: " + x.Message); }
        }
    }

    // The talent shop opens on a keyword; the Company store can no longer sell.
    [HarmonyPatch(typeof(Terminal), "ParsePlayerSentence")]
    [HarmonyPriority(Priority.First)]
    static class TalentShopCommand {
        // the last DECOR listing; typing a name (or its start) takes one
        static List<(string, TerminalNode)> lastDecor;

        /// <summary>
        /// Looks only at the last textAdded characters, which is what the player typed this time.
        /// Returning false skips the game's parser, but Harmony still runs the StoreBlock postfix
        /// on the node set here.
        /// </summary>
        static bool Prefix(Terminal __instance, ref TerminalNode __result) {
            try {
                string typed = __instance.screenText.text;
                int tl = __instance.textAdded;
                // Nothing typed, or a count longer than the screen text, is handed to the game's
                // parser.
                if (tl <= 0 || tl > typed.Length) return true;
                string raw = typed.Substring(typed.Length - tl).Trim();
                // Only spaces are removed here, unlike Match, which strips all whitespace.
                string key = raw.ToLowerInvariant().Replace(" ", "");
                if (DecorKeys.Contains(key)) {
                    var node = ScriptableObject.CreateInstance<TerminalNode>();
                    node.clearPreviousText = true;
                    node.displayText = DecorList(__instance);
                    __result = node;
                    return false;
                }
                // The command also needs the "stasis" card to be on.
                if (StasisKeys.Contains(key) && NewCards.On("stasis")) {
                    var n = ScriptableObject.CreateInstance<TerminalNode>();
                    n.clearPreviousText = true;
                    bool en = Loc.En;
                    if (!StartOfRound.Instance.shipHasLanded)
                        n.displayText = en ? "Stasis beacon works only after landing.\n\n" : "정지 비콘은 착륙한 뒤에만 쓸 수 있습니다.\n\n";
                    else if (TimeStop.BeaconUsedToday)
                        n.displayText = en ? "Stasis beacon already used today.\n\n" : "정지 비콘은 오늘 이미 사용했습니다.\n\n";
                    else {
                        // The flag is set before the request, so a second use on the same day is
                        // refused.
                        TimeStop.BeaconUsedToday = true;
                        TimeStop.Request(20f);
                        n.displayText = en ? "STASIS BEACON ACTIVATED.\nMonsters and traps are frozen for 20 seconds.\n\n" : "정지 비콘 작동.\n몬스터와 함정이 20초간 멈춥니다.\n\n";
                    }
                    __result = n;
                    return false;
                }
                var decor = lastDecor;
                // Any input uses up the listing, so a decor name works only on the command right
                // after DECOR.
                lastDecor = null;
                // An empty key is excluded because every name starts with it.
                if (decor != null && key.Length > 0) {
                    // "coffee", "co"... — the first name to start with it wins
                    var hit = decor.FirstOrDefault(x => x.Item1.Replace(" ", "")
                        .ToLowerInvariant().StartsWith(key));
                    // The default tuple has a null node, meaning no name matched.
                    if (hit.Item2 != null) {
                        Shop.FreeDecor(__instance, hit.Item2);
                        __result = hit.Item2;
                        return false;
                    }
                }
                // Gets the untrimmed text because Match strips whitespace itself.
                if (!TalentShop.Match(typed.Substring(typed.Length - tl))) return true;
                var talentNode = ScriptableObject.CreateInstance<TerminalNode>();
                talentNode.clearPreviousText = true;
                talentNode.displayText = TalentShop.Open();
                __result = talentNode;
                return false;
            } catch {
                // Any exception leaves the sentence to the game's parser.
                return true; // fall through to the stock parser
            }
        }

        /// <summary>
        /// Lists unlockables that are still locked, that Shop.IsDecor accepts and that have a node.
        /// lastDecor keeps the same order, so a typed prefix picks the first matching name shown.
        /// </summary>
        static string DecorList(Terminal t) {
            var sb = new StringBuilder(Loc.En ? "DECOR (free)\nType the name to get it.\n\n" : "꾸미기 (무료)\n이름을 입력하면 받습니다.\n\n");
            var list = StartOfRound.Instance?.unlockablesList?.unlockables;
            var nodes = new List<(string, TerminalNode)>();
            if (list != null) {
                for (int i = 0; i < list.Count; i++) {
                    var u = list[i];
                    if (u == null || u.hasBeenUnlockedByPlayer || !Shop.IsDecor(u)) continue;
                    var node = Shop.NodeFor(i);
                    if (node == null) continue;
                    nodes.Add((u.unlockableName, node));
                }
            }
            foreach (var x in nodes) sb.Append("* ").Append(x.Item1).Append('\n');
            lastDecor = nodes;
            return sb.Append("\n\n").ToString();
        }

        /// <summary>
        /// Compared to the key with spaces removed, so entries are lowercase with no spaces.
        /// </summary>
        static readonly HashSet<string> StasisKeys = new HashSet<string> { "stasis","freeze","halt","timestop","beacon","정지","시간정지","정지비콘","비콘","얼음" };
        static readonly HashSet<string> DecorKeys = new HashSet<string> { "decor","deco","dec","decoration","decorations","furniture","suit","suits",
                                                                            "꾸미기","꾸밈","장식","데코","가구","작업복","옷" };
    }

    // The Company's sale ads are suppressed.
    [HarmonyPatch(typeof(HUDManager), "BeginDisplayAd")]
    static class NoSaleAd {
        /// <summary>
        /// Returning false skips the original method on every call.
        /// </summary>
        static bool Prefix() => false;
    }

    // The Company store is closed: decor purchases become free, every other
    // store listing or purchase is replaced with a closed notice.
    [HarmonyPatch(typeof(Terminal), "ParsePlayerSentence")]
    static class StoreBlock {
        /// <summary>
        /// Runs after the game's parser and TalentShopCommand, and only while CfgShopLock is on.
        /// Purchases of non-upgrade unlockables cost 0 and pass through. Anything else that buys or
        /// lists goes to the closed notice.
        /// </summary>
        static void Postfix(ref TerminalNode __result) {
            var n = __result;
            if (n == null || !Plugin.CfgShopLock) return;
            bool buys = n.buyUnlockable
                || (n.shipUnlockableID >= 0 && n.isConfirmationNode);
            if (buys) {
                var uk = StartOfRound.Instance?.unlockablesList?.unlockables;
                // An upgrade fails this test and falls to the listing check, where buyUnlockable
                // or the confirmation node closes it.
                if (uk != null && n.shipUnlockableID >= 0
                    && n.shipUnlockableID < uk.Count
                    && !Shop.IsUpgrade(uk[n.shipUnlockableID].unlockableName)) { n.itemCost = 0; return; } // decor stays free
            }
            // && binds tighter than ||, so each pair of conditions is grouped; the
            // "[buyableItemsList]" placeholder marks the store listing page.
            bool listing = n.buyItemIndex >= 0 || n.buyVehicleIndex >= 0 || n.buyUnlockable
                || n.shipUnlockableID >= 0 && n.isConfirmationNode
                || n.displayText != null && n.displayText.Contains("[buyableItemsList]");
            if (!listing) return;
            var closed = ScriptableObject.CreateInstance<TerminalNode>();
            closed.clearPreviousText = true;
            closed.displayText = Loc.En ? "The company store is closed.\nUse >SHOP (talent shop) instead.\n\n" : "회사 상점은 닫혔습니다.\n대신 >SHOP (재능 상점)을 이용하세요.\n\n";
            __result = closed;
        }
    }

    // Keys 1~4 switch the item slots; F1/F2 play the basic emotes.
    // Presses are handled in a postfix to Update; an installed item quick-switch
    // mod disables both.
    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    static class QuickSlots {
        /// <summary>
        /// Looked up once by name and invoked through reflection.
        /// </summary>
        static readonly MethodInfo Sw = AccessTools.Method(typeof(PlayerControllerB),"SwitchToItemSlot");
        static readonly MethodInfo Rpc = AccessTools.Method(typeof(PlayerControllerB),"SwitchItemSlotsServerRpc");
        static readonly MethodInfo EmoteRpc = AccessTools.Method(typeof(PlayerControllerB),"StartPerformingEmoteServerRpc");
        /// <summary>
        /// True when either of two plugin GUIDs is loaded.
        /// </summary>
        public static bool Off => BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("PaLaS0.ItemQuickSwitchMod")
            || BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("de.vasanex.ItemQuickSwitchMod");

        static void Postfix(PlayerControllerB __instance) {
            var p = __instance;
            var keys = ActiveKeys.I;
            // Acts only for the local, controlled player who isn't typing, in the terminal, in a
            // menu or in a special animation.
            if (keys == null || Off || p != GameNetworkManager.Instance?.localPlayerController
                || !p.isPlayerControlled || p.isTypingChat || p.inTerminalMenu
                || p.quickMenuManager != null && p.quickMenuManager.isMenuOpen
                || p.inSpecialInteractAnimation) return;
            var slots = new[] { keys.Slot1, keys.Slot2, keys.Slot3, keys.Slot4 };
            // The loop also stops at the number of item slots. The first slot key pressed wins,
            // and the return skips the emote check that frame.
            for (int t = 0; t < 4 && t < p.ItemSlots.Length; t++)
                if (slots[t] != null && slots[t].WasPressedThisFrame()) {
                    Go(p, t);
                    return;
                }
            if (keys.Emote1 != null && keys.Emote1.WasPressedThisFrame()) Emote(p, 1);
            else if (keys.Emote2 != null && keys.Emote2.WasPressedThisFrame()) Emote(p, 2);
        }

        // Cycle to the target the way the mouse-wheel code does; the global RPC
        // keeps every client's item holders in sync.
        static void Go(PlayerControllerB p, int target) {
            var t = Traverse.Create(p);
            if (target == p.currentItemSlot || p.isGrabbingObjectAnimation || p.twoHanded
                || p.activatingItem || p.jetpackControls && p.disablingJetpackControls
                || t.Field("throwingObject").GetValue<bool>()) return;
            int n = p.ItemSlots.Length;
            // diff is the forward distance and ties go forward. With 4 slots, going from 0 to 3
            // gives diff 3, so it goes 1 step back; going from 1 to 3 gives diff 2 and 2 steps
            // forward.
            int diff = (target - p.currentItemSlot + n) % n;
            bool forward = diff <= n - diff;
            int steps = forward ? diff : n - diff;
            for (int i = 0; i < steps; i++) {
                // Recomputed from currentItemSlot on each pass, as the slot next to the current
                // one in the chosen direction.
                int from = (p.currentItemSlot + (forward ? 1 : n - 1)) % n;
                Sw.Invoke(p, new object[] { from, null });
                Rpc.Invoke(p, new object[] { forward });
            }
            // Set to zero after the switches, through Traverse because the field isn't public.
            t.Field("timeSinceSwitchingSlots").SetValue(0f);
        }

        static void Emote(PlayerControllerB p, int id) {
            // Refuses while an emote is already playing, so holding the key doesn't restart it.
            if (p.performingEmote || p.isGrabbingObjectAnimation) return;
            p.performingEmote = true;
            // Ids 1 and 2 go to the animator's emoteNumber parameter before the RPC, which takes
            // no arguments.
            p.playerBodyAnimator.SetInteger("emoteNumber", id);
            Traverse.Create(p).Field("timeSinceStartingEmote").SetValue(0f);
            EmoteRpc.Invoke(p, null);
        }
    }

    // Our own binds: active skills, item slots 1~4, emotes F1/F2 and the card list.
    public class ActiveKeys : LcInputActions {
        /// <summary>
        /// Instance read by QuickSlots, which does nothing while it is null.
        /// </summary>
        public static ActiveKeys I;
        /// <summary>
        /// Default binding paths set by the attributes.
        /// </summary>
        [InputAction("<Keyboard>/x", Name = "Active skill 1")]
        public InputAction Active1 { get; set; }
        [InputAction("<Keyboard>/c", Name = "Active skill 2")]
        public InputAction Active2 { get; set; }
        [InputAction("<Keyboard>/v", Name = "Active skill 3")]
        public InputAction Active3 { get; set; }
        [InputAction("<Keyboard>/1", Name = "Item slot 1")]
        public InputAction Slot1 { get; set; }
        [InputAction("<Keyboard>/2", Name = "Item slot 2")]
        public InputAction Slot2 { get; set; }
        [InputAction("<Keyboard>/3", Name = "Item slot 3")]
        public InputAction Slot3 { get; set; }
        [InputAction("<Keyboard>/4", Name = "Item slot 4")]
        public InputAction Slot4 { get; set; }
        [InputAction("<Keyboard>/f1", Name = "Emote: dance")]
        public InputAction Emote1 { get; set; }
        [InputAction("<Keyboard>/f2", Name = "Emote: point")]
        public InputAction Emote2 { get; set; }
        [InputAction("<Keyboard>/j", Name = "Toggle card list")]
        public InputAction CardList { get; set; }
    }
}
