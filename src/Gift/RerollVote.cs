/*
 * Runs a host-side yes/no vote on rerolling the open offer or banning one of its slots, and calls
 * Vote.HostReroll or Vote.HostBan when it passes. The host keeps the ballots and sends the tally
 * through Net.SendRrState; clients only mirror it through Receive.
 */
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;

namespace RENLELIO.Gift;

public static class RerollVote
{
    /// <summary>
    /// Vote.ReceiveOffer and Vote.Close also clear Open.
    /// </summary>
    public static bool Open, MyVoted;
    public static int Yes, No, Total;
    public static string Names = "";
    static readonly Dictionary<ulong, bool> ballots = new();
    /// <summary>가결 시 금지할 칸. 리롤은 -1.</summary>
    public static int BanIndex = -1;

    /// <summary>리롤 투표를 연다 → 가결되면 리롤</summary>
    public static void HostPropose()
    {
        // Needs an open non-bailout offer and a reroll left; the proposer's yes is cast at once.
        if (Open || Vote.Offer == null || Vote.Page == Phase.Bailout || Plugin.Rerolls <= 0) return;
        ballots.Clear(); Open = true; MyVoted = false; BanIndex = -1;
        HostBallot(NetworkManager.Singleton.LocalClientId, true); // 연 사람 찬성
    }
    /// <summary>보상·저주 페이지에서 금지 칸을 누르면 리롤과 같은 투표를 연다</summary>
    public static void HostProposeBan(int i)
    {
        if (Open || Vote.Offer == null || i < 0 || i >= Vote.Offer.Count || !Vote.CanBan(Vote.Offer[i])) return;
        ballots.Clear(); Open = true; MyVoted = false; BanIndex = i;
        HostBallot(NetworkManager.Singleton.LocalClientId, true);
    }
    public static void HostBallot(ulong id, bool yes)
    {
        if (!Open) return;
        ballots[id] = yes;
        var all = NetworkManager.Singleton.ConnectedClientsIds;
        // Only connected clients count, and the vote stays open until all of them have voted. With
        // three players, 2 yes and 1 no passes, while 1 yes, 1 no and one missing keeps it open;
        // ties pass.
        Yes = all.Count(i => ballots.TryGetValue(i, out var y) && y);
        No = all.Count(i => ballots.TryGetValue(i, out var y) && !y);
        Total = all.Count;
        // A "#ban" prefix with the slot index marks a ban vote, and separators are removed from
        // player names.
        Names = (BanIndex >= 0 ? "#ban" + BanIndex + "|" : "")
              + string.Join("|", all.Where(ballots.ContainsKey).Select(i => (ballots[i] ? "찬성 " : "반대 ") + Vote.PlayerName(i).Replace("|", "")));
        if (id == NetworkManager.Singleton.LocalClientId) MyVoted = true;
        if (Yes + No < Total) { Net.SendRrState(true, Yes, No, Total); return; }
        Open = false;
        Net.SendRrState(false, Yes, No, Total);
        if (BanIndex >= 0)
        {
            int i = BanIndex; BanIndex = -1;
            if (Yes >= No) Vote.HostBan(i);
            else HUDManager.Instance?.DisplayTip("Roguelike", Loc.T("금지 부결"), false);
            return;
        }
        if (Yes >= No) Vote.HostReroll();
        else HUDManager.Instance?.DisplayTip("Roguelike", Loc.T("리롤 부결"), false);
    }
    public static void Receive(bool open, int y, int n, int t)
    {
        // The host already holds the real tally; a newly opened vote clears the client's voted
        // flag.
        if (Plugin.IsHost) return;
        if (open && !Open) MyVoted = false;
        Open = open; Yes = y; No = n; Total = t;
    }
}
