// Jobs K2-K6 (late join, loading info, map numbers and terminal words, sell desk and clock, intro,
// camera and log filter), run through the patched game methods on the stand-ins. K2-K3 here, K4-K6
// in ControllerCoreTests2.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RENLELIO.Controller;
using RENLELIO.Gift;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RENLELIO.Tests;

[Collection("plugins")]
public partial class ControllerCoreTests
{
    /// <summary>
    /// Shared fixture that xUnit supplies for the "plugins" collection; the K5 and K6 checks read
    /// its Log for what the plugins wrote while starting.
    /// </summary>
    readonly Started started;
    public ControllerCoreTests(Started started) { this.started = started; }

    /// <summary>
    /// Creates ScriptableObject assets such as TerminalNode, Item and SelectableLevel for the
    /// fixtures below.
    /// </summary>
    static T SO<T>() where T : ScriptableObject => ScriptableObject.CreateInstance<T>();
    /// <summary>
    /// Runs its action on Dispose, so a `using` puts global settings back at the end of a test even
    /// when an assert throws first.
    /// </summary>
    sealed class Undo : IDisposable { readonly Action a; public Undo(Action a) { this.a = a; } public void Dispose() => a(); }
    /// <summary>
    /// Forces the English text table on and returns an Undo that restores the earlier Loc.En value;
    /// the exact-text asserts depend on it.
    /// </summary>
    static Undo English() { bool en = Loc.En; Loc.En = true; return new Undo(() => Loc.En = en); }

    // Watches a game method with an empty stand-in body: argument 0, or gameHasStarted in approval.
    static readonly List<object> Seen = new List<object>();
    /// <summary>
    /// Harmony binds __0 to the patched method's first argument, so each call adds that argument to
    /// Seen.
    /// </summary>
    static void Arg0(object __0) => Seen.Add(__0);
    /// <summary>
    /// Runs as a prefix, so it records gameHasStarted at the moment approval is about to read it.
    /// </summary>
    static void Approval(GameNetworkManager __instance) => Seen.Add(__instance.gameHasStarted);
    /// <summary>
    /// Clears Seen, then patches the method under its own Harmony id, with Arg0 as a postfix or
    /// Approval as a prefix; disposing the result removes every patch under that id.
    /// </summary>
    static Undo Spy(Type t, string method, bool approval = false)
    {
        Seen.Clear();
        var h = new Harmony("renlelio.tests.spy");
        // Priority.Last orders the spy after the mod's own patches of the same kind, so the
        // approval prefix sees the flag after the mod has changed it.
        var m = new HarmonyMethod(typeof(ControllerCoreTests), approval ? nameof(Approval) : nameof(Arg0)) { priority = Priority.Last };
        h.Patch(AccessTools.Method(t, method), prefix: approval ? m : null, postfix: approval ? null : m);
        return new Undo(() => h.UnpatchAll("renlelio.tests.spy"));
    }

    /// <summary>
    /// Messages sent so far under one message name, kept in send order.
    /// </summary>
    static List<CustomMessagingManager.SentMessage> Sent(World w, string name)
        => w.Net.CustomMessagingManager.Sent.Where(m => m.Name == name).ToList();

    // Puts back what the vote and the join flag held before a test.
    static Undo KeepVote()
    {
        // ShopPrices is copied with ToList because the tests clear and refill the live list in
        // place.
        var (page, deadline, joinable, prices) = (Vote.Page, Vote.Deadline, LateJoinMod.Joinable, Vote.ShopPrices.ToList());
        return new Undo(() => { Vote.Page = page; Vote.Deadline = deadline; LateJoinMod.Joinable = joinable; Vote.ShopPrices.Clear(); Vote.ShopPrices.AddRange(prices); });
    }

    /// <summary>
    /// Delivers an empty CtlHello as if the given client had sent it.
    /// </summary>
    static void Hello(CustomMessagingManager mm, ulong from) => mm.Deliver("RENLELIO_CtlHello", from, new byte[0]);

    /// <summary>
    /// Serializes a payload with the same value calls the readers use; 256 bytes covers the largest
    /// one here, a byte plus nine ints (37 bytes).
    /// </summary>
    static byte[] Bytes(Action<FastBufferWriter> write)
    {
        var wr = new FastBufferWriter(256, Allocator.Temp);
        write(wr);
        return wr.ToArray();
    }

    // K2 late join

