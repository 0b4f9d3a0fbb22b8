/*
 * Lets players join an already started session while the ship is in orbit, and closes joining once
 * the lever is pulled. The Joinable flag is the shared state: SetJoinable writes it only on the
 * server, and the connection-approval prefix reads it. StartGame closes joining, and
 * SetShipReadyToLand reopens it when a slot is free. Every Prepare calls Init, so the config
 * entries exist before any patch body reads them.
 */
using System;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using RENLELIO.Gift;
using Unity.Netcode;
using UnityEngine;

namespace RENLELIO.Controller;

// LateCompany 흡수 — 궤도에 있는 동안(레버를 당기기 전) 이미 시작한 게임에도 참가를 받는다.
// 레버를 당기면(StartGame) 닫고, 착륙 준비가 끝나면(SetShipReadyToLand) 자리가 있을 때 다시 연다. 로비 상태는 서버(호스트)에서만 바뀐다.
// 원본 LateCompany가 깔려 있으면 이 기능은 켜지지 않는다.
internal static class LateJoinMod
{
    public const string Name = "LateCompany";
    public const string HelloMsg = "RENLELIO_CtlHello";
    public const string LateMsg = "RENLELIO_CtlLate";

    public static ConfigEntry<bool> AllowJoin;
    public static ConfigEntry<bool> KeepInvite;
    public static ConfigEntry<bool> KeepDead;
    public static ConfigEntry<bool> CleanSlot;
    public static ConfigEntry<bool> SyncRenlelio;
    /// <summary>
    /// Makes Init idempotent, because all three patches call it from Prepare.
    /// </summary>
    private static bool inited;

    public static bool On
    {
        get { return Ctl.Use(Name, "켜면 궤도에 있는 동안 진행 중인 게임에 참가 가능 (LateCompany 대체, 원본이 있으면 자동으로 꺼짐). 호스트 기준", "twig.latecompany", Name); }
    }

    /// <summary>
    /// SyncRenlelio is not bound here; SyncOn binds it on its own.
    /// </summary>
    public static void Init()
    {
        if (inited) return;
        inited = true;
        AllowJoin = Ctl.Bind("LateCompany 궤도 중 참가 허용", true, "궤도에 있을 때 이미 시작한 게임에도 참가를 받음 (레버를 당기면 닫힘)");
        KeepInvite = Ctl.Bind("LateCompany 초대 버튼 유지", true, "게임 시작 뒤에도 Steam 로비와 ESC 메뉴 초대 버튼을 유지");
        KeepDead = Ctl.Bind("LateCompany 사망자 상태 보존", true, "새 사람이 들어올 때 죽은 플레이어를 살아 있는 것으로 표시하지 않음");
        CleanSlot = Ctl.Bind("LateCompany 나간 자리 정리", true, "나간 플레이어 자리의 남은 상태(웅크림·출혈·사다리 등)를 초기화");
    }

    public static bool SyncOn()
    {
        // Returns false without binding anything unless Ctl.Patching is true; once bound, the
        // entry is reused.
        if (!Ctl.Patching) return false;
        if (SyncRenlelio == null) SyncRenlelio = Ctl.Bind("RENLELIO 늦은 참가 동기화", true, "늦게 들어온 사람에게 카드·해금 상태와 진행 중인 투표(리롤·재능 상점 포함)를 다시 보냄. 원본 LateCompany와 같이 써도 동작");
        return SyncRenlelio.Value;
    }

    // --- 궤도 중 로비 개폐 ---

    public static bool Joinable = true;

    private static bool Full
    {
        // The session counts as full unless connectedPlayersAmount plus one is below the number of
        // player scripts. With 4 scripts, 2 connected gives 3 < 4, which is not full, while 3
        // connected gives 4 < 4, which is full. With no StartOfRound instance it is never full.
        get { return StartOfRound.Instance != null && !(StartOfRound.Instance.connectedPlayersAmount + 1 < StartOfRound.Instance.allPlayerScripts.Length); }
    }

