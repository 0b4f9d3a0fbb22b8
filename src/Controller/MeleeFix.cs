/*
 * Changes how two melee items and the shotgun handle hits. MeleeHitPatch applies MeleeTranspile to
 * Shovel.HitShovel and KnifeItem.HitKnife. In each, it inserts a FilterHits call right after the
 * hit-list field is stored, routes layer reads that are compared with 8 through SurfaceLayer, and
 * swaps FindObjectOfType<RoundManager>() for Rm. PrepShotgun reorders and trims a shotgun's hit
 * array in place, and EarSeverity chooses the ringing strength. Each helper checks its own config
 * entry, and an entry that is still null counts as enabled.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using RENLELIO.Gift;
using UnityEngine;

namespace RENLELIO.Controller
{
    // 삽·식칼·산탄총 판정 수정 (MeleeFixes 대체). 기능별로 따로 끌 수 있다.
    // 처음 On이 켜질 때 설정 항목을 만든다.
    internal static class MeleeFix
    {
        /// <summary>
        /// Ensures the Terrain lookup and the six config entries are created only the first time On
        /// returns true.
        /// </summary>
        private static bool bound;

        /// <summary>
        /// MeleeHitPatch.Prepare reads this, so the entries are bound when the patches are
        /// prepared.
        /// </summary>
        public static bool On
        {
            get
            {
                bool on = Ctl.Use("근접 무기 수정", "삽·식칼·산탄총 판정 버그 수정 (MeleeFixes 대체)", "butterystancakes.lethalcompany.meleefixes", "MeleeFixes");
                if (on && !bound)
                {
                    bound = true;
                    // "Terrain" 레이어를 찾으면 그 번호를 쓰고, 못 찾으면 기본값 25를 둔다.
                    int t = LayerMask.NameToLayer("Terrain");
                    // NameToLayer returns -1 when no layer has that name, which leaves the default
                    // of 25.
                    if (t >= 0) Terrain = t;
                    Filter = Ctl.Bind("MeleeFixes 대상 정리", true, "삽·식칼: 같은 대상 중복 타격·죽은 몬스터·판정 없는 콜라이더 무시 (헛스윙 튕김/피 효과 방지)");
                    Trees = Ctl.Bind("MeleeFixes 나무 타격", true, "삽·식칼이 나무·지형에 맞으면 튕김 효과와 소리 (v55 이전처럼)");
                    CacheRm = Ctl.Bind("MeleeFixes 타격음 캐시", true, "타격할 때마다 하던 RoundManager 전체 검색을 캐시로 (근접전 끊김 감소)");
                    Unstick = Ctl.Bind("MeleeFixes 삽 멈춤 복구", true, "휘두르던 중 사망·코루틴 끊김으로 안 휘둘러지는 삽 복구");
                    Shotgun = Ctl.Bind("MeleeFixes 산탄총 대상 정리", true, "산탄총: 몬스터당 가장 가까운 지점 한 번만, 죽은·무적 몬스터가 칸을 차지하지 않게");
                    Ears = Ctl.Bind("MeleeFixes 산탄총 이명", true, "바로 옆에서 쏜 산탄총 이명이 약하게 덮어써지던 것 수정");
                }
                return on;
            }
        }
        public static ConfigEntry<bool> Filter, Trees, CacheRm, Unstick, Shotgun, Ears;
        /// <summary>
        /// The maximum number of shotgun targets kept, in both the enabled and the disabled path.
        /// </summary>
        public const int VanillaTargets = 10;
        public static int Terrain = 25;
        /// <summary>
        /// Treats a null entry as enabled, so helpers called before the entries are bound behave as
        /// if switched on.
        /// </summary>
        private static bool Is(ConfigEntry<bool> e) => e == null || e.Value;

        // 이명 강도는 이미 걸린 것과 새 것 중 큰 쪽으로 채운다.
        public static float EarSeverity(float near, float cur) => !Is(Ears) ? near : Mathf.Max(cur, near);
        public static void Warn(string where, Exception e) => Ctl.Warn("MeleeFixes " + where, e);
        /// <summary>
        /// Scratch set that is cleared before and after each call, so it never keeps references
        /// between calls.
        /// </summary>
        private static readonly HashSet<IHittable> seen = new HashSet<IHittable>();

        /// <summary>
        /// Compacts the list in place with a write index, keeping the surviving hits in their
        /// original order. A hit without an IHittable is always kept. Example: for [A, A2, B],
        /// where A and A2 share one IHittable, write ends at 2 and the list becomes [A, B].
        /// </summary>
        public static void FilterHits(List<RaycastHit> hits)
        {
            if (hits == null || !Is(Filter)) return;
            try
            {
                seen.Clear();
                int write = 0;
                for (int i = 0; i < hits.Count; i++)
                {
                    RaycastHit hit = hits[i];
                    Transform tr = hit.transform;
                    bool hit2 = true;
                    if (tr != null && tr.TryGetComponent(out IHittable h))
                    {
                        if (!seen.Add(h))
                        {
                            hit2 = false;   // 같은 대상을 두 번 때려 피 효과가 두 번 나던 것
                        }
                        else if (h is EnemyAICollisionDetect col
                            && ((col.onlyCollideWhenGrounded && !col.alwaysAllowHitting)
                            || (col.mainScript != null && col.mainScript.isEnemyDead)))
                        {
                            hit2 = false;   // 죽었거나 판정이 없는 콜라이더는 무시
                        }
                    }
                    if (hit2) hits[write++] = hit;
                }
                // Cuts off the leftover tail after compaction.
                if (write < hits.Count) hits.RemoveRange(write, hits.Count - write);
            }
            catch (Exception e) { Warn("filter", e); }
            finally { seen.Clear(); }
        }

        public static int SurfaceLayer(GameObject go)
        {
            int layer = go.layer;
            // Example with Terrain at 25: layer 25 becomes 8, so the original comparison with 8
            // succeeds. Every other layer is returned unchanged.
            return layer == Terrain && Is(Trees) ? 8 : layer;   // 지형 레이어를 8번 레이어로 취급
        }

        /// <summary>
        /// Returns the cached instance when CacheRm is on and one exists. Otherwise it does the
        /// full search, just like the unpatched call.
        /// </summary>
        public static RoundManager Rm() => Is(CacheRm) && RoundManager.Instance != null
            ? RoundManager.Instance : UnityEngine.Object.FindObjectOfType<RoundManager>();

        // 타격 목록을 채운 뒤 FilterHits를 넣고, 레이어 8 비교와 RoundManager 검색을 바꾼다.
        // 패치 위치를 못 찾으면 경고로 드러낸다.
        public static IEnumerable<CodeInstruction> MeleeTranspile(IEnumerable<CodeInstruction> code, MethodBase original, string listField)
        {
            List<CodeInstruction> list = new List<CodeInstruction>(code);
            FieldInfo hits = AccessTools.Field(original.DeclaringType, listField);
            MethodInfo layerGet = AccessTools.PropertyGetter(typeof(GameObject), nameof(GameObject.layer));
            bool f1 = false;
            int n1 = 0, n2 = 0;
            for (int i = 0; i < list.Count; i++)
            {
                CodeInstruction ci = list[i];
                // Only the first store to the list field gets the FilterHits call, which loads
                // this and the field. The i += 3 plus the loop's increment move past the three
                // inserted instructions.
                if (!f1 && hits != null && ci.opcode == OpCodes.Stfld && Equals(ci.operand, hits))
                {
                    list.InsertRange(i + 1, new[]
                    {
                        new CodeInstruction(OpCodes.Ldarg_0),
                        new CodeInstruction(OpCodes.Ldfld, hits),
                        new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(MeleeFix), nameof(FilterHits)))
                    });
                    f1 = true;
                    i += 3;
                    continue;
                }
                // This only matches a layer read immediately followed by ldc.i4.8. The static
                // SurfaceLayer takes the GameObject already on the stack, which is why the opcode
                // becomes call.
                if ((ci.opcode == OpCodes.Callvirt || ci.opcode == OpCodes.Call) && Equals(ci.operand, layerGet)
                    && i + 1 < list.Count && list[i + 1].opcode == OpCodes.Ldc_I4_8)
                {
                    ci.opcode = OpCodes.Call;
                    ci.operand = AccessTools.Method(typeof(MeleeFix), nameof(SurfaceLayer));
                    n1++; continue;
                }
                // Both the original and Rm take no arguments and return a RoundManager, so the
                // stack layout stays the same.
                if (ci.opcode == OpCodes.Call && ci.operand is MethodInfo callee && callee.Name == "FindObjectOfType"
                    && callee.IsGenericMethod && callee.GetParameters().Length == 0
                    && callee.GetGenericArguments()[0] == typeof(RoundManager))
                {
                    ci.operand = AccessTools.Method(typeof(MeleeFix), nameof(Rm));
                    n2++;
                }
            }
            // The rewritten list is returned even when a site is missing. The warning shows which
            // of the three counts came up empty.
            if (!f1 || n1 == 0 || n2 == 0)
                Plugin.Log.LogWarning($"[컨트롤러] 근접 무기 수정: {original.DeclaringType.Name}.{original.Name} 일부 패치 위치 못 찾음 (대상정리 {f1}, 나무 {n1}, 캐시 {n2})");
            return list;
        }

        /// <summary>
        /// Accessors for private ShotgunItem fields: PrepShotgun reads and rewrites the hit array
        /// and skips the enemy holding the gun.
        /// </summary>
        private static readonly AccessTools.FieldRef<ShotgunItem, RaycastHit[]> colliders = AccessTools.FieldRefAccess<ShotgunItem, RaycastHit[]>("enemyColliders");
        private static readonly AccessTools.FieldRef<ShotgunItem, EnemyAI> heldByEnemy = AccessTools.FieldRefAccess<ShotgunItem, EnemyAI>("heldByEnemy");

        // 맞은 지점을 거리순으로 정렬하고 적마다 가장 가까운 한 지점만 남긴다.
        // 죽일 수 있는 적을 먼저, 죽지 않는 적을 뒤에 채워 최대 VanillaTargets개로 줄인다.
        public static void PrepShotgun(ShotgunItem gun, Vector3 muzzle, ref int count)
        {
            try
            {
                RaycastHit[] raw = colliders(gun);
                if (raw == null || count <= 0) return;
                // When the feature is off, this only caps the count and leaves the order
                // unchanged.
                if (!Is(Shotgun)) { count = Mathf.Min(count, VanillaTargets); return; }
                // The dist buffer limits how many entries are examined to 64.
                int n = Mathf.Min(count, Mathf.Min(raw.Length, dist.Length));
                for (int i = 0; i < n; i++) dist[i] = raw[i].distance == 0f ? float.MaxValue : (raw[i].point - muzzle).sqrMagnitude;
                for (int i = 1; i < n; i++)   // 삽입 정렬, 거리 0인 칸은 맨 뒤로 간다
                {
                    RaycastHit h = raw[i]; float dk = dist[i]; int j = i - 1;
                    while (j >= 0 && dist[j] > dk) { raw[j + 1] = raw[j]; dist[j + 1] = dist[j]; j--; }
                    raw[j + 1] = h; dist[j + 1] = dk;
                }
                killable.Clear(); immortal.Clear(); seenEnemies.Clear();
                EnemyAI held = heldByEnemy(gun);
                for (int i = 0; i < n; i++)
                {
                    Transform t = raw[i].transform;
                    if (raw[i].distance == 0f || t == null || !t.TryGetComponent(out EnemyAICollisionDetect col)) continue;
                    if (col.onlyCollideWhenGrounded && !col.alwaysAllowHitting) continue;
                    EnemyAI e = col.mainScript;
                    // The enemy holding the gun is skipped. seenEnemies is filled before the
                    // immortal check, so repeat hits on an immortal enemy are dropped too.
                    if (e == null || e == held || !seenEnemies.Add(e)) continue;
                    EnemyType td = e.enemyType;
                    if (td != null && (!td.canDie || td.name == "DocileLocustBees"))
                    {
                        // 죽지 않는 적은 뒤쪽에 두고, 블롭은 그중 맨 앞에 둔다
                        if (e is BlobAI) immortal.Insert(0, raw[i]); else immortal.Add(raw[i]);
                        continue;
                    }
                    if (e.isEnemyDead) continue;   // 죽은 적은 칸을 차지하지 않게
                    killable.Add(raw[i]);
                }
                // Killable targets fill the first slots and immortal ones come after, up to
                // VanillaTargets in total.
                int m = 0;
                for (int i = 0; i < killable.Count && m < VanillaTargets; i++) raw[m++] = killable[i];
                for (int i = 0; i < immortal.Count && m < VanillaTargets; i++) raw[m++] = immortal[i];
                count = m;
            }
            catch (Exception e) { Warn("shotgun", e); }
            finally { killable.Clear(); immortal.Clear(); seenEnemies.Clear(); }
        }

        /// <summary>
        /// Shared scratch lists that are emptied in finally after every call.
        /// </summary>
        private static readonly List<RaycastHit> killable = new List<RaycastHit>(), immortal = new List<RaycastHit>();
        private static readonly HashSet<EnemyAI> seenEnemies = new HashSet<EnemyAI>();
        private static readonly float[] dist = new float[64];
    }

    // 삽과 식칼의 타격 메서드에 같은 트랜스파일러를 건다
    [AbsorbedAttribute]
    [HarmonyPatch]
    internal static class MeleeHitPatch
    {
        /// <summary>
        /// Reading On here also binds the config entries before the transpiler runs.
        /// </summary>
        private static bool Prepare() => MeleeFix.On;
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Shovel), nameof(Shovel.HitShovel));
            yield return AccessTools.Method(typeof(KnifeItem), nameof(KnifeItem.HitKnife));
        }
        /// <summary>
        /// Chooses the hit-list field by the method's declaring type: the shovel list for Shovel,
        /// the knife list otherwise.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code, MethodBase __originalMethod)
        {
            return MeleeFix.MeleeTranspile(code, __originalMethod,
                __originalMethod.DeclaringType == typeof(Shovel) ? "objectsHitByShovelList" : "objectsHitByKnifeList");
        }
    }
}