    [Fact]
    public void K2_JoinersHelloIsAnsweredWithStateCfgOfferAndDeadline()
    {
        using var w = World.Start();
        using var undo = KeepVote();
        var mm = w.Net.CustomMessagingManager;
        w.Net.ConnectClient(1);
        // An open offer of the first two cards in the curse phase, with 20 seconds left, makes the
        // reply include the offer and the time remaining.
        Vote.Offer = Plugin.All.Take(2).ToList();
        Vote.Page = Phase.Curse;
        Vote.Deadline = Time.realtimeSinceStartup + 20f;
        mm.Sent.Clear();
        Hello(mm, 1);
        // Status messages are left out of the order check; the rest must be exactly state, config,
        // offer and late deadline, in that order.
        Assert.Equal(new[] { "RENLELIO_State", "RENLELIO_Cfg", "RENLELIO_Offer", "RENLELIO_CtlLate" },
            mm.Sent.Where(m => m.Name != "RENLELIO_Status").Select(m => m.Name));
        // Every reply, status included, goes only to the joiner and not to all clients.
        Assert.All(mm.Sent, m => Assert.Equal(new ulong[] { 1 }, m.Targets));
        var r = Sent(w, "RENLELIO_Offer").Single().Reader();
        // Offer payload: card ids joined by ';', then the phase as an int, then an extra string
        // that is empty outside the shop.
        r.ReadValueSafe(out string ids); r.ReadValueSafe(out int phase); r.ReadValueSafe(out string extra);
        Assert.Equal((Plugin.All[0].Id + ";" + Plugin.All[1].Id, (int)Phase.Curse, ""), (ids, phase, extra));
        Sent(w, "RENLELIO_CtlLate").Single().Reader().ReadValueSafe(out float left);
        // The deadline travels as seconds left rather than as a clock time, so it reads just under
        // 20 after the moments spent sending.
        Assert.InRange(left, 19.9f, 20f);
    }

    [Fact]
    public void K2_HelloFromHostIgnoredShopPricesCarriedAndNoOfferOrFarDeadlineNotSent()
    {
        using var w = World.Start();
        using var undo = KeepVote();
        var mm = w.Net.CustomMessagingManager;
        w.Net.ConnectClient(2);
        mm.Sent.Clear();
        // Id 0 is the host itself, so its hello gets no reply at all.
        Hello(mm, 0);
        Assert.Empty(mm.Sent);
        Hello(mm, 2);
        // With no offer open, a joiner gets only state and config.
        Assert.Equal(new[] { "RENLELIO_State", "RENLELIO_Cfg" }, mm.Sent.Select(m => m.Name));
        Vote.Offer = Plugin.All.Take(2).ToList();
        Vote.Page = Phase.Shop;
        Vote.ShopPrices.Clear();
        Vote.ShopPrices.AddRange(new[] { 5, 7 });
        // In the shop phase the prices ride in the offer's extra string as "P:" followed by a
        // comma list; a deadline 4000 seconds away sends no CtlLate.
        Vote.Deadline = Time.realtimeSinceStartup + 4000f;
        mm.Sent.Clear();
        Hello(mm, 2);
        var r = Sent(w, "RENLELIO_Offer").Single().Reader();
        r.ReadValueSafe(out string _); r.ReadValueSafe(out int _); r.ReadValueSafe(out string extra);
        Assert.Equal("P:5,7", extra);
        Assert.Empty(Sent(w, "RENLELIO_CtlLate"));
    }

    /// <summary>
    /// On the client side, the hello waits until the client is ready, and a late deadline is taken
    /// only while an offer is open and the time left is positive.
    /// </summary>
    [Fact]
    public void K2_ClientSaysHelloWhenReadyAndTakesDeadlineOnlyWithOpenOffer()
    {
        using var w = World.Start(host: false, clientId: 1);
        using var undo = KeepVote();
        var mm = w.Net.CustomMessagingManager;
        // float.MaxValue means no deadline has been taken, so any change shows that a message was
        // used.
        Vote.Deadline = float.MaxValue;
        Engine.Run(20);
        Assert.Empty(Sent(w, "RENLELIO_CtlHello"));
        // After 20 frames nothing has been sent; after 40 there is exactly one hello, sent to the
        // server (id 0).
        Engine.Run(20);
        Assert.Equal(new ulong[] { 0 }, Sent(w, "RENLELIO_CtlHello").Single().Targets);
        var late = Bytes(x => x.WriteValueSafe(12.5f));
        mm.Deliver("RENLELIO_CtlLate", 0, late);
        Assert.Equal(float.MaxValue, Vote.Deadline);
        Vote.Offer = Plugin.All.Take(2).ToList();
        // Even with an offer open, a negative time left is ignored.
        mm.Deliver("RENLELIO_CtlLate", 0, Bytes(x => x.WriteValueSafe(-3f)));
        Assert.Equal(float.MaxValue, Vote.Deadline);
        mm.Deliver("RENLELIO_CtlLate", 0, late);
        // A value of 12.5 seconds left becomes an absolute deadline of now plus 12.5, checked to
        // three decimals.
        Assert.Equal(Time.realtimeSinceStartup + 12.5f, Vote.Deadline, 3);
    }

