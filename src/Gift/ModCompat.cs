/*
 * Patches the other add-on's possession camera update, once per process, so that it runs only when
 * there is no local player or that player is dead.
 */
using System;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace RENLELIO.Gift
{
    [HarmonyPatch(typeof(StartOfRound), "Start")]
    internal static class ModCompat
    {
        private static bool done;
        private static void Postfix()
        {
            // StartOfRound.Start can run more than once; the flag keeps the patch from being
            // applied twice.
            if (done) return;
            done = true;
            PossessionAliveGuard(new Harmony("renlelio.gift.compat"));
        }

        // Poltergeist Possession's ghost-camera update is skipped while the local player
        // is alive. Nothing is patched unless that mod is installed and exposes the method.
        private static void PossessionAliveGuard(Harmony h)
        {
            try
            {
                Type t = AccessTools.TypeByName("PoltergeistPossession.PossessionController");
                MethodInfo mi = t == null ? null : AccessTools.Method(t, "AfterGhostCamUpdate");
                if (mi == null) return;
                // Patching is skipped unless the type and method are found by name, and any error
                // is logged instead of thrown.
                h.Patch(mi, prefix: new HarmonyMethod(typeof(ModCompat), nameof(AliveSkip)));
                Plugin.Log.LogInfo("compat: Poltergeist Possession prompt hidden while the local player is alive");
            }
            catch (Exception e) { Plugin.Log.LogWarning("compat: Poltergeist Possession guard skipped: " + e.Message); }
        }

        private static bool AliveSkip()
        {
            try
            {
                PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
                // A Harmony prefix that returns false skips the original. It returns true when
                // there is no local player, the player is dead, or the check throws.
                return local == null || local.isPlayerDead;
            }
            catch { return true; }
        }
    }
}
