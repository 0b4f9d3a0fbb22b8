/*
 * Chooses outside enemy spawn positions with extra checks, and also holds two separate patches: a
 * death sound for three enemy types, and flight and target recovery for RadMechAI. After outside
 * hazards spawn, the transforms and widths of the round's map props are recorded. The
 * PositionWithDenialPointsChecked prefix then rejects any point near a spawn denial point, too
 * close to the ship landing spot, or inside a recorded prop radius. It searches the nearest spawn
 * points for a navmesh position that passes every check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using RENLELIO.Gift;
using UnityEngine;
using UnityEngine.AI;

namespace RENLELIO.Controller
{
    // 바깥 유물/소품 안으로 스폰 방지 — 원본 ModSync.Gameplay.SpawnOutsideProps 와 같은 방식:
    // 이번 라운드 맵 소품을 기록해 두고, 스폰 거부 지점으로 같은 검사를 건다.
    [Absorbed]
    [HarmonyPatch]
    internal static class LF_OutsideSpawn
    {
        // (소품 transform, 보수적 반경) — SpawnableOutsideObject.objectWidth 기준
        static readonly List<(Transform t, float radius)> props = new List<(Transform, float)>();

        static bool Prepare() => LF.Prep();

        [HarmonyPostfix]
        [HarmonyPatch(typeof(RoundManager), "SpawnOutsideHazards")]
        static void Cache(RoundManager __instance)
        {
            try
            {
                // Cleared first, so props from an earlier round never linger, even when the method
                // returns early below.
                props.Clear();
                var level = __instance.currentLevel;
                var holder = __instance.mapPropsContainer;
                if (level == null || level.spawnableOutsideObjects == null || holder == null) return;
                // Maps prefab name to objectWidth. When a name appears twice, the first entry
                // wins.
                var widths = new Dictionary<string, int>();
                foreach (var e in level.spawnableOutsideObjects)
                    if (e != null && e.spawnableObject != null && e.spawnableObject.prefabToSpawn != null)
                    {
                        string n = e.spawnableObject.prefabToSpawn.name;
                        if (!widths.ContainsKey(n)) widths[n] = e.spawnableObject.objectWidth;
                    }
                if (widths.Count == 0) return; // 기록할 소품 없음 — 소품 검사 비활성
                foreach (Transform t in holder.transform)
                {
                    if (t == null) continue;
                    string n = t.name;
                    // Instantiated objects carry a "(Clone)" suffix of 7 characters. Removing it
                    // lets child names match prefab names.
                    if (n.EndsWith("(Clone)")) n = n.Substring(0, n.Length - 7);
                    // Widths of zero or less are skipped. The int width becomes the float radius.
                    if (widths.TryGetValue(n, out int r) && r > 0) props.Add((t, r));
                }
                Plugin.Log.LogInfo($"LethalFixes: 바깥 소품 {props.Count}개 기록 (적 스폰 검사용)");
            }
            catch (Exception e) { Ctl.Warn("LethalFixes outside props", e); }
        }

        // 검사 순서 — 스폰 거부(16m) → 배 위치 → 소품
        static bool Bad(RoundManager rm, Vector3 p, float distanceFromShip, bool checkProps)
        {
            var dps = rm.spawnDenialPoints;
            if (dps != null)
                for (int i = 0; i < dps.Length; i++)
                    if (dps[i] != null && Vector3.Distance(p, dps[i].transform.position) < 16f) return true;
            // A distanceFromShip of -1 disables the ship check.
            if (distanceFromShip != -1f)
            {
                var sp = StartOfRound.Instance;
                if (sp != null && sp.shipLandingPosition != null && Vector3.Distance(p, sp.shipLandingPosition.position) < distanceFromShip) return true;
            }
            if (checkProps)
                for (int i = 0; i < props.Count; i++)
                    if (props[i].t != null && Vector3.Distance(p, props[i].t.position) <= props[i].radius) return true;
            return false;
        }

        // 원본: RoundManager.PositionWithDenialPointsChecked 와 동일한 스폰 좌표 선택
        [HarmonyPrefix]
        [HarmonyPatch(typeof(RoundManager), "PositionWithDenialPointsChecked")]
        static bool Check(RoundManager __instance, ref Vector3 __result, Vector3 spawnPosition, GameObject[] spawnPoints, EnemyType enemyType, float distanceFromShip)
        {
            // Returning true runs the game's method unchanged, and this also happens whenever an
            // input is missing.
            if (!LF.OutsideSpawn.Value || spawnPoints == null || spawnPoints.Length == 0 || enemyType == null) return true;
            try
            {
                // A requested position that passes every check is used as it is.
                if (!Bad(__instance, spawnPosition, distanceFromShip, true)) { __result = spawnPosition; return false; }
                int mask = __instance.GetLayermaskForEnemySizeLimit(enemyType, false, -1);
                Vector3? fallback = null;
                int tried = 0;
                // Null points are dropped, and the rest are tried nearest first by squared
                // distance.
                foreach (var sp in spawnPoints.Where(g => g != null).Select(g => g.transform.position).OrderBy(p => (p - spawnPosition).sqrMagnitude))
                {
                    // The spawn point itself is checked without props. A random navmesh point
                    // within 10 of it is then checked with props.
                    if (Bad(__instance, sp, distanceFromShip, false)) continue;
                    var pos = __instance.GetRandomNavMeshPositionInBoxPredictable(sp, 10f, default, __instance.AnomalyRandom, mask, 1f);
                    if (!Bad(__instance, pos, distanceFromShip, true)) { __result = pos; return false; }
                    // Keeps the first candidate that fails only the prop check, as a second
                    // choice.
                    if (fallback == null && !Bad(__instance, pos, distanceFromShip, false)) fallback = pos;
                    // At most 40 candidates are sampled before giving up.
                    if (++tried >= 40) break; // 원본에는 없는 상한 — 전부 막힌 위치 지점에서 수초 굳음 방지
                }
                // With no candidate passing, the prop-only fallback is used, or else the requested
                // position.
                __result = fallback == null ? spawnPosition : fallback.Value; // 전부 막히면 원본처럼 제자리
                return false;
            }
            catch (Exception e) { Ctl.Warn("LethalFixes outside spawn", e); return true; }
        }
    }

    // 개코원숭이매/비축벌레/너트크래커 — 사망 사운드가 없는 쪽에 적 종류의 사망 사운드 할당
    [Absorbed]
    [HarmonyPatch(typeof(EnemyAI), "Start")]
    internal static class LF_DeathSound
    {
        static bool Prepare() => LF.Prep();

        static void Postfix(EnemyAI __instance)
        {
            try
            {
                if (!LF.DeathSound.Value) return;
                // An existing death sound is never replaced.
                if (__instance.dieSFX != null) return; // 이미 있음 → 패스
                if (__instance.enemyType == null || __instance.enemyType.deathSFX == null) return;
                // Only these three enemy types receive the sound from their enemy type.
                if (__instance is BaboonBirdAI || __instance is HoarderBugAI || __instance is NutcrackerEnemyAI)
                    __instance.dieSFX = __instance.enemyType.deathSFX;
            }
            catch (Exception e) { Ctl.Warn("LethalFixes death sfx", e); }
        }
    }

    // 라드매기 비행 보조 — 원본 ModSync.OldBird:
    // 원본: 비행 모드 클라이언트 강제 해제 / 잃어버린 목표 재추적 — 예외 시 상태간 데이터가 오염될 수 있어 넓은 try
    [Absorbed]
    [HarmonyPatch]
    internal static class LF_OldBird
    {
        static bool Prepare() => LF.Prep();

        [HarmonyPrefix]
        [HarmonyPatch(typeof(RadMechAI), "Update")]
        static void ClientFlight(RadMechAI __instance, ref bool ___finishingFlight, ref bool ___inFlyingMode, ref bool ___disableWalking)
        {
            try
            {
                // Runs only on clients, and not while in behaviour state 2.
                if (__instance.IsServer || __instance.currentBehaviourStateIndex == 2) return; // 서버이거나 상태 2면 패스
                if (!___finishingFlight && !___inFlyingMode) return;
                if (!LF.BirdFlight.Value) return;
                ___finishingFlight = false;
                // Leaving flying mode re-enables walking and the nav agent and clears the Flying
                // animator flag.
                if (___inFlyingMode)
                {
                    ___inFlyingMode = false;
                    ___disableWalking = false;
                    if (__instance.creatureAnimator != null) __instance.creatureAnimator.SetBool("Flying", false);
                    if (__instance.agent != null) __instance.agent.enabled = true;
                    // The left leg's smoke is stopped only when the right leg's smoke is playing.
                    if (__instance.smokeRightLeg != null && __instance.smokeRightLeg.isPlaying)
                    {
                        __instance.smokeRightLeg.Stop();
                        if (__instance.smokeLeftLeg != null) __instance.smokeLeftLeg.Stop();
                    }
                }
                // inSpecialAnimation is cleared unless the torch animation is running.
                if (!__instance.inTorchPlayerAnimation) __instance.inSpecialAnimation = false;
            }
            catch (Exception e) { Ctl.Warn("LethalFixes old bird flight", e); }
        }

        // 강화판 복귀 — 원본: 목표가 없어졌는데 추적 상태가 멈춰 있으면 다시 추적 시작
        [HarmonyPrefix]
        [HarmonyPatch(typeof(RadMechAI), "DoAIInterval")]
        static void LostTarget(RadMechAI __instance)
        {
            try
            {
                if (!LF.BirdTarget.Value || !__instance.IsOwner) return;
                // Acts only for a living owner in behaviour state 1 that is not animating or
                // grabbing.
                if (__instance.isEnemyDead || __instance.currentBehaviourStateIndex != 1 || __instance.inSpecialAnimation || __instance.attemptingGrab) return;
                if (StartOfRound.Instance == null || StartOfRound.Instance.allPlayersDead) return; // 전원 사망 시 제자리
                var threat = __instance.targetedThreat;
                // A destroyed Unity object keeps a non-null C# reference but compares equal to
                // null through Unity's == operator. The pattern test therefore treats it as a lost
                // target.
                if (__instance.focusedThreatTransform != null && threat != null && threat.threatScript != null
                    && !(threat.threatScript is UnityEngine.Object o && o == null)) return; // 아직 쫓는 중
                // Clears the stale focus before MoveTowardsThreat so tracking starts fresh.
                __instance.focusedThreatTransform = null;
                __instance.MoveTowardsThreat();
            }
            catch (Exception e) { Ctl.Warn("LethalFixes old bird target", e); }
        }
    }
}
