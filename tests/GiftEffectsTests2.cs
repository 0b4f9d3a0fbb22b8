// Jobs G10 to G13: shop and deliveries, the talent shop at the terminal, Korean and short terminal
// words, and the English interface, on the host's stand-in scene (helpers in GiftEffectsTests.cs).
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using RENLELIO.Gift;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

namespace RENLELIO.Tests;

public partial class GiftEffectsTests
{
    // ---------------- G10 shop and deliveries ----------------

    [Fact]
    public void G10_ItemCardLoadsTheDropshipOrder()
    {
        // Host saves to SaveFile, and Clean is disposed before the world.
        using var w = Host(); using var clean = new Clean();
        w.Terminal.buyableItemsList = new[] { NewItem("Flashlight", 15), NewItem("Shovel", 30) };
        // Starting the round builds i_ cards from buyableItemsList, so i_Shovel exists only from
        // here.
        w.Round.Start();
        var card = C("i_Shovel");
        Plugin.ApplyCard(card, true);
        // 1 is Shovel's index in buyableItemsList; the card is turned into a dropship order
        // instead of being kept in Owned.
        Assert.Equal(new[] { 1 }, w.Terminal.orderedItemsFromTerminal);
        Assert.Equal(1, w.Terminal.numberOfItemsInDropship);
        Assert.DoesNotContain(card, Plugin.Owned);
    }

    [Fact]
    public void G10_FullOrderAndBusyDropshipWaitForRefillTick()
    {
        using var w = Host(); using var clean = new Clean();
        w.Terminal.buyableItemsList = new[] { NewItem("Shovel", 30) };
        w.Terminal.buyableVehicles = new[] { new BuyableVehicle { vehicleDisplayName = "Cruiser", creditsWorth = 370 } };
        w.Round.Start();
        // Twelve queued items stand for a full order; together with a vehicle already in the
        // dropship, neither card can be delivered yet.
        w.Terminal.orderedItemsFromTerminal.AddRange(Enumerable.Repeat(0, 12));
        w.Terminal.vehicleInDropship = true;
        Plugin.ApplyCard(C("i_Shovel"), true);
        Plugin.ApplyCard(C("v_Cruiser"), true);
        Engine.Run(130);
        // Both stay queued across 130 steps while the dropship is full or busy.
        Assert.Single(Shop.Pending);
        Assert.Single(Shop.PendingVehicles);
        w.Terminal.orderedItemsFromTerminal.Clear();
        w.Terminal.vehicleInDropship = false;
        Engine.Run(130);
        Assert.Empty(Shop.Pending);
        Assert.Empty(Shop.PendingVehicles);
        // Once room is made, the next refill tick delivers the queued shovel as index 0, and the
        // vehicle leaves its queue.
        Assert.Equal(new[] { 0 }, w.Terminal.orderedItemsFromTerminal);
    }

    [Fact]
    public void G10_GameItemsDropAtDropshipDoor_UnknownLogged()
    {
        using var w = Host(); using var clean = new Clean();
        var prefab = w.Add<KnifeItem>("knife prefab");
        prefab.gameObject.AddComponent<NetworkObject>();
        prefab.fallTime = 5f;
        w.Round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        var knife = NewItem("Kitchen knife"); knife.spawnPrefab = prefab.gameObject;
        w.Round.allItemsList.itemsList.Add(knife);
        int n0 = started.Log.Count;
        Plugin.ApplyCard(C("b_gknife"), true);
        // An unknown name is logged and not queued, so only the knife from b_gknife waits.
        Shop.Give("Golden Duck");
        Assert.Single(Shop.PendingScrap);
        Assert.Contains(started.Log.Skip(n0), l => l.Contains("item not found: Golden Duck"));
        var ship = w.Add<ItemDropship>("dropship");
        ship.itemSpawnPositions = new[] { ship.transform };
        w.Round.shipHasLanded = true;
        Engine.Run(130);
        // A landed ship with closed dropship doors does not release the queue.
        Assert.Single(Shop.PendingScrap);
        // The door opener is private, so it is called through reflection.
        AccessTools.Method(typeof(ItemDropship), "OpenShipDoorsOnServer").Invoke(ship, null);
        Assert.Empty(Shop.PendingScrap);
        // The prefab is excluded, leaving the one knife spawned from the queue.
        var dropped = Object.FindObjectsOfType<KnifeItem>().Single(k => k != prefab);
        try
        {
            // fallTime 0 (the prefab has 5) means the dropped item starts settled at the door.
            Assert.Equal(0f, dropped.fallTime);
            Assert.True(dropped.GetComponent<NetworkObject>().IsSpawned);
        }
        finally { Object.Destroy(dropped.gameObject); }
    }

