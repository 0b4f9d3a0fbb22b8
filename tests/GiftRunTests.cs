// Jobs G2–G7 of the Gift plugin on the host's stand-ins: offers, the card vote at the lever, reroll
// and ban votes, the bailout held at firing, moon locks and the run state in the save file.
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RENLELIO.Gift;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace RENLELIO.Tests
{
    /// <summary>
    /// Drives the Gift plugin end to end and checks its state after each step. Each test starts a
    /// World and opens a Run scope so that saved run state is isolated. It then triggers game
    /// events such as StartGame, the firing RPC or terminal routes, and feeds ballots through the
    /// messaging manager or clicks the vote screen. Finally it asserts on Vote, Plugin, Ban and
    /// RerollVote state, on the messages sent and on the keys saved. Harmony patches record
    /// terminal nodes, firing-body runs and rarity rolls into static lists, and disposing the
    /// matching Undo removes each patch. Tests in the same xUnit collection never run in parallel,
    /// so only one test at a time touches these static lists and the plugin state.
    /// </summary>
    [Collection("plugins")]
    public class GiftRunTests
    {
        readonly Started started;
        /// <summary>
        /// xUnit passes in the Started instance from the collection's fixture. The constructor only
        /// stores it.
        /// </summary>
        public GiftRunTests(Started started) { this.started = started; }

        // Points the run at a save file of its own and starts it empty; Dispose reloads the run state found.
        sealed class Run : IDisposable
        {
            /// <summary>
            /// was keeps the caller's save file name, which Dispose puts back as its very last
            /// step.
            /// </summary>
            readonly World w; readonly string was = "";
            /// <summary>
            /// The two config values are captured at construction, so Dispose can undo any test
            /// that flips CfgMoonLock or sets CfgTestCards.
            /// </summary>
            readonly bool moonLock = Plugin.CfgMoonLock; readonly string grant = Plugin.CfgTestCards;
            public Run(World w)
            {
                // Order matters here. Save writes under the current file name, so the existing run
                // state goes to t6_keep before the name switches to t6_run and the run is reset.
                this.w = w; was = w.Game.currentSaveFileName;
                w.Game.currentSaveFileName = "t6_keep"; Plugin.Save();
                w.Game.currentSaveFileName = "t6_run"; Plugin.ResetRun();
                // With the sent messages cleared, Count and Results see only what this test sent.
                Msgs.Sent.Clear();
            }
            public void Dispose()
            {
                // Any open vote is closed and both pass flags are cleared before state is
                // restored, so the next test starts without a pending vote.
                Vote.Close(); Vote.PassThrough = Vote.FirePass = false;
                Plugin.CfgMoonLock = moonLock; Plugin.CfgTestCards = grant;
                // Routes followed by a round start adds moon cards to Plugin.All. They are dropped
                // here, so the next test's catalog has none.
                ES3.DeleteFile("t6_run"); ES3.DeleteFile("t6_other"); Plugin.All.RemoveAll(c => c.Moon != null);
                // The file name must point at t6_keep before Load, which brings back the state
                // saved in the constructor. The file is then deleted.
                w.Game.currentSaveFileName = "t6_keep"; Plugin.Load(); ES3.DeleteFile("t6_keep");
                w.Game.currentSaveFileName = was;
            }
        }

        static CustomMessagingManager Msgs => NetworkManager.Singleton.CustomMessagingManager;
        static int Count(string name) => Msgs.Sent.Count(m => m.Name == name);
        /// <summary>
        /// The current offer's ids are joined with commas, which gives a value to compare two
        /// offers with and a readable assertion message.
        /// </summary>
        static string Ids => string.Join(",", Vote.Offer.Select(c => c.Id));
        /// <summary>
        /// Reads the first string of each result message. An empty id is sent when a vote ends
        /// without granting a card (see the bailout test), so callers filter out "" where only real
        /// cards matter.
        /// </summary>
        static List<string> Results() => Msgs.Sent.Where(m => m.Name == "RENLELIO_Result").Select(m => { m.Reader().ReadValueSafe(out string id); return id; }).ToList();
        static void Ballot(ulong from, int choice, bool done)
        {
            // The choice int is written before the done flag, in the order the vote handler reads
            // them. Sixteen bytes hold the 4-byte int and the bool. Deliver returns false when the
            // message name has no handler, and the assertion fails in that case.
            var b = new FastBufferWriter(16, Allocator.Temp); b.WriteValueSafe(choice); b.WriteValueSafe(done);
            Assert.True(Msgs.Deliver("RENLELIO_Vote", from, b));
        }
        static void RrBallot(ulong from, bool yes)
        {
            // Four bytes are enough for the single bool vote.
            var b = new FastBufferWriter(4, Allocator.Temp); b.WriteValueSafe(yes);
            Assert.True(Msgs.Deliver("RENLELIO_RrBallot", from, b));
        }
        // The local player clicks card i of the vote screen, then "Lock vote".
        static void Pick(int i, bool lockIt = true)
        {
            // Stepping first makes GUI.LastFrame show the current screen before any button is
            // looked up.
            Engine.Step();
            // Card buttons are the unlabeled buttons at least 300 tall. The index i counts them in
            // draw order.
            var cards = GUI.LastFrame.Where(d => d.kind == "button" && d.text == "" && d.rect.height >= 300).ToList();
            GUI.ClickAt(cards[i].rect.center); Engine.Step();
            // With lockIt false the card stays selected but unconfirmed, so the ballot does not
            // count toward Done.
            if (lockIt) { GUI.Click(Loc.T("투표 완료")); Engine.Step(); }
        }
        /// <summary>
        /// Steps once so the label exists in the last frame, clicks it, then steps again so the
        /// click takes effect.
        /// </summary>
        static void Click(string text) { Engine.Step(); GUI.Click(text); Engine.Step(); }

        // Test probes on stand-in methods: what the terminal showed, and whether the firing RPC's body ran.
        static readonly List<string> shown = new List<string>();
        static readonly List<bool> fired = new List<bool>();
        /// <summary>
        /// A Harmony prefix on LoadNewNode; it records the displayText of every node the terminal
        /// is asked to show.
        /// </summary>
        static void Shown(TerminalNode node) => shown.Add(node?.displayText);
        /// <summary>
        /// Harmony fills __runOriginal with false when a prefix skipped the original body. Each
        /// entry of fired is therefore true only when the firing RPC's body really ran.
        /// </summary>
        static void Fired(bool __runOriginal) => fired.Add(__runOriginal);
        static IDisposable Probe(string method, string prefix = null, string postfix = null)
        {
            // Installing a probe clears both record lists, so each test reads only its own calls.
            var h = new Harmony("t6.probe"); shown.Clear(); fired.Clear();
            // Names starting with "Fire" are looked up on StartOfRound, and every other name on
            // Terminal.
            var type = method.StartsWith("Fire") ? typeof(StartOfRound) : typeof(Terminal);
            h.Patch(AccessTools.Method(type, method),
                prefix: prefix == null ? null : new HarmonyMethod(AccessTools.Method(typeof(GiftRunTests), prefix)),
                postfix: postfix == null ? null : new HarmonyMethod(AccessTools.Method(typeof(GiftRunTests), postfix)));
            // The returned Undo removes every patch under the "t6.probe" id.
            return new Undo(() => h.UnpatchAll("t6.probe"));
        }
        sealed class Undo : IDisposable { readonly Action a; public Undo(Action a) { this.a = a; } public void Dispose() => a(); }
        // Test probe on the rarity roll: hands out the queued tiers first.
        static readonly Queue<Rarity> rolls = new Queue<Rarity>();
        /// <summary>
        /// While the queue has tiers, the real roll result is replaced by the next one. Once the
        /// queue is empty, the real roll stands.
        /// </summary>
        static void Roll(ref Rarity __result) { if (rolls.Count > 0) __result = rolls.Dequeue(); }

        // ---- G2: catalog and offers ----
        [Fact]
        public void G2_LeverOffersThreeLowTierBoonsOfDifferentLines()
        {
            using var w = World.Start(); using var run = new Run(w);
            // With three days left, every boon offered should be at most Rarity.희귀. With one day
            // left (see the next test), every boon is at least Rarity.희귀.
            w.Time.daysUntilDeadline = 3;
            w.Round.StartGame();
            Assert.Equal(Phase.Boon, Vote.Page);
            Assert.Equal(3, Vote.Offer.Count);
            Assert.All(Vote.Offer, c => Assert.True(!c.Curse && !c.Special && c.Rarity <= Rarity.희귀, c.Id));
            // Every pair of distinct offered cards is checked, so no two cards in one offer may
            // share a line.
            Assert.False(Vote.Offer.Any(a => Vote.Offer.Any(b => a != b && Plugin.SameLine(a, b))), Ids);
        }

        [Fact]
        public void G2_OffersSkipOwnedBannedAndUnmetCardsAndGrowWithExtraChoice()
        {
            using var w = World.Start(); using var run = new Run(w);
            w.Time.daysUntilDeadline = 3;
            // With f_spd1 owned, the seeded offers may contain f_spd2 but never f_spd1 itself or
            // f_spd3.
            Plugin.ApplyCard(Plugin.ById("f_spd1"), true);
            // After five b_shopslot applications, that card shows up in none of the 60 seeded
            // offers.
            for (int k = 0; k < 5; k++) Plugin.ApplyCard(Plugin.ById("b_shopslot"), true);
            // Owning b_wide is what makes every offer below hold four cards instead of three.
            Plugin.ApplyCard(Plugin.ById("b_wide"), true);
            Plugin.ApplyCard(Plugin.ById("b_gknife"), true);
            // Bans are stored by family, so banning "f_stm" keeps out every id starting with
            // f_stm.
            Ban.Banned.Add("f_stm");
            var seen = new HashSet<string>();
            for (int s = 0; s < 60; s++)
            {
                // Each seed from 0 to 59 gives a repeatable offer. The union of ids across seeds
                // shows what can and cannot be drawn.
                UnityEngine.Random.InitState(s);
                var offer = Plugin.MakeBoonOffer();
                Assert.Equal(4, offer.Count);
                seen.UnionWith(offer.Select(c => c.Id));
            }
            Assert.DoesNotContain("f_spd1", seen);
            Assert.DoesNotContain("f_spd3", seen);
            Assert.DoesNotContain("b_shopslot", seen);
            Assert.DoesNotContain(seen, id => id.StartsWith("f_stm") || id.StartsWith("x_"));
            Assert.Contains("f_spd2", seen);
            w.Time.daysUntilDeadline = 1;
            seen.Clear();
            for (int s = 0; s < 30; s++)
            {
                UnityEngine.Random.InitState(s);
                var offer = Plugin.MakeBoonOffer();
                seen.UnionWith(offer.Select(c => c.Id));
                Assert.All(offer, c => Assert.True(c.Rarity >= Rarity.희귀, c.Id));
                // Passing true makes the curse offer end with c_liquidate or p_delist while one
                // day is left.
                var curses = Plugin.MakeCurseOffer(true);
                Assert.Contains(curses.Last().Id, new[] { "c_liquidate", "p_delist" });
                Assert.All(curses, c => Assert.True(c.Curse, c.Id));
            }
            w.Time.daysUntilDeadline = 0;
            UnityEngine.Random.InitState(1);
            // At zero days left, neither of those two cards is offered, and PickCurse(true)
            // returns a plague card.
            Assert.DoesNotContain(Plugin.MakeCurseOffer(true), c => c.Id == "c_liquidate" || c.Id == "p_delist");
            Assert.True(Plugin.PickCurse(true).Plague);
            Assert.Contains("b_knife2", seen);
            // A slot rolled on a tier with nothing offerable at or below it stays empty; the later slots still draw.
            var h = new Harmony("t6.roll");
            h.Patch(AccessTools.Method(typeof(Plugin), "RollRarity"), postfix: new HarmonyMethod(AccessTools.Method(typeof(GiftRunTests), nameof(Roll))));
            using (new Undo(() => { h.UnpatchAll("t6.roll"); rolls.Clear(); }))
            {
                // Every Rarity.일반 boon family is banned, so nothing at or below that tier can be
                // offered.
                foreach (var c in Plugin.All.Where(c => !c.Curse && c.Rarity == Rarity.일반)) Ban.Banned.Add(Plugin.Fam(c));
                // Worked case: b_wide gives four slots, rolled 일반, 고급, 고급, 고급. The first slot
                // finds nothing and stays empty, and the other three draw, so the count is 3.
                foreach (var r in new[] { Rarity.일반, Rarity.고급, Rarity.고급, Rarity.고급 }) rolls.Enqueue(r);
                Assert.Equal(3, Plugin.MakeBoonOffer().Count);
            }
        }

        [Fact]
        public void G2_SameLineMatchesFamiliesAndNameCores()
        {
            var spd1 = Plugin.ById("f_spd1");
            // f_spd1 and f_spd4 share a family, so they are one line.
            Assert.True(Plugin.SameLine(spd1, Plugin.ById("f_spd4")));
            // A name with a "Label: " prefix matches a card whose name is the text after the
            // prefix.
            Assert.True(Plugin.SameLine(spd1, new Card { Id = "z_a", Name = "Label: 가벼운 발" }));
            // An extra leading word joined by a hyphen on one side and a trailing roman numeral on
            // the other still leave the same core, so these match.
            Assert.True(Plugin.SameLine(new Card { Id = "z_b", Name = "아주 가벼운-발" }, new Card { Id = "z_c", Name = "가벼운 발 Ⅲ" }));
            Assert.False(Plugin.SameLine(spd1, Plugin.ById("f_stm1")));
            // A one-word name does not match a two-word name that merely ends with that word.
            Assert.False(Plugin.SameLine(new Card { Id = "z_d", Name = "발" }, new Card { Id = "z_e", Name = "큰 발" }));
            // An enemy card's family is "e:" followed by its EnemyName.
            Assert.Equal("e:Bees", Plugin.Fam(new Card { Id = "e_more_1", EnemyName = "Bees" }));
        }

        // ---- G3: the card vote ----
        [Fact]
        public void G3_LeverOpensVoteBallotsApplyWinnerAndGameStarts()
        {
            using var w = World.Start(); using var run = new Run(w);
            // With one client connected, the vote has two voters: the host and client 1.
            w.Net.ConnectClient(1);
            w.Round.StartGame();
            Assert.NotNull(Vote.Offer);
            Assert.Equal(1, Count("RENLELIO_Offer"));
            var boon = Vote.Offer[1];
            Pick(1);
            // The host's locked pick counts as one confirmed ballot.
            Assert.Equal(1, Vote.Done);
            Ballot(1, 1, true);
            // Once both voters confirm slot 1, the boon's id is sent as a result and the vote
            // moves to the curse page.
            Assert.Equal(new[] { boon.Id }, Results().Where(r => r != ""));
            Assert.Equal(Phase.Curse, Vote.Page);
            // A curse that is not consumable is chosen, so it stays in Owned for the Single check
            // below.
            int ci = Vote.Offer.FindIndex(c => !c.Consumable);
            var curse = Vote.Offer[ci];
            Ballot(1, ci, true); Pick(ci);
            Assert.Equal(new[] { boon.Id, curse.Id }, Results().Where(r => r != ""));
            Assert.Single(Plugin.Owned, c => c == curse);
            Assert.Null(Vote.Offer);
            Assert.False(Vote.PassThrough);
        }

        [Fact]
        public void G3_TallyCountsConnectedConfirmedBallotsAndBreaksTies()
        {
            using var w = World.Start(); using var run = new Run(w);
            w.Net.ConnectClient(1); w.Net.ConnectClient(2);
            w.Round.StartGame();
            int offers = Count("RENLELIO_Offer");
            w.Round.StartGame();
            Assert.Equal(offers, Count("RENLELIO_Offer"));
            // None of these ballots count: one comes from client 9, which is not connected, one
            // picks slot 7, which is out of range, and the last unconfirms client 1's slot-2
            // ballot. Done therefore stays 0.
            Ballot(9, 0, true); Ballot(1, 7, true); Ballot(1, 2, true); Ballot(1, 2, false);
            Assert.Equal(0, Vote.Done);
            Ballot(1, 2, true); Ballot(2, 0, true);
            // Two of the three voters have confirmed; the host has not. Voters[0] lists who picked
            // slot 0.
            Assert.Equal(2, Vote.Done); Assert.Equal(3, Vote.Total);
            Assert.Equal(new[] { "Player 2" }, Vote.Voters[0]);
            w.Round.ClientPlayerList = new Dictionary<ulong, int> { [1] = 3, [2] = 1 };
            var slot = Vote.Offer[0];
            // Stepping past VoteSeconds, then once more, closes the vote on timeout. The 1–1 tie
            // between client 1's slot 2 and client 2's slot 0 resolves to slot 0.
            Engine.Step(Vote.VoteSeconds + 1); Engine.Step();
            Assert.Equal(slot.Id, Results().First());
            Assert.Equal(Phase.Curse, Vote.Page);
            Ballot(1, 1, true); Pick(2);
            var mine = Vote.Offer[2];
            // Disconnecting client 2 leaves a host ballot for slot 2 and a client 1 ballot for
            // slot 1. The tally that follows picks the host's card and closes the vote.
            w.Net.DisconnectClient(2);
            Assert.Equal(mine.Id, Results().Where(r => r != "").Last());
            Assert.Null(Vote.Offer);
        }

        [Fact]
        public void G3_LandingSkipsVoteAtCompanyAndCursePageAfterPlague()
        {
            using var w = World.Start(); using var run = new Run(w);
            w.Terminal.groupCredits = 30;
            // p_broke sets SkipNextCurse, which is checked after the next boon vote.
            Plugin.ApplyCard(Plugin.ById("p_broke"), true);
            Assert.True(Plugin.SkipNextCurse);
            w.Round.currentLevel = ScriptableObject.CreateInstance<SelectableLevel>();
            w.Round.currentLevel.sceneName = "CompanyBuilding";
            // At the company building no vote opens, and the credits drop from 30 to 0.
            w.Round.StartGame();
            Assert.Null(Vote.Offer);
            Assert.Equal(0, w.Terminal.groupCredits);
            w.Round.currentLevel.sceneName = "Level1"; w.Round.currentLevel.planetHasTime = true; w.Terminal.groupCredits = 100;
            w.Round.StartGame();
            Assert.Equal(Phase.Boon, Vote.Page);
            Assert.Equal(100, w.Terminal.groupCredits);
            // A card with Credits 0 is picked, so the card's own price is not part of the credit
            // check. Because SkipNextCurse is set, no curse page follows and the flag is cleared
            // and saved as false.
            Pick(Vote.Offer.FindIndex(c => c.Credits == 0));
            Assert.Null(Vote.Offer);
            Assert.False(Plugin.SkipNextCurse);
            Assert.False(ES3.Load("RENLELIO_Gift_SkipCurse", "t6_run", true));
            Assert.Equal(60, w.Terminal.groupCredits);
        }

        // ---- G4: reroll and ban votes ----
        [Fact]
        public void G4_RerollAndBanVotesPassAndChangeTheOffer()
        {
            using var w = World.Start(); using var run = new Run(w);
            w.Net.ConnectClient(1);
            w.Round.StartGame();
            // The reroll button label carries the current reroll count, so the label is rebuilt
            // from Plugin.Rerolls.
            Click(Loc.T("리롤 제안 (" + Plugin.Rerolls + ")"));
            Assert.True(RerollVote.Open);
            // The proposer counts as a yes: one yes, no nos, out of two voters.
            Assert.Equal((1, 0, 2), (RerollVote.Yes, RerollVote.No, RerollVote.Total));
            // English is switched on for one frame to check the per-player vote label, then the
            // earlier setting is restored.
            bool en = Loc.En; Loc.En = true; Engine.Step(); Loc.En = en;
            Assert.Contains(GUI.LastFrame, d => d.text == "Yes " + Vote.PlayerName(0));
            // Client 1's yes makes it unanimous. One reroll is spent, a second offer message goes
            // out, and the count of 0 is saved.
            RrBallot(1, true);
            Assert.False(RerollVote.Open);
            Assert.Equal(0, Plugin.Rerolls);
            Assert.Equal(2, Count("RENLELIO_Offer"));
            Assert.Equal(0, ES3.Load("RENLELIO_Gift_Rerolls", "t6_run", -1));
            int bi = Vote.Offer.FindIndex(Vote.CanBan);
            var banned = Vote.Offer[bi];
            Click(Loc.T("금지"));
            // A ban proposal's Names string starts with "#ban", the slot index and "|".
            Assert.StartsWith("#ban" + bi + "|", RerollVote.Names);
            RrBallot(1, true);
            // A passed ban adds the card's family to Ban.Banned, uses one ban and replaces the
            // card with one of another line. The saved bans string then starts with "1;".
            Assert.Contains(Plugin.Fam(banned), Ban.Banned);
            Assert.Equal(1, Ban.Used);
            Assert.DoesNotContain(Vote.Offer, c => Plugin.SameLine(c, banned));
            Assert.StartsWith("1;", ES3.Load("RENLELIO_Gift_Bans", "t6_run", ""));
        }

        [Fact]
        public void G4_RejectedOrUnavailableRerollAndBanLeaveTheOffer()
        {
            using var w = World.Start(); using var run = new Run(w);
            w.Net.ConnectClient(1); w.Net.ConnectClient(2);
            w.Round.StartGame();
            var first = Ids;
            Click(Loc.T("리롤 제안 (" + Plugin.Rerolls + ")"));
            RrBallot(1, false);
            // With 1 yes and 1 no out of 3 voters the vote stays open. The second no closes it as
            // rejected, and the offer and reroll count are unchanged.
            Assert.True(RerollVote.Open);
            RrBallot(2, false);
            Assert.False(RerollVote.Open);
            Assert.Equal(first, Ids);
            Assert.Equal(1, Plugin.Rerolls);
            // With one ban used and no bonus, the ban button disappears and no card can be banned.
            Ban.Used = 1;
            Engine.Step();
            Assert.DoesNotContain(GUI.LastFrame, d => d.kind == "button" && d.text == Loc.T("금지"));
            Assert.False(Vote.CanBan(Vote.Offer[0]));
            Ban.Used = 0;
            // f_sup1 and x_bail can never be banned, even with no bans used.
            Assert.False(Vote.CanBan(Plugin.ById("f_sup1")));
            Assert.False(Vote.CanBan(Plugin.ById("x_bail")));
            // With nothing left to draw, bans shrink the offer but never empty it, and a reroll keeps the offer and its reroll.
            Vote.ReceiveOffer("f_spd1;b_lizard;b_calm", Phase.Boon, "");
            // Every family not in the fixed three-card offer is banned, so a replacement has
            // nothing to draw from.
            foreach (var c in Plugin.All) if (!Vote.Offer.Any(o => Plugin.Fam(o) == Plugin.Fam(c))) Ban.Banned.Add(Plugin.Fam(c));
            Ban.Bonus = 5;
            // Bonus 5 lifts the ban limit. The first two bans each remove a card, leaving one. The
            // third is refused, so Used ends at 2 and the last card's family is not banned.
            Vote.HostBan(0); Vote.HostBan(0); Vote.HostBan(0);
            Assert.Equal((1, 2), (Vote.Offer.Count, Ban.Used));
            Assert.DoesNotContain(Plugin.Fam(Vote.Offer[0]), Ban.Banned);
            var last = Ids;
            // Banning the last card's family as well leaves nothing for a reroll. HostReroll then
            // keeps the same offer and does not spend the reroll.
            Ban.Banned.Add(Plugin.Fam(Vote.Offer[0]));
            Vote.HostReroll();
            Assert.Equal((last, 1), (Ids, Plugin.Rerolls));
            Plugin.Rerolls = 0;
            // With zero rerolls left, clicking the proposal opens no vote.
            Click(Loc.T("리롤 제안 (" + Plugin.Rerolls + ")"));
            Assert.False(RerollVote.Open);
        }

        // ---- G5: bailout and firing ----
        [Fact]
        public void G5_FiringIsHeldForBailoutVoteThatGrantsAPlague()
        {
            using var w = World.Start(); using var run = new Run(w);
            using var probe = Probe(nameof(StartOfRound.FirePlayersAfterDeadlineClientRpc), postfix: nameof(Fired));
            // The first firing call skips the RPC body, records false and opens a bailout page
            // offering x_bail and x_fire.
            w.Round.FirePlayersAfterDeadlineClientRpc();
            Assert.Equal(new[] { false }, fired);
            Assert.Equal((Phase.Bailout, "x_bail,x_fire"), (Vote.Page, Ids));
            var plague = Vote.BailPlague;
            Assert.True(plague.Plague);
            // Neither a reroll proposal nor the reroll and ban buttons are available on the
            // bailout page.
            RerollVote.HostPropose();
            Engine.Step();
            Assert.False(RerollVote.Open);
            Assert.DoesNotContain(GUI.LastFrame, d => d.text.StartsWith(Loc.T("리롤 제안 (1)")) || d.text == Loc.T("금지"));
            // Picking x_bail sends an empty result, grants the plague and sets both BailoutUsed
            // and SkipNextCurse. It saves the bailout flag and sends one state message.
            Pick(0);
            Assert.Null(Vote.Offer);
            Assert.Equal(new[] { "" }, Results());
            Assert.True(Plugin.BailoutUsed && Plugin.SkipNextCurse);
            Assert.Contains(plague, Plugin.Owned);
            Assert.True(ES3.Load("RENLELIO_Gift_Bailout", "t6_run", false));
            Assert.Equal(1, Count("RENLELIO_State"));
            // With the bailout used, the next firing call runs its body at once and opens no vote.
            w.Round.FirePlayersAfterDeadlineClientRpc();
            Assert.Equal(new[] { false, true }, fired);
            Assert.Null(Vote.Offer);
        }

        [Fact]
        public void G5_FireChoiceReplaysTheHeldFiring()
        {
            using var w = World.Start(); using var run = new Run(w);
            using var probe = Probe(nameof(StartOfRound.FirePlayersAfterDeadlineClientRpc), postfix: nameof(Fired));
            w.Round.FirePlayersAfterDeadlineClientRpc();
            // Picking x_fire replays the held firing, so the body runs. It clears the vote and
            // leaves BailoutUsed false and Owned empty.
            Pick(1);
            Assert.Equal(new[] { false, true }, fired);
            Assert.Null(Vote.Offer);
            Assert.False(Vote.FirePass || Plugin.BailoutUsed);
            Assert.Empty(Plugin.Owned);
            w.Round.StartGame();
            // While the boon vote from StartGame is open, a firing call runs its body and the page
            // stays on Boon.
            w.Round.FirePlayersAfterDeadlineClientRpc();
            Assert.Equal(Phase.Boon, Vote.Page);
            Assert.Equal(new[] { false, true, true }, fired);
        }

        // ---- G6: moon lock and moon cards ----
        static TerminalNode[] Routes(World w, bool confirm, params (string planet, int price)[] moons)
        {
            // Each moon gets a route node whose buyRerouteToMoon and a level whose levelID both
            // equal its index, and the node's itemCost is the given price.
            var nodes = moons.Select((m, i) => { var n = ScriptableObject.CreateInstance<TerminalNode>(); n.buyRerouteToMoon = i; n.itemCost = m.price; return n; }).ToArray();
            w.Round.levels = moons.Select((m, i) => { var l = ScriptableObject.CreateInstance<SelectableLevel>(); l.levelID = i; l.PlanetName = m.planet; return l; }).ToArray();
            var route = ScriptableObject.CreateInstance<TerminalKeyword>(); route.word = "route";
            route.compatibleNouns = nodes.Select(n =>
            {
                if (!confirm) return new CompatibleNoun { result = n };
                // With confirm set, each route first leads to an ask node with the same cost. Its
                // only option leads to the real route node, which the plugin must look through to
                // find the moon.
                var ask = ScriptableObject.CreateInstance<TerminalNode>(); ask.itemCost = n.itemCost;
                ask.terminalOptions = new[] { new CompatibleNoun { result = n } };
                return new CompatibleNoun { result = ask };
            }).ToArray();
            w.Terminal.terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>();
            w.Terminal.terminalNodes.allKeywords = new[] { route };
            // Starting the round builds the moon cards from the levels set up above. The real
            // route nodes are returned so tests can route to them directly.
            w.Round.Start();
            return nodes;
        }

        [Fact]
        public void G6_LockedMoonRouteRefusedUntilMoonCardWins()
        {
            using var w = World.Start(); using var run = new Run(w);
            using var probe = Probe(nameof(Terminal.LoadNewNode), prefix: nameof(Shown));
            var r = Routes(w, false, ("41 Experimentation", 0), ("85 Rend", 550), ("Zeta-7", 0));
            // The level named 41 Experimentation gets no card. The numeric prefix is dropped from
            // "85 Rend", so that card's id is m_Rend.
            Assert.Equal(new[] { "m_Rend", "m_Zeta-7" }, Plugin.All.Where(c => c.Moon != null).Select(c => c.Id));
            // An allowed route shows no terminal node here. A refused one shows exactly one node
            // with text.
            w.Terminal.LoadNewNodeIfAffordable(r[0]);
            Assert.Empty(shown);
            w.Terminal.LoadNewNodeIfAffordable(r[1]);
            Assert.NotEmpty(shown.Single());
            w.Time.timesFulfilledQuota = 1;
            // Fulfilling a quota and running 70 steps brings up the Moon vote page.
            Engine.Run(70);
            Assert.Equal(Phase.Moon, Vote.Page);
            Pick(Vote.Offer.FindIndex(c => c.Id == "m_Rend"));
            Assert.Null(Vote.Offer);
            Assert.Contains("Rend", Plugin.UnlockedMoons);
            // Once m_Rend has won, routing to Rend is no longer refused: shown still holds only
            // the earlier refusal, and "Rend" is saved.
            w.Terminal.LoadNewNodeIfAffordable(r[1]);
            Assert.Single(shown);
            Assert.Equal("Rend", ES3.Load("RENLELIO_Gift_Moons", "t6_run", ""));
        }

        [Fact]
        public void G6_ConfirmRoutesAreScannedAndMoonLockOffFreesAll()
        {
            using var w = World.Start(); using var run = new Run(w);
            using var probe = Probe(nameof(Terminal.LoadNewNode), prefix: nameof(Shown));
            var r = Routes(w, true, ("85 Rend", 550), ("Zeta-7", 0));
            // Zeta-7 is refused even behind a confirm node, so the ask node's option is scanned.
            w.Terminal.LoadNewNodeIfAffordable(r[1]);
            Assert.Single(shown);
            // Rend, priced at 550, gets rarity 희귀.
            Assert.Equal(Rarity.희귀, Plugin.ById("m_Rend").Rarity);
            Plugin.ApplyCard(Plugin.ById("m_Rend"), true);
            w.Time.timesFulfilledQuota = 1;
            Engine.Run(70);
            // With m_Rend owned, the next moon vote offers only m_Zeta-7.
            Assert.Equal("m_Zeta-7", Ids);
            Vote.Close();
            Plugin.CfgMoonLock = false;
            // With the moon lock off, the next round start removes all moon cards and no route is
            // refused any more.
            w.Round.Start();
            Assert.DoesNotContain(Plugin.All, c => c.Moon != null);
            w.Terminal.LoadNewNodeIfAffordable(r[1]);
            Assert.Single(shown);
        }

        // ---- G7: run state in the save file ----
        [Fact]
        public void G7_RunIsSavedLoadedAtStartAndResetWhenFired()
        {
            using var w = World.Start(); using var run = new Run(w);
            Plugin.ApplyCard(Plugin.ById("f_spd1"), true);
            Plugin.ApplyCard(Plugin.ById("f_rrl1"), true);
            // Owned and Rerolls are cleared in memory only. The round start below must restore
            // them from the save, giving two rerolls.
            Plugin.Owned.Clear(); Plugin.Rerolls = 0;
            w.Round.Start();
            Assert.Equal("f_spd1,f_rrl1", Plugin.IdString);
            Assert.Equal(2, Plugin.Rerolls);
            // Resetting the ship clears the cards, resets the rerolls to StartRerolls and saves an
            // empty id list.
            w.Round.ResetShip();
            Assert.Empty(Plugin.Owned);
            Assert.Equal(Plugin.StartRerolls, Plugin.Rerolls);
            Assert.Equal("", ES3.Load("RENLELIO_Gift_Ids", "t6_run", "x"));
        }

        [Fact]
        public void G7_StateIsKeyedBySaveFileAndGrantCardsGivesTestCards()
        {
            using var w = World.Start(); using var run = new Run(w);
            Plugin.SetFromIds("f_spd1", "Rend", true);
            Plugin.BailoutUsed = true; Ban.Banned.Add("f_stm"); Ban.Used = 1; Ban.Bonus = 2;
            Plugin.Save();
            // The saved id list is overwritten with entries that include f_sup1, an unknown id and
            // an e_nest id. On load, only f_spd1 stays in Owned and ReplaceCurses becomes 1.
            ES3.Save("RENLELIO_Gift_Ids", "f_spd1,f_sup1,nope,e_nest_Docile Locust Bees", "t6_run");
            w.Game.currentSaveFileName = "t6_other";
            // A save file with no stored run gives fresh state: no cards or moons, StartRerolls,
            // no bans used and MoonVoteWhenOrbit.Given at -1.
            w.Round.Start();
            Assert.Empty(Plugin.Owned); Assert.Empty(Plugin.UnlockedMoons);
            Assert.False(Plugin.BailoutUsed || Plugin.SkipNextCurse);
            Assert.Equal((Plugin.StartRerolls, 0, -1), (Plugin.Rerolls, Ban.Used, MoonVoteWhenOrbit.Given));
            w.Game.currentSaveFileName = "t6_run";
            w.Round.Start();
            Assert.Equal("f_spd1", Plugin.IdString);
            Assert.Equal(1, Plugin.ReplaceCurses);
            Assert.Equal(new[] { "Rend" }, Plugin.UnlockedMoons);
            Assert.True(Plugin.BailoutUsed && Plugin.SkipNextCurse);
            Assert.Equal((1, 2), (Ban.Used, Ban.Bonus));
            Assert.Contains("f_stm", Ban.Banned);
            // Entries are trimmed. The unknown id, the repeat of b_lizard and the already owned
            // f_spd1 are skipped, so b_lizard and b_calm are each added once, in order, and each
            // is sent as a result.
            Plugin.CfgTestCards = " b_lizard, nope ,b_lizard,f_spd1, b_calm";
            Msgs.Sent.Clear();
            w.Round.Start();
            Assert.Equal("f_spd1,b_lizard,b_calm", Plugin.IdString);
            Assert.Equal(1, Plugin.ReplaceCurses);
            Assert.Equal(new[] { "b_lizard", "b_calm" }, Results());
        }
    }
}