    /// <summary>
    /// Joining follows the round: it closes at the lever and reopens when the ship is ready to
    /// land, but only if there is room; the invite text alpha shows which state holds.
    /// </summary>
    [Fact]
    public void K2_JoiningOpenInOrbitClosedAtLeverReopenedOnlyWithRoom()
    {
        using var w = World.Start();
        using var undo = KeepVote();
        w.Me.quickMenuManager = w.Add<QuickMenuManager>();
        var alpha = w.Me.quickMenuManager.inviteFriendsTextAlpha = w.Add<CanvasGroup>();
        var approve = AccessTools.Method(typeof(GameNetworkManager), "ConnectionApproval");
        using var spy = Spy(typeof(GameNetworkManager), "ConnectionApproval", approval: true);
        w.Game.gameHasStarted = true;
        approve.Invoke(w.Game, null);
        // Before the round starts, approval sees gameHasStarted as false so a joiner is let in,
        // yet the flag is true again once the call returns.
        Assert.Equal(false, Seen.Single());
        Assert.True(w.Game.gameHasStarted);

        w.Round.StartGame();
        Assert.False(LateJoinMod.Joinable);
        // StartGame closes joining and dims the invite text to 0.2.
        Assert.Equal(0.2f, alpha.alpha);
        approve.Invoke(w.Game, null);
        // Now approval sees the flag as true.
        Assert.Equal(true, Seen.Last());

        w.Round.connectedPlayersAmount = 3;
        // With 3 connected, landing readiness keeps joining closed; with 2 it opens, and the
        // invite text returns to full alpha.
        w.Round.SetShipReadyToLand();
        Assert.False(LateJoinMod.Joinable);
        w.Round.connectedPlayersAmount = 2;
        w.Round.SetShipReadyToLand();
        Assert.True(LateJoinMod.Joinable);
        Assert.Equal(1f, alpha.alpha);

        w.Round.shipHasLanded = true;
        // Once the ship has landed, approval sees the flag as true even though Joinable is still
        // set.
        approve.Invoke(w.Game, null);
        Assert.Equal(true, Seen.Last());
    }

    /// <summary>
    /// A joiner's connect recounts the living players: players who died earlier lose control, while
    /// the joiner's own slot keeps it even when marked dead.
    /// </summary>
    [Fact]
    public void K2_ConnectKeepsEarlierDeadOutOfControlExceptJoinersSlotAndClosesWhenFull()
    {
        using var w = World.Start();
        using var undo = KeepVote();
        var all = w.Round.allPlayerScripts;
        foreach (var p in all) p.isPlayerControlled = true;
        w.Round.livingPlayers = 9;
        w.Round.OnPlayerConnectedClientRpc(2);
        // With every slot controlled and alive, the count of 9 is left as it is.
        Assert.Equal(9, w.Round.livingPlayers);
        Assert.True(LateJoinMod.Joinable);

        all[1].isPlayerDead = all[3].isPlayerDead = true;
        w.Round.connectedPlayersAmount = 3;
        w.Round.OnPlayerConnectedClientRpc(3);
        // Slots 1 and 3 are dead and the joiner is in slot 3: slot 1 loses control, slot 3 keeps
        // it, and living becomes 2 (slots 0 and 2); with 3 connected, joining closes.
        Assert.Equal((false, true, 2), (all[1].isPlayerControlled, all[3].isPlayerControlled, w.Round.livingPlayers));
        Assert.False(LateJoinMod.Joinable);

        all[0].isPlayerDead = all[2].isPlayerDead = true;
        w.Round.OnPlayerConnectedClientRpc(3);
        // Slots 0 and 2 are now dead too, so only the joiner's slot 3 still counts and living is
        // 1.
        Assert.Equal(1, w.Round.livingPlayers);
    }