    [Fact]
    public void G10_CreditQuotaAndSellCards()
    {
        using var w = Host(); using var clean = new Clean();
        w.Terminal.groupCredits = 50;
        Plugin.ApplyCard(C("f_csh1"), true);
        // f_csh1 adds 60: 50 becomes 110.
        Assert.Equal(110, w.Terminal.groupCredits);
        Plugin.ApplyCard(new Card { Id = "t_fine", Credits = -200 }, true);
        // -200 from 110 would go negative; credits stop at 0.
        Assert.Equal(0, w.Terminal.groupCredits);
        w.Time.profitQuota = 300;
        Plugin.ApplyCard(C("f_quo5"), true);
        // f_quo5 lowers the quota by 6%: 300 × 0.94 = 282, and only the quota is sent to clients.
        Assert.Equal(282, w.Time.profitQuota);
        Assert.True(SentAny(w, "RENLELIO_QuotaOnly"));
        Own("c_quo", "c_quo", "n_qban", "n_qrrl");
        Own(new Card { Id = "t_plague", Curse = true, Plague = true, Quota = 0.5f });
        int bans = Ban.Bonus, rerolls = Plugin.Rerolls;
        w.Time.SetNewProfitQuota();
        Assert.Equal(299, w.Time.profitQuota);
        Assert.Equal(bans + 1, Ban.Bonus);
        // n_qban and n_qrrl each grant one more ban and one more reroll when a new quota is set.
        Assert.Equal(rerolls + 1, Plugin.Rerolls);
        Own(new Card { Id = "t_sell", Sell = 0.25f });
        w.Round.companyBuyingRate = 0.8f;
        w.Time.SetBuyingRateForDay();
        // The buying rate of 0.8 with Sell 0.25 ends at 1.
        Assert.Equal(1f, w.Round.companyBuyingRate, 4);
    }

    /// <summary>
    /// Teleporter has no shop selection node and so counts as a store purchase; Cozy lights has one
    /// and counts as decor, with a confirm node priced 140.
    /// </summary>
    static (UnlockableItem tele, UnlockableItem cozy, TerminalNode confirm) Unlockables(World w)
    {
        var tele = new UnlockableItem { unlockableName = "Teleporter", unlockableType = 1 };
        var sel = Node("Cozy lights 140", 1); sel.itemCost = 140;
        var confirm = Node("confirm", 1); confirm.itemCost = 140; confirm.buyUnlockable = true;
        sel.terminalOptions = new[] { new CompatibleNoun { noun = Word("confirm"), result = confirm } };
        var cozy = new UnlockableItem { unlockableName = "Cozy lights", unlockableType = 1, shopSelectionNode = sel };
        w.Round.unlockablesList = ScriptableObject.CreateInstance<UnlockablesList>();
        w.Round.unlockablesList.unlockables.AddRange(new[] { tele, cozy });
        return (tele, cozy, confirm);
    }

    // ---------------- G11 talent shop at the terminal ----------------

