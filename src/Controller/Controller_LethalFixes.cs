/*
 * Bundles optional fixes behind one master switch. LF.Prep asks Ctl.Use whether the group is
 * enabled and, on the first success, binds every per-fix entry, so each patch's Prepare both gates
 * the patch and makes sure the entries exist before any patch body reads them. The kick patch
 * rewrites KickPlayer's IL so its DisconnectClient call goes through a helper that can add a
 * reason. The host-rank patch copies the HUD's saved level onto the local player. The log patch
 * applies the configured Dissonance and Netcode log levels at setup, on each NetworkManager.Awake
 * and whenever a related setting changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using DissonanceNet = Dissonance.Networking;
using RENLELIO.Gift;

namespace RENLELIO.Controller
{
    // ------------------------------------------------------------ LethalFixes (흡수)
    internal static class LF
    {
        /// <summary>
        /// Set before binding starts, so Bind runs only once however many patches call Prep.
        /// </summary>
        private static bool bound;
        /// <summary>
        /// These entries stay null until Bind has run; in this file Kick, HostRank, VoiceLog,
        /// RpcLog, DissonanceLevel and NetLevel are read.
        /// </summary>
        public static ConfigEntry<bool> Kick, HostRank;
        public static ConfigEntry<bool> StormReset, StormDestroyed, StormNewItems, Lever;
        public static ConfigEntry<bool> TermScan, ScanBodies, ExactScan, PropShadows;
        public static ConfigEntry<bool> VacIcon, LanName, MenuAlign;
        public static ConfigEntry<bool> CarPassenger, CarWheel, CarSeat;
        public static ConfigEntry<bool> VoiceLog, RpcLog;
        public static ConfigEntry<bool> OutsideSpawn, DeathSound, BirdFlight, BirdTarget;
        public static ConfigEntry<int> DissonanceLevel, NetLevel;
        public static ConfigEntry<bool> SpikeEntrance, SpikeOffMark, SpikeOnSound, SpikeOffSound, SpikeInverseTp;
        public static ConfigEntry<bool> DebugMenu;

        /// <summary>
        /// Every boolean entry gets the same "LethalFixes " key prefix, so all of them sit together
        /// in the config.
        /// </summary>
        private static ConfigEntry<bool> B(string key, bool def, string desc)
        {
            return Ctl.Bind("LethalFixes " + key, def, desc);
        }

        private static void Bind()
        {
            if (bound) return;
            bound = true;
            Kick        = B("강퇴 사유",            true,  "강퇴당한 사람에게 일반 연결 끊김 대신 강퇴 문구 표시 (호스트)");
            HostRank    = B("호스트 등급 동기화",   true,  "새로 들어온 사람에게 호스트 등급이 제대로 보이게 (호스트)");
            StormReset  = B("폭풍 하루마다 초기화",  true,  "폭풍이 끝나면 번개 금속 목록을 비워 다음 폭풍 날에도 번개가 물건을 노리게 (호스트)");
            StormDestroyed = B("폭풍 파괴 물건 제거", true, "파괴된 물건을 번개 금속 목록에서 뺌 (호스트)");
            StormNewItems = B("폭풍 새 금속 물건",    true,  "폭풍 중에 생긴 금속 물건(집사 칼·주문품)도 그날 번개를 맞게 (호스트)");
            Lever       = B("레버 시간 복구",        true,  "마감일 4초 레버를 회사로 경로를 바꾸거나 다음 할당량에서 원래대로");
            TermScan    = B("터미널 스캔 수정",      true,  "터미널 scan 대략값에 가치 배율 반영, 함선 안 물건 제외. 다른 모드와 겹치면 끄기");
            ScanBodies  = B("스캔 시체 제외",        true,  "터미널 scan이 플레이어 시체를 폐품으로 세지 않음");
            ExactScan   = B("정확한 스캔 값",       false, "터미널 scan이 대략값 대신 정확한 총액을 보여줌");
            PropShadows = B("소품 그림자",           false, "끄면 고급 램프·장치(아파라투스) 불빛의 그림자를 없애 성능 향상");
            VacIcon     = B("음성 감지 아이콘",      true,  "음성 감지 모드에서도 말하는 동안 말하기 아이콘 표시");
            LanName     = B("LAN 이름표",            true,  "LAN 게임에서 머리 위 이름이 'Player #'가 아니라 번호까지 나오게");
            MenuAlign   = B("메뉴 버튼 정렬",        true,  "메인 메뉴 버튼들을 한 줄로 정렬");
            CarPassenger= B("차량 동승자 유지",       true,  "크루저 동승자가 내 화면에서 비어 버리는 문제 수정");
            CarWheel    = B("차량 핸들 동기화",       true,  "크루저 핸들 모양이 실제 조향각과 어긋나는 문제 수정");
            CarSeat     = B("차량 운전석 끼임",       true,  "둘이 동시에 운전석에 타면 진 쪽이 좌석에 갇히는 문제 수정");
            VoiceLog    = B("음성 로그 줄이기",        true,  "음성 채팅 렉 때 Dissonance 로그 폭주로 멈추는 문제 완화");
            RpcLog      = B("RPC 로그 줄이기",         true,  "NetworkManager RPC 로그 폭주로 멈추는 문제 완화");
            // The two level entries bind directly with an allowed range, where -1 means the
            // default; ApplyDissonance maps it to 4 and ApplyNet maps it to 1, matching the
            // defaults named in the descriptions.
            DissonanceLevel = RENLELIO.Gift.Plugin.I.Config.Bind("컨트롤러", "LethalFixes Dissonance 로그 수준", -1,
                new BepInEx.Configuration.ConfigDescription(
                    "-1 = 기본(4), 0 = Trace, 1 = Debug, 2 = Info, 3 = Warn, 4 = Error",
                    new BepInEx.Configuration.AcceptableValueRange<int>(-1, 4)));
            NetLevel = RENLELIO.Gift.Plugin.I.Config.Bind("컨트롤러", "LethalFixes NetworkManager 로그 수준", -1,
                new BepInEx.Configuration.ConfigDescription(
                    "-1 = 기본(1), 0 = Developer, 1 = Normal, 2 = Error, 3 = Nothing",
                    new BepInEx.Configuration.AcceptableValueRange<int>(-1, 3)));
            OutsideSpawn = B("바깥 적 소품 스폰 수정",  true,  "바깥 적이 바위·나무 같은 소품 안에 스폰되지 않게 (호스트)");
            DeathSound  = B("죽는 소리 수정",            true,  "개코원숭이 매·비축 벌레·호두까기가 죽을 때 소리 재생");
            BirdFlight  = B("올드 버드 비행 동기화",      true,  "첫 비행 뒤 클라이언트 화면에서 올드 버드가 어긋나는 문제 수정");
            BirdTarget  = B("올드 버드 대상 소실 오류",   true,  "노리던 대상이 사라졌을 때(리바이어던 등) 올드 버드 오류 수정");
            SpikeEntrance = B("가시 함정 출입구 보호",     true,  "출입구를 막 지난 순간 가시 함정에 죽는 문제 수정");
            SpikeInverseTp= B("가시 함정 역텔레포트 보호", true,  "역텔레포트 직후 가시 함정 보호 시간을 제대로 적용");
            SpikeOffMark = B("가시 함정 꺼짐 표시",        true,  "터미널로 끈 가시 함정의 불빛을 끔");
            SpikeOnSound = B("가시 함정 켜질 때 소리",     false, "터미널로 끈 가시 함정이 다시 켜질 때 소리 재생");
            SpikeOffSound= B("가시 함정 꺼질 때 소리",     true,  "터미널로 가시 함정을 끄면 소리 재생");
            DebugMenu   = B("디버그 메뉴 상태 표시",       true,  "디버그 메뉴의 테스트 방·무적 버튼에 켜짐/꺼짐 표시");
        }

        /// <summary>
        /// When Ctl.Use reports the group off, every LethalFixes patch's Prepare returns false, so
        /// nothing is patched and no entries are bound.
        /// </summary>
        public static bool Prep()
        {
            if (!Ctl.Use("LethalFixes",
                    "바닐라 버그 수정 모음(LethalFixes 흡수판) 사용. 끄면 아래 LethalFixes 항목 전부 꺼짐 (재시작 필요)",
                    "uk.1a3.lethalfixes", "LethalFixes"))
                return false;
            Bind();
            return true;
        }
    }

    // ---------------------------------------------------- 강퇴 문구 (IL 필터, 우선 존중)
    [Absorbed]
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.KickPlayer))]
    internal static class LF_KickReason
    {
        private static bool Prepare() { return LF.Prep(); }

        /// <summary>
        /// Redirects each DisconnectClient(ulong) call in KickPlayer to the static Disconnect; the
        /// NetworkManager instance and client id already on the stack become its two arguments,
        /// which is why the opcode has to become call instead of callvirt.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> ins)
        {
            var target = AccessTools.Method(typeof(NetworkManager), "DisconnectClient",
                new[] { typeof(ulong) });
            var repl = AccessTools.Method(typeof(LF_KickReason), nameof(Disconnect));
            var withReason = AccessTools.Method(typeof(NetworkManager), "DisconnectClient",
                new[] { typeof(ulong), typeof(string) });
            int n = 0, already = 0;

            foreach (var i in ins)
            {
                if ((i.opcode == OpCodes.Callvirt || i.opcode == OpCodes.Call))
                {
                    var m = i.operand as System.Reflection.MethodInfo;
                    if (m != null)
                    {
                        if (m == target)
                        {
                            i.opcode = OpCodes.Call;
                            i.operand = repl;
                            n++;
                        }
                        else if (m == withReason) already++;
                    }
                }
                yield return i;
            }

            // If no single-argument call was found but a two-argument one exists, KickPlayer
            // already passes a reason, so it is left unchanged and only logged; with neither call
            // present a warning is written instead.
            if (n == 0 && already > 0)
                Plugin.Log.LogInfo($"LethalFixes: KickPlayer already sends a kick reason (another mod), skipped");
            else if (n == 0)
                Plugin.Log.LogWarning($"LethalFixes: KickPlayer에서 DisconnectClient 호출을 못 찾음 (강퇴 사유 없음)");
        }

        /// <summary>
        /// Runs in place of the original call; with Kick off it makes the same single-argument
        /// call, so toggling the setting works at runtime without patching again.
        /// </summary>
        public static void Disconnect(NetworkManager nm, ulong clientId)
        {
            if (LF.Kick.Value)
                nm.DisconnectClient(clientId, "You have been kicked by the host.");
            else
                nm.DisconnectClient(clientId);
        }
    }

    // ------------------------------------------------------- 호스트 등급 동기화
    [Absorbed]
    [HarmonyPatch(typeof(HUDManager), "SetSavedValues")]
    internal static class LF_HostRank
    {
        private static bool Prepare() { return LF.Prep(); }

        /// <summary>
        /// After HUDManager loads its saved values, the host copies the HUD's localPlayerLevel onto
        /// its own controller's playerLevelNumber; on clients, or when there is no local controller
        /// yet, nothing is changed.
        /// </summary>
        private static void Postfix(HUDManager __instance)
        {
            try
            {
                if (!LF.HostRank.Value) return;
                var nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsHost) return;
                var gnm = GameNetworkManager.Instance;
                if (gnm == null || gnm.localPlayerController == null) return;
                gnm.localPlayerController.playerLevelNumber = __instance.localPlayerLevel;
            }
            catch (Exception e)
            {
                Ctl.Warn("LethalFixes host rank", e);
            }
        }
    }

    // ---------------------------------------------------------------- 음성 로그 줄이기
    [Absorbed]
    [HarmonyPatch(typeof(NetworkManager), "Awake")]
    internal static class LF_LogLevels
    {
        /// <summary>
        /// Keeps the setup in Prepare from running again, which would attach a second set of
        /// SettingChanged handlers if Prepare is called more than once.
        /// </summary>
        private static bool hooked;

        private static bool Prepare()
        {
            if (!LF.Prep()) return false;
            if (!hooked)
            {
                hooked = true;
                ApplyDissonance();
                // A change to either the level or the VoiceLog switch reapplies the levels at
                // once; NetLevel and RpcLog share the single onNet handler below.
                LF.DissonanceLevel.SettingChanged += delegate(object s, EventArgs e) { ApplyDissonance(); };
                LF.VoiceLog.SettingChanged += delegate(object s, EventArgs e) { ApplyDissonance(); };
                EventHandler onNet = delegate(object s, EventArgs e)
                {
                    var nm = NetworkManager.Singleton;
                    if (nm != null) ApplyNet(nm);
                };
                LF.NetLevel.SettingChanged += onNet;
                LF.RpcLog.SettingChanged += onNet;
                // A NetworkManager that already exists has passed its Awake, so its level is
                // applied here instead of in the postfix.
                var cur = NetworkManager.Singleton;
                if (cur != null) ApplyNet(cur);
            }
            return true;
        }

        // Dissonance 로그 수준을 카테고리별(Recording/Playback/Network)로 설정.
        private static void ApplyDissonance()
        {
            try
            {
                if (!LF.VoiceLog.Value) return;
                int v = LF.DissonanceLevel.Value;
                // Out-of-range values, including the default -1, fall back to 4; the int is cast
                // straight to Dissonance.LogLevel, and the same level is applied to all three
                // categories.
                if (v < 0 || v > 4) v = 4;
                var lvl = (Dissonance.LogLevel)v;
                Dissonance.Logs.SetLogLevel(Dissonance.LogCategory.Recording, lvl);
                Dissonance.Logs.SetLogLevel(Dissonance.LogCategory.Playback, lvl);
                Dissonance.Logs.SetLogLevel(Dissonance.LogCategory.Network, lvl);
            }
            catch (Exception e)
            {
                Ctl.Warn("LethalFixes dissonance log", e);
            }
        }

        // RpcLog는 NetworkManager.Awake Postfix에서 LogLevel 설정으로 제어.
        private static void ApplyNet(NetworkManager nm)
        {
            if (!LF.RpcLog.Value) return;
            int v = LF.NetLevel.Value;
            // Values outside 0 to 3, including -1, become 1 before the cast to
            // Unity.Netcode.LogLevel.
            if (v < 0 || v > 3) v = 1;
            nm.LogLevel = (Unity.Netcode.LogLevel)v;
        }

        /// <summary>
        /// Runs on every NetworkManager.Awake so each newly created manager gets the configured
        /// level; a failure is logged rather than thrown out of Awake.
        /// </summary>
        private static void Postfix(NetworkManager __instance)
        {
            try { ApplyNet(__instance); }
            catch (Exception e) { Ctl.Warn("LethalFixes netmanager log", e); }
        }
    }
}
