/*
 * Rescales the local player's movement, carry weight, stamina and health from summed card values
 * each frame, scales incoming damage, and adds a scrap throw that hurts enemies where it lands.
 * The Update postfix caches base values the first time it runs, so each frame multiplies the
 * unmodified number and the effect does not compound. A throw passes through three patches in
 * order. ThrowInput picks a floor point and calls DiscardHeldObject. ThrowMark's prefix then adds
 * the held item to the shared Thrown set. ItemPatches.Landed removes that entry on OnHitGround and
 * damages enemies within 1.5 units.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace RENLELIO.Gift;

[HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB))]
internal static class PlayerPatches {
    /// <summary>
    /// -1 marks a value as not yet cached. The first Update that passes the owner checks copies the
    /// game's value, and later frames scale that copy, so writing the scaled value back never feeds
    /// into the next frame.
    /// </summary>
    private static float baseSpeed = -1f, baseJump = -1f, baseClimb = -1f;

    [HarmonyPatch("Update"), HarmonyPostfix]
    private static void Update(GameNetcodeStuff.PlayerControllerB __instance) {
        if (!__instance.IsOwner || !__instance.isPlayerControlled || __instance.isPlayerDead) return;

        if (baseSpeed < 0f) baseSpeed = __instance.movementSpeed;
        __instance.movementSpeed = baseSpeed * (1f + Plugin.Sum(c => c.Speed));
        if (baseJump < 0f) baseJump = __instance.jumpForce;
        // The jump multiplier is floored at 0.3, so cards summing to -0.9 give 0.3 rather than
        // 0.1.
        float jm = Mathf.Max(0.3f, 1f + Plugin.Sum(c => c.Jump));
        // 우주선 근처(화물갑판 호이스트)에서는 카드 점프 페널티를 무효화
        var elev = StartOfRound.Instance?.elevatorTransform;
        // Within 12 units of the elevator transform, only a penalty (jm below 1) is lifted to 1;
        // bonuses above 1 are kept.
        if (jm < 1f && elev != null && Vector3.Distance(__instance.transform.position, elev.position) < 12f) jm = 1f;
        __instance.jumpForce = baseJump * jm;

        // 무게 컷 + 보상 카드(벨트·중력·탐욕) — 들고 있는 무게의 페널티를 조정
        float wc = Mathf.Min(0.5f, Plugin.Sum(c => c.WeightCut));
        bool belt = NewCards.On("belt"), grav = NewCards.On("gravity"), greed = NewCards.On("greed");
        // carryWeight is rewritten only when one of these effects is active; otherwise the game's
        // own value stands.
        if (wc > 0f || belt || grav || greed) {
            float sum = 1f; float valW = 0f;
            foreach (var it in __instance.ItemSlots) {
                if (it == null || it.itemProperties == null) continue;
                // Each item adds its weight above 1, clamped to 0..10, on top of a baseline of 1.
                float w = Mathf.Clamp(it.itemProperties.weight - 1f, 0f, 10f);
                if (belt && (it is FlashlightItem || it is WalkieTalkie)) w = 0f;
                if (grav && it.itemProperties.twoHanded) w *= 0.5f;
                // A scrap item worth 250 adds 0.25, and this is added after the weight cut, so the
                // cut never reduces it.
                if (greed && it.itemProperties.isScrap) valW += it.scrapValue / 1000f;
                sum += w;
            }
            // Example: item weights 1.2 and 1.3 give sum 1.5; with wc 0.2, carryWeight is 1 + 0.5
            // × 0.8 = 1.4, plus any greed value.
            __instance.carryWeight = 1f + (sum - 1f) * (1f - wc) + valW;
        }

        if (baseClimb < 0f) baseClimb = __instance.climbSpeed;
        __instance.climbSpeed = baseClimb * Mathf.Max(0.3f, 1f + Plugin.Sum(c => c.Climb));

        float sr = Plugin.Sum(c => c.StaminaRegen);
        // Dividing by sprintTime makes sr a rate in sprint-seconds per second: sr 1 refills one
        // second of sprint each second. A negative sum drains the meter, and the result is clamped
        // to 0..1.
        if (sr != 0f && !__instance.isSprinting)
            __instance.sprintMeter = Mathf.Clamp01(__instance.sprintMeter + sr * Time.deltaTime / __instance.sprintTime);

        if (Plugin.Has(c => c.CalmRegen)) CalmRegen(__instance);
    }

    /// <summary>
    /// Static timers shared by CalmRegen: calmSince is the last time an enemy was seen, nextScan
    /// throttles the scans, and regenAcc gathers frame time into whole health points.
    /// </summary>
    private static float calmSince, nextScan, regenAcc;
    private static void CalmRegen(GameNetcodeStuff.PlayerControllerB p) {
        // Scans at most every 0.5 s. A living enemy within 25 units, with no collider between the
        // camera and a point one unit above the enemy, resets calmSince.
        if (Time.time >= nextScan) {
            nextScan = Time.time + 0.5f;
            var e = p.gameplayCamera.transform.position;
            foreach (var en in RoundManager.Instance.SpawnedEnemies) {
                if (en == null || en.isEnemyDead) continue;
                if (Vector3.Distance(e, en.transform.position) < 25f &&
                    !Physics.Linecast(e, en.transform.position + Vector3.up, StartOfRound.Instance.collidersAndRoomMaskAndDefault)) {
                    calmSince = Time.time;
                    break;
                }
            }
        }
        // During the 8 s wait or at full health the accumulator is cleared, so partial seconds
        // never carry over into healing.
        if (Time.time - calmSince < 8f || p.health >= 100) { regenAcc = 0f; return; }
        regenAcc += Time.deltaTime;
        if (regenAcc >= 1f) {                       // 초당 1
            regenAcc -= 1f;
            p.health = Mathf.Min(100, p.health + 1);
            // Health is set directly here, so the HUD is refreshed by hand and the new value is
            // passed to Net.SendHp.
            HUDManager.Instance.UpdateHealthUI(p.health, false);
            Net.SendHp(p);
        }
    }

    [HarmonyPatch("DamagePlayer"), HarmonyPrefix]
    private static void Damage(GameNetcodeStuff.PlayerControllerB __instance, ref int damageNumber, CauseOfDeath causeOfDeath) {
        if (!__instance.IsOwner) return;
        // Example: DamageTaken 0.2 and EnemyDamage 0.5 on a 20-point hit give m = 1.2 × 1.5 = 1.8,
        // which is 36 damage. Falls use FallDamage instead, floored at 0, and the final damage is
        // never below 1.
        float m = 1f + Plugin.Sum(c => c.DamageTaken);
        if (causeOfDeath != CauseOfDeath.Gravity)
            m *= 1f + Plugin.Sum(c => c.EnemyDamage);
        else
            m *= Mathf.Max(0f, 1f + Plugin.Sum(c => c.FallDamage));
        damageNumber = Mathf.Max(1, Mathf.RoundToInt(damageNumber * m));

        // 질긴 생명력(1회): 이번 피해에서 곧 사망이면 생명력 1에서 멈춤
        if (!Plugin.SecondWindUsed && Plugin.Has(c => c.SecondWind)
            && __instance.health - damageNumber <= 0 && __instance.health > 1) {
            // Health 30 against 40 damage becomes 29 damage and leaves 1 health. The health > 1
            // test keeps this value at 1 or more.
            damageNumber = __instance.health - 1;
            Plugin.SecondWindUsed = true;
        }
    }
}

[HarmonyPatch(typeof(GrabbableObject))]
internal static class ItemPatches {
    /// <summary>
    /// Harmony passes the pre-Update charge to the postfix through __state; -1 means no battery is
    /// inserted.
    /// </summary>
    [HarmonyPatch("Update"), HarmonyPrefix]
    private static void Pre(GrabbableObject __instance, out float __state)
        => __state = __instance.insertedBattery != null ? __instance.insertedBattery.charge : -1f;

    [HarmonyPatch("Update"), HarmonyPostfix]
    private static void Post(GrabbableObject __instance, float __state) {
        if (__state < 0f || __instance.insertedBattery == null || !__instance.IsOwner) return;
        // Only drain applied by Update this frame is scaled. With BatteryDrain 0.5, a drop of 0.01
        // loses another 0.005; with -0.5 it refunds 0.005. Charging (drop ≤ 0) is left alone.
        float drop = __state - __instance.insertedBattery.charge;
        if (drop > 0f)   // 소모된 경우에만 카드 보정량만큼 추가 소모/환급
            __instance.insertedBattery.charge =
                Mathf.Clamp01(__instance.insertedBattery.charge - drop * Plugin.Sum(c => c.BatteryDrain));
    }

    // 던진 아이템이 땅에 닿을 때 주변 적에게 타격 판정.
    // 던지는 순간 표시(ThrowMark) → 착지 시 1회 판정.
    public static readonly System.Collections.Generic.HashSet<GrabbableObject> Thrown = new();

    [HarmonyPatch("OnHitGround"), HarmonyPostfix]
    private static void Landed(GrabbableObject __instance) {
        // Remove both tests and consumes the mark, so each throw hits at most once even if the
        // item lands again.
        if (!Thrown.Remove(__instance) || !__instance.IsOwner) return;          // 던진 적 없으면 패스
        if (!Plugin.Has(c => c.ThrowHit)) return;
        var me = GameNetworkManager.Instance.localPlayerController;
        // Tracks enemies already struck, so an enemy with several colliders inside the sphere
        // takes only one hit.
        var hit = new System.Collections.Generic.HashSet<EnemyAI>();
        foreach (var col in Physics.OverlapSphere(__instance.transform.position, 1.5f,
                                                  LayerMask.GetMask("Enemies"), QueryTriggerInteraction.Collide)) {
            var e = col.GetComponent<EnemyAICollisionDetect>()?.mainScript;
            if (e != null && !e.isEnemyDead && hit.Add(e))
                e.HitEnemyOnLocalClient(1, (e.transform.position - __instance.transform.position).normalized, me, true);
        }
    }
}

// 던지기: 아이템 사용 키로 들고 있는 한손 고철을 조준한 바닥 지점에 던짐
[HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "Update")]
internal static class ThrowInput {
    /// <summary>
    /// The whole body is wrapped in the catch below, so a failure here never reaches the player's
    /// Update.
    /// </summary>
    private static void Postfix(GameNetcodeStuff.PlayerControllerB __instance) {
        try {
            var p = __instance;
            if (!p.IsOwner || !p.isPlayerControlled || p.isPlayerDead) return;
            if (p.inTerminalMenu || p.isTypingChat || p.quickMenuManager.isMenuOpen) return;

            // 투표가 열려 있으면 던지기 비활성
            if (Vote.Offer != null) return;

            if (!Plugin.Has(c => c.ThrowHit)) return;  // 카드 없으면 던지기 비활성
            var held = p.currentlyHeldObjectServer;
            if (held == null || held.itemProperties == null || !held.itemProperties.isScrap) return;
            // 한손 고철만: 양손 고철·삽·칼은 제외
            if (held.itemProperties.twoHanded || held is Shovel || held is KnifeItem) return;
            if (p.isInHangarShipRoom || p.isInElevator || p.isClimbingLadder
                || p.inSpecialInteractAnimation || p.isGrabbingObjectAnimation
                || p.activatingItem || held.isPocketed) return;

            var act = IngamePlayerSettings.Instance.playerInput.actions.FindAction("ActivateItem", false);
            if (act == null || !act.WasPressedThisFrame()) return;  // 아이템 사용 키

            // ① 시야로 레이 → 맞으면 맞은 지점 0.4m 앞, 아니면 12m 앞
            // ② 목표 위 0.5m에서 아래 8m 안의 바닥 지점에 놓는다.
            var cam = p.gameplayCamera.transform;
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            Vector3 target;
            // If the ray hits a wall 5 units ahead, the target moves 0.4 back toward the camera;
            // with no hit, the target is 12 units out along the view.
            if (Physics.Raycast(cam.position, cam.forward, out var sight, 12f, mask, QueryTriggerInteraction.Ignore))
                target = sight.point - cam.forward * 0.4f;
            else
                target = cam.position + cam.forward * 12f;
            // Searches from 0.5 above the target down to 8 units below; with no floor found, the
            // item stays in hand.
            if (!Physics.Raycast(target + Vector3.up * 0.5f, Vector3.down, out var repaired, 8f, mask, QueryTriggerInteraction.Ignore))
                return;  // 바닥 없음(나락/벽면)
            target = repaired.point + Vector3.up * held.itemProperties.verticalOffset;

            // ③ 경로: 시점→착지점 사이 장애물 있으면 투척 취소
            if (Physics.Linecast(cam.position, target + Vector3.up * 0.3f, mask, QueryTriggerInteraction.Ignore))
                return;

            // This call runs ThrowMark's prefix, which marks the item while it is still the held
            // object.
            p.DiscardHeldObject(true, null, target);
        }
        catch { /* 던지기 보조 처리 실패는 게임 update 체인으로 번지지 않음 */ }
    }
}

// 적중 표시: 소유 플레이어가 내려놓거나 던진 아이템을 등록
[HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "DiscardHeldObject")]
internal static class ThrowMark {
    private static void Prefix(GameNetcodeStuff.PlayerControllerB __instance) {
        // 파괴된 오브젝트 정리
        ItemPatches.Thrown.RemoveWhere(g => g == null);
        if (__instance.IsOwner && __instance.currentlyHeldObjectServer != null
            && Plugin.Has(c => c.ThrowHit))
            ItemPatches.Thrown.Add(__instance.currentlyHeldObjectServer);
    }
}
