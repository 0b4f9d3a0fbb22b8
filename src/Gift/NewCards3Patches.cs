/*
 * Routes game events into the NewCards3 card logic and a few per-card rules that live here. Each
 * Harmony patch checks one condition: whether it runs for the local owner or the host, and whether
 * a card is on through NewCards.On. It then either forwards to a NewCards3 method or changes the
 * result itself. Most hooks swallow exceptions, so a card error never breaks the game method it
 * rides on. Two coroutines, one for decoy noise and one for delayed mines, run on the game object
 * they concern.
 */
using System;
using System.Collections;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace RENLELIO.Gift
{
    /// <summary>
    /// Runs last among postfixes and only for the living local player, so LocalUpdate sees that
    /// frame's final player state.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    [HarmonyPriority(Priority.Last)]
    internal static class NC3_PlayerUpdate { static void Postfix(PlayerControllerB __instance) { if (__instance == GameNetworkManager.Instance?.localPlayerController && !__instance.isPlayerDead) try { NewCards3.LocalUpdate(__instance); } catch { } } }

    [HarmonyPatch(typeof(RoundManager), "Update")]
    internal static class NC3_HostUpdate { static void Postfix() { try { NewCards3.HostUpdate(); } catch { } } }

    /// <summary>
    /// OnLevelReady runs before NewDayHost; any error is logged as a warning instead of being
    /// dropped.
    /// </summary>
    [HarmonyPatch(typeof(RoundManager), "FinishGeneratingNewLevelClientRpc")]
    internal static class NC3_LevelReady { static void Postfix() { try { NewCards3.OnLevelReady(); NewCards3.NewDayHost(); } catch (Exception e) { Plugin.Log.LogWarning("nc3 level: " + e.Message); } } }

    [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer")]
    [HarmonyPriority(Priority.Last)]
    internal static class NC3_Damage
    {
        /// <summary>
        /// damageNumber is passed by ref, so OnDamage can change the amount taken; a false return
        /// skips the original damage, and an exception lets it run unchanged.
        /// </summary>
        static bool Prefix(PlayerControllerB __instance, ref int damageNumber, CauseOfDeath causeOfDeath)
        {
            if (!__instance.IsOwner) return true;
            try { return NewCards3.OnDamage(__instance, ref damageNumber, causeOfDeath); } catch { return true; }
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "KillPlayer")]
    internal static class NC3_Kill
    {
        /// <summary>
        /// Death is stopped first by invulnerability, then by a successful TryClone; OnDeath is
        /// reached only when the kill will really proceed, and an exception lets it proceed.
        /// </summary>
        static bool Prefix(PlayerControllerB __instance)
        {
            if (!__instance.IsOwner || __instance.isPlayerDead) return true;
            try
            {
                if (NewCards3.Invulnerable) return false;
                if (NewCards3.TryClone(__instance)) return false;
                NewCards3.OnDeath(__instance);
            }
            catch { }
            return true;
        }
    }

    [HarmonyPatch(typeof(FlashlightItem), "SwitchFlashlight")]
    internal static class NC3_Flash { static void Postfix(FlashlightItem __instance, bool on) { try { NewCards3.OnFlashlight(__instance, on); } catch { } } }

    [HarmonyPatch(typeof(HUDManager), "PingScan_performed")]
    internal static class NC3_Scan { static void Postfix() { try { NewCards3.OnScan(); } catch { } } }

    [HarmonyPatch(typeof(PlayerControllerB), "GrabObjectClientRpc")]
    internal static class NC3_GrabRpc
    {
        /// <summary>
        /// Only the host acts, and only on validated grabs; GetComponent gives null if the object
        /// has no GrabbableObject.
        /// </summary>
        static void Postfix(bool grabValidated, NetworkObjectReference grabbedObject)
        {
            if (!grabValidated || !Plugin.IsHost) return;
            try
            {
                if (grabbedObject.TryGet(out NetworkObject no))
                    NewCards3.OnGrab(no.GetComponent<GrabbableObject>());
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "DiscardHeldObject")]
    internal static class NC3_Decoy
    {
        /// <summary>
        /// Prefix stores the held object in __state, so Postfix knows which item was dropped.
        /// </summary>
        static void Prefix(PlayerControllerB __instance, out GrabbableObject __state) { __state = __instance.currentlyHeldObjectServer; }
        static void Postfix(PlayerControllerB __instance, GrabbableObject __state)
        {
            if (__state == null || !__instance.IsOwner || !NewCards.On("decoy")) return;
            __instance.StartCoroutine(Noise(__state));
        }
        /// <summary>
        /// Makes up to three noises at 1 s, 2 s and 3 s after the drop; a tick is skipped while the
        /// item is held and the loop ends if it is destroyed.
        /// </summary>
        static IEnumerator Noise(GrabbableObject g)
        {
            for (int i = 0; i < 3 && g != null; i++)
            {
                yield return new WaitForSeconds(1f);
                if (g != null && !g.isHeld) RoundManager.Instance.PlayAudibleNoise(g.transform.position, 22f, 0.8f, i, false, 0);
            }
        }
    }

    [HarmonyPatch(typeof(Landmine), "TriggerMineOnLocalClientByExiting")]
    internal static class NC3_Pad
    {
        /// <summary>
        /// pass lets the delayed call get through Prefix without being delayed again; finally
        /// clears it even if the invoked method throws.
        /// </summary>
        static bool pass;
        static bool Prefix(Landmine __instance)
        {
            if (pass || !NewCards.On("pad")) return true;
            __instance.StartCoroutine(Later(__instance));
            return false;
        }
        static IEnumerator Later(Landmine m)
        {
            yield return new WaitForSeconds(1.5f);
            // If the mine exits again while one delay is pending, a second coroutine starts;
            // hasExploded stops it from triggering a second time.
            if (m != null && !m.hasExploded)
            {
                pass = true;
                try { AccessTools.Method(typeof(Landmine), "TriggerMineOnLocalClientByExiting").Invoke(m, null); }
                finally { pass = false; }
            }
        }
    }

    [HarmonyPatch(typeof(EntranceTeleport), "TeleportPlayer")]
    internal static class NC3_Entrance
    {
        static bool Prefix(EntranceTeleport __instance, out bool __state)
        {
            __state = true;
            // Blocks only entering from outside through an entrance whose id is not 0; returning
            // false skips the teleport.
            if (NewCards.On("exitlock") && __instance.entranceId != 0 && __instance.isEntranceToBuilding)
            {
                HUDManager.Instance?.DisplayTip(Loc.T("비상구 봉쇄"), Loc.T("비상구는 안에서만 열립니다"));
                __state = false;
                return false;
            }
            return true;
        }
        static void Postfix(EntranceTeleport __instance, bool __state)
        {
            var p = GameNetworkManager.Instance?.localPlayerController;
            if (p == null || !__state) return;
            // Opens a 3-second window, counted from this teleport, through ExitSafeUntil.
            if (NewCards.On("exitsafe")) NewCards3.ExitSafeUntil = Time.time + 3f;
            if (NewCards.On("maze") && UnityEngine.Random.value < 0.30f)
            {
                var all = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();
                var others = all.Where(e => e != __instance && e.isEntranceToBuilding == __instance.isEntranceToBuilding && e.entranceId != __instance.entranceId).ToList();
                EntranceTeleport pick = others.Count > 0 ? others[UnityEngine.Random.Range(0, others.Count)] : null;
                var other = pick != null ? all.FirstOrDefault(e => e.entranceId == pick.entranceId && e.isEntranceToBuilding != pick.isEntranceToBuilding) : null;
                if (other != null && other.entrancePoint != null)
                    p.TeleportPlayer(other.entrancePoint.position, false, 0f, false, true);
            }
        }
    }

    [HarmonyPatch(typeof(Terminal), "ParsePlayerSentence")]
    [HarmonyPriority(Priority.VeryHigh)]
    internal static class NC3_Typo
    {
        /// <summary>
        /// VeryHigh priority puts this before other prefixes; 25% of the time a new error node
        /// replaces the parsed result and parsing is skipped.
        /// </summary>
        static bool Prefix(ref TerminalNode __result)
        {
            if (!NewCards.On("typo") || UnityEngine.Random.value >= 0.25f) return true;
            var n = ScriptableObject.CreateInstance<TerminalNode>();
            n.clearPreviousText = true;
            n.displayText = Loc.En ? "#$%@ SIGNAL ERROR — try again.\n\n" : "#$%@ 신호 오류 — 다시 입력하세요.\n\n";
            __result = n;
            return false;
        }
    }

    [HarmonyPatch(typeof(ItemDropship), "Update")]
    internal static class NC3_Coward
    {
        static void Postfix(ItemDropship __instance)
        {
            // Only the host, and only while no order is being delivered, takes back half of each
            // frame's deltaTime from shipTimer.
            if (!Plugin.IsHost || !NewCards.On("coward") || __instance.deliveringOrder) return;
            __instance.shipTimer -= Time.deltaTime * 0.5f;   // 함선이 절반의 속도로
        }
    }

    [HarmonyPatch(typeof(EnemyAI), "PlayerIsTargetable")]
    internal static class NC3_Stealth
    {
        static void Postfix(PlayerControllerB playerScript, ref bool __result)
        {
            // Can only turn a targetable result into untargetable, never the reverse.
            if (__result && playerScript != null && NewCards3.Hidden(playerScript)) __result = false;
        }
    }

    /// <summary>
    /// Unity may call OnGUI several times per frame, once per GUI event, so Gui runs that often.
    /// </summary>
    public class NewCards3Gui : MonoBehaviour
    {
        void OnGUI() { try { NewCards3.Gui(); } catch { } }
    }
}
