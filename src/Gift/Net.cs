/*
 * Keeps the mod's multiplayer state in step over Unity Netcode named messages. The host broadcasts
 * offers, vote tallies, results, unlock state, reroll-vote state, config flags and tips, while
 * clients send votes, shop requests and reroll ballots to client id 0, the server. Register
 * attaches the shared handlers on every peer, but the inbound request handlers and the connect and
 * disconnect hooks only when IsServer. On the host, the vote, ballot and shop Send methods skip
 * the network and call the host-side logic directly, and health updates go client to server, which
 * applies them and rebroadcasts.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace RENLELIO.Gift
{
    public static class Net
    {
        /// <summary>
        /// Each name must match between sender and handler on every peer, and the write order in
        /// each Send method must match the read order in its handler.
        /// </summary>
        const string MOffer = "RENLELIO_Offer";
        const string MVote = "RENLELIO_Vote";
        const string MStatus = "RENLELIO_Status";
        const string MResult = "RENLELIO_Result";
        const string MState = "RENLELIO_State";
        const string MHp = "RENLELIO_Hp";
        const string MRrOpen = "RENLELIO_RrOpen";
        const string MRrBallot = "RENLELIO_RrBallot";
        const string MShop = "RENLELIO_Shop";
        const string MTip = "RENLELIO_Tip";
        const string MCfg = "RENLELIO_Cfg";

        static NetworkManager NM => NetworkManager.Singleton;

        /// <summary>
        /// A null `to` broadcasts to all clients, and a value targets one client id. The 8 KiB temp
        /// buffer is filled by `write`, then disposed by the using block after sending.
        /// ReliableFragmentedSequenced allows payloads larger than one packet and keeps messages in
        /// order.
        /// </summary>
        public static void Send(string msg, ulong? to,
            System.Action<FastBufferWriter> write)
        {
            using (var w = new FastBufferWriter(8 * 1024, Unity.Collections.Allocator.Temp))
            {
                write(w);
                if (to.HasValue)
                    NM.CustomMessagingManager.SendNamedMessage(msg, to.Value, w,
                        NetworkDelivery.ReliableFragmentedSequenced);
                else
                    NM.CustomMessagingManager.SendNamedMessageToAll(msg, w,
                        NetworkDelivery.ReliableFragmentedSequenced);
            }
        }

        /// <summary>
        /// The host's own connection also raises this callback and is skipped. Every other joiner
        /// gets a snapshot of unlock state and config.
        /// </summary>
        static void HostOnConnect(ulong id)
        {
            if (id == NM.LocalClientId) return;
            SendState(id);
            SendCfg(id);
        }

        static void HostOnDisconnect(ulong id) => Vote.HostDrop(id);

        /// <summary>
        /// Must run once the NetworkManager singleton exists. Message handlers are registered here,
        /// and nothing in this class unregisters them.
        /// </summary>
        public static void Register()
        {
            var c = NM.CustomMessagingManager;
            TimeStop.RegisterNet(c);
            NewCards3.RegisterNet(c);
            // The payload is offer id, phase as an int cast back to Phase, extra text and the
            // reroll count. The last value overwrites the local Plugin.Rerolls.
            c.RegisterNamedMessageHandler(MOffer, (s, r) =>
            {
                r.ReadValueSafe(out string id);
                r.ReadValueSafe(out int p);
                r.ReadValueSafe(out string x);
                r.ReadValueSafe(out int rr);
                Vote.ReceiveOffer(id, (Phase)p, x);
                Plugin.Rerolls = rr;
            });
            c.RegisterNamedMessageHandler(MStatus, (s, r) =>
            {
                r.ReadValueSafe(out int d);
                r.ReadValueSafe(out int t);
                r.ReadValueSafe(out string n);
                Vote.Done = d;
                Vote.Total = t;
                Vote.SetVoters(n);
            });
            c.RegisterNamedMessageHandler(MResult, (s, r) =>
            {
                r.ReadValueSafe(out string id);
                r.ReadValueSafe(out bool close);
                // The host skips this because it applied the card itself. If the id lookup yields
                // null, only the close flag takes effect.
                if (!Plugin.IsHost)
                {
                    Card card = Plugin.ById(id);
                    if (card != null) Plugin.ApplyCard(card, false);
                    if (close) Vote.Close();
                }
            });
            c.RegisterNamedMessageHandler(MState, (s, r) =>
            {
                r.ReadValueSafe(out string u);
                r.ReadValueSafe(out string ex);
                r.ReadValueSafe(out bool skip);
                if (!Plugin.IsHost)
                {
                    Plugin.SetFromIds(u, ex, skip);
                    // After resyncing, a Bailout page left open on a client is closed.
                    if (Vote.Page == Phase.Bailout) Vote.Close();
                }
            });
            c.RegisterNamedMessageHandler(MHp, (s, r) =>
            {
                // The player index and the health value are both applied through SetHp, which
                // refuses to touch the local player.
                r.ReadValueSafe(out int idx);
                r.ReadValueSafe(out int hp);
                SetHp(idx, hp);
                // 中继：房主把修改扩散给其他人
                if (NM.IsServer && s != NM.LocalClientId) Send(MHp, null, w => { w.WriteValueSafe(idx); w.WriteValueSafe(hp); });
            });
            c.RegisterNamedMessageHandler(MRrOpen, (s, r) =>
            {
                r.ReadValueSafe(out bool o);
                r.ReadValueSafe(out int y);
                r.ReadValueSafe(out int n);
                r.ReadValueSafe(out int t);
                r.ReadValueSafe(out string nm);
                // The host keeps its own name list. Only clients take the one sent with the
                // message.
                if (!Plugin.IsHost) RerollVote.Names = nm;
                RerollVote.Receive(o, y, n, t);
            });
            MonsterCards.RegisterNet(c);
            c.RegisterNamedMessageHandler(MCfg, (s, r) =>
            {
                r.ReadValueSafe(out bool vm);
                r.ReadValueSafe(out bool vi);
                // Clients store the host's flags in separate fields, leaving their own
                // VanillaMonsters and VanillaInterior untouched.
                if (!Plugin.IsHost) { Plugin.HostVanillaMonsters = vm; Plugin.HostVanillaInterior = vi; }
            });
            c.RegisterNamedMessageHandler(MTip, (s, r) =>
            {
                r.ReadValueSafe(out string a);
                r.ReadValueSafe(out string b);
                // Both strings go through Loc.T on each receiver, so every peer translates them
                // itself.
                HUDManager.Instance?.DisplayTip(Loc.T(a), Loc.T(b));
            });
            // In these handlers the sender id `s` identifies the requesting player to Vote and
            // RerollVote.
            if (NM.IsServer)
            {
                c.RegisterNamedMessageHandler(MShop, (s, r) =>
                {
                    r.ReadValueSafe(out bool o);
                    if (o) Vote.HostBeginShop(s); else Vote.HostCancelShop(s);
                });
                c.RegisterNamedMessageHandler(MRrBallot, (s, r) =>
                {
                    r.ReadValueSafe(out bool y);
                    RerollVote.HostBallot(s, y);
                });
                c.RegisterNamedMessageHandler(MVote, (s, r) =>
                {
                    r.ReadValueSafe(out int ch);
                    r.ReadValueSafe(out bool d);
                    Vote.HostReceive(s, ch, d);
                });
                // Removing before adding keeps repeated Register calls from attaching the same
                // callback twice.
                NM.OnClientConnectedCallback -= HostOnConnect;
                NM.OnClientConnectedCallback += HostOnConnect;
                NM.OnClientDisconnectCallback -= HostOnDisconnect;
                NM.OnClientDisconnectCallback += HostOnDisconnect;
            }
        }

        static void SetHp(int idx, int hp)
        {
            var ps = StartOfRound.Instance?.allPlayerScripts;
            // An out-of-range index, for example 7 with 4 player scripts, is ignored.
            if (ps == null || idx < 0 || idx >= ps.Length) return;
            // 本地玩家自己的 health 永不由网络改写
            if (ps[idx] == GameNetworkManager.Instance.localPlayerController) return;
            ps[idx].health = hp;
        }

        public static void SendHp(PlayerControllerB p)
        {
            // The player's playerClientId is used as the index into allPlayerScripts, and SetHp on
            // receivers reads it the same way. The server broadcasts directly, while a client
            // sends to id 0 and the server relays it onward.
            var idx = (int)p.playerClientId;
            int hp = p.health;
            if (NM.IsServer)
                Send(MHp, null, w => { w.WriteValueSafe(idx); w.WriteValueSafe(hp); });
            else
                Send(MHp, 0UL, w => { w.WriteValueSafe(idx); w.WriteValueSafe(hp); });
        }

        public static void SendRrState(bool open, int y, int n, int t)
            => Send(MRrOpen, null, w =>
            {
                w.WriteValueSafe(open);
                w.WriteValueSafe(y);
                w.WriteValueSafe(n);
                w.WriteValueSafe(t);
                // A null name list is sent as an empty string, so the handler always has a string
                // to read.
                w.WriteValueSafe(RerollVote.Names ?? "");
            });

        public static void SendRrBallot(bool yes)
        {
            // The host counts its own ballot under its local client id without sending a message.
            if (Plugin.IsHost) { RerollVote.HostBallot(NM.LocalClientId, yes); return; }
            Send(MRrBallot, 0UL, w => w.WriteValueSafe(yes));
        }

        public static void SendOffer(string offer, Phase phase, string extra)
            => Send(MOffer, null, w =>
            {
                w.WriteValueSafe(offer);
                w.WriteValueSafe((int)phase);
                w.WriteValueSafe(extra ?? "");
                w.WriteValueSafe(Plugin.Rerolls);
            });

        public static void SendVote(int choice, bool done)
        {
            // The host's own vote goes straight to Vote.HostReceive under its local client id.
            if (Plugin.IsHost) { Vote.HostReceive(NM.LocalClientId, choice, done); return; }
            Send(MVote, 0UL, w =>
            {
                w.WriteValueSafe(choice);
                w.WriteValueSafe(done);
            });
        }

        public static void SendStatus(int done, int total, string voters)
            => Send(MStatus, null, w =>
            {
                w.WriteValueSafe(done);
                w.WriteValueSafe(total);
                w.WriteValueSafe(voters ?? "");
            });

        public static void SendResult(Card c, bool close)
            => Send(MResult, null, w =>
            {
                // A null card is sent as an empty id, which clients still pass to Plugin.ById.
                w.WriteValueSafe(c == null ? "" : c.Id);
                w.WriteValueSafe(close);
            });

        public static void SendCfg(ulong? to = null)
            => Send(MCfg, to, w =>
            {
                w.WriteValueSafe(Plugin.VanillaMonsters);
                w.WriteValueSafe(Plugin.VanillaInterior);
            });

        public static void SendShop(bool open)
        {
            if (Plugin.IsHost)
            {
                // The host opens or cancels its own shop request directly, using its local client
                // id.
                if (open) Vote.HostBeginShop(NM.LocalClientId);
                else Vote.HostCancelShop(NM.LocalClientId);
                return;
            }
            Send(MShop, 0UL, w => w.WriteValueSafe(open));
        }

        public static void SendTip(string head, string body)
            => Send(MTip, null, w =>
            {
                w.WriteValueSafe(head);
                w.WriteValueSafe(body);
            });

        public static void SendState(ulong? to = null)
        {
            // Only the server sends state, and the method does nothing before the NetworkManager
            // exists or on clients.
            if (NM == null || !NM.IsServer) return;
            Send(MState, to, w =>
            {
                w.WriteValueSafe(Plugin.IdString);
                // 本局已解锁月球（房主为准）
                w.WriteValueSafe(string.Join(",", Plugin.UnlockedMoons));
                bool b = Plugin.SkipNextCurse;
                w.WriteValueSafe(b);
            });
        }
    }
}