    public static void SetJoinable(bool j)
    {
        // Clients return before writing anything, so only the server's Joinable changes.
        if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;
        Joinable = j; // 접속 승인이 이 값을 보므로 먼저 기록
        // Requires Init to have run, because KeepInvite is null before that.
        if (!KeepInvite.Value) return;
        GameNetworkManager g = GameNetworkManager.Instance;
        if (g == null) return;
        if (!g.disableSteam) g.SetLobbyJoinable(j);
        QuickMenuManager q = g.localPlayerController != null ? g.localPlayerController.quickMenuManager : null;
        // The invite text is dimmed to 0.2 alpha while closed and restored to 1 when open.
        if (q != null && q.inviteFriendsTextAlpha != null) q.inviteFriendsTextAlpha.alpha = j ? 1 : 0.2f;
    }

    /// <summary>
    /// Opens joining only when a slot is free, and otherwise leaves Joinable unchanged.
    /// </summary>
    public static void OpenIfRoom()
    {
        if (!Full) SetJoinable(true);
    }

    /// <summary>
    /// Closes joining only when no slot is free.
    /// </summary>
    public static void CloseIfFull()
    {
        if (Full) SetJoinable(false);
    }
}

[AbsorbedAttribute]
[HarmonyPatch(typeof(GameNetworkManager), "ConnectionApproval")]
internal static class LateJoinApproval
{
    /// <summary>
    /// AllowJoin is read once at patch time, so later changes to it do not add or remove this
    /// patch.
    /// </summary>
    private static bool Prepare()
    {
        if (!LateJoinMod.On) return false;
        LateJoinMod.Init();
        return LateJoinMod.AllowJoin.Value;
    }

    /// <summary>
    /// Priority First makes this prefix run before other prefixes, so they also see gameHasStarted
    /// as false during approval.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static void Prefix(GameNetworkManager __instance, out bool __state)
    {
        __state = false;
        try
        {
            StartOfRound som = StartOfRound.Instance;
            // Applies only while Joinable is set, the ship is in its ship phase and the ship has
            // not landed. __state records that the flag was cleared.
            if (__instance.gameHasStarted && LateJoinMod.Joinable && som != null && som.inShipPhase && !som.shipHasLanded)
            {
                __instance.gameHasStarted = false;
                __state = true;
            }
        }
        catch (Exception e) { Ctl.Warn("LateCompany approval", e); }
    }

    /// <summary>
    /// Harmony runs the finalizer even when approval throws. It restores gameHasStarted whenever
    /// the prefix cleared it, and returning __exception passes any exception through unchanged.
    /// </summary>
    private static Exception Finalizer(GameNetworkManager __instance, bool __state, Exception __exception)
    {
        if (__state) __instance.gameHasStarted = true;
        return __exception;
    }
}

[AbsorbedAttribute]
[HarmonyPatch(typeof(StartOfRound), "StartGame")]
internal static class LateJoinCloseOnLever
{
    private static bool Prepare()
    {
        if (!LateJoinMod.On) return false;
        LateJoinMod.Init();
        return LateJoinMod.AllowJoin.Value;
    }

    /// <summary>
    /// Runs before the lever logic and other prefixes, so joining closes before the game starts.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static void Prefix()
    {
        try { LateJoinMod.SetJoinable(false); }
        catch (Exception e) { Ctl.Warn("LateCompany StartGame", e); }
    }
}

[AbsorbedAttribute]
[HarmonyPatch(typeof(StartOfRound), "SetShipReadyToLand")]
internal static class LateJoinReopen
{
    private static bool Prepare()
    {
        if (!LateJoinMod.On) return false;
        LateJoinMod.Init();
        return LateJoinMod.AllowJoin.Value;
    }

    /// <summary>
    /// Runs after the landing setup completes and reopens joining only if a slot is free.
    /// </summary>
    private static void Postfix()
    {
        try { LateJoinMod.OpenIfRoom(); }
        catch (Exception e) { Ctl.Warn("LateCompany reopen", e); }
    }
}
