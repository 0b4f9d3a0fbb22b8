/*
 * After every StartOfRound.Update, forces the push-to-talk HUD icon on while the local player is
 * speaking. This applies only when voice activation is used instead of push-to-talk and the
 * microphone is enabled and unmuted. The local voice player state is cached in static fields and
 * looked up again only when it is missing or the local player name changes.
 */
using System;
using Dissonance;
using HarmonyLib;
using RENLELIO.Gift;

namespace RENLELIO.Controller
{
    // 음성 감지 마이크 표시 — 원본 DVP_StartOfRound_Update 와 동일한 로직.
    [Absorbed]
    [HarmonyPatch(typeof(StartOfRound), "Update")]
    internal static class LF_VoiceIcon
    {
        static VoicePlayerState me;
        static string myName;

        static bool Prepare() => LF.Prep();

        static void Postfix(StartOfRound __instance)
        {
            if (!LF.VacIcon.Value) return;
            try
            {
                var rm = GameNetworkManager.Instance;
                var sp = IngamePlayerSettings.Instance;
                var hud = HUDManager.Instance;
                if (rm == null || rm.localPlayerController == null || sp == null || sp.settings == null || hud == null || hud.PTTIcon == null) return;
                if (sp.settings.pushToTalk || !sp.settings.micEnabled) return;
                var comms = __instance.voiceChatModule;
                if (comms == null || comms.IsMuted) return;
                // If FindPlayer yields null, me stays null and the lookup is retried on the next
                // frame.
                if (me == null || myName != comms.LocalPlayerName)
                {
                    myName = comms.LocalPlayerName;
                    me = myName == null ? null : comms.FindPlayer(myName);
                }
                // This only ever turns the icon on; turning it off is left to the game.
                if (me != null && me.IsSpeaking) hud.PTTIcon.enabled = true; // 우리 발언도 마이크 표시
            }
            catch (Exception e) { Ctl.Warn("LethalFixes voice icon", e); }
        }
    }
}
