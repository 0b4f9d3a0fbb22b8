/*
 * Adjusts HUD output during play and at the end of a round by hooking HUD methods, each gated by
 * its own BF.F option and logging failures through BF.Warn. The penalty prefix captures group
 * credits so its postfix can derive the real share lost. The end-stats postfix consumes and clears
 * the Scrap totals gathered when the ship left.
 */
using System;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace RENLELIO.Controller
{
    [AbsorbedAttribute]
	[HarmonyLib.HarmonyPatch(typeof(HUDManager))]
	internal static class BF_Hud
	{
		private static bool Prepare() => BF.Ready();

		[HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(nameof(HUDManager.ShowPlayersFiredScreen))]
		private static void Fired()
		{
			if (!BF.F("DrunkResetOnFire")) return;
			try
			{
				foreach (var pc in StartOfRound.Instance.allPlayerScripts)
				{ pc.drunkness = 0f; pc.drunknessInertia = 0f; }
			}
			catch (Exception e) { BF.Warn("fired drunk", e); }
		}

		[HarmonyLib.HarmonyPrefix, HarmonyLib.HarmonyPatch(nameof(HUDManager.ApplyPenalty))]
		private static void PenaltyPre(out int __state)
		{
			var term = BF.Terminal;
			// -1 marks a missing terminal so the postfix falls back to the fixed formula.
			__state = term != null ? term.groupCredits : -1;
		}

		[HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(nameof(HUDManager.ApplyPenalty))]
		private static void PenaltyPost(HUDManager __instance, int playersDead, int bodiesInsured, int __state)
		{
			if (!BF.F("PenaltyText")) return;
			try
			{
				var term = BF.Terminal;
				bodiesInsured = Mathf.Max(bodiesInsured, 0);
				// With credits known, the real drop is used: 1000 before and 800 after gives 20%.
				// Otherwise 3 dead with 1 body recovered gives 20×2 + 8×1 = 48%, clamped to 0–100.
				int percent = __state > 0 && term != null
					? Mathf.RoundToInt((__state - term.groupCredits) * 100f / __state)
					: Mathf.Clamp(20 * (playersDead - bodiesInsured) + 8 * bodiesInsured, 0, 100);
				__instance.statsUIElements.penaltyAddition.SetText($"{playersDead} casualties: -{percent}%\n({bodiesInsured} bodies recovered)");
			}
			catch (Exception e) { BF.Warn("penalty text", e); }
		}

		[HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(nameof(HUDManager.GetNewStoryLogClientRpc))]
		private static void StoryLog(int logID)
		{
			if (!BF.F("DataChipSync")) return;
			try
			{
				// Only the first StoryLog with the matching ID is collected.
				foreach (var log in UnityEngine.Object.FindObjectsByType<StoryLog>(FindObjectsSortMode.None))
					if (log.storyLogID == logID) { log.CollectLog(); break; }
			}
			catch (Exception e) { BF.Warn("story log", e); }
		}

		// 12. detailed end stats + grade D override.
		[HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(nameof(HUDManager.FillEndGameStats))]
		private static void EndStats(HUDManager __instance)
		{
			try
			{
				// Scrap is reset on every path, including when all players died and the rest is
				// skipped.
				if (StartOfRound.Instance.allPlayersDead) { Scrap.Reset(); return; }

				if (BF.F("EndStatsTotal"))
				{
					// The larger of the tracked total and the rounded level total is shown; for
					// example, 1200 tracked against 1150.4 shows 1200.
					int total = Mathf.Max(Scrap.Total, Mathf.RoundToInt(RoundManager.Instance.totalScrapValueInLevel));
					__instance.statsUIElements.quotaDenominator.SetText(total.ToString());
				}
				Scrap.Reset();

				if (!BF.F("EndStatsGrade")) return;
				int dead = StartOfRound.Instance.allPlayerScripts.Count(p => p.isPlayerDead);
				float totalInLevel = RoundManager.Instance.totalScrapValueInLevel;
				// Two or more dead and at most a quarter collected forces a D; for example, 200 of
				// 1000 gives 0.2.
				if (dead > 1 && totalInLevel > 0f && RoundManager.Instance.scrapCollectedInLevel / totalInLevel <= 0.25f)
					__instance.statsUIElements.gradeLetter.text = "D";
			}
			catch (Exception e) { BF.Warn("end stats", e); }
		}

		[HarmonyLib.HarmonyPrefix, HarmonyLib.HarmonyPatch(nameof(HUDManager.SetPlayerLevelSmoothly))]
		private static void Xp(ref int XPGain)
		{
			// Losses larger than 8 are cut to -8, so -20 becomes -8; gains and smaller losses pass
			// through.
			if (XPGain < -8 && BF.F("XpBarClamp")) XPGain = -8;
		}

		// 14. helmet condensation when looking up in weather outside.
		[HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(nameof(HUDManager.HelmetCondensationDrops))]
		private static void Rain(HUDManager __instance)
		{
			// Returns when the original already raised condensation, so this only adds the
			// looking-up case.
			if (__instance.increaseHelmetCondensation || !BF.F("HelmetRain")) return;
			try
			{
				var time = TimeOfDay.Instance;
				var pc = BF.Local;
				// effects[4] is read next, so at least five entries are required; inside lighting
				// also skips it.
				if (time == null || time.insideLighting || pc == null || time.effects == null || time.effects.Length <= 4) return;
				// The camera must point within 45 degrees of straight up.
				if (time.effects[4].effectEnabled && Vector3.Angle(pc.gameplayCamera.transform.forward, Vector3.up) < 45f)
					__instance.increaseHelmetCondensation = true;
			}
			catch (Exception e) { BF.Warn("condensation", e); }
		}

		// 18. opened gift box left out of the scrap display.
		[HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(nameof(HUDManager.AddNewScrapFoundToDisplay))]
		private static void NewScrap(HUDManager __instance)
		{
			if (!BF.F("OpenedGiftDisplay")) return;
			try
			{
				var list = __instance.itemsToBeDisplayed;
				if (list.Count < 1) return;
				// Only the last entry is checked, and a deactivated gift box found there is
				// removed.
				if (list[list.Count - 1] is GiftBoxItem gift && gift.deactivated) list.RemoveAt(list.Count - 1);
			}
			catch (Exception e) { BF.Warn("scrap display", e); }
		}

		// 19. cadaver air filter status text.
		[HarmonyLib.HarmonyPrefix, HarmonyLib.HarmonyPatch(nameof(HUDManager.DisplayStatusEffect))]
		private static void Status(ref string statusEffect)
		{
			try
			{
				var cadaver = BF.Cadaver;
				// Only this exact status text is rewritten; any other message passes through
				// untouched.
				if (cadaver == null || statusEffect != "HEALTH RISK!\n\nAir filter overwhelmed by particulates" || !BF.F("CadaverFilterText")) return;
				// One message after BF.JustCoughed is left unchanged, and the flag is cleared
				// here.
				if (BF.JustCoughed) { BF.JustCoughed = false; return; }
				if (StartOfRound.Instance.connectedPlayersAmount > 0 && !BF.F("CadaverHUD")) return;
				// With other players connected, the limit is 4 plus P.InfectInterval(cadaver);
				// alone it is 7. For example, 3.5 out of 7 shows 50%, and reaching the limit shows
				// inoperative.
				float max = StartOfRound.Instance.connectedPlayersAmount > 0 ? 4f + P.InfectInterval(cadaver) : 7f;
				statusEffect = "HEALTH RISK!\nAir filter overwhelmed by particulates;\n\nFilter " +
					(P.Immunity(cadaver) >= max ? "inoperative!" : $"quality: {Mathf.RoundToInt(Mathf.Lerp(100f, 0f, P.Immunity(cadaver) / max))}%");
			}
			catch (Exception e) { BF.Warn("cadaver hud", e); }
		}
	}
}