    [Fact]
    public void G11_ShopWordOpensTalentShopVote_LeavingClosesIt()
    {
        using var w = Host(); using var clean = new Clean();
        // The whole typed phrase is taken as the shop word.
        Type(w.Terminal, "Talent Shop");
        var node = w.Terminal.ParsePlayerSentence();
        Assert.NotNull(node);
        Assert.Equal(Phase.Shop, Vote.Page);
        // The last offer is x_noshop, so voters can choose to buy nothing.
        Assert.Equal("x_noshop", Vote.Offer.Last().Id);
        Assert.True(TalentShop.IOpened);
        // Leaving the terminal closes the vote that this player opened.
        w.Terminal.QuitTerminal();
        Assert.Null(Vote.Offer);
        Assert.False(TalentShop.IOpened);
    }

    [Fact]
    public void G11_VoteBuysAtStockPrice_ShortCreditsTip_PriceRules()
    {
        using var w = Host(); using var clean = new Clean();
        var c = C("f_spd1");
        Assert.Equal(0, TalentShop.Price(c, 0));
        // Price with no slot gives 120 and slot 0 gives 0, before any discount card is owned.
        Assert.Equal(120, TalentShop.Price(c));
        w.Time.timesFulfilledQuota = 2;
        Own("b_shopdisc", "b_shopdisc", "f_deal5");
        // After two fulfilled quotas the base is 180. Two b_shopdisc give × 0.81, and f_deal5 adds
        // × 0.85 on slot 0 only.
        Assert.Equal(Mathf.RoundToInt(180 * 0.81f), TalentShop.Price(c, 1));
        Assert.Equal(Mathf.RoundToInt(180 * 0.81f * 0.85f), TalentShop.Price(c, 0));
        Plugin.Owned.Clear();
        TalentShop.Open();
        var pick = Vote.Offer[0];
        int price = Vote.ShopPrice(0, pick);
        w.Terminal.groupCredits = price + 10;
        Vote.HostReceive(0, 0, true);
        Assert.Null(Vote.Offer);
        // The purchase takes the stock price from price + 10, leaving 10.
        Assert.Equal(10, w.Terminal.groupCredits);
        Assert.Contains(pick, Plugin.Owned);
        // The bought slot is marked sold in the stock.
        Assert.Equal("x_sold", TalentShop.Stock()[0].Id);
        TalentShop.Open();
        var second = Vote.Offer[1];
        using (new Probe(M<HUDManager>(nameof(HUDManager.DisplayTip))))
        {
            Vote.HostReceive(0, 1, true);
            // The shortfall tip names the card and its price, with the text passed through Loc.T.
            Assert.Equal(Loc.T($"크레딧 부족 — {second.Name} ({Vote.ShopPrice(1, second)})"), Probe.Args[1]);
        }
        Assert.Equal(10, w.Terminal.groupCredits);
        Assert.DoesNotContain(second, Plugin.Owned);
        // The tip is also sent to clients.
        Assert.True(SentAny(w, "RENLELIO_Tip"));
    }

    [Fact]
    public void G11_DecorWordListsDecor_NamePrefixTakesItFree()
    {
        using var w = Host(); using var clean = new Clean();
        var (_, cozy, _) = Unlockables(w);
        Type(w.Terminal, "decor");
        var list = w.Terminal.ParsePlayerSentence();
        // The decor list holds only unlockables that have a shop selection node.
        Assert.Contains("* Cozy lights", list.displayText);
        Assert.DoesNotContain("Teleporter", list.displayText);
        Type(w.Terminal, "co");
        var got = w.Terminal.ParsePlayerSentence();
        Assert.Same(cozy.shopSelectionNode, got);
        // A name prefix picks the decor and makes it free, and it is added to ShipDecorSelection.
        Assert.Equal(0, got.itemCost);
        Assert.Contains(got, w.Terminal.ShipDecorSelection);
        Type(w.Terminal, "co");
        // A second take of the same decor returns nothing.
        Assert.Null(w.Terminal.ParsePlayerSentence());
    }

