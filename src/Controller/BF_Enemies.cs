/*
 * Harmony hooks that change enemy behaviour, death causes, scrap prices, visibility and scan
 * markers, each guarded by a named setting checked through BF.F so the original values pass
 * through when that setting is off. Prefixes and postfixes on the same method pass state through
 * the static fields below: one side records it before the game method runs and the other consumes
 * it. Transpilers mostly use BF.SwapCall to send one call inside a game method to a wrapper here,
 * which takes the instance as its first argument, decides by setting and then forwards the call.
 * Shared data lives on BF, P, Radar and Scrap.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using RENLELIO.Gift;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace RENLELIO.Controller;

[HarmonyPatch]
[Absorbed]
internal static class BF_Enemies
{
    /// <summary>
    /// Bound once when the type initialises so each AI interval skips reflection; the call site
    /// uses ?. so a null delegate is simply not invoked.
    /// </summary>
    private static readonly Action<BaboonBirdAI> StopFocus = AccessTools.MethodDelegate<Action<BaboonBirdAI>>(AccessTools.Method(typeof(BaboonBirdAI), "StopFocusingThreat"));
    /// <summary>
    /// Set by BrackenPre and read, then cleared, by BrackenAnger within the same HitEnemy call.
    /// </summary>
    private static bool hitByNobody;
    /// <summary>
    /// Snapshot of angerMeter and angerCheckInterval taken before HitEnemy runs, restored only when
    /// hitByNobody is set.
    /// </summary>
    private static float keepAnger;
    private static float keepInterval;
    /// <summary>
    /// Raised by ChasePre on the owner, consumed by ChasePost, and cleared early by Breaker if the
    /// breaker RPC runs during the chase start.
    /// </summary>
    private static bool chasing;
    /// <summary>
    /// Reseeded by EggPre before each SpawnNestEggs; it stays non-null afterwards, so EggRange uses
    /// it whenever the setting allows.
    /// </summary>
    private static System.Random eggRng;
    /// <summary>
    /// Created lazily by MyFlowers and reused for the whole session.
    /// </summary>
    private static GameObject marker;
    /// <summary>
    /// Clip index recorded by HealPre and read by HealPlay during the same HealPlayerSporeEffect
    /// call.
    /// </summary>
    private static int healClip;

    /// <summary>
    /// Harmony calls Prepare before patching this class; a false result leaves every hook below
    /// unapplied.
    /// </summary>
    private static bool Prepare() => BF.Ready();

    // 달 적 목록 수집
    [HarmonyPatch(typeof(QuickMenuManager), "Start")]
    [HarmonyPostfix]
    private static void Collect(QuickMenuManager __instance)
    {
        // Any exception is logged, so the quick menu's Start still completes.
        try
        {
            // The dictionary is rebuilt from scratch on every menu start, so types from an earlier
            // level do not linger.
            BF.Enemies.Clear();
            var level = __instance.testAllEnemiesLevel;
            if (level == null) return;
            // Indoor, outside, then daytime lists are scanned in that order, and the first
            // EnemyType seen under a name is kept, so on a duplicate name the indoor entry wins.
            foreach (var list in new[] { level.Enemies, level.OutsideEnemies, level.DaytimeEnemies })
            foreach (var e in list)
            {
                // Null entries and entries without a type are skipped; a null list throws and
                // lands in the catch.
                if (e?.enemyType == null) continue;
                if (!BF.Enemies.ContainsKey(e.enemyType.name)) BF.Enemies[e.enemyType.name] = e.enemyType;
            }
            // Runs only after the dictionary is complete, so FixTypes sees every collected type.
            BFEnemies.FixTypes();
        }
        catch (Exception ex)
        {
            BF.Warn("enemy list", ex);
        }
    }

    // 야외 적 예측 후 스폰 카운트 초기화
    [HarmonyPatch(typeof(RoundManager), "PredictAllOutsideEnemies")]
    [HarmonyPostfix]
    private static void Predict()
    {
        // After outside prediction, zeroes the spawn counters of every type gathered by Collect;
        // types missing from that dictionary keep their counts.
        if (!BF.F("SpawnCountReset")) return;
        foreach (var t in BF.Enemies.Values)
        {
            t.numberSpawned = 0;
            t.hasSpawnedAtLeastOne = false;
        }
    }

    // 벌집 카운트 초기화
    [HarmonyPatch(typeof(RoundManager), "ResetEnemyVariables")]
    [HarmonyPostfix]
    private static void ResetVars() => BF.Hives = 0;

    // 바분 - 위협 스크립트가 없는 대상에 대한 집중 해제
    [HarmonyPatch(typeof(BaboonBirdAI), "DoAIInterval")]
    [HarmonyPrefix]
    private static void Baboon(BaboonBirdAI __instance)
    {
        // Only in behaviour state 2, while focused on a threat whose threatScript is null, focus
        // is dropped before the interval logic runs.
        if (__instance.currentBehaviourStateIndex == 2 && __instance.focusingOnThreat &&
            __instance.focusedThreat != null && __instance.focusedThreat.threatScript == null && BF.F("BaboonThreat"))
            StopFocus?.Invoke(__instance);
    }

    // 바분 - 근거리 공격 기록
    [HarmonyPatch(typeof(BaboonBirdAI), "OnCollideWithPlayer")]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> BaboonHit(IEnumerable<CodeInstruction> code)
    {
        // Routes the DamagePlayer call inside OnCollideWithPlayer through BaboonDamage; the
        // wrapper's parameter list mirrors the instance call with the player first, so the stack
        // matches.
        return BF.SwapCall(code, AccessTools.Method(typeof(PlayerControllerB), "DamagePlayer"),
            AccessTools.Method(typeof(BF_Enemies), nameof(BaboonDamage)), "baboon cause");
    }

    private static void BaboonDamage(PlayerControllerB p, int dmg, bool sfx, bool rpc, CauseOfDeath cause, int anim, bool fall, Vector3 force)
    {
        // Only an Unknown cause becomes Stabbing; any explicit cause is forwarded unchanged, and
        // every other argument is passed straight through.
        p.DamagePlayer(dmg, sfx, rpc, cause == CauseOfDeath.Unknown && BF.F("DeathCauses") ? CauseOfDeath.Stabbing : cause,
            anim, fall, force);
    }

    // 분노 - 누가 때렸는지 모르면 분노 변화 무시
    [HarmonyPatch(typeof(FlowermanAI), "HitEnemy")]
    [HarmonyPrefix]
    private static void BrackenPre(FlowermanAI __instance, PlayerControllerB playerWhoHit)
    {
        // The flag is true only when no player is credited and BrackenAnger is on; the anger
        // values are copied every time.
        hitByNobody = playerWhoHit == null && BF.F("BrackenAnger");
        keepAnger = __instance.angerMeter;
        keepInterval = __instance.angerCheckInterval;
    }

    [HarmonyPatch(typeof(FlowermanAI), "HitEnemy")]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> BrackenHit(IEnumerable<CodeInstruction> code)
    {
        // Sends the AddToAngerMeter call inside HitEnemy through BrackenAnger, which runs after
        // the earlier part of the method body.
        return BF.SwapCall(code, AccessTools.Method(typeof(FlowermanAI), "AddToAngerMeter"),
            AccessTools.Method(typeof(BF_Enemies), nameof(BrackenAnger)), "bracken anger");
    }

    private static void BrackenAnger(FlowermanAI f, float amount)
    {
        // Restoring the snapshot undoes any change HitEnemy made to the two fields before this
        // call; the amount is still added afterwards.
        if (hitByNobody)
        {
            f.angerMeter = keepAnger;
            f.angerCheckInterval = keepInterval;
        }
        // Cleared here so a later AddToAngerMeter reached without a fresh prefix is not affected.
        hitByNobody = false;
        f.AddToAngerMeter(amount);
    }

    // 버틀러 - 스캔 노드/표시
    [HarmonyPatch(typeof(ButlerEnemyAI), "Start")]
    [HarmonyPostfix]
    private static void Butler(ButlerEnemyAI __instance)
    {
        // Registers every butler with Radar at Start, only while ScanImprovements is on.
        if (BF.F("ScanImprovements")) Radar.AddButler(__instance);
    }

    // 샌드웜 - 함선 안의 플레이어는 먹지 않음
    [HarmonyPatch(typeof(SandWormAI), "EatPlayer")]
    [HarmonyPrefix]
    private static bool WormEat(PlayerControllerB playerScript) =>
        !(playerScript != null && playerScript.isInHangarShipRoom && BF.F("WormFixes"));

    // 샌드웜 - 자기 종류끼리 잡아먹던 문제
    [HarmonyPatch(typeof(SandWormAI), "OnCollideWithEnemy")]
    [HarmonyPrefix]
    private static bool WormBump(SandWormAI __instance, EnemyAI enemyScript) =>
        enemyScript == null || __instance.enemyType != enemyScript.enemyType || !BF.F("WormFixes");

    // 퓨마 - 오디오 소스 콜라이더를 트리거로
    [HarmonyPatch(typeof(PumaAI), "Start")]
    [HarmonyPostfix]
    private static void Puma(PumaAI __instance)
    {
        // Each missing audio source or collider is skipped; the ones found become triggers.
        if (!BF.F("EnemyDataFixes")) return;
        foreach (var c in new Component[] { __instance.footstepSource, __instance.growlSource })
        {
            var col = c != null ? c.GetComponent<Collider>() : null;
            if (col != null) col.isTrigger = true;
        }
    }

    // 유령 - 추격 시 빛 이벤트
    [HarmonyPatch(typeof(DressGirlAI), "BeginChasing")]
    [HarmonyPrefix]
    private static void ChasePre(DressGirlAI __instance)
    {
        // Only the owning instance raises the flag, so non-owners never flicker lights or jump
        // fear in ChasePost.
        if (__instance.IsOwner && BF.F("GhostGirlFixes")) chasing = true;
    }

    [HarmonyPatch(typeof(DressGirlAI), "BeginChasing")]
    [HarmonyPostfix]
    private static void ChasePost(DressGirlAI __instance)
    {
        if (chasing)
        {
            // Fear goes to 0.9 when P.GirlSeen reports above 0, otherwise to 0.2; both are applied
            // immediately.
            RoundManager.Instance.FlickerLights(true, true);
            BF.Local?.JumpToFearLevel(P.GirlSeen(__instance) > 0 ? 0.9f : 0.2f, true);
        }
        // Reset on every exit, so one chase start cannot leak into the next.
        chasing = false;
    }

    /// <summary>
    /// If the breaker RPC runs between BeginChasing's prefix and postfix, the flicker and fear jump
    /// in ChasePost are skipped.
    /// </summary>
    [HarmonyPatch(typeof(DressGirlAI), "FlipLightsBreakerServerRpc")]
    [HarmonyPostfix]
    private static void Breaker() => chasing = false;

    // 유령 - update 실행 중에만 FlickerLights 후킹
    [HarmonyPatch(typeof(DressGirlAI), "Update")]
    [HarmonyPrefix]
    private static void GirlPre() => BF.GirlUpdating = true;

    /// <summary>
    /// As a finalizer this runs even when Update throws, so GirlUpdating is always reset; returning
    /// __exception keeps the original error, or none, as it was.
    /// </summary>
    [HarmonyPatch(typeof(DressGirlAI), "Update")]
    [HarmonyFinalizer]
    private static Exception GirlPost(DressGirlAI __instance, Exception __exception)
    {
        BF.GirlUpdating = false;
        if (BF.GirlBody != null && __instance == BF.Girl && BF.F("GhostGirlFixes"))
        {
            // The body is hidden for non-owners or while it sits on layer 23; writes happen only
            // on change, and a hidden body also has its Walk animation stopped.
            var hide = !__instance.IsOwner || BF.GirlBody.gameObject.layer == 23;
            if (BF.GirlBody.forceRenderingOff != hide) BF.GirlBody.forceRenderingOff = hide;
            if (hide && __instance.creatureAnimator.GetBool("Walk"))
                __instance.creatureAnimator.SetBool("Walk", false);
        }
        return __exception;
    }

    [HarmonyPatch(typeof(DressGirlAI), "Start")]
    [HarmonyPostfix]
    private static void GirlStart(DressGirlAI __instance)
    {
        // Only the first DressGirlAI to start is recorded; later instances are ignored until
        // BF.Girl is cleared elsewhere.
        if (BF.Girl == null)
        {
            BF.Girl = __instance;
            BF.GirlBody = __instance.skinnedMeshRenderers.FirstOrDefault(r => r != null && r.name == "basemesh");
        }
        // Renderers whose names start with Icosphere are both forced off and deactivated.
        if (!BF.F("GhostGirlFixes")) return;
        foreach (var m in __instance.meshRenderers)
            if (m != null && m.name.StartsWith("Icosphere"))
            {
                m.forceRenderingOff = true;
                m.gameObject.SetActive(false);
            }
    }

    // 유령 - FlickerLights 호출이 실제 추격일 때만
    [HarmonyPatch(typeof(RoundManager), "FlickerLights")]
    [HarmonyPostfix]
    private static void Flicker()
    {
        var g = BF.Girl;
        // GirlUpdating is true only inside DressGirlAI.Update, so FlickerLights calls from other
        // sources leave fear untouched.
        if (BF.GirlUpdating && g != null && g.IsOwner && BF.F("GhostGirlFixes"))
            BF.Local?.JumpToFearLevel(P.GirlSeen(g) > 0 ? 0.9f : 0.2f, true);
    }

    // 문 - 플레이어에게 붙었거나 들려 있는 적은 문을 열지 않게
    [HarmonyPatch(typeof(DoorLock), "OnTriggerStay")]
    [HarmonyPrefix]
    private static bool Door(Collider other)
    {
        // Anything that is not an enemy collider with a detect component, or any call made while
        // DoorEnemyFix is off, runs the original door logic.
        if (!other.CompareTag("Enemy") || !other.TryGetComponent<EnemyAICollisionDetect>(out var det) ||
            !BF.F("DoorEnemyFix")) return true;
        var ai = det.mainScript;
        // Returning false skips the original OnTriggerStay, so an enemy clinging to a player, or
        // one held by a player, does not work the door.
        if (ai is CentipedeAI c && c.clingingToPlayer != null) return false;
        if (ai is FlowerSnakeEnemy f && f.clingingToPlayer != null) return false;
        if (ai is CaveDwellerAI d && d.propScript != null && d.propScript.playerHeldBy != null) return false;
        return true;
    }

    // 벌집 - 잘못된 가격 문제
    [HarmonyPatch(typeof(RedLocustBees), "SpawnHiveNearEnemy")]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Hive(IEnumerable<CodeInstruction> code)
    {
        // Sends the hive spawn RPC inside SpawnHiveNearEnemy through HiveRpc so the price can be
        // rewritten before it is sent.
        return BF.SwapCall(code, AccessTools.Method(typeof(RedLocustBees), "SpawnHiveClientRpc"),
            AccessTools.Method(typeof(BF_Enemies), nameof(HiveRpc)), "hive price");
    }

    private static void HiveRpc(RedLocustBees b, NetworkObjectReference hiveObject, int hiveScrapValue, Vector3 hivePosition)
    {
        // Counted before the try, so every hive moves the seed forward even when the price is left
        // alone or the lookup fails; ResetVars sets it back to 0 each round.
        BF.Hives++;
        try
        {
            var s = StartOfRound.Instance;
            if (BF.F("FixSurfacePrices") && !s.isChallengeFile)
            {
                // The seed depends only on the map seed and the hive's order within the round, so
                // the nth hive gets the same price for the same map. For example, the first and
                // second hives use offsets of 1 and 2.
                var rng = new System.Random(s.randomMapSeed + 1314 + BF.Hives);
                // Next(50, 150) gives 50 to 149; a hive less than 40 units from the ship landing
                // spot replaces this with a second draw from 40 to 99. Challenge files keep the
                // original value.
                hiveScrapValue = rng.Next(50, 150);
                if (Vector3.Distance(hivePosition, s.shipLandingPosition.position) < 40f) hiveScrapValue = rng.Next(40, 100);
            }
        }
        catch (Exception ex)
        {
            BF.Warn("hive price", ex);
        }
        // Always sent, with either the original or the rewritten value, even after an exception.
        b.SpawnHiveClientRpc(hiveObject, hiveScrapValue, hivePosition);
    }

    // 벌집 - 스폰되면 추적 목록에 넣기
    [HarmonyPatch(typeof(RedLocustBees), "SpawnHiveClientRpc")]
    [HarmonyPostfix]
    private static void HiveSpawned(RedLocustBees __instance)
    {
        // Any tracking failure is swallowed silently so the RPC's own work is unaffected.
        try { BFEnemies.TrackHive(__instance); } catch { }
    }

    // 개 - 소리 감지 시 의심 수치 상한 11
    [HarmonyPatch(typeof(MouthDogAI), "DetectNoise")]
    [HarmonyPostfix]
    private static void DogNoise(MouthDogAI __instance)
    {
        // Only values above 11 are lowered, to exactly 11; lower values are kept.
        if (__instance.suspicionLevel > 11 && BF.F("DogFixes")) __instance.suspicionLevel = 11;
    }

    // 개 - 맞았을 때 시간 초기화
    [HarmonyPatch(typeof(MouthDogAI), "OnCollideWithEnemy")]
    [HarmonyPrefix]
    private static void DogBite(MouthDogAI __instance)
    {
        if (!BF.F("DogFixes")) return;
        // A dead dog's timer becomes 0; a stunned one gets 1 minus the stun timer divided by the
        // type's multiplier, floored at 0. For example, timer 0.5 and multiplier 2 give 0.75.
        if (__instance.isEnemyDead) P.DogSinceHit(__instance) = 0f;
        else if (__instance.stunNormalizedTimer > 0f)
            P.DogSinceHit(__instance) = Mathf.Max(0f, 1f - __instance.stunNormalizedTimer / __instance.enemyType.stunTimeMultiplier);
    }

    // 여우 - 처치 애니메이션 시작 시 희생자의 슈트 입히기
    [HarmonyPatch(typeof(BushWolfEnemy), "DoKillPlayerAnimationClientRpc")]
    [HarmonyPrefix]
    private static void FoxPre(BushWolfEnemy __instance, out bool __state) =>
        __state = P.FoxKilling(__instance);

    /// <summary>
    /// __state holds P.FoxKilling from before the RPC, so the suit is applied only when the RPC
    /// switches it from false to true.
    /// </summary>
    [HarmonyPatch(typeof(BushWolfEnemy), "DoKillPlayerAnimationClientRpc")]
    [HarmonyPostfix]
    private static void FoxPost(BushWolfEnemy __instance, bool __state, int playerId)
    {
        var players = StartOfRound.Instance.allPlayerScripts;
        if (P.FoxKilling(__instance) && !__state && BF.F("PlayermodelPatches") && playerId >= 0 &&
            playerId < players.Length && players[playerId] != null)
            try
            {
                var items = StartOfRound.Instance.unlockablesList.unlockables;
                var body = players[playerId].currentSuitID;
                // A suit ID outside the unlockables list ends the method through this return
                // inside the try.
                if (body < 0 || body >= items.Count) return;
                var item = items[body];
                foreach (var m in __instance.meshRenderers)
                {
                    // Only renderers carrying BFShrinkHide are dressed; the others are left
                    // untouched.
                    var shrink = m != null ? m.GetComponent<BFShrinkHide>() : null;
                    if (shrink == null) continue;
                    foreach (Transform child in m.transform)
                        if (child.name.StartsWith("LHKC_BF"))
                        {
                            // Deactivated first because Destroy takes effect at the end of the
                            // frame; this removes any head added on an earlier kill.
                            child.gameObject.SetActive(false);
                            UnityEngine.Object.Destroy(child.gameObject);
                        }
                    if (item.suitMaterial != null) m.material = item.suitMaterial;
                    if (item.headCostumeObject != null)
                    {
                        var head = UnityEngine.Object.Instantiate(item.headCostumeObject, m.transform.position,
                            m.transform.rotation, m.transform);
                        head.transform.SetLocalPositionAndRotation(BF.HeadCostumePos, BF.HeadCostumeRot);
                        // The costume is placed at the offsets stored on BF and scaled up by a
                        // fixed factor relative to the renderer's transform.
                        head.transform.localScale *= 6.5623946f;
                        // The prefix lets the loop above find and remove this head on the next
                        // kill.
                        head.name = "LHKC_BF_" + head.name;
                    }
                    shrink.Refresh();
                }
            }
            catch (Exception ex)
            {
                BF.Warn("fox head", ex);
            }
    }

    // 거인 - 함선 안에서는 죽이지 않게, 사망 원인 변경
    [HarmonyPatch(typeof(ForestGiantAI), "AnimationEventA")]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> GiantKill(IEnumerable<CodeInstruction> code)
    {
        // Sends the KillPlayer call inside AnimationEventA through GiantKillPlayer.
        return BF.SwapCall(code, AccessTools.Method(typeof(PlayerControllerB), "KillPlayer"),
            AccessTools.Method(typeof(BF_Enemies), nameof(GiantKillPlayer)), "giant kill");
    }

    private static void GiantKillPlayer(PlayerControllerB p, Vector3 vel, bool body, CauseOfDeath cause, int anim, Vector3 offset, bool overrideDrop)
    {
        if (BF.F("GiantFixes"))
        {
            // With GiantFixes on, a player in the ship room is not killed at all, and a Gravity
            // cause is reported as Crushing.
            if (p.isInHangarShipRoom) return;
            if (cause == CauseOfDeath.Gravity) cause = CauseOfDeath.Crushing;
        }
        p.KillPlayer(vel, body, cause, anim, offset, overrideDrop);
    }

    // 거인 - 거리와 날씨에 따라 발견 효과 제한
    [HarmonyPatch(typeof(ForestGiantAI), "GiantSeePlayerEffect")]
    [HarmonyPrefix]
    private static bool GiantSee(ForestGiantAI __instance)
    {
        var p = BF.Local;
        // Returning true runs the original effect; it does so whenever data is missing or
        // GiantFixes is off.
        if (__instance.eye == null || p == null || p.gameplayCamera == null || !BF.F("GiantFixes")) return true;
        var dist = Vector3.Distance(__instance.eye.position, p.gameplayCamera.transform.position);
        // Beyond 16 units while underwater, or beyond 30 in fog, the effect is skipped.
        if (dist > 16f && p.isUnderwater) return false;
        if (dist > 30f && TimeOfDay.Instance.currentLevelWeather == LevelWeatherType.Foggy) return false;
        // The score is 1, plus 1 if standing and 1 if moved within 0.1 s, so only a crouching,
        // still player scores 1. That player gets the effect only within 45 units: at 50 it is
        // skipped, at 40 it runs.
        return 1 + (p.isCrouching ? 0 : 1) + (p.timeSincePlayerMoving < 0.1f ? 1 : 0) >= 2 || dist < 45f;
    }

    // 로봇 - 함선 안 플레이어는 밟기 피해 없음
    [HarmonyPatch(typeof(RadMechAI), "Stomp")]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Stomp(IEnumerable<CodeInstruction> code)
    {
        // Routes the stomp's DamagePlayer calls through StompDamage.
        return BF.SwapCall(code, AccessTools.Method(typeof(PlayerControllerB), "DamagePlayer"),
            AccessTools.Method(typeof(BF_Enemies), nameof(StompDamage)), "old bird stomp", int.MaxValue);
    }

    private static void StompDamage(PlayerControllerB p, int dmg, bool sfx, bool rpc, CauseOfDeath cause, int anim, bool fall, Vector3 force)
    {
        // Players in the ship room take no stomp damage while OldBirdFixes is on; everyone else
        // gets the original call.
        if (p.isInHangarShipRoom && BF.F("OldBirdFixes")) return;
        p.DamagePlayer(dmg, sfx, rpc, cause, anim, fall, force);
    }

    // 로봇 - 모두 사망 시 멈춤
    [HarmonyPatch(typeof(RadMechAI), "DoAIInterval")]
    [HarmonyPostfix]
    private static void MechIdle(RadMechAI __instance)
    {
        // Only the owner zeroes speed, and it does so again on every interval while all players
        // are dead.
        if (__instance.IsOwner && StartOfRound.Instance.allPlayersDead && BF.F("OldBirdFixes"))
            __instance.agent.speed = 0f;
    }

    // 키위 - 알 가격이 계속 바뀌는 문제 (고정 시드로)
    [HarmonyPatch(typeof(GiantKiwiAI), "SpawnNestEggs")]
    [HarmonyPrefix]
    private static void EggPre(GiantKiwiAI __instance) =>
        eggRng = new System.Random(StartOfRound.Instance.randomMapSeed + 1317 + __instance.enemyType.numberSpawned);

    /// <summary>
    /// Replaces Random.Range(int, int) inside SpawnNestEggs with EggRange. EggPre seeds it from the
    /// map seed plus the kiwi type's spawn count, so prices repeat for the same map.
    /// </summary>
    [HarmonyPatch(typeof(GiantKiwiAI), "SpawnNestEggs")]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Eggs(IEnumerable<CodeInstruction> code)
    {
        return BF.SwapCall(code, AccessTools.Method(typeof(Random), "Range", new[] { typeof(int), typeof(int) }),
            AccessTools.Method(typeof(BF_Enemies), nameof(EggRange)), "egg price", int.MaxValue);
    }

    private static int EggRange(int lo, int hi)
    {
        // Falls back to Random.Range when the setting is off, no generator exists, or the save is
        // a challenge file; both forms exclude hi, so the value range is the same either way.
        return !BF.F("FixSurfacePrices") || eggRng == null || StartOfRound.Instance.isChallengeFile
            ? Random.Range(lo, hi)
            : eggRng.Next(lo, hi);
    }

    // 키위 - 생성된 알 추적
    [HarmonyPatch(typeof(GiantKiwiAI), "SpawnEggsClientRpc")]
    [HarmonyPostfix]
    private static void EggsSpawned(GiantKiwiAI __instance)
    {
        // Every egg is handed to Scrap only when P.EggsSpawned reports true and the array exists.
        if (P.EggsSpawned(__instance) && __instance.eggs != null)
            foreach (var e in __instance.eggs) Scrap.Track(e);
    }

    // 튤립뱀 - 할로윈 호박
    [HarmonyPatch(typeof(FlowerSnakeEnemy), "Start")]
    [HarmonyPostfix]
    private static void Tulip(FlowerSnakeEnemy __instance)
    {
        // Runs only while both pumpkin assets are loaded, the local date matches the
        // DateTime.Today pattern and HalloweenTulip is on.
        if (BF.PumpkinMesh == null || BF.PumpkinMat == null || DateTime.Today is not { Month: 10, Day: 31 } ||
            !BF.F("HalloweenTulip")) return;
        // A missing animator or bone path ends the method without adding anything.
        var head = __instance.creatureAnimator?.transform
            .Find("Armature/Belly/LowerChest/Chest/Chest.001");
        if (head == null) return;
        // The prefixed name marks the object as added here; it is parented to the chest bone at a
        // fixed offset and scale.
        var pumpkin = new GameObject("LHKC_BF_Pumpkin");
        pumpkin.transform.SetParent(head);
        pumpkin.transform.SetLocalPositionAndRotation(new Vector3(-0.0071f, 1.0315f, 0.2797f),
            Quaternion.Euler(-4.87f, 0f, 90f));
        pumpkin.transform.localScale = Vector3.one * 1.8813f;
        pumpkin.AddComponent<MeshFilter>().sharedMesh = BF.PumpkinMesh;
        pumpkin.AddComponent<MeshRenderer>().sharedMaterial = BF.PumpkinMat;
    }

    // 건크피시 - 사망 판정 체력 기준을 0.5로
    [HarmonyPatch(typeof(StingrayAI), "HitEnemy")]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Stingray(IEnumerable<CodeInstruction> code)
    {
        // Looks for the sequence load enemyHP, convert to float, load constant 0. Only the first
        // match is changed, and the loop bound keeps i + 2 in range.
        var list = code.ToList();
        var hp = AccessTools.Field(typeof(EnemyAI), "enemyHP");
        for (var i = 0; i < list.Count - 2; i++)
            if (list[i].LoadsField(hp) && list[i + 1].opcode == OpCodes.Conv_R4 &&
                list[i + 2].opcode == OpCodes.Ldc_R4 && list[i + 2].operand is float f && f == 0f)
            {
                // The call is inserted after the constant, so StingrayLimit receives the 0 and its
                // return value replaces it in the comparison that follows.
                list.Insert(i + 3, new CodeInstruction(OpCodes.Call,
                    AccessTools.Method(typeof(BF_Enemies), nameof(StingrayLimit))));
                return list;
            }
        // With no match the method is returned unchanged and a warning is logged.
        Plugin.Log.LogWarning("[ButteryFixes] 건크피시 수정 실패 (원래대로)");
        return list;
    }

    /// <summary>
    /// Returns 0.5 when GunkfishDeath is on, otherwise the original constant.
    /// </summary>
    private static float StingrayLimit(float v) => BF.F("GunkfishDeath") ? 0.5f : v;

    [HarmonyPatch(typeof(NutcrackerEnemyAI), "Start")]
    [HarmonyPostfix]
    private static void NutStart(NutcrackerEnemyAI __instance)
    {
        // Sets P.NutLeader at Start, only while NutcrackerFixes is on.
        if (BF.F("NutcrackerFixes")) P.NutLeader(__instance) = true;
    }

    [HarmonyPatch(typeof(NutcrackerEnemyAI), "ReloadGunClientRpc")]
    [HarmonyPostfix]
    private static void NutReload(NutcrackerEnemyAI __instance)
    {
        var g = __instance.gun;
        // Runs only while the left shell is enabled, so a reload that shows no shell starts no
        // coroutine.
        if (g == null || !g.shotgunShellLeft.enabled || !BF.F("ShotgunShells")) return;
        g.shotgunShellLeft.enabled = false;
        g.shotgunShellRight.enabled = false;
        // The coroutine runs on the gun, so it stops if the gun's object is destroyed or disabled.
        g.StartCoroutine(NutShells(g));
    }

    private static IEnumerator NutShells(ShotgunItem g)
    {
        // Shells reappear 0.85 s after the reload, then stop rendering 0.66 s later, 1.51 s in
        // total, while staying enabled.
        yield return new WaitForSeconds(0.85f);
        g.shotgunShellLeft.forceRenderingOff = false;
        g.shotgunShellLeft.enabled = true;
        g.shotgunShellRight.forceRenderingOff = false;
        g.shotgunShellRight.enabled = true;
        yield return new WaitForSeconds(0.66f);
        g.shotgunShellLeft.forceRenderingOff = true;
        g.shotgunShellRight.forceRenderingOff = true;
    }

    // 호두까기 인형 - 맞으면 때린 플레이어로 대상 전환
    [HarmonyPatch(typeof(NutcrackerEnemyAI), "HitEnemy")]
    [HarmonyPostfix]
    private static void NutHit(NutcrackerEnemyAI __instance, PlayerControllerB playerWhoHit)
    {
        // Only the owner reacts, only to a hit from a player, and only while alive.
        if (playerWhoHit == null || !__instance.IsOwner || __instance.isEnemyDead || !BF.F("NutcrackerFixes")) return;
        var id = (int)playerWhoHit.playerClientId;
        // The target switches in state 2, when not aiming or reloading, and only if the hitter was
        // the last player seen moving or more than 0.5 s has passed since a sighting.
        if (__instance.currentBehaviourStateIndex == 2 && !P.NutAiming(__instance) && !P.NutReloading(__instance) &&
            (id == __instance.lastPlayerSeenMoving || P.NutSinceSeen(__instance) > 0.5f))
            __instance.SwitchTargetServerRpc(id);
    }

    // 호두까기 인형 - 시야 판정에서 트리거 무시
    [HarmonyPatch(typeof(NutcrackerEnemyAI), "CheckLineOfSightForLocalPlayer")]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> NutSight(IEnumerable<CodeInstruction> code)
    {
        // Replaces the three-argument Linecast in CheckLineOfSightForLocalPlayer with NutLine.
        return BF.SwapCall(code, AccessTools.Method(typeof(Physics), "Linecast", new[] { typeof(Vector3), typeof(Vector3), typeof(int) }),
            AccessTools.Method(typeof(BF_Enemies), nameof(NutLine)), "nutcracker sight", int.MaxValue);
    }

    /// <summary>
    /// With NutcrackerFixes on, trigger colliders no longer block the line of sight; otherwise the
    /// global query setting applies.
    /// </summary>
    private static bool NutLine(Vector3 a, Vector3 b, int mask) =>
        Physics.Linecast(a, b, mask, BF.F("NutcrackerFixes") ? QueryTriggerInteraction.Ignore : QueryTriggerInteraction.UseGlobal);

    /// <summary>
    /// Priority.Last runs this after other postfixes on GrabGun, so Scrap receives the gun as it
    /// stands after them.
    /// </summary>
    [HarmonyPatch(typeof(NutcrackerEnemyAI), "GrabGun")]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void NutGun(NutcrackerEnemyAI __instance) => Scrap.Track(__instance.gun);

    // 거미 - 대상 없는 추격 방지
    [HarmonyPatch(typeof(SandSpiderAI), "TriggerChaseWithPlayer")]
    [HarmonyPrefix]
    private static bool Spider(PlayerControllerB playerScript) => playerScript != null || !BF.F("SpiderNullChase");

    // 카다버 - 사망 시 스캔 노드와 메시 숨기기
    [HarmonyPatch(typeof(CadaverBloomAI), "KillEnemy")]
    [HarmonyPostfix]
    private static void BloomDead(CadaverBloomAI __instance)
    {
        // Disables enabled colliders on every scan node under the bloom, then hides the MeshLOD0
        // renderer if it is still enabled.
        if (!BF.F("CadaverFixes")) return;
        foreach (var n in __instance.GetComponentsInChildren<ScanNodeProperties>())
            if (n.TryGetComponent<Collider>(out var col) && col.enabled) col.enabled = false;
        var mesh = __instance.skinnedMeshRenderers.FirstOrDefault(r => r != null && r.name == "MeshLOD0");
        if (mesh != null && mesh.enabled)
        {
            mesh.enabled = false;
            mesh.forceRenderingOff = true;
            mesh.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Applies only to CadaverBloomAI while CadaverFixes is on; the ref parameter forces a dead
    /// bloom's mesh off.
    /// </summary>
    [HarmonyPatch(typeof(EnemyAI), "EnableEnemyMesh")]
    [HarmonyPrefix]
    private static void BloomMesh(EnemyAI __instance, ref bool enable, bool overrideDoNotSet)
    {
        if (__instance is not CadaverBloomAI || !BF.F("CadaverFixes")) return;
        if (__instance.isEnemyDead) enable = false;
        // With overrideDoNotSet, every renderer on layer 14 is disabled and has rendering forced
        // off.
        if (overrideDoNotSet)
            foreach (var m in __instance.meshRenderers)
                if (m != null && m.gameObject.layer == 14 && (m.enabled = false) == false)
                    m.forceRenderingOff = true;
    }

    // 카다버 - 로컬 플레이어 감염 상태 추적
    [HarmonyPatch(typeof(CadaverGrowthAI), "IncreaseBackFlowers")]
    [HarmonyPostfix]
    private static void Flowers(int playerId)
    {
        // Only the local player's infection counts; the flag set here is what MyFlowers reads.
        if (StartOfRound.Instance.allPlayerScripts[playerId] != BF.Local) return;
        BF.LocalBackFlowers = true;
        if (BF.F("ScanImprovements") && BF.Cadaver != null) Radar.Infect(BF.Cadaver);
    }

    [HarmonyPatch(typeof(CadaverGrowthAI), "CurePlayer")]
    [HarmonyPostfix]
    private static void Cured(int playerId)
    {
        // Clears the local flag and resets Radar only when the cured player is the local one.
        if (StartOfRound.Instance.allPlayerScripts[playerId] == BF.Local)
        {
            BF.LocalBackFlowers = false;
            Radar.Cure();
        }
    }

    [HarmonyPatch(typeof(CadaverGrowthAI), "InfectPlayer")]
    [HarmonyPostfix]
    private static void Infected(CadaverGrowthAI __instance, PlayerControllerB playerScript)
    {
        // Applies only while connectedPlayersAmount is below 1 and the infected player is local.
        if (StartOfRound.Instance.connectedPlayersAmount < 1 && playerScript == BF.Local && BF.F("ScanImprovements"))
            Radar.Infect(__instance);
    }

    [HarmonyPatch(typeof(CadaverBloomAI), "Start")]
    [HarmonyPostfix]
    private static void BloomStart(CadaverBloomAI __instance)
    {
        if (!BF.F("ScanImprovements")) return;
        // Copies the MapDot (2) object from the cadaver's scan prefab under the bloom's MapDot at
        // a fixed transform; each missing piece ends the method.
        var dot = __instance.transform.Find("MapDot");
        if (dot == null) return;
        // Falls back to a scene search when no CadaverGrowthAI has been cached yet.
        if (BF.Cadaver == null) BF.Cadaver = UnityEngine.Object.FindAnyObjectByType<CadaverGrowthAI>();
        var src = BF.Cadaver?.scanNodePrefab != null ? BF.Cadaver.scanNodePrefab.transform.Find("MapDot (2)") : null;
        if (src == null) return;
        var extra = UnityEngine.Object.Instantiate(src, dot);
        extra.SetLocalPositionAndRotation(new Vector3(-0.0028f, 1.1021f, 0.0012f), Quaternion.Euler(-0.843f, -161.075f, -0.289f));
        extra.localScale = new Vector3(0.0791f, 0.2606f, 0.0808f);
    }

    // 카다버 - 성장 활성/비활성 상태 추적
    [HarmonyPatch(typeof(CadaverGrowthAI), "OnEnable")]
    [HarmonyPostfix]
    private static void GrowthOn(CadaverGrowthAI __instance)
    {
        // The first enabled instance is kept; later ones do not replace it.
        if (BF.Cadaver == null) BF.Cadaver = __instance;
    }

    [HarmonyPatch(typeof(CadaverGrowthAI), "OnDisable")]
    [HarmonyPostfix]
    private static void GrowthOff(CadaverGrowthAI __instance)
    {
        // Clears the cache only if this instance is the cached one, but always clears the local
        // flower flag.
        if (BF.Cadaver == __instance) BF.Cadaver = null;
        BF.LocalBackFlowers = false;
    }

    // 카다버 - 말하기 시 로컬 감염 상태로 확인
    [HarmonyPatch(typeof(CadaverGrowthAI), "OnLocalPlayerTalk")]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Talk(IEnumerable<CodeInstruction> code)
    {
        // Replaces only the first load of backFlowers with a call to MyFlowers; the
        // PlayerInfection already on the stack becomes its argument.
        var f = AccessTools.Field(typeof(PlayerInfection), "backFlowers");
        var done = false;
        foreach (var c in code)
            if (!done && c.LoadsField(f))
            {
                done = true;
                // Labels move to the new call so any branch that targeted the old load still lands
                // here.
                yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(BF_Enemies), nameof(MyFlowers))).MoveLabelsFrom(c);
            }
            else yield return c;
        // With no load found, the method runs unchanged and a warning is logged.
        if (!done) Plugin.Log.LogWarning("[ButteryFixes] 카다버 말하기 수정 실패 (원래대로)");
    }

    private static GameObject MyFlowers(PlayerInfection inf)
    {
        // When CadaverFixes is off the real field is returned; when on, the answer comes from the
        // local flag rather than from the infection record.
        if (!BF.F("CadaverFixes")) return inf.backFlowers;
        if (!BF.LocalBackFlowers) return null;
        // A non-null marker stands in for the flowers; it is hidden, not saved, and survives scene
        // loads, so it is created only once.
        if (marker == null)
        {
            marker = new GameObject("LHKC_BF_FlowerMarker") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(marker);
        }
        return marker;
    }

    // 카다버 - 높은 감염도 경고, 함선 출발 중 감염 진행
    [HarmonyPatch(typeof(CadaverGrowthAI), "ProgressPlayerInfections")]
    [HarmonyPostfix]
    private static void Progress(CadaverGrowthAI __instance)
    {
        var p = BF.Local;
        // Only a living local player with CadaverFixes on, whose burstMeter is at least 0.9, goes
        // further.
        if (p == null || p.isPlayerDead || !BF.F("CadaverFixes")) return;
        var id = (int)p.playerClientId;
        var infections = __instance.playerInfections;
        if (id < 0 || id >= infections.Length || infections[id] == null || infections[id].burstMeter < 0.9f) return;
        var s = StartOfRound.Instance;
        // && binds tighter than ||: the warning shows with more than one living player when
        // CadaverHUD is on, or while the ship leaves with at most one living.
        if (s.livingPlayers > 1 && BF.F("CadaverHUD") || s.shipIsLeaving && s.livingPlayers <= 1)
            HUDManager.Instance.DisplayStatusEffect("HIGH FEVER DETECTED!!!\nFOREIGN BODIES DETECTED!!!\nIRREGULAR BRAINWAVE DETECTED!!!");
        if (s.shipIsLeaving && TimeOfDay.Instance.currentDayTimeStarted)
        {
            // Adds 0.058 per second, clamped to 0.9 to 0.996. From 0.9 the cap comes after about
            // 1.66 s, and at 0.95 the filter is 0.5.
            var m = Mathf.Clamp(infections[id].burstMeter + 0.058f * Time.deltaTime, 0.9f, 0.996f);
            infections[id].burstMeter = m;
            HUDManager.Instance.cadaverFilter = Mathf.InverseLerp(0.9f, 1f, m);
            SoundManager.Instance.alternateEarsRinging = true;
            SoundManager.Instance.earsRingingTimer = 1f;
        }
    }

    // 카다버 - 기침 효과
    [HarmonyPatch(typeof(CadaverGrowthAI), "CoughSporesRpc")]
    [HarmonyPrefix]
    private static void CoughPre() => BF.JustCoughed = true;

    /// <summary>
    /// As a finalizer this resets JustCoughed even when the RPC throws, and returns the original
    /// exception.
    /// </summary>
    [HarmonyPatch(typeof(CadaverGrowthAI), "CoughSporesRpc")]
    [HarmonyFinalizer]
    private static Exception CoughPost(Exception __exception)
    {
        BF.JustCoughed = false;
        return __exception;
    }

    // 카다버 - 치유 효과 재생 조건
    [HarmonyPatch(typeof(CadaverGrowthAI), "HealPlayerSporeEffect")]
    [HarmonyPrefix]
    private static void HealPre(int clipIndex) => healClip = clipIndex;

    [HarmonyPatch(typeof(CadaverGrowthAI), "HealPlayerSporeEffect")]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Heal(IEnumerable<CodeInstruction> code)
    {
        // Routes the parameterless VisualEffect.Play call in HealPlayerSporeEffect through
        // HealPlay.
        return BF.SwapCall(code, AccessTools.Method(typeof(UnityEngine.VFX.VisualEffect), "Play", Type.EmptyTypes),
            AccessTools.Method(typeof(BF_Enemies), nameof(HealPlay)), "cadaver heal");
    }

    private static void HealPlay(UnityEngine.VFX.VisualEffect v)
    {
        if (v == null) return;
        // With CadaverFixes on, the effect plays only for clip 0 or 2; with it off, every clip
        // plays.
        if (!BF.F("CadaverFixes") || healClip == 0 || healClip == 2) v.Play();
    }
}
