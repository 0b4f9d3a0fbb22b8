/*
 * Patches the round controller at its main lifecycle points, with each patch gated by its own BF.F
 * option and most failures logged through BF.Warn so the original method keeps running. Awake
 * caches ragdoll assets, cameras and the ship animator into shared BF fields and applies ship and
 * item fixes. Later hooks reset player state on revive, mark ship items for clients joining in
 * orbit, and keep the ship scan node on the ship. Prefix and postfix pairs share state through
 * __state to change magnet and luck values only for the length of the original call. ShipHasLeft
 * fills the Scrap totals that the HUD end-stats patch later reads and clears.
 */
using System;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace RENLELIO.Controller
{
    [AbsorbedAttribute]
	[HarmonyLib.HarmonyPatch(typeof(StartOfRound))]
	internal static class BF_Round
	{
		/// <summary>
		/// Harmony skips every patch in this class when Prepare returns false, so nothing here
		/// applies unless BF.Ready() holds.
		/// </summary>
		private static bool Prepare() => BF.Ready();

		// 1. Awake: levels, ragdoll assets, items, ship notes, death cause, unlockables, extras, cameras.
		[HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(nameof(StartOfRound.Awake)), HarmonyLib.HarmonyBefore("ShaosilGaming.GeneralImprovements")]
		private static void Awake(StartOfRound __instance)
		{
			// A single try covers every step, so an exception in an early step also skips all
			// later ones, including the camera lookup.
			try
			{
				BFMisc.FixLevels(__instance);

				// 1.5 grab player mesh + burnt-suit material + smoke particle from the spawned ragdolls.
				var ragdolls = __instance.playerRagdolls;
				// Index 6 is read below, so at least seven ragdolls are needed; with fewer, the
				// three BF asset fields keep whatever they held before.
				if (ragdolls != null && ragdolls.Count > 6)
				{
					BF.PlayerBody = ragdolls[0].GetComponent<SkinnedMeshRenderer>()?.sharedMesh;
                    BF.BurntSuit = ragdolls[6].GetComponent<SkinnedMeshRenderer>()?.sharedMaterial;
                    BF.Smoke = ragdolls[6].transform.Find("SmokeParticle")?.gameObject;
                }

				// 2.1 item fixes.
				BFItems.FixItems();

				var elevator = __instance.elevatorTransform;

				// 2.4 worthless ship notes.
				if (BF.F("ShipNotesWorthless"))
				{
					var stickyNote = elevator.Find("StickyNoteItem")?.GetComponent<PhysicsProp>();
					if (stickyNote != null)
					{
						stickyNote.scrapValue = 0;
						stickyNote.itemProperties.disallowUtilitySlot = true;
					}
					var clipboard = elevator.Find("ClipboardManual")?.GetComponent<ClipboardItem>();
					if (clipboard != null) clipboard.scrapValue = 0;
				}

				// 2.5 custom death cause.
				if (BF.F("DeathCauses"))
				{
					var killTrigger = elevator.Find("KillTrigger")?.GetComponent<KillLocalPlayer>();
					if (killTrigger != null) killTrigger.causeOfDeath = CauseOfDeath.Crushing;
				}

				// 2.6 unlockables.
				BFItems.FixUnlockables();

				// A missing ship animator object sets BF.ShipAnimator to null rather than
				// throwing.
				BF.ShipAnimator = __instance.shipAnimatorObject != null ? __instance.shipAnimatorObject.GetComponent<Animator>() : null;
				ApplyMiextras(__instance, elevator);

				// Inactive children are included; cameras are matched by exact object name, other
				// renderers are ignored, and with no match the BF camera fields keep earlier
				// values.
				foreach (var cam in elevator.GetComponentsInChildren<ManualCameraRenderer>(true))
				{
					if (cam.name == "ShipCamera") BF.ShipCam = cam.GetComponent<Camera>();
					else if (cam.name == "SecurityCamera") BF.SecurityCam = cam.GetComponent<Camera>();
				}

				// OR-ing in the layer bit makes the ship camera also render that layer while
				// leaving every other layer on the mask unchanged.
				if (BF.F("CctvTerminal") && BF.ShipCam != null)
					BF.ShipCam.cullingMask |= 1 << LayerMask.NameToLayer("DecalStickableSurface");
			}
			catch (Exception e) { BF.Warn("round awake", e); }
		}

		private static void ApplyMiextras(StartOfRound round, Transform elevator)
		{
			if (BF.F("OrbitParticles"))
			{
				// Particle modules write through to the live system, so setting stopAction on this
				// local copy changes the particle itself.
				var particle = elevator.GetComponent<PlayAudioAnimationEvent>()?.particle;
				if (particle != null)
				{
					var main = particle.main;
					main.stopAction = ParticleSystemStopAction.None;
				}
			}

			if (BF.F("BeltBagNavigation"))
			{
				// Setting navigation mode None on every button, inactive ones included, stops
				// controller and keyboard focus from moving between the belt bag buttons.
				var bbui = UnityEngine.Object.FindAnyObjectByType<BeltBagInventoryUI>(FindObjectsInactive.Include);
				if (bbui != null)
					foreach (var button in bbui.GetComponentsInChildren<UnityEngine.UI.Button>(true))
						button.navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.None };
			}

			if (BF.F("MapFlashPosition") && round.mapScreen?.mapCameraAnimator != null)
				round.mapScreen.mapCameraAnimator.transform.localPosition = new Vector3(0f, 0f, -0.95f);

			var ragdolls = round.playerRagdolls;
			// Only the first ragdoll whose name starts with RagdollPieces is used, and the null
			// check keeps a repeated Awake from adding a second BFGibs.
			var gibParent = ragdolls != null ? ragdolls.FirstOrDefault(r => r != null && r.name.StartsWith("RagdollPieces")) : null;
			if (gibParent != null && gibParent.GetComponent<BFGibs>() == null) gibParent.AddComponent<BFGibs>();
		}

		// 3. reset profit stat.
		[HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(nameof(StartOfRound.ResetStats))]
		private static void ResetStats(StartOfRound __instance)
		{
			if (!BF.F("ProfitStatReset")) return;
			try
			{
				foreach (var stats in __instance.gameStats.allPlayerStats) stats.profitable = 0;
			}
			catch (Exception e) { BF.Warn("reset stats", e); }
		}

		// 4.1 revive: refresh helmet lights of dead players first.
		[HarmonyLib.HarmonyPrefix, HarmonyLib.HarmonyPatch(nameof(StartOfRound.ReviveDeadPlayers))]
		private static void BeforeRevive(StartOfRound __instance)
		{
			// As a prefix this runs while players are still marked dead, so the isPlayerDead test
			// still finds them; it is skipped entirely when BF.GeneralImprovements is set.
			if (BF.GeneralImprovements) return;
			if (!BF.F("PocketLights")) return;
			try
			{
				foreach (var pc in __instance.allPlayerScripts)
					if (pc.isPlayerDead) BFPlayer.RefreshHelmetLights(pc, true);
			}
			catch (Exception e) { BF.Warn("revive lights", e); }
		}

		// 4.2 local state + echo reset; 4.3 bleeding clear.
		[HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(nameof(StartOfRound.ReviveDeadPlayers))]
		private static void AfterRevive(StartOfRound __instance)
		{
			try
			{
				// These two local flags are cleared on every revive, whatever options are set.
				BF.LocalJetpackCrash = false;
				BF.LocalBackFlowers = false;
				if (BF.F("EchoReset")) SoundManager.Instance?.SetEchoFilter(false);
				if (BF.F("ReviveBleeding"))
					foreach (var pc in __instance.allPlayerScripts)
						if (pc.criticallyInjured || pc.bleedingHeavily)
						{ pc.criticallyInjured = false; pc.bleedingHeavily = false; }
			}
			catch (Exception e) { BF.Warn("revive", e); }
		}

		// 5. late join ship scrap persistence.
		[HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(nameof(StartOfRound.Start))]
		private static void Start(StartOfRound __instance)
		{
			// Only clients continue past this point; the server keeps the original item state.
			if (__instance.IsServer) return;
			try
			{
				BFItems.Rename();
				// True only for a client that joins while the ship is in orbit and before the game
				// has started.
				bool lateJoinShip = __instance.inShipPhase && !GameNetworkManager.Instance.gameHasStarted && BF.F("LateJoinShipScrap");
				foreach (var item in UnityEngine.Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None))
				{
					// When it holds, every grabbable in the scene is marked as persisted ship
					// scrap, not only those physically inside the ship.
					if (lateJoinShip)
					{
						item.scrapPersistedThroughRounds = true;
						item.isInElevator = true;
						item.isInShipRoom = true;
						item.hasBeenHeld = true;
						// A docked lung is undocked and its AudioSource stopped.
						if (item is LungProp lung && lung.isLungDocked)
						{
							lung.isLungDocked = false;
							lung.GetComponent<AudioSource>()?.Stop();
						}
					}
					// Scan nodes are renamed for every item, whether or not lateJoinShip holds.
					BFItems.RenameScanNode(item);
				}
			}
			catch (Exception e) { BF.Warn("late join", e); }
		}

		// 6. ship node track + echo reset while dead + radar.
		[HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(nameof(StartOfRound.LateUpdate))]
		private static void LateUpdate(StartOfRound __instance)
		{
			try
			{
				// Every frame the node is moved to the elevator position plus BF.ShipNodeOffset,
				// so it follows the ship as it moves.
				if (BF.ShipNode != null && !BF.GeneralImprovements && BF.F("ShipScanNode"))
					BF.ShipNode.position = __instance.elevatorTransform.position + BF.ShipNodeOffset;

				var pc = BF.Local;
				var sound = SoundManager.Instance;
				// While the local player is dead and spectating someone outside the factory, echo
				// is switched off on any frame it is found enabled.
				if (sound != null && sound.echoEnabled && pc != null && pc.isPlayerDead &&
					pc.spectatedPlayerScript != null && !pc.spectatedPlayerScript.isInsideFactory && BF.F("EchoReset"))
					sound.SetEchoFilter(false);

				// The radar is refreshed every frame, but only while Radar.ButlerCount is above
				// zero.
				if (Radar.ButlerCount > 0) Radar.Refresh();
			}
			catch (Exception e) { BF.Warn("round late", e); }
		}

		// 7. detailed end stats tracking + radar reset.
		[HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(nameof(StartOfRound.ShipHasLeft))]
		private static void ShipHasLeft()
		{
			try
			{
				if (BF.F("EndStatsTotal"))
				{
					// Every grabbable is passed to Scrap.Track before butlers are counted;
					// BF_Hud's end-stats postfix reads Scrap.Total and then resets it.
					foreach (var item in UnityEngine.Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None))
						Scrap.Track(item);

					Scrap.CountButlers();
				}

				// The radar is reset whether or not EndStatsTotal is on.
				Radar.Reset();
			}
			catch (Exception e) { BF.Warn("ship left", e); }
		}

		// 8. map to moon after fire.
		[HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(nameof(StartOfRound.ResetShip))]
		private static void ResetShip(StartOfRound __instance)
		{
			if (!BF.F("MapScreenAfterFire")) return;
			// Challenge files keep their map screen unchanged.
			try { if (!__instance.isChallengeFile) __instance.SetMapScreenInfoToCurrentLevel(); }
			catch (Exception e) { BF.Warn("reset ship", e); }
		}

		// 9. suit rack name hint.
		[HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(nameof(StartOfRound.PositionSuitsOnRack))]
		private static void Suits(StartOfRound __instance)
		{
			if (!BF.F("SuitRackTip")) return;
			try
			{
				// Stops at the first suit whose synced ID is 0 and takes the name by indexing the
				// unlockables list with its suitID; suits after it keep their tip.
				foreach (var suit in UnityEngine.Object.FindObjectsByType<UnlockableSuit>(FindObjectsSortMode.None))
					if (suit.syncedSuitID.Value == 0)
					{
						var trigger = suit.GetComponent<InteractTrigger>();
						if (trigger != null) trigger.hoverTip = "Change: " + __instance.unlockablesList.unlockables[suit.suitID].unlockableName;
						break;
					}
			}
			catch (Exception e) { BF.Warn("suit rack", e); }
		}

		// 10. magnet on: shake and pull nearby players outside; magnet off: no pull.
		[HarmonyLib.HarmonyPrefix, HarmonyLib.HarmonyPatch(nameof(StartOfRound.SetMagnetOnClientRpc))]
		private static void MagnetRpcPre(StartOfRound __instance, out bool __state) => __state = __instance.magnetOn;

		/// <summary>
		/// The prefix records magnetOn before the RPC runs, so this postfix acts only on an
		/// off-to-on change and a repeated on RPC pushes no one again.
		/// </summary>
		[HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(nameof(StartOfRound.SetMagnetOnClientRpc))]
		private static void MagnetRpcPost(StartOfRound __instance, bool __state, bool on)
		{
			try
			{
				var pc = BF.Local;
				if (!on || __state || pc == null || pc.isInElevator || !BF.F("MagnetShakeAll")) return;
				// The distance is measured from the camera, and only players closer than 8 units
				// are shaken and pulled.
				if (Vector3.Distance(pc.gameplayCamera.transform.position, __instance.magnetAudio.transform.position) >= 8f) return;
				HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
				// The added vector is not normalized, so a player about 5 units away gets a push
				// of about length 5 toward the magnet.
				pc.externalForceAutoFade += __instance.magnetAudio.transform.position - pc.transform.position;
			}
			catch (Exception e) { BF.Warn("magnet rpc", e); }
		}

		/// <summary>
		/// When the magnet turns off while the local player is outside, the player is marked as in
		/// the elevator for the original call so its pull logic skips them, and __state records
		/// that the flag was forced.
		/// </summary>
		[HarmonyLib.HarmonyPrefix, HarmonyLib.HarmonyPatch(nameof(StartOfRound.SetMagnetOn))]
		private static void MagnetPre(StartOfRound __instance, bool on, out bool __state)
		{
			__state = false;
			var pc = BF.Local;
			if (!on && __instance.magnetOn && pc != null && !pc.isInElevator && BF.F("MagnetOffNoPull"))
			{ pc.isInElevator = true; __state = true; }
		}

		[HarmonyLib.HarmonyFinalizer, HarmonyLib.HarmonyPatch(nameof(StartOfRound.SetMagnetOn))]
		private static Exception MagnetFinal(Exception __exception, bool __state)
		{
			// A finalizer runs even if SetMagnetOn throws, so a forced flag is always undone;
			// returning __exception passes any original exception on unchanged.
			if (__state && BF.Local != null) BF.Local.isInElevator = false;
			return __exception;
		}

		// 11. mold luck only from furniture placed at quota start.
		[HarmonyLib.HarmonyPrefix, HarmonyLib.HarmonyPatch(nameof(StartOfRound.SetPlanetsMold))]
		private static void MoldPre(StartOfRound __instance, out float __state)
		{
			var time = TimeOfDay.Instance;
			// The original luck is saved before any change so the postfix can restore it; with no
			// TimeOfDay it saves 0 and changes nothing.
			__state = time != null ? time.luckValue : 0f;
			if (time == null || !BF.F("MoldLuck")) return;
			try
			{
				float luck = 0f;
				var unlockables = __instance.unlockablesList.unlockables;
				// Sums luck only from furniture placed at quota start and skips ids outside the
				// list; for example, values 0.4 and 0.8 give 1.2, which is clamped to 1.
				foreach (var id in time.furniturePlacedAtQuotaStart)
					if (id >= 0 && id < unlockables.Count) luck += unlockables[id].luckValue;
				time.luckValue = Mathf.Clamp(luck, -0.5f, 1f);
			}
			catch (Exception e) { BF.Warn("mold luck", e); }
		}

		[HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(nameof(StartOfRound.SetPlanetsMold))]
		private static void MoldPost(float __state)
		{
			// Restoring the saved value limits the recomputed luck to the SetPlanetsMold call
			// itself.
			if (TimeOfDay.Instance != null && BF.F("MoldLuck")) TimeOfDay.Instance.luckValue = __state;
		}
	}

	/// <summary>
	/// Sits on the gib ragdoll prefab, so each spawned copy runs Start: the gibbed player is the
	/// dead player nearest the pieces, kept in BF.GibbedPlayer, and with PlayermodelPatches on every
	/// piece takes that player's suit.
	/// </summary>
	internal sealed class BFGibs : MonoBehaviour
	{
		private void Start()
		{
			try
			{
				var players = StartOfRound.Instance?.allPlayerScripts;
				if (players == null) return;
				BF.GibbedPlayer = players.Where(p => p != null && p.isPlayerDead)
					.OrderBy(p => Vector3.Distance(p.transform.position, transform.position)).FirstOrDefault();
				var suits = StartOfRound.Instance.unlockablesList?.unlockables;
				var who = BF.GibbedPlayer;
				if (who == null || suits == null || !BF.F("PlayermodelPatches") || who.currentSuitID < 0 || who.currentSuitID >= suits.Count) return;
				var suit = suits[who.currentSuitID]?.suitMaterial;
				if (suit == null) return;
				foreach (var r in GetComponentsInChildren<Renderer>()) r.sharedMaterial = suit;
			}
			catch (Exception e) { BF.Warn("gibs", e); }
		}
	}
}