    [Fact]
    public void G11_StasisNeedsCardLandingAndOneUseADay()
    {
        using var w = Host(); using var clean = new Clean();
        Type(w.Terminal, "stasis");
        // Without n_stasis the word is not handled.
        Assert.Null(w.Terminal.ParsePlayerSentence());
        Own("n_stasis");
        Type(w.Terminal, "stasis");
        var refused = w.Terminal.ParsePlayerSentence().displayText;
        Assert.False(TimeStop.BeaconUsedToday);
        w.Round.shipHasLanded = true;
        Type(w.Terminal, "stasis");
        var on = w.Terminal.ParsePlayerSentence().displayText;
        Assert.True(TimeStop.BeaconUsedToday);
        Assert.True(SentAny(w, "RENLELIO_Freeze"));
        Type(w.Terminal, "stasis");
        var again = w.Terminal.ParsePlayerSentence().displayText;
        // Refusal before landing, the activation and the refusal after the day's use each show
        // different text.
        Assert.Equal(3, new[] { refused, on, again }.Distinct().Count());
    }

    /// <summary>Stands for the game's parser answering with a given node.</summary>
    static TerminalNode parsed;
    /// <summary>
    /// Returning false skips the game's parser, so every call answers with parsed and the plugin's
    /// handling of parser results sees that node.
    /// </summary>
    static bool Parser(ref TerminalNode __result) { __result = parsed; return false; }

    [Fact]
    public void G11_ClosedStoreBlocksStoreButNotDecorOrOtherPages()
    {
        using var w = Host(); using var clean = new Clean();
        var (_, cozy, confirm) = Unlockables(w);
        w.Round.Start();
        // Round start makes a u_ card for Teleporter but none for Cozy lights, which is decor.
        Assert.Equal(Rarity.서사, C("u_Teleporter").Rarity);
        Assert.Null(Plugin.ById("u_Cozy lights"));
        w.Terminal.LoadNewNodeIfAffordable(confirm);
        // Confirming decor through LoadNewNodeIfAffordable is free and adds the selection node to
        // ShipDecorSelection.
        Assert.Equal(0, confirm.itemCost);
        Assert.Contains(cozy.shopSelectionNode, w.Terminal.ShipDecorSelection);
        confirm.itemCost = 140;
        var h = new Harmony("tests.giftfx.parser");
        // Priority.Low so that prefixes with higher priority run before this one.
        h.Patch(M<Terminal>(nameof(Terminal.ParsePlayerSentence)), prefix: new HarmonyMethod(typeof(GiftEffectsTests), nameof(Parser)) { priority = Priority.Low });
        try
        {
            TerminalNode Parse(TerminalNode n) { parsed = n; Type(w.Terminal, "anything"); return w.Terminal.ParsePlayerSentence(); }
            var buyItem = Node("buy shovel"); buyItem.buyItemIndex = 0;
            var store = Node("STORE\n[buyableItemsList]");
            var buyTele = Node("teleporter", 0); buyTele.buyUnlockable = true; buyTele.itemCost = 375;
            var help = Node(">MOONS");
            Assert.NotSame(buyItem, Parse(buyItem));
            Assert.NotSame(store, Parse(store));
            Assert.NotSame(buyTele, Parse(buyTele));
            // Decor confirmation passes the closed store and is made free.
            Assert.Same(confirm, Parse(confirm));
            Assert.Equal(0, confirm.itemCost);
            // Pages that are not store pages pass unchanged.
            Assert.Same(help, Parse(help));
            using (new Probe(M<Terminal>(nameof(Terminal.LoadNewNode))))
            {
                w.Terminal.LoadNewNodeIfAffordable(buyItem);
                // LoadNewNodeIfAffordable is also guarded: LoadNewNode gets a different node than
                // the item purchase.
                Assert.NotSame(buyItem, Probe.Args[0]);
            }
            Plugin.CfgShopLock = false;
            Assert.Same(buyItem, Parse(buyItem));
        }
        finally { Plugin.CfgShopLock = true; h.UnpatchAll(h.Id); }
    }

