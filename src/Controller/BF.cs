/*
 * Holds the shared state for the folded-in fixes. Ready checks the master switch and, only when
 * that passes, has BFConfig register every per-fix toggle; after that, F answers whether a named
 * fix is on. The plugin-detection properties ask the BepInEx chainloader and keep the answer, and
 * the scene-object getters search again only when their cached object is null or destroyed.
 * Patches read and write the public static fields as per-session state, which ResetSession partly
 * clears. SwapCall rewrites a Harmony transpiler instruction list so that matching calls go to a
 * replacement method.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using RENLELIO.Gift;
using Unity.Netcode;
using UnityEngine;

namespace RENLELIO.Controller
{
	internal static class BF
	{
		// null이면 아직 안 물어봤음.
		private static bool? gi, mc, ecd, rbm, v55;
		private static Terminal terminal;
		private static HangarShipDoor door;
		private static StartMatchLever lever;
		private static MoldSpreadManager mold;

		public static VehicleController Cruiser;
		public static CadaverGrowthAI Cadaver;
		/// <summary>
		/// Keyed by string. ResetSession empties it, so entries last for one session only.
		/// </summary>
		public static readonly Dictionary<string, EnemyType> Enemies = new Dictionary<string, EnemyType>();
		public static int Hives, CameraLocks;
		public static bool InArmchair, LocalBackFlowers;
		public static bool JustCoughed, LocalJetpackCrash;
		public static GameNetcodeStuff.PlayerControllerB FriedPlayer, GibbedPlayer, LastDriver;
		public static Mesh PlayerBody;
		public static Material BurntSuit;
		public static GameObject Smoke;
		public static Transform ShipNode;
		public static Vector3 ShipNodeOffset;
		public static readonly Vector3 ShipNodeDefault = new Vector3(1.2714634f, 0.27843857f, -7.5f);
		public static Animator ShipAnimator;
		public static Vector3 MainEntrance;
		public static Bounds MineStart;
		public static readonly List<Bounds> CaveTiles = new List<Bounds>();
		public static Renderer ViewArms;
		public static Camera ShipCam, SecurityCam;

		/// <summary>
		/// Returns false whenever Ctl.Use returns false, and then no toggle is bound. In that case
		/// every F call takes the unregistered-name path. Any exception is logged through Ctl.Warn
		/// and also counts as disabled.
		/// </summary>
		public static bool Ready()
		{
			try
			{
				if (!Ctl.Use("ButteryFixes",
					"ButteryFixes 흡수분 전체 (끄면 아래 ButteryFixes 개별 항목 전부 꺼짐, 원본이 깔려 있으면 자동으로 꺼짐)",
					"butterystancakes.lethalcompany.butteryfixes", "ButteryFixes"))
				{
					return false;
				}

				// BindAll guards itself with a flag, so calling Ready more than once does not
				// register entries twice.
				BFConfig.BindAll();
				return true;
			}
			catch (Exception ex)
			{
				Ctl.Warn("ButteryFixes prepare", ex);
				return false;
			}
		}

		/// <summary>
		/// Keyed by the short fix name. The config key itself gets the "ButteryFixes " prefix that
		/// Register adds.
		/// </summary>
		private static readonly Dictionary<string, ConfigEntry<bool>> toggles = new Dictionary<string, ConfigEntry<bool>>();

		public static void Register(string name, bool def, string desc)
		{
			// A repeated name is ignored, so the default and description from its first
			// registration stay in force.
			if (!toggles.ContainsKey(name))
			{
				toggles[name] = Ctl.Bind("ButteryFixes " + name, def, desc);
			}
		}

		// Toggle names that BFConfig registers, read through F.
		public const string CruiserDestroyed = "CruiserDestroyed", CruiserKeyAnim = "CruiserKeyAnim", CruiserCollect = "CruiserCollect",
			CruiserNoiseOnce = "CruiserNoiseOnce", CozyLightsFiring = "CozyLightsFiring", CacheLookups = "CacheLookups";

		private static readonly HashSet<string> unknown = new HashSet<string>();

		/// <summary>
		/// For example, F("PatchLadders") returns the bound entry's current Value, which follows
		/// later config changes. F("Typo") logs one warning and returns true; a second F("Typo")
		/// returns true with no log, because unknown.Add then returns false.
		/// </summary>
		public static bool F(string name)
		{
			if (toggles.TryGetValue(name, out ConfigEntry<bool> entry))
			{
				return entry.Value;
			}

			// 등록되지 않은 이름은 한 번만 알리고 켜진 채로 둔다.
			if (unknown.Add(name))
			{
				Plugin.Log.LogWarning("[ButteryFixes] 설정 키 없음: " + name);
			}

			return true;
		}

		public static void Warn(string tag, Exception e)
		{
			Ctl.Warn("ButteryFixes " + tag, e);
		}

		public static void Info(string msg)
		{
			Plugin.Log.LogInfo("[ButteryFixes] " + msg);
		}

		public static bool Has(string guid)
		{
			return Chainloader.PluginInfos.ContainsKey(guid);
		}

		/// <summary>
		/// Each of these five looks up the chainloader at most once. After the first read, the
		/// nullable field answers, so the result stays fixed for the rest of the process.
		/// </summary>
		public static bool GeneralImprovements => gi ?? (gi = Has("ShaosilGaming.GeneralImprovements")).Value;
		public static bool MoreCompany => mc ?? (mc = Has("me.swipez.melonloader.morecompany")).Value;
		public static bool EverythingCanDie => ecd ?? (ecd = Has("nwnt.EverythingCanDie")).Value;
		public static bool RebalancedMoons => rbm ?? (rbm = Has("dopadream.lethalcompany.rebalancedmoons")).Value;
		public static bool V55Cruiser => v55 ?? (v55 = Has("scandal.v55cruiser")).Value;
		/// <summary>
		/// Unlike the properties above, these call Has on every access and cache nothing.
		/// </summary>
		public static bool NoSprayPatch => Has("taffyko.BetterSprayPaint");
		public static bool NoInteractFix => Has("me.pm.TheDeadSnake");
		/// <summary>
		/// True if the memoized check above is true or if a second plugin GUID is loaded.
		/// NoPurchaseCap uses the same pattern.
		/// </summary>
		public static bool NoPriceFit => GeneralImprovements || Has("darmuh.TerminalStuff");
		public static bool NoSignalPatch => Has("Tomatobird.NoLostSignal");
		public static bool NoPurchaseCap => GeneralImprovements || Has("com.github.Sylkadi.DropShipDeliveryCapModifier");
		public static bool NoResolution => Has("Tomatobird.CustomResolution");

		public static GameNetcodeStuff.PlayerControllerB Local => GameNetworkManager.Instance == null ? null : GameNetworkManager.Instance.localPlayerController;
		public static bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
		/// <summary>
		/// Also true when no GameNetworkManager instance exists, so callers treat a missing manager
		/// as leaving.
		/// </summary>
		public static bool Leaving => GameNetworkManager.Instance == null || GameNetworkManager.Instance.isDisconnecting;
		/// <summary>
		/// Compares the current level's asset name with a fixed string. It is false in orbit only
		/// if currentLevel is null or has a different name.
		/// </summary>
		public static bool AtCompany => StartOfRound.Instance != null && StartOfRound.Instance.currentLevel != null
										&& StartOfRound.Instance.currentLevel.name == "CompanyBuildingLevel";

		/// <summary>
		/// UnityEngine.Object overloads ==, so a destroyed cached object compares equal to null.
		/// After a scene change, these getters run FindAnyObjectByType again instead of returning a
		/// dead reference.
		/// </summary>
		public static Terminal Terminal => terminal == null ? terminal = UnityEngine.Object.FindAnyObjectByType<Terminal>() : terminal;
		public static HangarShipDoor Door => door == null ? door = UnityEngine.Object.FindAnyObjectByType<HangarShipDoor>() : door;
		public static StartMatchLever Lever => lever == null ? lever = UnityEngine.Object.FindAnyObjectByType<StartMatchLever>() : lever;
		public static MoldSpreadManager Mold => mold == null ? mold = UnityEngine.Object.FindAnyObjectByType<MoldSpreadManager>() : mold;

		/// <summary>
		/// Clears the counters, flags and references that belong to one session and resets Radar,
		/// Scrap and CruiserKey. Fields not named here, including the cached scene objects behind
		/// the getters, keep their values.
		/// </summary>
		public static void ResetSession()
		{
			Enemies.Clear();
			Hives = 0;
			CameraLocks = 0;
			InArmchair = false;
			LocalBackFlowers = false;
			Radar.Reset();
			Scrap.Reset();
			CruiserKey.Reset();
			Cruiser = null;
			Cadaver = null;
			LastDriver = null;
			Girl = null;
			GirlBody = null;
			Breaker = null;
		}

		/// <summary>
		/// Works on a copy in a list and scans from the start, replacing at most max matches. If
		/// from or to is null, or nothing matches, it logs a warning and returns the instructions
		/// unchanged. Example: with max = 1 and two matching calls, only the first is swapped, done
		/// becomes 1 and no warning is logged.
		/// </summary>
		public static IEnumerable<CodeInstruction> SwapCall(IEnumerable<CodeInstruction> code, MethodInfo from, MethodInfo to,
															string tag, int max = int.MaxValue)
		{
			List<CodeInstruction> list = new List<CodeInstruction>(code);
			int done = 0;
			if (from != null && to != null)
			{
				for (int i = 0; i < list.Count && done < max; i++)
				{
					if ((list[i].opcode == OpCodes.Call || list[i].opcode == OpCodes.Callvirt)
						&& list[i].operand as MethodInfo == from)
					{
						// Callvirt also becomes a plain call, so `to` is invoked directly with the
						// same stack arguments. It must accept exactly what the original call
						// consumed, with the instance first for an instance method.
						list[i].opcode = OpCodes.Call;
						list[i].operand = to;
						done++;
					}
				}
			}

			if (done == 0)
			{
				Plugin.Log.LogWarning("[ButteryFixes] " + tag + ": 대상 호출을 못 찾아 원래대로 둠");
			}

			return list;
		}

		/// <summary>
		/// Bodies that are deactivated, or whose grabbable object is missing or deactivated, are
		/// skipped.
		/// </summary>
		public static void CollectBody(DeadBodyInfo body)
		{
			if (body == null || body.deactivated || body.grabBodyObject == null || body.grabBodyObject.deactivated)
			{
				return;
			}

			// A body with no playerScript is credited to the local player. If there is no local
			// player either, nothing is collected.
			var who = body.playerScript != null ? body.playerScript : Local;
			if (who == null)
			{
				return;
			}

			who.SetItemInElevator(true, true, body.grabBodyObject);
			RoundManager.Instance.CollectNewScrapForThisRound(body.grabBodyObject);
		}

		public static readonly Vector3 HeadCostumePos = new Vector3(0.06989373f, 0.0544735f, -0.6852454f);
		public static readonly Quaternion HeadCostumeRot = Quaternion.Euler(96.69699f, 0f, 0f);
		public static Vector3 LastStrike = new Vector3(3000f, 0f, 3000f);
		public static float LastStrikeTime, MeteorRpcTime = -100f;
		public static readonly List<GrabbableObject> Microwaved = new List<GrabbableObject>();
		public static BreakerBox Breaker;
		public static Mesh PumpkinMesh;
		public static Material PumpkinMat;

		/// <summary>
		/// ResetSession clears Girl and GirlBody but leaves GirlUpdating as it is.
		/// </summary>
		public static DressGirlAI Girl;
		public static bool GirlUpdating;
		public static Renderer GirlBody;
	}
}
