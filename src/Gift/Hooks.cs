/*
 * Harmony prefixes that hold the game back while votes run. LandingGate stops StartGame to open
 * the landing vote, FireGate stops the firing RPC to offer a bailout, and LookLock freezes looking
 * around while a vote is open. The first two act only on the host, and each lets one later call
 * through by a flag Vote sets.
 */
using System;
using System.Linq;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using GameNetcodeStuff;

namespace RENLELIO.Gift;

[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.StartGame))]
internal static class LandingGate
{
    /// <summary>
    /// True only when the landing really goes ahead, so Postfix charges credits once per landing.
    /// </summary>
    public static bool Landing;

    static bool Prefix()
    {
        if (!Plugin.IsHost) return true;
        if (Vote.PassThrough) { Vote.PassThrough = false; Landing = true; return true; }
        if (Vote.Offer != null) return false;
        var lvl = StartOfRound.Instance.currentLevel;
        if (lvl != null)
        {
            // Levels that match any of these checks land without a vote.
            if (lvl.sceneName == "CompanyBuilding" || lvl.levelID == 3 || !lvl.planetHasTime || ((lvl.PlanetName ?? "").Contains("Gordion"))) { Landing = true; return true; }
        }
        // A vote that opened blocks this call; if none could open, the landing proceeds.
        Landing = !Vote.HostBegin();
        return Landing;
    }

    static void Postfix()
    {
        if (!Landing) return;
        Landing = false;
        // Plugin.Sum of CreditLoss is taken at landing and clamped at zero: 50 credits with a loss
        // of 80 leave 0.
        int t = (int)Plugin.Sum(c => c.CreditLoss);
        if (t <= 0) return;
        Terminal term = UnityEngine.Object.FindObjectOfType<Terminal>();
        if (term == null) return;
        term.groupCredits = Mathf.Max(0, term.groupCredits - t);
        term.SyncGroupCreditsServerRpc(term.groupCredits, term.numberOfItemsInDropship);
    }
}

[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.FirePlayersAfterDeadlineClientRpc))]
internal static class FireGate
{
    static bool Prefix(object[] __args)
    {
        if (!Plugin.IsHost) return true;
        if (Vote.FirePass) { Vote.FirePass = false; return true; }
        // If a bailout vote opens the RPC is skipped, and the cloned arguments are replayed if
        // fire wins.
        return !Vote.HostBeginBailout((object[])__args.Clone());
    }
}

[HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.PlayerLookInput))]
internal static class LookLock
{
    /// <summary>투표 창이 떠 있는 동안 시점을 고정한다.</summary>
    static bool Prefix() => Vote.Offer == null;
}
