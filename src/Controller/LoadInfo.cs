/*
 * Puts a second line under the loading-screen text listing the players still pending in the
 * current phase, and keeps clients in step with the host. The host builds the list in HostUpdate
 * from the game's per-phase client sets, shows it through Show and sends it to each other client
 * as the MStatus named message, which clients read back in the same field order and pass to Show.
 * In the revive phase clients send MRevived, which the host collects in revived before refreshing.
 * Register must run first each session to reset the shared static state and subscribe the
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;
using HarmonyLib;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace RENLELIO.Controller;

// Shows who is still loading on the loading screen; the host sends the list to the clients.
internal static class LoadInfo
{
    /// <summary>
    /// Stored as a byte so the phase takes one byte on the wire; None means nothing is shown.
    /// </summary>
    public enum Phase : byte
    {
        None = 0,
        Generate = 1,
        Crew = 2,
        Revive = 3,
    }

    const string Key = "로딩 정보";
    /// <summary>
    /// MStatus carries the pending list from host to clients; MRevived carries a revive report from
    /// a client to the host.
    /// </summary>
    const string MStatus = "RENLELIO_CtlLoadInfo";
    const string MRevived = "RENLELIO_CtlRevived";
    /// <summary>
    /// Example: six pending players show four names followed by " +2".
    /// </summary>
    const int MaxNames = 4;
    const int MaxNameLen = 16;
    /// <summary>
    /// Seconds the host waits after PassTimeToNextDay before showing who has not revived.
    /// </summary>
    const float ReviveDelay = 3.7f;

    /// <summary>
    /// Phase the host last displayed; PlayerLeft refreshes it, and None means there is nothing to
    /// refresh.
    /// </summary>
    static Phase hostPhase;
    /// <summary>
    /// Client ids that reported revived; the host adds itself in HostWaitRevive.
    /// </summary>
    static readonly List<ulong> revived = new List<ulong>();
    /// <summary>
    /// True from HostWaitRevive until the revive list empties or ends, and gates both late MRevived
    /// refreshes and the delayed check.
    /// </summary>
    static bool reviveWatch;
    // Set when the loading screen was turned on here, so it is turned off again here.
    static bool ourScreen;
    // Loading text label and its background, with their original layout.
    static Transform label;
    static Transform bg;
    static Vector3 labelPos, bgScale;
    /// <summary>
    /// Whether the tall two-line layout is currently applied.
    /// </summary>
    static bool tall;

    /// <summary>
    /// World offset added along the label's up axis in the tall layout.
    /// </summary>
    const float LabelDrop = 0.12f;

    /// <summary>
    /// Every patch class's Prepare returns this, so all loading-info patches are applied or skipped
    /// together.
    /// </summary>
    public static bool Prep()
        => Ctl.Use(Key, "로딩 화면에 아직 로딩 중인 크루 이름 표시 (원본 LoadingInfo 대체, 재시작 후 적용)",
            "LoadingInfo", "LoadingInfo");

    static NetworkManager NM => NetworkManager.Singleton;
    static bool IsHost => NM != null && NM.IsServer;

    /// <summary>StartOfRound.Start (server + client): subscribe named messages.</summary>
    public static void Register()
    {
        hostPhase = Phase.None;
        revived.Clear();
        reviveWatch = false;
        ourScreen = false;
        label = null;
        bg = null;
        tall = false;
        // State is reset even when messaging is unavailable and no handlers get registered.
        var msg = NM?.CustomMessagingManager;
        if (msg == null) return;
        msg.RegisterNamedMessageHandler(MStatus, (s, r) =>
        {
            try
            {
                // Only messages that come from the server are read, and the host never reads its
                // own.
                if (IsHost || s != NetworkManager.ServerClientId) return;
                r.ReadValueSafe(out byte ph);
                r.ReadValueSafe(out int done);
                r.ReadValueSafe(out int total);
                r.ReadValueSafe(out int ids);
                // A count outside 0..64 drops the message before any array is allocated.
                if (ids < 0 || ids > 64) return;
                var nums = new int[ids];
                for (int i = 0; i < ids; i++) { r.ReadValueSafe(out int n); nums[i] = n; }
                Show((Phase)ph, done, total, nums);
            }
            catch (Exception e) { Ctl.Warn("loading info recv", e); }
        });
        // MRevived is only subscribed on the server, the only side that collects revives.
        if (NM.IsServer)
            msg.RegisterNamedMessageHandler(MRevived, (s, r) =>
            {
                try
                {
                    if (!revived.Contains(s)) revived.Add(s);
                    if (reviveWatch && hostPhase == Phase.Revive) HostUpdate(Phase.Revive);
                }
                catch (Exception e) { Ctl.Warn("loading info revived", e); }
            });
    }

    /// <summary>Host works out who is still pending, shows it and sends it to the clients.</summary>
    public static void HostUpdate(Phase ph)
    {
        if (!IsHost) return;
        var sor = StartOfRound.Instance;
        var players = sor?.ClientPlayerList;
        // With one player or fewer nothing is shown, so a solo host sees the plain screen.
        if (players == null || players.Count <= 1) return;
        // Revive: clients report back with a named message and are collected in the revived list.
        var done = ph switch { Phase.Crew => sor.fullyLoadedPlayers, Phase.Generate => RoundManager.Instance?.playersFinishedGeneratingFloor,
            _ => revived };
        if (done == null) return;
        var left = new List<int>();
        // ClientPlayerList is keyed by client id, and the value kept is the player index that Line
        // later uses to look up names.
        foreach (var kv in players)
            if (!done.Contains(kv.Key)) left.Add(kv.Value);
        // Sorting keeps the names in player-index order across updates.
        left.Sort();
        hostPhase = ph;
        // Example: four players with two done leave two indices, so doneCount is 2 and the line
        // reads "2/4".
        int total = players.Count, doneCount = total - left.Count;
        Show(ph, doneCount, total, left.ToArray());
        // The host already showed the list locally, so only the other connected clients are sent
        // it.
        foreach (var id in NM.ConnectedClientsIds)
            if (id != NM.LocalClientId) Send(id, ph, doneCount, total, left);
        // With everyone revived the watch ends, so later MRevived or disconnects no longer
        // refresh.
        if (ph == Phase.Revive && left.Count == 0)
        {
            reviveWatch = false;
            hostPhase = Phase.None;
        }
    }

    static void Send(ulong to, Phase ph, int done, int total, List<int> ids)
    {
        // The fixed part is 13 bytes (one byte and three ints) plus four bytes per id, so the
        // buffer always fits; using frees the temporary allocation.
        using var w = new FastBufferWriter(32 + ids.Count * 4, Allocator.Temp);
        byte p = (byte)ph;
        int n = ids.Count;
        w.WriteValueSafe(p);
        w.WriteValueSafe(done);
        w.WriteValueSafe(total);
        w.WriteValueSafe(n);
        for (int i = 0; i < n; i++) { int x = ids[i]; w.WriteValueSafe(x); }
        // ReliableSequenced keeps the updates in the order they were sent.
        NM.CustomMessagingManager.SendNamedMessage(MStatus, to, w, NetworkDelivery.ReliableSequenced);
    }

    static void Show(Phase ph, int done, int total, int[] ids)
    {
        var hud = HUDManager.Instance;
        if (hud == null || hud.loadingText == null) return;
        // An empty revive list ends the revive screen instead of showing a line.
        if (ph == Phase.None || ph == Phase.Revive && ids.Length == 0) { EndRevive(); return; }
        string head;
        if (ph == Phase.Revive)
        {
            // The revive screen is turned on here when it is off, and ourScreen marks that
            // EndRevive may turn it off again.
            if (!hud.loadingText.enabled)
            {
                hud.loadingText.enabled = true;
                hud.LoadingScreen.SetBool("IsLoading", true);
                ourScreen = true;
            }
            head = Ctl.L("크루 대기 중...", "Waiting for crew...");
        }
        else
        {
            // Only extend the vanilla screen when it is already visible.
            if (!hud.loadingText.enabled) return;
            // Only the first line is kept as the heading, so each update replaces the previous
            // list rather than adding to it; for example "Generating\nLoading 1/3: A" keeps
            // "Generating".
            string txt = hud.loadingText.text ?? "";
            int nl = txt.IndexOf('\n');
            head = nl < 0 ? txt : txt.Substring(0, nl).TrimEnd('\r');
        }
        hud.loadingText.text = head + "\n" + Line(done, total, ids);
        Layout(true);
    }

    static string Line(int done, int total, int[] ids)
    {
        if (ids.Length == 0) return Ctl.L("전원 로딩 완료", "All players loaded");
        var allPlayers = StartOfRound.Instance?.allPlayerScripts;
        var sb = new StringBuilder(Ctl.L("로딩 중 ", "Loading "))
            .Append(done).Append('/').Append(total).Append(": ");
        int shown = 0;
        foreach (int id in ids)
        {
            if (shown == MaxNames) break;
            // An index out of range, a missing player or an empty name falls back to the index
            // plus one, so id 2 shows as "#3".
            string name = allPlayers != null && id >= 0 && id < allPlayers.Length && allPlayers[id] != null
                ? allPlayers[id].playerUsername : "#" + (id + 1);
            if (string.IsNullOrEmpty(name)) name = "#" + (id + 1);
            if (name.Length > MaxNameLen) name = name.Substring(0, MaxNameLen);
            if (shown > 0) sb.Append(", ");
            sb.Append(name);
            shown++;
        }
        if (ids.Length > shown)
            sb.Append(Ctl.L($" 외 {ids.Length - shown}명", $" +{ids.Length - shown}"));
        return sb.ToString();
    }

    public static void Layout(bool two)
    {
        var t = HUDManager.Instance?.loadingText;
        if (t == null) return;
        // Remember the original layout whenever the text object changes.
        if (label != t.transform)
        {
            label = t.transform;
            labelPos = label.localPosition;
            tall = false;
            bg = label.parent != null ? label.parent.Find("TextBG") : null;
            if (bg != null) bgScale = bg.localScale;
        }
        // Returning when the layout already matches keeps the offsets from adding up on repeated
        // calls.
        if (two == tall) return;
        tall = two;
        if (bg != null)
            bg.localScale = two ? new Vector3(bgScale.x, bgScale.y + 0.5f, bgScale.z) : bgScale;
        // Restoring the saved position first means the drop is always applied from the original
        // spot.
        label.localPosition = labelPos;
        if (two) label.position += label.up * LabelDrop;
    }

    /// <summary>EndOfGameClientRpc: start a fresh revive list.</summary>
    public static void BeginRevive()
    {
        revived.Clear();
        reviveWatch = false;
        // The host is not added here; HostWaitRevive adds it when the wait starts.
        if (hostPhase == Phase.Revive) hostPhase = Phase.None;
    }

    /// <summary>PassTimeToNextDay: the crew gets 3.7s to report back in.</summary>
    public static void HostWaitRevive(StartOfRound sor)
    {
        if (!IsHost) return;
        if (!revived.Contains(NM.LocalClientId)) revived.Add(NM.LocalClientId);
        reviveWatch = true;
        // The coroutine runs on the passed StartOfRound because a static class has no
        // MonoBehaviour to run it on.
        sor.StartCoroutine(ReviveCheck());
    }

    static IEnumerator ReviveCheck()
    {
        yield return new WaitForSeconds(ReviveDelay);
        // If the revive ended during the wait, nothing is shown.
        if (!reviveWatch) yield break;
        try { HostUpdate(Phase.Revive); }
        catch (Exception e) { Ctl.Warn("loading info revive", e); }
    }

    // AllPlayersHaveRevivedClientRpc / FirePlayersAfterDeadlineClientRpc
    public static void EndRevive()
    {
        reviveWatch = false;
        if (hostPhase == Phase.Revive) hostPhase = Phase.None;
        var hud = HUDManager.Instance;
        // The screen is only hidden when this class turned it on, so a loading screen shown by the
        // game stays as it is.
        if (ourScreen && hud != null && hud.loadingText != null)
        {
            hud.loadingText.enabled = false;
            hud.LoadingScreen.SetBool("IsLoading", false);
        }
        ourScreen = false;
        Layout(false);
    }

    // FinishGeneratingNewLevelClientRpc: floor generation ends on every client.
    public static void EndLoading()
    {
        // A revive in progress is left alone; any other phase ends with floor generation.
        if (hostPhase != Phase.Revive) hostPhase = Phase.None;
        Layout(false);
    }

    /// <summary>server: a client DC'd — refresh so the list drops them (OnPlayerDC).</summary>
    public static void PlayerLeft()
    {
        if (!IsHost || hostPhase == Phase.None) return;
        // During a revive, a disconnect only refreshes while the watch is still on.
        if (hostPhase == Phase.Revive && !reviveWatch) return;
        HostUpdate(hostPhase);
    }

    /// <summary>client: tell the host that this client has revived.</summary>
    public static void ClientRevived()
    {
        if (NM == null || NM.IsServer || !NM.IsClient) return;
        // The one-byte payload is never read by the host handler; the message arriving is the
        // signal.
        using var w = new FastBufferWriter(8, Allocator.Temp);
        byte one = 1;
        w.WriteValueSafe(one);
        NM.CustomMessagingManager.SendNamedMessage(MRevived, NetworkManager.ServerClientId, w,
            NetworkDelivery.ReliableSequenced);
    }
}

[Absorbed]
[HarmonyPatch(typeof(StartOfRound), "Start")]
internal static class LoadInfoRegister
{
    static bool Prepare() => LoadInfo.Prep();

    static void Postfix()
    {
        // A failure is logged through Ctl.Warn and does not propagate into the patched game
        // method.
        try { LoadInfo.Register(); }
        catch (Exception e) { Ctl.Warn("loading info register", e); }
    }
}

[Absorbed]
[HarmonyPatch(typeof(RoundManager), "FinishedGeneratingLevelServerRpc")]
internal static class LoadInfoGenerated
{
    static bool Prepare() => LoadInfo.Prep();

    static void Postfix()
    {
        try
        {
            // The server refreshes after each client's report, so the list shrinks as generation
            // finishes.
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
                LoadInfo.HostUpdate(LoadInfo.Phase.Generate);
        }
        catch (Exception e) { Ctl.Warn("loading info gen", e); }
    }
}

[Absorbed]
[HarmonyPatch(typeof(StartOfRound), "PlayerLoadedServerRpc")]
internal static class LoadInfoLoaded
{
    static bool Prepare() => LoadInfo.Prep();

    static void Postfix()
    {
        try
        {
            var hud = HUDManager.Instance;
            // The crew list is only built while the loading text is visible, which Show also
            // requires.
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer
                && hud != null && hud.loadingText != null && hud.loadingText.enabled)
                LoadInfo.HostUpdate(LoadInfo.Phase.Crew);
        }
        catch (Exception e) { Ctl.Warn("loading info crew", e); }
    }
}

[Absorbed]
[HarmonyPatch(typeof(RoundManager), "FinishGeneratingNewLevelClientRpc")]
internal static class LoadInfoDone
{
    static bool Prepare() => LoadInfo.Prep();

    static void Postfix()
    {
        try { LoadInfo.EndLoading(); }
        catch (Exception e) { Ctl.Warn("loading info end", e); }
    }
}

// After GenerateNewLevelClientRpc a single-line text must not keep the tall layout.
[Absorbed]
[HarmonyPatch(typeof(RoundManager), "GenerateNewLevelClientRpc")]
internal static class LoadInfoNewLevel
{
    static bool Prepare() => LoadInfo.Prep();

    static void Postfix()
    {
        try
        {
            var t = HUDManager.Instance?.loadingText;
            // Only text without a second line drops back to the normal layout.
            if (t != null && (t.text ?? "").IndexOf('\n') < 0) LoadInfo.Layout(false);
        }
        catch (Exception e) { Ctl.Warn("loading info new level", e); }
    }
}

[Absorbed]
[HarmonyPatch(typeof(StartOfRound), "OnPlayerDC")]
internal static class LoadInfoLeft
{
    static bool Prepare() => LoadInfo.Prep();

    static void Postfix()
    {
        try { LoadInfo.PlayerLeft(); }
        catch (Exception e) { Ctl.Warn("loading info dc", e); }
    }
}

[Absorbed]
[HarmonyPatch(typeof(StartOfRound), "EndOfGameClientRpc")]
internal static class LoadInfoDayEnd
{
    static bool Prepare() => LoadInfo.Prep();

    static void Postfix()
    {
        try { LoadInfo.BeginRevive(); }
        catch (Exception e) { Ctl.Warn("loading info day end", e); }
    }
}

[Absorbed]
[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.PassTimeToNextDay))]
internal static class LoadInfoHostWait
{
    static bool Prepare() => LoadInfo.Prep();

    static void Postfix(StartOfRound __instance)
    {
        try { LoadInfo.HostWaitRevive(__instance); }
        catch (Exception e) { Ctl.Warn("loading info wait", e); }
    }
}

[Absorbed]
[HarmonyPatch(typeof(StartOfRound), "PlayerHasRevivedServerRpc")]
internal static class LoadInfoClientRevived
{
    static bool Prepare() => LoadInfo.Prep();

    static void Postfix()
    {
        try { LoadInfo.ClientRevived(); }
        catch (Exception e) { Ctl.Warn("loading info client revived", e); }
    }
}

[Absorbed]
[HarmonyPatch(typeof(StartOfRound), "AllPlayersHaveRevivedClientRpc")]
internal static class LoadInfoReviveEndA
{
    static bool Prepare() => LoadInfo.Prep();

    static void Postfix()
    {
        try { LoadInfo.EndRevive(); }
        catch (Exception e) { Ctl.Warn("loading info revive end", e); }
    }
}

[Absorbed]
[HarmonyPatch(typeof(StartOfRound), "FirePlayersAfterDeadlineClientRpc")]
internal static class LoadInfoReviveEndB
{
    static bool Prepare() => LoadInfo.Prep();

    static void Postfix()
    {
        try { LoadInfo.EndRevive(); }
        catch (Exception e) { Ctl.Warn("loading info revive end", e); }
    }
}

[Absorbed]
[HarmonyPatch(typeof(StartOfRound), "SetShipReadyToLand")]
internal static class LoadInfoReviveEndC
{
    static bool Prepare() => LoadInfo.Prep();

    static void Postfix()
    {
        // Ship-ready also ends the revive screen, together with the two revive-end RPC patches
        // above.
        try { LoadInfo.EndRevive(); }
        catch (Exception e) { Ctl.Warn("loading info revive end", e); }
    }
}