    [Fact]
    public void K2_LeavingPlayerSlotIsCleanedButControlledSlotsKeepTheirState()
    {
        using var w = World.Start();
        var all = w.Round.allPlayerScripts;
        all[0].isPlayerControlled = true;
        all[0].isCrouching = all[1].isCrouching = true;
        all[1].bleedingHeavily = all[1].criticallyInjured = all[1].isClimbingLadder = true;
        // OnPlayerDC resets the crouch, bleeding, injury and ladder flags on uncontrolled slot 1,
        // but leaves controlled slot 0 crouching.
        AccessTools.Method(typeof(StartOfRound), "OnPlayerDC").Invoke(w.Round, null);
        Assert.Equal((false, false, false, false), (all[1].isCrouching, all[1].bleedingHeavily, all[1].criticallyInjured, all[1].isClimbingLadder));
        Assert.True(all[0].isCrouching);
    }

    // K3 loading info

    const string MStatus = "RENLELIO_CtlLoadInfo", MRevived = "RENLELIO_CtlRevived";

    // The loading screen as the HUD holds it: a panel (its animator) with the text and a TextBG.
    static (TextMeshProUGUI text, Transform bg) Loading(World w, string text, params string[] names)
    {
        var panel = w.Hud.LoadingScreen = w.Add<Animator>("LoadingScreen");
        var t = w.Hud.loadingText = w.Add<TextMeshProUGUI>("LoadingText");
        var bg = w.Add<Image>("TextBG").transform;
        // Both the text and the background go under the panel, matching the HUD's loading screen.
        t.transform.SetParent(panel.transform, false);
        bg.SetParent(panel.transform, false);
        t.text = text;
        // Slot i gets name i and client id i; on the host every id above 0 is also connected,
        // because 0 is the host.
        for (int i = 0; i < names.Length; i++)
        {
            w.Round.allPlayerScripts[i].playerUsername = names[i];
            w.Round.ClientPlayerList[(ulong)i] = i;
            if (i > 0 && w.Net.IsServer) w.Net.ConnectClient((ulong)i);
        }
        return (t, bg);
    }

    [Fact]
    public void K3_HostListsPlayersStillGeneratingUnderLoadingTextAndSendsThem()
    {
        using var w = World.Start();
        using var en = English();
        var (text, _) = Loading(w, "Generating floor", "Alice", "Bob", "Carol", "Dave");
        // Clients 0 and 2 have finished, so the text shows 2 of 4 loaded and lists slots 1 and 3.
        w.Manager.playersFinishedGeneratingFloor.AddRange(new ulong[] { 0, 2 });
        w.Manager.FinishedGeneratingLevelServerRpc();
        Assert.Equal("Generating floor\nLoading 2/4: Bob, Dave", text.text);
        var sent = Sent(w, MStatus);
        // One status message goes to each connected client, each with a single target.
        Assert.Equal(new ulong[] { 1, 2, 3 }, sent.SelectMany(m => m.Targets));
        var r = sent[0].Reader();
        r.ReadValueSafe(out byte ph);
        var ints = new int[5];
        for (int i = 0; i < 5; i++) r.ReadValueSafe(out ints[i]);
        Assert.Equal(1, ph);
        // Payload: phase byte 1, then finished count 2, total 4, number of ids 2, and the ids 1
        // and 3.
        Assert.Equal(new[] { 2, 4, 2, 1, 3 }, ints);
    }

    [Fact]
    public void K3_ListRefreshesOnLeaveInTallLayoutUntilLoadedAndCrewShownOnlyOnVisibleScreen()
    {
        using var w = World.Start();
        using var en = English();
        var (text, bg) = Loading(w, "Generating floor", "Alice", "Bob", "Carol", "Dave");
        float y = text.transform.position.y;
        w.Manager.playersFinishedGeneratingFloor.AddRange(new ulong[] { 0, 1, 2 });
        w.Manager.FinishedGeneratingLevelServerRpc();
        // A second report changes nothing, and the line still reads 3 of 4.
        w.Manager.FinishedGeneratingLevelServerRpc();
        Assert.Equal("Generating floor\nLoading 3/4: Dave", text.text);
        // The extra line stretches the TextBG to 1.5 in y and raises the text by 0.12.
        Assert.Equal((1.5f, y + 0.12f), (bg.localScale.y, text.transform.position.y));
        var dc = AccessTools.Method(typeof(StartOfRound), "OnPlayerDC");
        w.Round.ClientPlayerList.Remove(3);
        dc.Invoke(w.Round, null);
        // Once client 3 leaves, no one is still loading, so the line changes to all loaded.
        Assert.Equal("Generating floor\nAll players loaded", text.text);
        w.Manager.FinishGeneratingNewLevelClientRpc();
        // The end of level generation puts the layout back to scale 1 and the original text
        // height.
        Assert.Equal((1f, y), (bg.localScale.y, text.transform.position.y));
        text.text = "Generating floor";
        dc.Invoke(w.Round, null);
        // After loading has ended, a later disconnect leaves the text untouched.
        Assert.Equal("Generating floor", text.text);

        w.Net.CustomMessagingManager.Sent.Clear();
        w.Round.fullyLoadedPlayers.Add(0);
        text.enabled = false;
        w.Round.PlayerLoadedServerRpc();
        // While the loading text is hidden, a loaded report sends no status.
        Assert.Empty(Sent(w, MStatus));
        text.enabled = true;
        w.Round.PlayerLoadedServerRpc();
        // With the text visible again, the total is 3 because client 3 is gone, and slots 1 and 2
        // are still loading.
        Assert.Equal("Generating floor\nLoading 1/3: Bob, Carol", text.text);
    }

