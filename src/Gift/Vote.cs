/*
 * Runs the card votes. The host builds an offer of card ids and sends it through Net. It applies
 * the same offer locally with ReceiveOffer, then tallies ballots from HostReceive until every
 * connected client is done or HostTimeout fires. Finish then picks the winner and acts according
 * to Page: it applies the card, buys from the shop, grants or refuses the bailout, or chains the
 * boon page into the curse page before calling StartGame again. All state is static and shared by
 * the host and client paths; a non-null Offer means a vote is open, and Close ends it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using GameNetcodeStuff;

namespace RENLELIO.Gift;

public static class Vote
{
    /// <summary>
    /// Cards of the open vote in display order; ballots are indexes into this list.
    /// </summary>
    public static List<Card> Offer;
    /// <summary>
    /// The local player's selected index, or -1 for none; every new offer and Close reset it.
    /// </summary>
    public static int MyChoice = -1;
    public static int Done, Total;
    public const float VoteSeconds = 60f;
    /// <summary>
    /// Set to now plus VoteSeconds on each offer; float.MaxValue means there is no deadline.
    /// </summary>
    public static float Deadline = float.MaxValue;
    public static Phase Page;
    public static Card BailPlague;   // 구제를 고르면 받게 될 역병
    public static bool MyDone;
    public static bool Busy => Offer != null;
    /// <summary>
    /// LandingGate consumes and clears PassThrough, and FireGate consumes and clears FirePass.
    /// </summary>
    public static bool PassThrough, FirePass; // 한 번만 통과시킨다
    public static object[] FireArgs;          // 화재를 고르면 다시 보낼 RPC 인자
    public static ulong ShopOpener;           // 상점을 연 사람 (이 사람만 닫을 수 있다)

    /// <summary>
    /// Host-side ballots by client id: choices holds each voter's current index, done holds the
    /// voters who confirmed it.
    /// </summary>
    private static readonly Dictionary<ulong, int> choices = new();
    private static readonly HashSet<ulong> done = new();

    public static Dictionary<int, List<string>> Voters = new();
    /// <summary>
    /// Parses "index:name|index:name". For example, "0:Player 5|2:Player 7|0:Player 9" gives
    /// Voters[0] = Player 5 and Player 9, and Voters[2] = Player 7. A part is skipped if it has no
    /// colon, nothing before the colon, or an index that is not a number.
    /// </summary>
    public static void SetVoters(string vs)
    {
        Voters.Clear();
        if (string.IsNullOrEmpty(vs)) return;
        foreach (var part in vs.Split('|'))
        {
            int c = part.IndexOf(':');
            if (c <= 0 || !int.TryParse(part.Substring(0, c), out var idx)) continue;
            if (!Voters.TryGetValue(idx, out var l)) Voters[idx] = l = new List<string>();
            // Everything after the first colon is the name, with any separator characters left in
            // it removed.
            l.Add(part.Substring(c + 1).Replace("|", "").Replace(":", ""));
        }
    }
    public static string PlayerName(ulong id)
    {
        // A slot that is neither controlled nor owned is not matched; without a username the
        // result is "Player " plus the id.
        var p = StartOfRound.Instance?.allPlayerScripts?.FirstOrDefault(x =>
            x != null && x.actualClientId == id && (x.isPlayerControlled || x.IsOwner));
        return string.IsNullOrEmpty(p?.playerUsername) ? "Player " + id : p.playerUsername;
    }

    /// <summary>
    /// Returns whether a vote opened, which LandingGate uses to hold the landing back.
    /// </summary>
    public static bool HostBegin()
    {
        var off = Plugin.MakeBoonOffer();
        if (off.Count == 0) return HostCursePage(true);
        Open(off, Phase.Boon);
        return true;
    }

    /// <summary>
    /// Up to three random unowned cards that carry Moon data, or fewer if not enough exist.
    /// </summary>
    static List<Card> MakeMoonOffer() =>
        Plugin.All.Where(c => c.Moon != null && !Plugin.Owned.Contains(c))
            .OrderBy(_ => UnityEngine.Random.value).Take(3).ToList();
    public static void HostBeginMoon()
    {
        if (Busy) return;
        var o = MakeMoonOffer();
        if (o.Count > 0) Open(o, Phase.Moon);
    }
    public static bool HostReplacementCurse()
    {
        var off = Plugin.MakeCurseOffer(false);
        if (off.Count == 0) return false;
        Open(off, Phase.Curse); return true;
    }
    /// <summary>
    /// Returns false when no vote opened, either because the pending skip was used up or because no
    /// curse could be offered; the flag is cleared and saved so it covers only one curse page.
    /// </summary>
    public static bool HostCursePage(bool reckoning = true)
    {
        if (Plugin.SkipNextCurse)
        {
            Plugin.SkipNextCurse = false; Plugin.Save();
            Net.SendState();
            Net.SendTip("역병의 대가", "지난번에 고른 역병 덕분에 이번 저주 선택은 건너뜁니다");
            return false;
        }
        var off = Plugin.MakeCurseOffer(reckoning);
        if (off.Count == 0) return false;
        Open(off, Phase.Curse);
        return true;
    }

    // ---- host: open vote ------------------------------------------
    static void Open(List<Card> o, Phase page, string extra = "")
    {
        // Old ballots are dropped so they cannot count against the new indexes.
        choices.Clear(); done.Clear();
        var enc = string.Join(";", o.Select(c => c.Id));
        // The host sends the offer and applies the same encoded string to itself, so every side
        // builds Offer the same way.
        Net.SendOffer(enc, page, extra);
        ReceiveOffer(enc, page, extra);
        Status();
    }

    public static void HostReroll()
    {
        // A reroll spends one of Plugin.Rerolls and saves once a non-empty new offer is drawn.
        if (Offer == null || Page == Phase.Bailout || Page == Phase.Shop || Plugin.Rerolls <= 0) return;
        // Any page other than Boon or Moon draws a fresh curse offer.
        var o = Page == Phase.Boon ? Plugin.MakeBoonOffer() :
             Page == Phase.Moon ? MakeMoonOffer() :
             Plugin.MakeCurseOffer(false);
        if (o.Count == 0) return;
        Plugin.Rerolls--; Plugin.Save();
        Open(o, Page);
    }

    // ---- 금지 -----------------------------------------------------
    // 보상·저주 페이지에서만 가능하다(달 착륙은 제외).
    public static bool CanBan(Card c) =>
        c != null && !c.Special && c.Kind != "무한" && (Page == Phase.Boon || Page == Phase.Curse)
        && Ban.Left > 0;

    public static void HostBan(int i)
    {
        // The ban is recorded on the card's family from Plugin.Fam and counted in Ban.Used.
        if (Offer == null || i < 0 || i >= Offer.Count || !CanBan(Offer[i])) return;
        var was = Offer[i];
        var fam = Plugin.Fam(was);
        Ban.Banned.Add(fam);
        Ban.Used++;
        var next = new List<Card>(Offer);
        Card filler = null;
        // Tries up to 20 draws for a card that shares no line with any listed card, including the
        // banned one. If one is found it takes the banned card's place; otherwise the slot is
        // removed and the offer shrinks by one.
        for (int a = 0; a < 20 && filler == null; a++)
        {
            Card c = Page == Phase.Boon ? Plugin.MakeBoonOffer().FirstOrDefault() : Plugin.PickCurse(false);
            if (c != null && !next.Any(o => Plugin.SameLine(o, c))) filler = c;
        }
        if (filler == null && next.Count == 1) { Ban.Banned.Remove(fam); Ban.Used--; return; }
        if (filler != null) next[i] = filler; else next.RemoveAt(i);
        Plugin.Save();
        HUDManager.Instance?.DisplayTip("Roguelike", Loc.T("금지: " + was.Name), false);
        // Reopening clears all ballots, since indexes may have shifted.
        Open(next, Page);
    }
    // ---- 상점 -----------------------------------------------------
    public static readonly List<int> ShopPrices = new();
    /// <summary>표시 가격. 받은 값이 있으면 그 값을 쓴다.</summary>
    public static int ShopPrice(int i, Card c)
        => i < ShopPrices.Count && ShopPrices[i] >= 0 ? ShopPrices[i] : TalentShop.Price(c, i);
    public static void HostBeginShop(ulong opener)
    {
        if (Busy) return;
        var o = TalentShop.Stock();
        // Prices are built before the closing card is added, so three stock items give something
        // like "P:100,150,200" for four offered cards.
        var prices = "P:" + string.Join(",", o.Select((c, k) => TalentShop.Price(c, k)));
        o.Add(Plugin.ById("x_noshop"));
        ShopOpener = opener;
        Open(o, Phase.Shop, prices);
    }
    /// <summary>상점을 연 사람이 닫으면 곧장 닫힌다</summary>
    public static void HostCancelShop(ulong who)
    {
        if (Offer == null || Page != Phase.Shop || who != ShopOpener) return;
        Net.SendResult(null, true);
        Close();
    }

    // ---- 구제/화재 --------------------------------------------------
    public static bool HostBeginBailout(object[] fireArgs)
    {
        // Returning false lets the fire RPC go ahead; a bailout also needs a curse pick flagged as
        // Plague.
        if (Plugin.BailoutUsed || Offer != null) return false;
        var plague = Plugin.PickCurse(true);
        if (plague == null || !plague.Plague) return false;
        FireArgs = fireArgs;
        // The plague id travels as extra and becomes BailPlague on every side.
        Open(new List<Card> { Plugin.ById("x_bail"), Plugin.ById("x_fire") }, Phase.Bailout, plague.Id);
        return true;
    }

    // ---- all: receive offer ---------------------------------------
    public static void ReceiveOffer(string enc, Phase page, string extra)
    {
        Page = page;
        BailPlague = Plugin.ById(extra);
        ShopPrices.Clear();
        // A price that fails to parse is stored as -1, so each position still matches its offer
        // index.
        if (page == Phase.Shop && extra != null && extra.StartsWith("P:"))
            foreach (var p in extra.Substring(2).Split(','))
                ShopPrices.Add(int.TryParse(p, out var v) ? v : -1);
        // If ById returns null for an id, that card is dropped and later cards move up one index.
        Offer = enc.Split(';').Select(Plugin.ById).Where(c => c != null).ToList();
        MyChoice = -1;
        MyDone = false;
        Done = 0;
        Voters.Clear();
        RerollVote.Open = false;
        // Each side starts its own 60-second clock when it receives the offer.
        Deadline = Time.realtimeSinceStartup + VoteSeconds;
        Sfx.Play(() => Sfx.Open);
    }
    public static void Close()
    {
        if (Offer != null) Sfx.Play(() => Sfx.Close);
        Offer = null;
        MyChoice = -1;
        MyDone = false;
        RerollVote.Open = false;
    }

    // ---- host: ballots --------------------------------------------
    public static void HostReceive(ulong id, int choice, bool isDone)
    {
        // A later ballot from the same client replaces the earlier one, and isDone false withdraws
        // the confirmation.
        if (Offer == null || choice < 0 || choice >= Offer.Count) return;
        choices[id] = choice;
        if (isDone) done.Add(id); else done.Remove(id);
        Status();
    }
    /// <summary>
    /// Rechecking status can finish the vote if every remaining player is done.
    /// </summary>
    public static void HostDrop(ulong id)
    {
        choices.Remove(id);
        done.Remove(id);
        if (Offer != null) Status();
    }
    static void Status()
    {
        // Only connected clients count, so leftover entries in choices or done do not change Done
        // or Total.
        var all = NetworkManager.Singleton.ConnectedClientsIds;
        Done = all.Count(c => done.Contains(c));
        Total = all.Count;
        var vs = string.Join("|", all.Where(i => done.Contains(i) && choices.ContainsKey(i))
            .Select(i => choices[i] + ":" + PlayerName(i)));
        SetVoters(vs);
        Net.SendStatus(Done, Total, vs);
        if (Done >= Total && Total > 0) Finish();            // 전원 완료 → 개표
    }
    public static void HostTimeout()
    {
        Deadline = float.MaxValue; // 같은 프레임의 중복 호출 방지
        if (Offer != null) Finish();
    }
    static void Finish()
    {
        var all = NetworkManager.Singleton.ConnectedClientsIds;
        // A confirmed vote and an unconfirmed selection count the same here.
        int[] counts = new int[Offer.Count];
        foreach (var c in all) if (choices.TryGetValue(c, out var v)) counts[v]++;
        int max = counts.Max();
        var tied = Enumerable.Range(0, counts.Length).Where(i => counts[i] == max).ToList();
        // For example, counts [2,2,1] give tied [0,1], and index 0 wins unless the tie-break picks
        // 1.
        int win = tied[0];
        if (tied.Count > 1)
        {
            // 본인 표가 공동 1위에 포함되면 본인 우선
            if (choices.TryGetValue(NetworkManager.Singleton.LocalClientId, out var mine) && tied.Contains(mine))
                win = mine;
            else
            {
                // The tied option of the voter with the lowest ClientPlayerList value wins, then
                // the lowest client id, with unmapped clients sorted as 999; the random pick is
                // used only when no recorded choice falls on a tied option.
                var map = StartOfRound.Instance.ClientPlayerList;
                win = choices.Where(kv => tied.Contains(kv.Value))
                    .OrderBy(kv => map != null && map.TryGetValue(kv.Key, out int s) ? s : 999)
                    .ThenBy(kv => kv.Key).Select(kv => (int?)kv.Value).FirstOrDefault() ?? tied[UnityEngine.Random.Range(0, tied.Count)];
            }
        }
        var wc = Offer[win];
        if (Page == Phase.Bailout)
        {
            Card plague = BailPlague;
            Net.SendResult(null, true);
            Close();
            if (wc.Id == "x_bail") // 구제: 역병을 하나 받고 할당량을 0으로
            {
                // State is saved and sent before the revive call, so a failing reflection call,
                // which is only logged, leaves the bailout applied.
                Plugin.BailoutUsed = true;
                Plugin.Owned.Add(plague);
                Plugin.SkipNextCurse = true;
                var tod = TimeOfDay.Instance;
                tod.SyncNewProfitQuotaClientRpc(tod.profitQuota, 0, tod.timesFulfilledQuota);
                Plugin.Save();
                Net.SendState();
                try { AccessTools.Method(typeof(StartOfRound), "PlayerHasRevivedServerRpc").Invoke(StartOfRound.Instance, null); }
                catch (System.Exception e) { Plugin.Log.LogWarning("bailout revive: " + e.Message); }
                HUDManager.Instance?.DisplayTip("Roguelike", Loc.T("구제 승인 — 역병 " + plague.Name), false);
            }
            else
            {
                // 화재: 보류했던 해고 RPC를 그대로 실행한다
                Net.SendState();
                FirePass = true; // FireGate가 한 번 통과시킨다
                AccessTools.Method(typeof(StartOfRound), "FirePlayersAfterDeadlineClientRpc")
                    .Invoke(StartOfRound.Instance, FireArgs);
            }
            return;
        }
        // The shop closes before the purchase; the closing and sold-out cards buy nothing.
        if (Page == Phase.Shop) { Net.SendResult(null, true); Close(); if (!(wc.Id is "x_noshop" or "x_sold")) TalentShop.HostBuy(wc, win); return; }
        // A moon vote leaves the landing flow alone.
        if (Page == Phase.Moon) { Plugin.ApplyCard(wc, true); Net.SendResult(wc, false); Net.SendResult(null, true); Close(); return; }

        // If the curse page opens, Finish returns here and that vote's own Finish starts the game;
        // if it opens nothing, the code falls through to start the game.
        if (Page == Phase.Boon) { Plugin.ApplyCard(wc, true); Net.SendResult(wc, false); if (HostCursePage()) return; }
        else
        {
            Plugin.ApplyCard(wc, true);
            Net.SendResult(wc, false);
        }
        Net.SendResult(null, true);
        Close();
        // Lets exactly this StartGame call through LandingGate.
        PassThrough = true;
        StartOfRound.Instance.StartGame();  // vote passed → start the real run
    }
}