    [Fact]
    public void G11_HelpListsShopAndDecorInsteadOfStoreOnce()
    {
        using var w = Host();
        var help = Node(">MOONS\nmoons\n\n>STORE\nbuy things\n\n>OTHER\nmore\n\n");
        w.Terminal.terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>();
        w.Terminal.terminalNodes.specialNodes.Add(help);
        w.Terminal.BeginUsingTerminal();
        // Opened twice so the test can check that the rewrite is not applied a second time: one
        // SHOP entry, DECOR before OTHER, MOONS still first.
        w.Terminal.BeginUsingTerminal();
        var t = help.displayText;
        Assert.DoesNotContain(">STORE", t);
        Assert.Equal(1, t.Split(">SHOP").Length - 1);
        Assert.True(t.IndexOf(">DECOR") < t.IndexOf(">OTHER") && t.StartsWith(">MOONS"));
    }

    [Fact]
    public void G11_SlotKeysShortWay_EmoteOnce_OffWithQuickSwitchMod()
    {
        using var w = Host();
        w.Me.playerBodyAnimator = w.Add<Animator>("body");
        void Press(Key k) { Keyboard.current[k].Set(true); Engine.Step(); Keyboard.current[k].Set(false); Engine.Step(); }
        using (new Probe(M<PlayerControllerB>(nameof(PlayerControllerB.SwitchItemSlotsServerRpc))))
        {
            // Puts the slot-switch cooldown timer past its limit, so the first key press is not
            // blocked.
            Traverse.Create(w.Me).Field("timeSinceSwitchingSlots").SetValue(5f);
            Press(Key.Digit4);
            Assert.Equal(1, Probe.Calls);
            Assert.Equal(false, Probe.Args[0]);
            // A switch resets the timer to 0, as the game does after switching.
            Assert.Equal(0f, Traverse.Create(w.Me).Field("timeSinceSwitchingSlots").GetValue<float>());
            Press(Key.Digit3);
            // Digit3 leads to two more slot calls, both with true as the first argument.
            Assert.Equal(3, Probe.Calls);
            Assert.Equal(true, Probe.Args[0]);
            Press(Key.Digit1);
            Assert.Equal(3, Probe.Calls);
            Chainloader.PluginInfos["PaLaS0.ItemQuickSwitchMod"] = new PluginInfo();
            // With ItemQuickSwitchMod present in Chainloader.PluginInfos, the number keys switch
            // nothing.
            try { Press(Key.Digit2); Assert.Equal(3, Probe.Calls); }
            finally { Chainloader.PluginInfos.Remove("PaLaS0.ItemQuickSwitchMod"); }
        }
        Press(Key.F1);
        Assert.True(w.Me.performingEmote);
        Press(Key.F2);
        // F2 sets emoteNumber 1 on the body animator.
        Assert.Equal(1, w.Me.playerBodyAnimator.GetInteger("emoteNumber"));
    }

    // ---------------- G12 Korean and short terminal words ----------------

    static Terminal Keywords(World w, params string[] words)
    {
        w.Terminal.terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>();
        // Only these words count as game keywords for the rewrite and completion below.
        w.Terminal.terminalNodes.allKeywords = words.Select(Word).ToArray();
        return w.Terminal;
    }

    [Fact]
    public void G12_KoreanWordRewrittenToGameKeyword()
    {
        using var w = Host();
        var t = Keywords(w, "moons", "help");
        Type(t, "행성");
        t.ParsePlayerSentence();
        Assert.Equal("\n\n>moons", t.screenText.text);
        // textAdded follows the rewrite: "moons" is 5 characters.
        Assert.Equal(5, t.textAdded);
    }

