/*
 * Lets players connect to a round that has already started and brings them up to date on any vote
 * in progress. Each patch class gates itself in Prepare through LateJoinMod, which runs Init
 * before its config entries are read, so a disabled option means Harmony never applies that patch.
 * On the host, StartOfRound.Start registers a handler that answers each joining client's hello
 * with state, config, the open offer and the remaining deadline. It also hooks disconnects so the
 * vote is recounted on the next frame. Clients send that hello once their local player exists, and
 * they accept the deadline message only while they hold an offer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using Dissonance;
using Dissonance.Networking;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using RENLELIO.Gift;

namespace RENLELIO.Controller
{
    // ---------------------------------------------------------------- LateCompany
    //
    // 진행 중 게임에 늦게 들어오는 사람 허용 (LateCompany 흡수).
    //
    // 접속 처리 전에 죽어 있던 사람을 저장해 두었다가, 접속 처리 뒤 새로 앉힌 자리를 빼고
    // 다시 조종 불가로 되돌리고 살아 있는 인원 수를 새로 센다.

    [Absorbed]
    [HarmonyPatch(typeof(StartOfRound), "Start")]
    internal static class LateJoinSessionReset
    {
        /// <summary>
        /// Returning false here makes Harmony skip the patch entirely; Init runs before AllowJoin
        /// is read, so the entry is bound before use.
        /// </summary>
        private static bool Prepare()
        {
            if (!LateJoinMod.On) return false;
            LateJoinMod.Init();
            return LateJoinMod.AllowJoin.Value;
        }
        /// <summary>
        /// Marks the session joinable after every StartOfRound.Start; the invite button prefix
        /// checks this flag before opening the invite UI.
        /// </summary>
        private static void Postfix() { LateJoinMod.Joinable = true; }
    }

    // 게임 시작 때 로비를 떠나지 않게 한다 — Prefix로 통째 대체, 원본은 실행 안 함.
    [Absorbed]
    [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.LeaveLobbyAtGameStart))]
    internal static class LateJoinKeepLobby
    {
        private static bool Prepare()
        {
            if (!LateJoinMod.On) return false;
            LateJoinMod.Init();
            return LateJoinMod.AllowJoin.Value && LateJoinMod.KeepInvite.Value;
        }
        private static bool Prefix() { return false; }
    }

    /// <summary>
    /// Skipping DisableInviteFriendsButton keeps the invite button usable after the game starts;
    /// applied only when both AllowJoin and KeepInvite are on.
    /// </summary>
    [Absorbed]
    [HarmonyPatch(typeof(QuickMenuManager), nameof(QuickMenuManager.DisableInviteFriendsButton))]
    internal static class LateJoinInviteAlpha
    {
        private static bool Prepare()
        {
            if (!LateJoinMod.On) return false;
            LateJoinMod.Init();
            return LateJoinMod.AllowJoin.Value && LateJoinMod.KeepInvite.Value;
        }
        private static bool Prefix() { return false; }
    }

    [Absorbed]
    [HarmonyPatch(typeof(QuickMenuManager), nameof(QuickMenuManager.InviteFriendsButton))]
    internal static class LateJoinInviteButton
    {
        private static bool Prepare()
        {
            if (!LateJoinMod.On) return false;
            LateJoinMod.Init();
            return LateJoinMod.AllowJoin.Value && LateJoinMod.KeepInvite.Value;
        }
        /// <summary>
        /// Replaces the invite button handler: the invite UI opens only when the network manager
        /// exists, the session is marked joinable and disableSteam is false, and the original never
        /// runs because the prefix returns false even after an exception.
        /// </summary>
        private static bool Prefix()
        {
            try
            {
                var gnm = GameNetworkManager.Instance;
                if (gnm != null && LateJoinMod.Joinable && !gnm.disableSteam)
                    gnm.InviteFriendsUI();
            }
            catch (Exception e)
            {
                Ctl.Warn("LateCompany invite", e);
            }
            return false;
        }
    }

    [Absorbed]
    [HarmonyPatch(typeof(StartOfRound), "OnPlayerConnectedClientRpc")]
    internal static class LateJoinConnected
    {
        private static bool Prepare()
        {
            if (!LateJoinMod.On) return false;
            LateJoinMod.Init();
            // Applied when either option is on; the prefix checks KeepDead and the postfix checks
            // AllowJoin, so each part does only its own work.
            return LateJoinMod.AllowJoin.Value || LateJoinMod.KeepDead.Value;
        }

        /// <summary>
        /// Records, one flag per player slot, who was dead before the original connect handler
        /// runs; __state stays null when KeepDead is off or there are no player scripts, which
        /// makes the postfix skip the revert.
        /// </summary>
        private static void Prefix(StartOfRound __instance, out bool[] __state)
        {
            __state = null;
            try
            {
                if (!LateJoinMod.KeepDead.Value) return;
                var all = __instance.allPlayerScripts;
                if (all == null) return;
                __state = new bool[all.Length];
                for (int i = 0; i < all.Length; i++)
                    __state[i] = all[i] != null && all[i].isPlayerDead;
            }
            catch (Exception e)
            {
                Ctl.Warn("LateCompany connect", e);
            }
        }

        /// <summary>
        /// After the original handler, every slot that was dead beforehand is set back to not
        /// controlled, except the slot just given to the joiner; with slots 1 and 3 dead and the
        /// joiner placed in slot 3, only slot 1 is reverted.
        /// </summary>
        private static void Postfix(StartOfRound __instance, bool[] __state, int assignedPlayerObjectId)
        {
            try
            {
                var all = __instance.allPlayerScripts;

                if (__state != null && all != null)
                {
                    int revert = 0;
                    for (int c = 0; c < all.Length && c < __state.Length; c++)
                    {
                        if (!__state[c]) continue;
                        if (c == assignedPlayerObjectId) continue;   // 새로 앉힌 자리는 원본 그대로
                        if (all[c] == null) continue;
                        all[c].isPlayerControlled = false;
                        revert++;
                    }
                    // livingPlayers is recounted only when at least one slot was reverted,
                    // counting slots that are controlled and not dead, and it never drops below 1:
                    // if every controlled player is dead, alive is 0 and livingPlayers becomes 1.
                    if (revert > 0)
                    {
                        int alive = 0;
                        for (int i = 0; i < all.Length; i++)
                            if (all[i] != null && all[i].isPlayerControlled && !all[i].isPlayerDead) alive++;
                        __instance.livingPlayers = Mathf.Max(1, alive);
                    }
                }
                // CloseIfFull runs on every connect while AllowJoin is on, whether or not any slot
                // was reverted.
                if (LateJoinMod.AllowJoin.Value) LateJoinMod.CloseIfFull();
            }
            catch (Exception e)
            {
                Ctl.Warn("LateCompany connect", e);
            }
        }
    }

    /// <summary>
    /// After a player leaves, every slot nobody controls drops what its last owner left behind
    /// (crouching, bleeding, the ladder), so the next joiner starts clean.
    /// </summary>
    [Absorbed]
    [HarmonyPatch(typeof(StartOfRound), "OnPlayerDC")]
    internal static class LateJoinCleanSlot
    {
        private static bool Prepare()
        {
            if (!LateJoinMod.On) return false;
            LateJoinMod.Init();
            return LateJoinMod.CleanSlot.Value;
        }

        private static void Postfix(StartOfRound __instance)
        {
            try
            {
                foreach (var p in __instance.allPlayerScripts)
                {
                    if (p == null || p.isPlayerControlled) continue;
                    p.isCrouching = false;
                    p.isClimbingLadder = false;
                    p.bleedingHeavily = false;
                    p.criticallyInjured = false;
                }
            }
            catch (Exception e)
            {
                Ctl.Warn("LateCompany slot", e);
            }
        }
    }

    // ---------------------------------------------------------------- LateCompany 동기화
    //
    // 진행 중인 투표(교환·샵 청구서·정화제물 보상)의 늦은 참가자 전달 + 접속 종료 시
    // 투표참여자 재판정.

    [Absorbed]
    [HarmonyPatch(typeof(StartOfRound), "Start")]
    internal static class LateJoinRenlelioSync
    {
        /// <summary>
        /// Remembers which NetworkManager already has OnDisconnect attached, so repeated
        /// StartOfRound.Start calls on the same manager don't add the handler twice.
        /// </summary>
        private static NetworkManager hooked;

        private static bool Prepare() { return LateJoinMod.SyncOn(); }

        [HarmonyPriority(Priority.Low)]
        private static void Postfix(StartOfRound __instance)
        {
            try
            {
                var nm = NetworkManager.Singleton;
                if (nm == null || nm.CustomMessagingManager == null) return;
                var mm = nm.CustomMessagingManager;

                // Registered on every peer, but only a non-host client with an open offer turns
                // the remaining seconds into a deadline on its own realtime clock: 12.5 seconds
                // left at local time 300 gives a deadline of 312.5.
                mm.RegisterNamedMessageHandler("RENLELIO_CtlLate", (s, r) =>
                {
                    r.ReadValueSafe(out float left);
                    if (!Plugin.IsHost && Vote.Offer != null && left > 0)
                        Vote.Deadline = Time.realtimeSinceStartup + left;
                });

                // Only the server listens for hellos, and each one is handled in its own try so a
                // failing reply is logged instead of escaping the message handler.
                if (nm.IsServer)
                {
                    mm.RegisterNamedMessageHandler("RENLELIO_CtlHello", (s, r) =>
                    {
                        try { OnHello(s); }
                        catch (Exception e) { Ctl.Warn("RENLELIO late sync", e); }
                    });
                    if (hooked != nm)
                    {
                        nm.OnClientDisconnectCallback += OnDisconnect;
                        hooked = nm;
                    }
                }
                else
                    __instance.StartCoroutine(SayHello());
            }
            catch (Exception e)
            {
                Ctl.Warn("RENLELIO late sync", e);
            }
        }

        // 로컬 플레이어가 준비될 때까지(최대 30초) 기다린 뒤 호스트에 알린다.
        private static IEnumerator SayHello()
        {
            // Waits up to 30 seconds of realtime for the local player controller, then half a
            // second more; if the controller never appears, the loop ends at the timeout and the
            // hello is still attempted.
            float until = Time.realtimeSinceStartup + 30f;
            while ((GameNetworkManager.Instance == null ||
                    GameNetworkManager.Instance.localPlayerController == null) &&
                   Time.realtimeSinceStartup < until)
                yield return null;
            yield return new WaitForSeconds(0.5f);

            try
            {
                var nm = NetworkManager.Singleton;
                // Nothing is sent if the client has disconnected or is itself the server; the
                // message has no payload and goes to client id 0, the server.
                if (nm == null || !nm.IsConnectedClient || nm.IsServer) yield break;
                using (var w = new FastBufferWriter(8, Unity.Collections.Allocator.Temp))
                    nm.CustomMessagingManager.SendNamedMessage(
                        "RENLELIO_CtlHello", 0UL, w, NetworkDelivery.ReliableSequenced);
            }
            catch (Exception e)
            {
                Ctl.Warn("RENLELIO late sync", e);
            }
        }

        /// <summary>
        /// Host-side reply to a late joiner: state and config always go out first, and vote details
        /// follow only while an offer is open.
        /// </summary>
        private static void OnHello(ulong id)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer || id == nm.LocalClientId) return;

            Net.SendState(id);
            Net.SendCfg(id);
            if (Vote.Offer == null) return;

            // Offer ids are joined with semicolons, skipping null entries; extra holds the shop
            // prices, comma-joined and prefixed with P:, on the shop page, the bailout plague id
            // on the bailout page, and an empty string otherwise.
            string enc = string.Join(";", Vote.Offer.Where(c => c != null).Select(c => c.Id));
            string extra = Vote.Page == Phase.Shop
                ? "P:" + string.Join(",", Vote.ShopPrices)
                : Vote.Page == Phase.Bailout ? (Vote.BailPlague != null ? Vote.BailPlague.Id : "") : "";
            int phase = (int)Vote.Page;
            int rr = Plugin.Rerolls;
            // The field order here (ids, phase, extra, reroll count) is the order in which the
            // RENLELIO_Offer receiver has to read them.
            Net.Send("RENLELIO_Offer", id, w =>
            {
                w.WriteValueSafe(enc, false);
                w.WriteValueSafe(ref phase);
                w.WriteValueSafe(extra, false);
                w.WriteValueSafe(ref rr);
            });

            // These two calls run after the offer has gone out to the joiner, and they are the
            // same two that Recount makes when someone leaves.
            Vote.HostDrop(id);
            if (RerollVote.Open) RerollVote.HostBallot(nm.LocalClientId, true);

            // The remaining time is sent only when it is positive and under an hour, so an unset
            // or expired deadline sends nothing; Deadline 500 at realtime 480 sends 20.
            float left = Vote.Deadline - Time.realtimeSinceStartup;
            if (left > 0 && left < 3600)
                Net.Send("RENLELIO_CtlLate", id, w => w.WriteValueSafe(ref left));
            Plugin.Log.LogInfo($"[컨트롤러] 늦은 참가자 {id}에게 진행 중인 투표({Vote.Page}) 전달");
        }

        // 접속 종료 처리는 다음 프레임의 코루틴에서 재판정한다.
        private static void OnDisconnect(ulong id)
        {
            try
            {
                var nm = NetworkManager.Singleton;
                // The host's own disconnect is ignored, and nothing is scheduled unless an offer
                // or a reroll vote is open.
                if (nm == null || !nm.IsServer || id == nm.LocalClientId) return;
                if (StartOfRound.Instance == null) return;
                if (Vote.Offer == null && !RerollVote.Open) return;
                StartOfRound.Instance.StartCoroutine(Recount(id));
            }
            catch (Exception e)
            {
                Ctl.Warn("RENLELIO late sync", e);
            }
        }

        private static IEnumerator Recount(ulong id)
        {
            yield return null;
            try
            {
                var nm = NetworkManager.Singleton;
                // Server state is checked again after the frame wait because the manager may have
                // stopped in between.
                if (nm == null || !nm.IsServer) yield break;
                if (RerollVote.Open) RerollVote.HostBallot(nm.LocalClientId, true);
                if (Vote.Offer != null) Vote.HostDrop(id);
            }
            catch (Exception e)
            {
                Ctl.Warn("RENLELIO late sync", e);
            }
        }
    }
}