    [Fact]
    public void K3_ClientShowsOnlyServersListCutToFourNamesAndTellsRevive()
    {
        using var w = World.Start(host: false, clientId: 1, players: 7);
        using var en = English();
        var (text, _) = Loading(w, "Loading crew", "Alice", "", "ABCDEFGHIJKLMNOPQRST", "P3", "P4", "P5", "P6");
        var mm = w.Net.CustomMessagingManager;
        // Builds a status message the way the server does: phase 2, finished 1, total 7, the count
        // n, then the ids.
        byte[] Status(int n, params int[] ids) => Bytes(x =>
        {
            x.WriteValueSafe((byte)2); x.WriteValueSafe(1); x.WriteValueSafe(7); x.WriteValueSafe(n);
            foreach (var i in ids) x.WriteValueSafe(i);
        });
        var list = Status(6, 1, 2, 9, 3, 4, 5);
        // A list from client 2 is not from the server, and a count of 65 with only one id is
        // refused; neither one changes the text.
        mm.Deliver(MStatus, 2, list);
        mm.Deliver(MStatus, 0, Status(65, 1));
        Assert.Equal("Loading crew", text.text);
        mm.Deliver(MStatus, 0, list);
        // Trace of ids 1,2,9,3,4,5: slot 1 has an empty name and shows as #2 (one-based), slot 2's
        // 20-letter name is cut to 16, id 9 has no player and shows as #10, slot 3 shows P3, and
        // the last two fold into +2.
        Assert.Equal("Loading crew\nLoading 1/7: #2, ABCDEFGHIJKLMNOP, #10, P3 +2", text.text);

        w.Round.PlayerHasRevivedServerRpc();
        // On a client, the revive report goes only to the server.
        Assert.Equal(new ulong[] { 0 }, Sent(w, MRevived).Single().Targets);
    }

    [Fact]
    public void K3_ReviveWaitShowsWhoHasNotReportedAndEndsWhenAllHave()
    {
        using var w = World.Start();
        using var en = English();
        var (text, _) = Loading(w, "", "Alice", "Bob", "Carol", "Dave");
        var mm = w.Net.CustomMessagingManager;
        // With the text hidden and AllPlayersHaveRevivedClientRpc already arrived, five one-second
        // steps never show the wait screen.
        text.enabled = false;
        w.Round.EndOfGameClientRpc();
        w.Round.PassTimeToNextDay();
        w.Round.AllPlayersHaveRevivedClientRpc();
        Engine.Run(5, 1f);
        Assert.False(text.enabled);

        w.Round.EndOfGameClientRpc();
        w.Round.PassTimeToNextDay();
        // Without that message, the wait screen stays off for 3 seconds and appears during the
        // fourth.
        Engine.Run(3, 1f);
        Assert.False(text.enabled);
        Engine.Run(1, 1f);
        Assert.True(text.enabled && w.Hud.LoadingScreen.GetBool("IsLoading"));
        // The host counts as reported, so the line reads 1 of 4 with the three others listed.
        Assert.Equal("Waiting for crew...\nLoading 1/4: Bob, Carol, Dave", text.text);
        mm.Deliver(MRevived, 1, new byte[] { 1 });
        mm.Deliver(MRevived, 3, new byte[] { 1 });
        // Clients 1 and 3 report, which leaves only slot 2.
        Assert.Equal("Waiting for crew...\nLoading 3/4: Carol", text.text);
        mm.Deliver(MRevived, 2, new byte[] { 1 });
        // The last report hides the text and clears IsLoading.
        Assert.False(text.enabled || w.Hud.LoadingScreen.GetBool("IsLoading"));
    }
}