    [Fact]
    public void G12_KnownStay_PrefixCompletes_MoonMatches_SwitchOff()
    {
        using var w = Host();
        var t = Keywords(w, "moons", "help", "weather", "view", "monitor", "route", "experimentation");
        var route = t.terminalNodes.allKeywords.First(k => k.word == "route");
        var go = Node("route"); go.buyRerouteToMoon = 0;
        // The route keyword takes the last word as a noun leading to a reroute to level 0, whose
        // planet name lets "exp" match Experimentation.
        route.compatibleNouns = new[] { new CompatibleNoun { noun = t.terminalNodes.allKeywords.Last(), result = go } };
        var lv = ScriptableObject.CreateInstance<SelectableLevel>(); lv.levelID = 0; lv.PlanetName = "41 Experimentation";
        w.Round.levels = new[] { lv };
        // Substring(3) drops the "\n\n>" prompt that Type writes.
        string Run(string typed) { Type(t, typed); t.ParsePlayerSentence(); return t.screenText.text.Substring(3); }
        Assert.Equal("help", Run("help"));
        Assert.Equal("weather", Run("weat"));
        Assert.Equal("route experimentation", Run("이동 exp"));
        // 21 is the length of "route experimentation".
        Assert.Equal(21, t.textAdded);
        Assert.Equal("view monitor", Run("모니터"));
        // A word with no match is left as typed.
        Assert.Equal("zz", Run("zz"));
        Plugin.CfgKoreanTerminal = false;
        // With the Korean terminal setting off, the typed word stays as it was.
        try { Assert.Equal("행성", Run("행성")); }
        finally { Plugin.CfgKoreanTerminal = true; }
    }

    // ---------------- G13 English interface ----------------

    [Fact]
    public void G13_LanguageSettingPicksShownVoteText()
    {
        bool was = Loc.En;
        using var w = Host(); using var clean = new Clean();
        try
        {
            // With the terminal in use and the talent shop open, the vote text is drawn each step,
            // and GUI.LastFrame holds what the last step drew.
            w.Terminal.terminalInUse = true;
            TalentShop.Open();
            Loc.Init("English");
            Engine.Step();
            Assert.Contains(GUI.LastFrame, d => d.text == "Talent shop — purchase vote");
            Loc.Init("Korean");
            Engine.Step();
            Assert.Contains(GUI.LastFrame, d => d.text == "재능 상점 — 구매 투표");
            Application.systemLanguage = SystemLanguage.Korean;
            // Auto follows Application.systemLanguage: Korean gives Korean text and English gives
            // English.
            Loc.Init("Auto");
            Assert.False(Loc.En);
            Loc.Init("English");
            Assert.True(Loc.En);
            Application.systemLanguage = SystemLanguage.English;
            Loc.Init("Auto");
            Assert.True(Loc.En);
        }
        finally { Loc.En = was; Application.systemLanguage = SystemLanguage.English; }
    }

    [Fact]
    public void G13_TranslateWholeLinesTierPatterns_KeepUnknown()
    {
        bool was = Loc.En;
        Loc.En = true;
        try
        {
            // Each line is translated on its own and the line break is kept.
            Assert.Equal("Supply\nLuck", Loc.T("보급\n운"));
            // A tier numeral after a known name is kept.
            Assert.Equal("Light Feet Ⅲ", Loc.T("가벼운 발 Ⅲ"));
            Assert.Equal("Move speed +5%", Loc.T("이동 속도 +5%"));
            Assert.Equal("Coordinates: Misc", Loc.T("좌표: 기타"));
            Assert.Equal("Vehicle: Cruiser", Loc.T("차량: 크루저"));
            // Korean with no entry comes back unchanged.
            Assert.Equal("알 수 없는 말", Loc.T("알 수 없는 말"));
            Assert.Equal("Plain text 1", Loc.T("Plain text 1"));
            Loc.Add("보급", "Other");
            // Adding a key that already exists keeps the first translation.
            Assert.Equal("Supply", Loc.T("보급"));
            Loc.En = false;
            // With English off, Loc.T returns its input.
            Assert.Equal("보급", Loc.T("보급"));
        }
        finally { Loc.En = was; }
    }
}
