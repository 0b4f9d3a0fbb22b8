/*
 * Reseeds the company desk's random generator after each desk Start by running a coroutine on the
 * desk.
 */
using System;
using System.Collections;
using UnityEngine;

namespace RENLELIO.Controller
{
    [AbsorbedAttribute]
	[HarmonyLib.HarmonyPatch(typeof(DepositItemsDesk), "Start")]
	internal static class BF_Desk
	{
		private static bool Prepare() => BF.Ready();

		private static void Postfix(DepositItemsDesk __instance)
		{
			if (!BF.F("CompanyDeskSync")) return;
			try { __instance.StartCoroutine(Resync(__instance)); }
			catch (Exception e) { BF.Warn("desk", e); }
		}

		private static IEnumerator Resync(DepositItemsDesk d)
		{
			yield return new WaitUntil(() => StartOfRound.Instance == null || StartOfRound.Instance.shipDoorsEnabled);
			// It waits until ship doors are enabled or the round object is gone, then seeds from
			// randomMapSeed + 39, so clients with the same map seed get the same sequence.
			if (d != null && StartOfRound.Instance != null)
				P.DeskRandom(d) = new System.Random(StartOfRound.Instance.randomMapSeed + 39);
		}
	}
}
