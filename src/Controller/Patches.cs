/*
 * Harmony patches that change how the server schedules monster spawns, plus a set of patches that
 * keep the bunker spider's body aligned with its NavMesh agent. Each patch class has a Prepare
 * that checks SCF.On or SpiderFixMod.On and its own option, so Harmony applies only the parts that
 * are switched on. The spawn patches that touch shared game state use a Prefix and Finalizer pair.
 * The Prefix changes the state and records the old value in __state, and the Finalizer restores it
 * even when the original method throws. The vent patches work as a chain: Redirect picks the vent,
 * Group reserves extra vents for the group, and RebuildTimes rebuilds the spawn-time list from
 * every occupied vent. The spider patches share one SpiderFixMod.Data per spider: the Update
 * postfix sets slowed, and the path postfix reads it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using RENLELIO.Gift;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace RENLELIO.Controller
{
    // 스폰 주기 — 빈 둥지 방지, 위장 말벌 전력, 카다버 전력 반환, 도전 행성 연속 생존 무시,
    // 할당량 80% 조건 수정, 환풍구 배치 난수 분리·무리 스폰
    [Absorbed]
    [HarmonyPatch(typeof(RoundManager), "SpawnRandomOutsideEnemy")]
    internal static class SCF_NestBlock
    {
        /// <summary>
        /// Harmony calls Prepare before patching and skips the class when it returns false, so this
        /// option is read when patches are applied, not on every call.
        /// </summary>
        static bool Prepare()
        {
            return SCF.On && SCF.Opt("깨어난 올드 버드 재스폰 차단", true, "남은 둥지가 없으면 올드 버드 같은 둥지 몬스터가 빈자리를 낭비하지 않게 함");
        }

        /// <summary>
        /// Acts only on the server, and only once outside power without deaths has reached the cap.
        /// For the length of this one call it sets spawningDisabled on nest-requiring outside types
        /// that have no nest, and it records in __state only the flags it changed itself.
        /// </summary>
        static void Prefix(RoundManager __instance, out List<EnemyType> __state)
        {
            __state = null;
            try
            {
                RoundManager rm = __instance;
                // For example, with currentMaxOutsidePower 10 and currentOutsideEnemyPowerNoDeaths
                // 8, this returns and nothing is disabled. At 10 or more, the nest check runs.
                if (!rm.IsServer || rm.currentLevel == null || rm.currentOutsideEnemyPowerNoDeaths < rm.currentMaxOutsidePower)
                    return;
                foreach (SpawnableEnemyWithRarity se in rm.currentLevel.OutsideEnemies)
                {
                    EnemyType t = se?.enemyType;
                    // Types that are already disabled are skipped, so the Finalizer never
                    // re-enables a flag that something else set.
                    if (t == null || !t.isOutsideEnemy || !t.requireNestObjectsToSpawn || t.spawningDisabled || SCF.HasNest(rm, t))
                        continue;
                    t.spawningDisabled = true;
                    (__state ?? (__state = new List<EnemyType>())).Add(t);
                }
            }
            catch (Exception e) { Ctl.Warn("SpawnCycle nest block", e); }
        }

        /// <summary>
        /// A Finalizer runs even if the original method or the Prefix threw, so the flags changed
        /// for this call always revert. A null __state means nothing was changed.
        /// </summary>
        static void Finalizer(List<EnemyType> __state)
        {
            if (__state is null) return;
            foreach (EnemyType t in __state)
                if (t != null) t.spawningDisabled = false;
        }
    }

    /// <summary>
    /// Opt-in, because the option defaults to false. When a dead butler's power is removed, the
    /// power of its bee type is added back through SCF.AddPower, so the bees also count against the
    /// spawn budget.
    /// </summary>
    [Absorbed]
    [HarmonyPatch(typeof(EnemyAI), "SubtractFromPowerLevel")]
    internal static class SCF_HornetPower
    {
        static bool Prepare()
        {
            return SCF.On && SCF.Opt("위장 말벌 전력 계산", false, "집사가 죽으면 나오는 위장 말벌도 전력을 차지 (켜면 집사를 잡아도 새 몬스터가 덜 나옴)");
        }

        /// <summary>
        /// Records removedPowerLevel before the original runs, so the Postfix can tell whether this
        /// particular call was the one that removed the power.
        /// </summary>
        static void Prefix(EnemyAI __instance, out bool __state)
        {
            __state = __instance.removedPowerLevel;
        }

        static void Postfix(EnemyAI __instance, bool __state)
        {
            try
            {
                // Continues only on the false-to-true change of removedPowerLevel, for a dead
                // ButlerEnemyAI, on the server. Repeated calls after the first therefore add
                // nothing.
                if (__state || !__instance.removedPowerLevel || !__instance.isEnemyDead || __instance is not ButlerEnemyAI bee || !SCF.IsServer)
                    return;
                EnemyType t = bee.butlerBeesEnemyType;
                RoundManager rm = RoundManager.Instance;
                // Both power levels must be positive. A butler type that never cost power gives no
                // bee charge.
                if (t == null || rm == null || t.PowerLevel <= 0f || __instance.enemyType == null || __instance.enemyType.PowerLevel <= 0f)
                    return;
                SCF.AddPower(rm, t, t.PowerLevel);
            }
            catch (Exception e) { Ctl.Warn("SpawnCycle hornets", e); }
        }
    }

    /// <summary>
    /// Once every growth tile has been eradicated, this invokes SCF.Subtract on the instance, so
    /// the creature's power is handed back while it still exists.
    /// </summary>
    [Absorbed]
    [HarmonyPatch(typeof(CadaverGrowthAI), "RemoveWeedFromTile")]
    internal static class SCF_CadaverPower
    {
        static bool Prepare()
        {
            return SCF.On && SCF.Opt("카다버 박멸 시 전력 반환", true, "카다버 덩굴을 모두 제초하면 그 전력을 돌려줘 다른 몬스터가 나올 수 있게 함");
        }

        static void Postfix(CadaverGrowthAI __instance, int tileIndex)
        {
            try
            {
                // removedPowerLevel already being set means the power was returned, so this check
                // prevents a second refund.
                if (!__instance.IsServer || __instance.removedPowerLevel)
                    return;
                List<TileWithGrowth> tiles = __instance.GrowthTiles;
                // The tile just cleared must be valid and eradicated. This stops a call for an
                // unrelated or out-of-range index from triggering the full scan.
                if (tiles == null || tiles.Count == 0 || tileIndex < 0 || tileIndex >= tiles.Count
                    || tiles[tileIndex] == null || !tiles[tileIndex].eradicated)
                    return;
                // Null tiles are ignored. A single tile that is still not eradicated ends the
                // check with no refund.
                foreach (TileWithGrowth tile in tiles)
                    if (tile != null && !tile.eradicated)
                        return;
                SCF.Subtract.Invoke(__instance, null);
            }
            catch (Exception e) { Ctl.Warn("SpawnCycle cadaver", e); }
        }
    }

    [Absorbed]
    [HarmonyPatch(typeof(RoundManager), "AdvanceHourAndSpawnNewBatchOfEnemies")]
    internal static class SCF_ChallengeStreak
    {
        static bool Prepare()
        {
            return SCF.On && SCF.Opt("도전 행성 연속 생존 무시", true, "도전 행성에서는 연속 생존 보너스로 몬스터가 더 나오지 않게 함");
        }

        /// <summary>
        /// On a challenge file the survival streak is set to 0 for this call only, and the old
        /// value goes into __state. The value -1 means nothing was changed, and a streak that is
        /// already 0 is never stored.
        /// </summary>
        static void Prefix(out int __state)
        {
            __state = -1;
            StartOfRound s = StartOfRound.Instance;
            if (s != null && s.isChallengeFile && s.daysPlayersSurvivedInARow != 0)
            {
                __state = s.daysPlayersSurvivedInARow;
                s.daysPlayersSurvivedInARow = 0;
            }
        }

        /// <summary>
        /// Runs even if spawning threw, so the streak is always put back to its saved value.
        /// </summary>
        static void Finalizer(int __state)
        {
            if (__state >= 0 && StartOfRound.Instance != null)
                StartOfRound.Instance.daysPlayersSurvivedInARow = __state;
        }
    }

    [Absorbed]
    [HarmonyPatch(typeof(RoundManager), "AdvanceHourAndSpawnNewBatchOfEnemies")]
    internal static class SCF_Quota80
    {
        static bool Prepare()
        {
            return SCF.On && SCF.Opt("할당량 80% 조건 수정", true, "마감 2일 전 할당량 80%를 찾으면 실내 몬스터가 늘어나는 원래 의도대로 (바닐라는 100%)");
        }

        /// <summary>
        /// Raises minEnemiesToSpawn from 0 to 1 when two or fewer days remain, more than 0.3 of the
        /// day has passed, and found scrap is over 80% of quota. With a quota of 1000, finding 850
        /// gives 0.85 and sets 1, while finding 800 gives exactly 0.8 and changes nothing.
        /// </summary>
        static void Prefix(RoundManager __instance)
        {
            try
            {
                TimeOfDay time = TimeOfDay.Instance;
                RoundManager rm = __instance;
                // Only a value of 0 is raised, so a higher minimum set elsewhere is kept. The
                // profitQuota > 0 test also guards the division.
                if (rm.minEnemiesToSpawn == 0 && time != null
                    && time.daysUntilDeadline <= 2 && time.normalizedTimeOfDay > 0.3f
                    && time.profitQuota > 0
                    && rm.valueOfFoundScrapItems / (float)time.profitQuota > 0.8f)
                    rm.minEnemiesToSpawn = 1;
            }
            catch (Exception e) { Ctl.Warn("SpawnCycle quota", e); }
        }
    }

    // EnemySpawnRandom은 몬스터 종류와 환풍구 난수가 함께 씀 → 배치 난수를 분리
    [Absorbed]
    [HarmonyPatch(typeof(RoundManager), "PlotOutEnemiesForNextHour")]
    internal static class SCF_VentPlacementRandom
    {
        static bool Prepare()
        {
            return SCF.On && SCF.Opt("환풍구 배치 난수 분리", true, "환풍구 위치·대기 시간을 몬스터 종류 난수와 분리 (재시작 필요)");
        }

        /// <summary>
        /// For each load of EnemySpawnRandom, this scans forward to the first call on
        /// System.Random. If that call is Next, the load is retargeted to
        /// IndoorEnemySpawnPlacementRandom. If some other Random method comes first, the load is
        /// left alone.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> il = new List<CodeInstruction>(instructions);
            FieldInfo fSource = AccessTools.Field(typeof(RoundManager), "EnemySpawnRandom");
            FieldInfo fDest = AccessTools.Field(typeof(RoundManager), "IndoorEnemySpawnPlacementRandom");
            int replaced = 0;
            for (int i = 0; i < il.Count; i++)
            {
                // The false argument makes this match only value loads of the field, not loads of
                // its address.
                if (!il[i].LoadsField(fSource, false)) continue;
                for (int j = i + 1; j < il.Count; j++)
                {
                    if (il[j].opcode != OpCodes.Callvirt && il[j].opcode != OpCodes.Call) continue;
                    if (il[j].operand is not MethodInfo m || m.DeclaringType != typeof(System.Random)) continue;
                    // The scan ends at the first Random call, so a Next further on is never tied
                    // to an earlier load that fed a different method.
                    if (m.Name != "Next") break;
                    il[i].operand = fDest;
                    replaced++;
                    break;
                }
            }
            // Exactly two replacements are expected. Any other count is only logged, and the list
            // is still returned with whatever was replaced.
            if (replaced != 2)
                Plugin.Log.LogWarning($"controller: SpawnCycle vent placement random replaced {replaced}/2");
            return il;
        }
    }

    // 무리 단위 실내 몬스터를 빈 환풍구 여러 곳에 함께 배정하고, 찬 환풍구는 빈 환풍구로 재배정
    [Absorbed]
    [HarmonyPatch]
    internal static class SCF_VentGroups
    {
        /// <summary>
        /// Harmony may call Prepare more than once for a class that holds several patch targets, so
        /// this flag keeps the skip message to a single log line.
        /// </summary>
        static bool logged;

        static bool Prepare()
        {
            if (!SCF.On || !SCF.Opt("환풍구 무리 스폰", true, "찬 환풍구 재배정 + 무리 단위 실내 몬스터를 여러 환풍구에 함께 배정 (VentSpawnFix)"))
                return false;
            // When a plugin with this GUID is loaded through the chainloader, every vent patch in
            // this class is skipped.
            if (Chainloader.PluginInfos.ContainsKey(Ctl.GuidVentSpawnFix))
            {
                if (!logged)
                {
                    logged = true;
                    Plugin.Log.LogInfo($"controller: VentSpawnFix ({Ctl.GuidVentSpawnFix}) is installed, built-in vent module skipped");
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Uses IndoorEnemySpawnPlacementRandom when it exists, then AnomalyRandom, and falls back
        /// to a new, time-seeded Random that is not shared with any other draw.
        /// </summary>
        static System.Random Rng(RoundManager rm)
        {
            return rm.IndoorEnemySpawnPlacementRandom ?? rm.AnomalyRandom ?? new System.Random();
        }

        // 배정 자리가 찬 환풍구면 빈 환풍구로 재배정, 모두 찼으면 실패
        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.AssignRandomEnemyToVent))]
        [HarmonyPrefix]
        static bool Redirect(RoundManager __instance, ref EnemyVent vent, ref bool __result)
        {
            try
            {
                if (vent == null || !vent.occupied)
                    return true;
                List<EnemyVent> free = __instance.allEnemyVents.Where(v => v != null && !v.occupied).ToList();
                if (free.Count == 0) { __result = false; return false; }
                vent = free[Rng(__instance).Next(0, free.Count)];
            }
            catch (Exception e) { Ctl.Warn("SpawnCycle vent redirect", e); }
            return true;
        }

        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.AssignRandomEnemyToVent))]
        [HarmonyPostfix]
        static void Group(RoundManager __instance, EnemyVent vent, bool __result)
        {
            if (!__result) return;
            try
            {
                RoundManager rm = __instance;
                EnemyType t = vent?.enemyType;
                if (t == null)
                {
                    Plugin.Log.LogWarning("controller: vent assigned without an enemy");
                    return;
                }
                // The index must point at this same type in the level's list. The extra vents copy
                // this index, and it is sent to clients in the RPC.
                if (vent.enemyTypeIndex < 0 || vent.enemyTypeIndex >= rm.currentLevel.Enemies.Count
                    || rm.currentLevel.Enemies[vent.enemyTypeIndex]?.enemyType != t)
                {
                    Plugin.Log.LogWarning($"controller: vent got an invalid enemy index ({vent.enemyTypeIndex}, {t.enemyName})");
                    return;
                }

                int extra = t.spawnInGroupsOf - 1;
                if (extra <= 0) return;

                List<EnemyVent> free = rm.allEnemyVents.Where(v => v != null && !v.occupied).ToList();
                // Truncated to int, the same way RebuildTimes stores spawn times, so all vents of
                // a group line up on one entry value.
                int when = (int)vent.spawnTime;
                // The spawn-time RPC for extra vents is sent only when timeScript.hour is not
                // ahead of the value returned by SCF.CurrentHour.
                bool sync = rm.timeScript.hour - SCF.CurrentHour.Invoke(rm) <= 0;
                bool changed = false;
                // extra-- runs first, so the loop stops at whichever comes first: extras used up,
                // no free vent, MaxCount reached, or not enough power. With currentMaxInsidePower
                // 10, currentEnemyPower 9 and a power-1 type, one extra is placed (1 <= 1), and
                // then 1 <= 0 fails.
                while (extra-- > 0 && free.Count > 0 && t.numberSpawned < t.MaxCount
                    && t.PowerLevel <= rm.currentMaxInsidePower - rm.currentEnemyPower)
                {
                    EnemyVent extraVent = free[Rng(rm).Next(0, free.Count)];
                    // Removing the picked vent keeps two extras from landing on the same vent.
                    free.Remove(extraVent);
                    rm.currentEnemyPower += t.PowerLevel;
                    rm.currentEnemyPowerNoDeaths += t.PowerLevel;
                    extraVent.enemyType = t;
                    extraVent.enemyTypeIndex = vent.enemyTypeIndex;
                    extraVent.occupied = true;
                    extraVent.spawnTime = when;
                    if (sync)
                        extraVent.SyncVentSpawnTimeClientRpc(when, vent.enemyTypeIndex);
                    t.numberSpawned++;
                    rm.enemySpawnTimes.Add(when);
                    changed = true;
                }
                // The extra times were appended at the end, so sorting restores the ascending
                // order of enemySpawnTimes.
                if (changed) rm.enemySpawnTimes.Sort();
            }
            catch (Exception e) { Ctl.Warn("SpawnCycle vent group", e); }
        }

        // enemySpawnTimes를 점유된 환풍구 기준으로 다시 적음 (무리의 추가 환풍구 포함)
        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.PlotOutEnemiesForNextHour))]
        [HarmonyPostfix]
        static void RebuildTimes(RoundManager __instance)
        {
            // Rebuilds the list from every occupied vent, including extra group vents, after the
            // original has planned the hour. The index is reset to 0 only when there is at least
            // one time. An empty list leaves currentEnemySpawnIndex as it was.
            try
            {
                RoundManager rm = __instance;
                if (!rm.IsServer || rm.allEnemyVents == null) return;
                rm.enemySpawnTimes.Clear();
                foreach (EnemyVent v in rm.allEnemyVents)
                    if (v != null && v.occupied)
                        rm.enemySpawnTimes.Add((int)v.spawnTime);
                if (rm.enemySpawnTimes.Count > 0)
                {
                    rm.enemySpawnTimes.Sort();
                    rm.currentEnemySpawnIndex = 0;
                }
            }
            catch (Exception e) { Ctl.Warn("SpawnCycle vent times", e); }
        }
    }

    // 스폰 주기 모듈 공용: 켜짐 여부, 항목별 옵션, 서버 판정, 전력 계산
    internal static class SCF
    {
        public const string Name = "SpawnCycleFixes";

        public static bool On { get { return Ctl.Use(Name, "켜면 몬스터 스폰 주기 버그를 고침 (SpawnCycleFixes 대체, 원본이 있으면 자동으로 꺼짐). 호스트 기준", Ctl.GuidSpawnCycleFixes, Name); } }

        static readonly Dictionary<string, ConfigEntry<bool>> opts = new Dictionary<string, ConfigEntry<bool>>();

        /// <summary>
        /// The first call binds the entry under the module's prefix; later calls only read it.
        /// </summary>
        public static bool Opt(string key, bool def, string desc)
        {
            if (!opts.TryGetValue(key, out ConfigEntry<bool> c)) opts[key] = c = Ctl.Bind(Name + " " + key, def, desc);
            return c.Value;
        }

        public static bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

        // RoundManager's private hour counter and power refund, read by reflection.
        public static readonly AccessTools.FieldRef<RoundManager, int> CurrentHour = AccessTools.FieldRefAccess<RoundManager, int>("currentHour");
        public static readonly MethodInfo Subtract = AccessTools.Method(typeof(EnemyAI), "SubtractFromPowerLevel");

        /// <summary>
        /// True when a nest of the type's nest prefab stands in the level.
        /// </summary>
        public static bool HasNest(RoundManager rm, EnemyType t)
        {
            if (t.nestSpawnPrefab == null) return false;
            string nest = t.nestSpawnPrefab.name;
            return UnityEngine.Object.FindObjectsOfType<Transform>().Any(x => x.parent == null && x.name.StartsWith(nest));
        }

        /// <summary>
        /// Counts the power against the outside or the inside budget, by the type's side.
        /// </summary>
        public static void AddPower(RoundManager rm, EnemyType t, float power)
        {
            if (t.isOutsideEnemy) rm.currentOutsideEnemyPower += power;
            else rm.currentEnemyPower += power;
        }
    }

    // 벙커 거미의 몸과 길찾기 에이전트가 어긋나는 문제 수정
    internal static class SpiderFixMod
    {
        public const string Name = "SpiderPositionFix";

        public static ConfigEntry<bool> JumpMask;
        public static ConfigEntry<bool> IdleAnim;
        public static ConfigEntry<bool> WallAgent;
        public static ConfigEntry<bool> SpeedSync;
        public static ConfigEntry<bool> MeshTarget;
        public static ConfigEntry<bool> ClimbApproach;
        public static ConfigEntry<bool> MeshFacing;
        public static ConfigEntry<bool> FloorCheck;

        /// <summary>
        /// The option text, the GUID and Name all go to Ctl.Use, which decides whether the spider
        /// patches apply.
        /// </summary>
        public static bool On { get { return Ctl.Use("SpiderPositionFix", "켜면 벙커 거미의 몸과 길찾기가 어긋나는 문제를 고침 (SpiderPositionFix 대체, 원본이 있으면 자동으로 꺼짐). 호스트 기준", Ctl.GuidSpiderFix, SpiderFixMod.Name); } }

        static bool inited;
        /// <summary>
        /// Every spider Prepare calls this before reading any .Value, so the entries are bound
        /// first. The inited flag makes later calls do nothing.
        /// </summary>
        public static void Init()
        {
            if (inited) return;
            inited = true;
            WallAgent = Ctl.Bind("SpiderPositionFix 벽 위 에이전트 끄기", true, "거미가 벽에 붙어 있는 동안 길찾기 에이전트를 멈춰 몸과 어긋나지 않게 함");
            SpeedSync = Ctl.Bind("SpiderPositionFix 속도 맞추기", true, "에이전트 속도를 몸 속도에 맞추고, 몸이 2 m 넘게 뒤처지면 잠깐 늦춤");
            MeshTarget = Ctl.Bind("SpiderPositionFix 몸 목표 보정", true, "몸이 따라갈 목표를 에이전트 위치(+벽을 넘지 않는 예측)로 정함");
            ClimbApproach = Ctl.Bind("SpiderPositionFix 벽 오르기 전 이동", true, "벽에 오르기 전 에이전트와 몸이 바닥 지점에 다 도착하게 하고, 8초 끼면 새 지점을 찾음");
            MeshFacing = Ctl.Bind("SpiderPositionFix 몸 방향 보정", true, "몸이 이동 경로 방향을 보게 하고, 점프 링크 위에서는 에이전트에 붙임");
            FloorCheck = Ctl.Bind("SpiderPositionFix 벽 지점 바닥 검사", true, "벽 오르기 바닥 지점이 갈 수 없는 곳이면 근처의 갈 수 있는 바닥으로 바꿈");
            JumpMask = Ctl.Bind("SpiderPositionFix 실내 점프 링크 금지", true, "실내에서 거미가 점프 오프메시 링크를 길로 쓰지 않게 함 (몸이 링크를 못 따라감)");
            IdleAnim = Ctl.Bind("SpiderPositionFix 정지 모션 교정", true, "가만히 있는 거미의 어긋난 정지 모션을 교정된 모션으로 교체 (함께 배포하는 MIT 번들 사용)");
        }

        /// <summary>
        /// State kept per spider by the patches below. Each field starts at its "not yet recorded"
        /// value until the spider is first seen.
        /// </summary>
        public class Data
        {
            public bool disabledByUs;   // 에이전트를 우리가 껐는지 — 그럴 때만 재활성화
            public float slowUntil;     // 감속 유지 시각
            public bool slowed;         // 이번 사이클 감속 여부
            public int origPriority = -1; // 거미 원래 회피 우선 순위 (-1 = 미기록)
            public int outside = -1;    // 마지막으로 areaMask에 적용한 실외 여부 (-1 = 미적용)
            public float climbTimer;     // ClimbApproach 정체 감지용 누적 시간
            public float lastMeshDist = float.MaxValue; // 마지막 확인한 meshContainer→floor 거리
            public int wallFails;        // 연속 벽 찾기 실패
        }
        /// <summary>
        /// ConditionalWeakTable ties each Data to the life of its spider, so the entry goes away
        /// with the spider and needs no removal.
        /// </summary>
        static readonly ConditionalWeakTable<SandSpiderAI, Data> table = new ConditionalWeakTable<SandSpiderAI, Data>();
        public static Data Of(SandSpiderAI s)
        {
            Data d;
            // Creates the Data on first access, so callers never get null.
            if (!table.TryGetValue(s, out d)) { d = new Data(); table.Add(s, d); }
            return d;
        }

        /// <summary>
        /// -2 means the area has not been looked up yet. -1 means the lookup found nothing or
        /// threw, and is then cached so it is never retried.
        /// </summary>
        static int jumpArea = -2;            // -2 = 미조회
        /// <summary>
        /// A single path object reused by FloorOk, so each call overwrites the path from the
        /// previous one.
        /// </summary>
        static readonly NavMeshPath path = new NavMeshPath();

        /// <summary>
        /// Returns the mask bit for the Jump area, or 0 when there is none. An area index of 2
        /// gives 1 &lt;&lt; 2 = 4.
        /// </summary>
        public static int JumpBit
        {
            get
            {
                if (jumpArea == -2)
                    try { jumpArea = NavMesh.GetAreaFromName("Jump"); } catch { jumpArea = -1; }
                return jumpArea < 0 ? 0 : (1 << jumpArea);
            }
        }

        /// <summary>p 근처(0.7 유닛)에 도달 가능한 NavMesh가 있으면 그 지점, 없으면 false.</summary>
        public static bool FloorOk(SandSpiderAI s, Vector3 p, out Vector3 snapped)
        {
            snapped = p;
            // A zero vector counts as "no point". snapped stays equal to p on every early false,
            // but keeps the sampled point when only the path check fails.
            if (p == Vector3.zero) return false;
            NavMeshHit h;
            if (!NavMesh.SamplePosition(p, out h, 0.7f, s.agent.areaMask)) return false;
            snapped = h.position;
            if (!s.agent.CalculatePath(h.position, path)) return false;
            // A path to the point that is only partial also returns false.
            return path.status == NavMeshPathStatus.PathComplete;
        }

        // 정지 모션 — 플러그인 폴더의 spideranimationfixbundle 번들에 든 SpiderIdleFixed
        static AnimationClip idleClip;
        static bool bundleTried;
        /// <summary>
        /// bundleTried is set before loading, so a missing or failed bundle is tried only once.
        /// Later calls return the cached clip, which may be null.
        /// </summary>
        public static AnimationClip IdleClip()
        {
            if (bundleTried) return idleClip;
            bundleTried = true;
            try
            {
                // The bundle is looked for in the same folder as the plugin assembly.
                string dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "";
                string path = Path.Combine(dir, "spideranimationfixbundle");
                if (!File.Exists(path))
                {
                    Plugin.Log.LogInfo("[컨트롤러] SpiderPositionFix: 정지 모션 번들 없음 (모션 교정 생략)");
                    return null;
                }
                AssetBundle b = AssetBundle.LoadFromFile(path);
                idleClip = b != null ? b.LoadAsset<AnimationClip>("Assets/LethalCompany/CustomAnims/SandSpider/SpiderIdleFixed.anim") : null;
                if (idleClip == null)
                    Plugin.Log.LogWarning("[컨트롤러] SpiderPositionFix: 번들에 정지 모션이 없음");
            }
            catch (Exception e) { Ctl.Warn(SpiderFixMod.Name, e); }
            return idleClip;
        }
    }

    // --- 정지 모션 교정 ---
    [Absorbed]
    [HarmonyPatch(typeof(SandSpiderAI), "Start")]
    internal static class SpiderFixStart
    {
        static bool Prepare() { if (!SpiderFixMod.On) return false; SpiderFixMod.Init(); return SpiderFixMod.IdleAnim.Value; }

        /// <summary>
        /// Wraps the spider's current controller in a new override controller and replaces only the
        /// clip named SpiderIdle. This happens once per spider, at Start.
        /// </summary>
        static void Postfix(SandSpiderAI __instance)
        {
            try
            {
                AnimationClip clip = SpiderFixMod.IdleClip();
                if (clip == null) return;
                Animator anim = __instance.creatureAnimator;
                if (anim == null || anim.runtimeAnimatorController == null) return;
                AnimatorOverrideController ov = new AnimatorOverrideController(anim.runtimeAnimatorController);
                ov["SpiderIdle"] = clip;
                anim.runtimeAnimatorController = ov;
            }
            catch (Exception e) { Ctl.Warn(SpiderFixMod.Name, e); }
        }
    }

    // --- 에이전트 제어 ---
    [Absorbed]
    [HarmonyPatch(typeof(SandSpiderAI), "Update")]
    internal static class SpiderFixUpdate
    {
        static bool Prepare() { if (!SpiderFixMod.On) return false; SpiderFixMod.Init(); return SpiderFixMod.WallAgent.Value || SpiderFixMod.SpeedSync.Value || SpiderFixMod.JumpMask.Value; }

        // 전: 벽 위에서 에이전트 끄기 / 떨어지면 우리가 끈 것일 때만 되살리기
        static void Prefix(SandSpiderAI __instance, bool ___onWall)
        {
            try
            {
                SandSpiderAI s = __instance;
                NavMeshAgent a = s.agent;
                if (a == null || !s.IsOwner) return;
                SpiderFixMod.Data d = SpiderFixMod.Of(s);
                // A dead spider's flag is cleared, so the agent is never re-enabled after death.
                if (s.isEnemyDead) { d.disabledByUs = false; return; }
                if (___onWall && a.enabled && SpiderFixMod.WallAgent.Value)
                {
                    // Saved only the first time, so later climbs do not overwrite the original
                    // priority with 99.
                    if (d.origPriority < 0) d.origPriority = a.avoidancePriority;
                    a.avoidancePriority = 99;
                    a.enabled = false;
                    d.disabledByUs = true;
                }
                else if (!___onWall && !a.enabled && d.disabledByUs)
                {
                    a.enabled = true;
                    d.disabledByUs = false;
                    if (d.origPriority >= 0) a.avoidancePriority = d.origPriority;
                }
            }
            catch (Exception e) { Ctl.Warn(SpiderFixMod.Name, e); }
        }

        // 후: 실내 점프 링크 마스크 → 스피드 조정 → 뒤처지면 감속
        [HarmonyPriority(Priority.High)]
        static void Postfix(SandSpiderAI __instance, bool ___onWall, bool ___watchFromDistance)
        {
            try
            {
                SandSpiderAI s = __instance;
                NavMeshAgent a = s.agent;
                if (a == null || !s.IsOwner || s.isEnemyDead) return;
                SpiderFixMod.Data d = SpiderFixMod.Of(s);
                if (SpiderFixMod.JumpMask.Value)
                {
                    int bit = SpiderFixMod.JumpBit;
                    int outside = s.isOutside ? 1 : 0;
                    // The mask is touched only when indoor or outdoor state changes. The starting
                    // value of -1 forces the first update.
                    if (bit != 0 && d.outside != outside)
                    {
                        a.areaMask = outside == 1 ? (a.areaMask | bit) : (a.areaMask & ~bit);
                        d.outside = outside;
                    }
                }
                // With speed tuning skipped, slowed is cleared, so the path postfix never reads an
                // old slowdown.
                if (!SpiderFixMod.SpeedSync.Value || ___watchFromDistance || ___onWall || !a.enabled) { d.slowed = false; return; }

                // In behaviour state 1, with the body within 2 of floorPosition, the speed the
                // game set is left as it is.
                if (s.currentBehaviourStateIndex != 1 || Vector3.Distance(s.meshContainer.position, s.floorPosition) > 2f)
                    a.speed = s.spiderSpeed;
                // With a spiderSpeed of 6, a link gives about 5.22.
                if (a.isOnOffMeshLink) a.speed = s.spiderSpeed / 1.15f; // 점프 링크 위에서는 감속
                // Each frame the agent is more than 2 ahead of the body pushes the slowdown end
                // another 0.3 seconds out.
                if (Vector3.Distance(s.transform.position, s.meshContainer.position) > 2f)
                    d.slowUntil = Time.time + 0.3f;
                d.slowed = Time.time < d.slowUntil;       // 몸이 2 넘게 뒤처지면 0.3초간 감속

                // This overrides the link speed: 6 becomes 2 until the body catches up.
                if (d.slowed) a.speed = s.spiderSpeed / 3f;
            }
            catch (Exception e) { Ctl.Warn(SpiderFixMod.Name, e); }
        }
    }

    // --- 몸 제어 ---
    [Absorbed]
    [HarmonyPatch(typeof(SandSpiderAI), "CalculateMeshMovement")]
    internal static class SpiderFixMesh
    {
        static bool Prepare()
        {
            if (!SpiderFixMod.On) return false;
            SpiderFixMod.Init();
            return SpiderFixMod.ClimbApproach.Value || SpiderFixMod.MeshFacing.Value;
        }

        // 전: 기어오르기 전에 몸과 에이전트를 바닥 지점에 먼저 보냄
        static bool Prefix(SandSpiderAI __instance, bool ___onWall, ref bool ___gotWallPositionInLOS)
        {
            try
            {
                SandSpiderAI s = __instance;
                if (!SpiderFixMod.ClimbApproach.Value || !s.IsOwner || !s.lookingForWallPosition || !___gotWallPositionInLOS
                    || ___onWall || s.agent == null || !s.agent.enabled)
                    return true;
                SpiderFixMod.Data d = SpiderFixMod.Of(s);
                float bodyFloor = Vector3.Distance(s.transform.position, s.floorPosition);
                float meshFloor = Vector3.Distance(s.meshContainer.position, s.floorPosition);
                if (bodyFloor < 1f && meshFloor < 0.7f)   // 에이전트와 몸이 모두 도착하면 통과
                {
                    d.climbTimer = 0f;
                    d.lastMeshDist = float.MaxValue;
                    return true;
                }
                s.SetDestinationToPosition(s.floorPosition);
                // 바닥 도달 정체 감지: meshContainer가 바닥에 가까워지지 않는 시간만 쌓음 (가까워지면 리셋)
                if (meshFloor < d.lastMeshDist - 0.1f) { d.lastMeshDist = meshFloor; d.climbTimer = 0f; }
                else d.climbTimer += Time.deltaTime;
                // After 8 seconds with no real progress, the approach is dropped and the original
                // runs with gotWallPositionInLOS cleared.
                if (d.climbTimer > 8f)
                {
                    d.climbTimer = 0f;
                    d.lastMeshDist = float.MaxValue;
                    ___gotWallPositionInLOS = false;   // 새 벽 지점을 다시 찾게 함
                    Plugin.Log.LogDebug("[컨트롤러] SpiderPositionFix: 벽 오르기 지점에 못 가서 다시 찾음");
                    return true;
                }
                return false; // 도착 전에는 원래 몸 이동 계산 생략
            }
            catch (Exception e) { Ctl.Warn(SpiderFixMod.Name, e); return true; }
        }

        // 후: 몸이 이동 방향을 보게 하고, 오프메시 링크 위에서는 에이전트 쪽으로 끌어당김
        static void Postfix(SandSpiderAI __instance, bool ___onWall, bool ___overrideSpiderLookRotation, ref Quaternion ___meshContainerTargetRotation)
        {
            try
            {
                SandSpiderAI s = __instance;
                NavMeshAgent a = s.agent;
                if (!SpiderFixMod.MeshFacing.Value || !s.IsOwner || ___onWall || a == null || !a.enabled || s.isEnemyDead)
                    return;
                Transform m = s.meshContainer;
                if (a.isOnOffMeshLink)
                {
                    float z = Vector3.Distance(m.position, s.transform.position);
                    m.position = Vector3.Lerp(m.position, s.transform.position, Mathf.Clamp01(z * 2f));
                    // Keeps meshContainerPosition equal to the moved transform, so the game
                    // continues from where the body now is.
                    s.meshContainerPosition = m.position;
                    Vector3 to = a.currentOffMeshLinkData.endPos - m.position;
                    if (to.sqrMagnitude > 0.0001f)
                        ___meshContainerTargetRotation = Quaternion.Lerp(m.rotation, Quaternion.LookRotation(to, Vector3.up), 0.75f);
                    return;
                }
                if (___overrideSpiderLookRotation) return;
                // Faces the next steering point when there is a path, and the velocity otherwise.
                Vector3 look = a.hasPath ? a.steeringTarget - m.position : a.velocity;
                // The small forward bias keeps the look vector from being zero. With zero
                // velocity, its squared length of 0.0004 still passes the 0.0001 test, and the
                // body keeps facing forward.
                look += m.forward * 0.02f;
                if (look.sqrMagnitude > 0.0001f)
                    ___meshContainerTargetRotation = Quaternion.Lerp(m.rotation, Quaternion.LookRotation(look, Vector3.up), 0.75f);
            }
            catch (Exception e) { Ctl.Warn(SpiderFixMod.Name, e); }
        }
    }

    // --- 몸 목표 보정: 에이전트 위치(+벽을 넘지 않는 예측) ---
    [Absorbed]
    [HarmonyPatch(typeof(SandSpiderAI), "CalculateSpiderPathToPosition")]
    internal static class SpiderFixPath
    {
        static bool Prepare() { if (!SpiderFixMod.On) return false; SpiderFixMod.Init(); return SpiderFixMod.MeshTarget.Value; }

        /// <summary>
        /// Sets the body's target to the agent's position. When not slowed and moving faster than
        /// 1, the target is a point ahead instead, cut short at any NavMesh edge the raycast hits.
        /// </summary>
        static void Postfix(SandSpiderAI __instance, bool ___onWall)
        {
            try
            {
                SandSpiderAI s = __instance;
                NavMeshAgent a = s.agent;
                if (!s.IsOwner || ___onWall || a == null || !a.enabled || s.isEnemyDead) return;
                SpiderFixMod.Data d = SpiderFixMod.Of(s);
                Vector3 target = s.transform.position;
                if (!d.slowed && a.velocity.magnitude > 1f)
                {
                    // With a velocity of 4 and an AIIntervalTime of 0.2, the probe lies 4 × 1.25 ×
                    // 0.2 = 1 unit ahead.
                    Vector3 probe = s.transform.position + a.velocity * 1.25f * s.AIIntervalTime;
                    NavMeshHit hit;
                    target = NavMesh.Raycast(s.transform.position, probe, out hit, a.areaMask) ? hit.position : probe;
                }
                s.meshContainerTarget = target;
            }
            catch (Exception e) { Ctl.Warn(SpiderFixMod.Name, e); }
        }
    }
}
