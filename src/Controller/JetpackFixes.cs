/*
 * Repairs jetpack behaviour through Harmony patches on the jetpack item, the player controller and
 * the tulip snake. Each patch's Prepare reads JetFix.On, and the first true read binds every
 * config entry, so the patches are only installed when the feature is enabled. The patches then
 * check their own entry through JetFix.Is at run time. Two transpilers rewrite IL so that calls
 * land on JetFix's public static trampolines, which take the same stack arguments as the calls
 * they replace. The postfixes and prefixes share the field accessors and speed constants held in
 * JetFix.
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

namespace RENLELIO.Controller;

// JetpackFixes 흡수 — 제트팩 공중 폭발·미끄러짐·충돌 판정·경고음 등.
// 원본 노브 대신 컨트롤러 체크박스/스텝퍼가 배선하며, 사용하는 패치는 ON일 때만 설치한다.
internal static class JetFix
{
    /// <summary>
    /// Guards the one-time binding in On; the entries stay null until the first read of On that
    /// returns true.
    /// </summary>
    private static bool bound;

    /// <summary>
    /// The entries are null until bound; Is treats a null entry as enabled, and Vanilla treats a
    /// null MidAir as not vanilla.
    /// </summary>
    public static ConfigEntry<JetpackMidAir> MidAir;
    public static ConfigEntry<bool> Slide;
    public static ConfigEntry<bool> CrashRay;
    public static ConfigEntry<bool> FastCrash;
    public static ConfigEntry<bool> DeathCause;
    public static ConfigEntry<bool> Input;
    public static ConfigEntry<bool> Snake;
    public static ConfigEntry<bool> ShipDrag;
    public static ConfigEntry<bool> Beeps;
    public static ConfigEntry<bool> Doppler;
    public static ConfigEntry<bool> NoShake;
    public static ConfigEntry<bool> DropForces;

    public static bool On
    {
        get
        {
            // Calls Ctl.Use on every read and binds nothing when it returns false, so a later true
            // read can still bind.
            bool on = Ctl.Use("제트팩 수정", "제트팩 공중 폭발 버그·미끄러짐·경고음 등 수정 (JetpackFixes 대체)",
                "butterystancakes.lethalcompany.jetpackfixes", "JetpackFixes");
            if (on && !bound)
            {
                bound = true;
                MidAir = Ctl.Bind("JetpackFixes 공중 폭발", JetpackMidAir.OnlyTooHigh,
                    "과속(50u/s 초과) 시 폭발: Off=단단한 곳에 부딪힐 때만, OnlyTooHigh=아주 높이서 위로 과속할 때도, Always=과속하면 항상, DontChange=바닐라 그대로");
                Slide = Ctl.Bind("JetpackFixes 미끄러짐 수정", true, "비행 중 발이 물체에 스치면 멈췄다가 힘이 쌓여 튀어나가던 것 수정");
                CrashRay = Ctl.Bind("JetpackFixes 충돌 판정 수정", true, "자기 몸·가방을 장애물로 인식해 공중에서 터지던 버그 수정 (4m·지형/벽만 검사)");
                FastCrash = Ctl.Bind("JetpackFixes 고속 충돌 즉사", true, "과속 상태로 땅·벽에 부딪히면 체력과 관계없이 즉사 (체력 증가 모드 대응)");
                DeathCause = Ctl.Bind("JetpackFixes 사망 원인 표시", true, "제트팩 충돌 사망 원인을 추락 대신 관성(Inertia), 공중 폭발은 폭발(Blast)로");
                Input = Ctl.Bind("JetpackFixes 입력 씹힘 수정", true, "짧게 끊어 누를 때 추진이 안 켜지던 것 수정 (궤도·착륙 중엔 약간의 대기)");
                Snake = Ctl.Bind("JetpackFixes 튤립뱀 공존", true, "튤립뱀에 매달린 채 제트팩을 쓰거나 끌 때 서로 비행을 끊던 것 수정");
                ShipDrag = Ctl.Bind("JetpackFixes 함선 끌림 수정", true, "착륙 중 함선에서 날아오르면 함선에 끌려가던 것 수정");
                Beeps = Ctl.Bind("JetpackFixes 경고음 수정", true, "근접 경고음이 빈 하늘에서 울리거나 지형 근처에서 안 울리던 것 수정");
                Doppler = Ctl.Bind("JetpackFixes 도플러 수정", true, "내(관전 대상) 제트팩 소리가 도플러로 일그러지던 것 수정");
                NoShake = Ctl.Bind("JetpackFixes 끌 때 흔들림 제거", true, "제트팩을 끌 때 화면이 흔들리지 않음");
                DropForces = Ctl.Bind("JetpackFixes 내려놓을 때 힘 초기화", true, "내려놓은 제트팩에 남은 추진력이 다음 사용에 이어지지 않게");
            }
            return on;
        }
    }

    /// <summary>
    /// Returns true for a null entry, so a feature counts as on even if its entry was never bound.
    /// </summary>
    public static bool Is(ConfigEntry<bool> e) { return e == null || e.Value; }
    /// <summary>
    /// Only the DontChange choice counts as vanilla; the speed check, the crash ray and the
    /// fast-crash damage all step aside when it is set.
    /// </summary>
    public static bool Vanilla { get { return MidAir != null && MidAir.Value == JetpackMidAir.DontChange; } }

    public static void Warn(string where, Exception e) { Ctl.Warn("JetpackFixes " + where, e); }

    // --- 패치에서 부르는 보조 (IL에서 call로 들어가는 트램펄린은 공개 static) ---

    private static int crashMask = -1;
    /// <summary>
    /// Computed lazily on first use because layer names resolve only at run time; -1 marks the
    /// value as not computed yet.
    /// </summary>
    public static int CrashMask
    {
        get
        {
            if (crashMask < 0)
            {
                // Starting from 0 means a missing layer just contributes no bit; if no name
                // resolves, the mask stays 0 and is never recomputed, since 0 is not below 0.
                crashMask = 0;
                string[] names = { "Room", "Colliders", "Terrain" };
                foreach (string n in names)
                {
                    int layer = LayerMask.NameToLayer(n);
                    if (layer >= 0)
                    {
                        // Each layer found sets its own bit, so a layer index n adds 1 << n to the
                        // mask.
                        crashMask |= 1 << layer;
                    }
                }
            }
            return crashMask;
        }
    }

    // 미끄러짐: jetpackPower > 10 비교에 들어가는 값을 바꿔, 비행 중에도 바닥 검사를 하게 한다.
    public static float GroundCheckPower(float p) { return Is(Slide) ? (p > 10 ? 0 : 11) : p; }

    // 충돌 판정: 자기 몸이 잡히지 않도록 4m 안의 지형·벽만 검사한다.
    public static bool CrashCast(Vector3 origin, Vector3 dir, out RaycastHit hit, float maxDistance, int mask, QueryTriggerInteraction q)
    {
        // The signature matches the Raycast overload it replaces, so the swapped call consumes the
        // same stack. When active it ignores the caller's distance, mask and trigger mode and uses
        // 4, CrashMask and Ignore; otherwise it forwards every argument unchanged.
        return !Vanilla && Is(CrashRay)
            ? Physics.Raycast(origin, dir, out hit, 4, CrashMask, QueryTriggerInteraction.Ignore)
            : Physics.Raycast(origin, dir, out hit, maxDistance, mask, q);
    }

    // 사망 원인: 제트팩 충돌의 추락 사인을 관성으로 바꾼다.
    public static void CrashKill(PlayerControllerB p, Vector3 vel, bool spawnBody, CauseOfDeath cause, int anim, Vector3 offset, bool overrideDrop)
    {
        // Takes the player as its first parameter because it replaces an instance call on
        // PlayerControllerB. Only Gravity is rewritten, and every other cause passes through.
        if (cause == CauseOfDeath.Gravity && Is(DeathCause)) cause = CauseOfDeath.Inertia;
        p.KillPlayer(vel, spawnBody, cause, anim, offset, overrideDrop);
    }

    // 화면 흔들림: 끌 때만 건너뛰고, 켤 때는 원본과 같다.
    public static void EffectShake(HUDManager hud, ScreenShakeType type, bool enable)
    {
        // The enable flag is the jetpack's on/off argument, which the shake transpiler loads. Only
        // the turn-off shake is suppressed.
        if (!enable && Is(NoShake)) return;
        hud.ShakeCamera(type);
    }

    // 함선 문: 못 찾았으면 2초마다만 다시 찾는다.
    private static HangarShipDoor door;
    /// <summary>
    /// Holds the unscaled time before which a failed lookup is not retried.
    /// </summary>
    private static float doorLookup;

    /// <summary>
    /// Unity's null check is also true for a destroyed door, so a destroyed door triggers a fresh
    /// lookup too. Unscaled time keeps the 2-second spacing independent of the time scale.
    /// </summary>
    public static HangarShipDoor Door
    {
        get
        {
            if (door == null && Time.unscaledTime >= doorLookup)
            {
                doorLookup = Time.unscaledTime + 2;
                door = UnityEngine.Object.FindAnyObjectByType<HangarShipDoor>();
            }
            return door;
        }
    }

    // 살아 있는 튤립뱀이 이 플레이어에게 매달려 날고 있는지.
    public static bool SnakeCarrying(PlayerControllerB p)
    {
        RoundManager round = RoundManager.Instance;
        if (round == null || p == null) return false;
        foreach (EnemyAI e in round.SpawnedEnemies)
        {
            FlowerSnakeEnemy snake = e as FlowerSnakeEnemy;
            // All four conditions must hold; a dead snake, a snake clinging to someone else, or
            // one with flightPower 0 does not count.
            if (snake != null && !snake.isEnemyDead && snake.clingingToPlayer == p && snake.flightPower > 0) return true;
        }
        return false;
    }

    // Snake: 기울기 제한을 풀어 뱀이 매달린 채 제트팩 비행이 끊기지 않게 한다.
    public static void Uncap(PlayerControllerB p)
    {
        // MaxValue falls outside the 0 to 360 range that the Update postfix checks, so an uncapped
        // player is not uncapped again every frame.
        p.maxJetpackAngle = float.MaxValue;
        p.jetpackRandomIntensity = 60;
    }

    /// <summary>
    /// These accessors reach private JetpackItem fields by name and return refs, so the callers can
    /// write through them, for example to zero the forces or to advance noiseInterval in place.
    /// </summary>
    public static readonly AccessTools.FieldRef<JetpackItem, bool> activated = AccessTools.FieldRefAccess<JetpackItem, bool>("jetpackActivated");
    public static readonly AccessTools.FieldRef<JetpackItem, Vector3> forces = AccessTools.FieldRefAccess<JetpackItem, Vector3>("forces");
    public static readonly AccessTools.FieldRef<JetpackItem, float> power = AccessTools.FieldRefAccess<JetpackItem, float>("jetpackPower");
    public static readonly AccessTools.FieldRef<JetpackItem, PlayerControllerB> prevHolder = AccessTools.FieldRefAccess<JetpackItem, PlayerControllerB>("previousPlayerHeldBy");
    public static readonly AccessTools.FieldRef<JetpackItem, float> noiseInterval = AccessTools.FieldRefAccess<JetpackItem, float>("noiseInterval");

    /// <summary>
    /// SpeedLimit is compared against the magnitude of forces and against averageVelocity;
    /// BlastSpeed and TooHigh gate the mid-air blast in SpeedCheck.
    /// </summary>
    public const float SpeedLimit = 50;
    public const float BlastSpeed = 54;
    public const float TooHigh = 110.5f;
}

// ---------- Input/Slide/CrashRay/ShipDrag/FastCrash/DeathCause/Snake/Doppler ----------
[HarmonyPatch(typeof(JetpackItem), "Update")]
[AbsorbedAttribute]
internal static class JetpackUpdatePatch
{
    private static bool Prepare() { return JetFix.On; }

    /// <summary>
    /// Edits the copied instruction list in place. The first two rewrites apply once each, while
    /// every matching KillPlayer call is rewritten.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
    {
        List<CodeInstruction> c = new List<CodeInstruction>(code);
        FieldInfo powerField = AccessTools.Field(typeof(JetpackItem), "jetpackPower");
        MethodInfo kill = AccessTools.Method(typeof(PlayerControllerB), "KillPlayer");
        MethodInfo ray = AccessTools.Method(typeof(Physics), "Raycast", new Type[] { typeof(Vector3), typeof(Vector3), typeof(RaycastHit).MakeByRefType(), typeof(float), typeof(int), typeof(QueryTriggerInteraction) });
        bool slide = false, crashRay = false, deathCause = false;
        // CrashKill takes the player plus six arguments, so the call is only swapped when
        // KillPlayer has exactly six parameters.
        bool killMatches = kill != null && kill.GetParameters().Length == 6;
        for (int i = 0; i < c.Count; i++)
        {
            CodeInstruction ins = c[i];
            // ① jetpackPower > 10 비교 앞에 GroundCheckPower를 끼워 넣는다.
            if (!slide && ins.opcode == OpCodes.Ldfld && Equals(ins.operand, powerField)
                && i + 2 < c.Count && c[i + 1].opcode == OpCodes.Ldc_R4
                && Equals(c[i + 1].operand is float ? (float)c[i + 1].operand : -1f, 10f)
                && (c[i + 2].opcode == OpCodes.Ble_Un || c[i + 2].opcode == OpCodes.Ble_Un_S))
            {
                // Inserted right after the field load, so the float on the stack passes through
                // GroundCheckPower before being compared with 10. With Slide on, a power of 25
                // becomes 0 and takes the branch, while a power of 5 becomes 11 and falls into the
                // block. This reverses which powers run the code guarded by the comparison.
                c.Insert(i + 1, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(JetFix), "GroundCheckPower")));
                slide = true;
                // Skips the inserted call so the loop does not inspect it again.
                i++;
                continue;
            }
            // Only the first call to this exact Raycast overload is replaced; later calls keep the
            // original.
            if (!crashRay && ins.opcode == OpCodes.Call && Equals(ins.operand, ray))
            {
                // ② 충돌 레이캐스트를 CrashCast로 바꾼다. DontChange에서는 바닐라 레이를 그대로 쓴다.
                ins.operand = AccessTools.Method(typeof(JetFix), "CrashCast");
                crashRay = true;
                continue;
            }
            if (killMatches && (ins.opcode == OpCodes.Callvirt || ins.opcode == OpCodes.Call) && Equals(ins.operand, kill))
            {
                // ③ KillPlayer 호출을 CrashKill로 바꿔 사망 원인을 고친다.
                ins.opcode = OpCodes.Call;
                // The opcode is changed to a plain call because the target is static; the instance
                // already on the stack becomes CrashKill's first argument.
                ins.operand = AccessTools.Method(typeof(JetFix), "CrashKill");
                deathCause = true;
                continue;
            }
        }
        // A partial match still returns the edited list, so the rewrites that did succeed stay
        // active.
        if (!slide || !crashRay || !deathCause) Plugin.Log.LogWarning($"controller JetpackFixes: Update 일부 패치 위치 못 찾음 (미끄러짐 {slide}, 충돌 {crashRay}, 사망원인 {deathCause})");
        return c;
    }

    private static void Postfix(JetpackItem __instance)
    {
        try
        {
            // Without a local player there is nothing to adjust, so even the isBeingUsed and
            // Doppler steps are skipped.
            PlayerControllerB lp = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (lp == null) return;
            PlayerControllerB holder = __instance.playerHeldBy;
            // Read once before SpeedCheck, so the isBeingUsed step below uses the state from
            // before any kill.
            bool on = JetFix.activated((__instance));
            if (holder == lp && !holder.isPlayerDead)
            {
                if (JetFix.Is(JetFix.Input))
                {
                    // 입력 씹힘: 궤도에 있거나 함선 문 버튼이 꺼진 동안에만 짧은 대기를 둔다.
                    StartOfRound som = StartOfRound.Instance;
                    HangarShipDoor door = JetFix.Door;
                    // The && operators bind tighter than ||: the cooldown is 0.3 when the ship is
                    // in its ship phase or the door buttons are disabled, and 0 otherwise.
                    __instance.useCooldown = som != null && som.inShipPhase || door != null && !door.buttonsEnabled ? 0.3f : 0;
                }
                if (on && holder.jetpackControls)
                {
                    // The power test mirrors the original's thrust check, so speed kills apply
                    // only while thrust is above 10.
                    if (!JetFix.Vanilla && JetFix.power((__instance)) > 10)
                    {
                        SpeedCheck(__instance, holder);
                    }
                    // Read again because SpeedCheck may have killed the holder, and the null and
                    // dead checks that follow use this fresh value.
                    holder = __instance.playerHeldBy;
                    if (holder != null && !holder.isPlayerDead)
                    {
                        // Applied only while the cap is a real angle from 0 to below 360. The -1
                        // set by the snake patch and the MaxValue set by Uncap both fall outside
                        // that range and are left alone.
                        if (JetFix.Is(JetFix.Snake) && holder.maxJetpackAngle >= 0 && holder.maxJetpackAngle < 360)
                        {
                            JetFix.Uncap(holder);
                        }
                        StartOfRound som = StartOfRound.Instance;
                        // ShipDrag: 몸이 함선 경계 밖으로 날아오르면 함선에서 떼어 낸다.
                        if (JetFix.Is(JetFix.ShipDrag) && som != null && holder.isInElevator && holder.parentedToElevatorLastFrame && som.shipDoorsEnabled
                            && holder.transform.parent == som.elevatorTransform && som.shipBounds != null)
                        {
                            // Tests the jetpack's position, not the player's, against the ship
                            // bounds.
                            if (!som.shipBounds.bounds.Contains(__instance.transform.position))
                            {
                                holder.parentedToElevatorLastFrame = false;
                                holder.isInElevator = false;
                                holder.isInHangarShipRoom = false;
                                // Moves the player under the players container and clears the
                                // three in-ship flags together, so the player is no longer
                                // parented to the moving ship.
                                holder.transform.SetParent(som.playersContainer);
                            }
                        }
                    }
                }
            }
            // Input: isBeingUsed를 실제 작동 상태에 맞춘다.
            if (JetFix.Is(JetFix.Input))
            {
                // Applies to every jetpack, not just the local player's, so the flag follows the
                // activated field each frame.
                __instance.isBeingUsed = on;
            }
            // Doppler: 내가 들었거나 관전 중인 사람의 제트팩 소리는 도플러를 끈다.
            if (JetFix.Is(JetFix.Doppler) && __instance.playerHeldBy != null)
            {
                PlayerControllerB h = __instance.playerHeldBy;
                // The level is 0 for the local holder, or for the holder a dead local player is
                // spectating, and 1 for everyone else. It is written only when it differs from the
                // current value.
                float level = h == lp || (lp.isPlayerDead && lp.spectatedPlayerScript == h) ? 0 : 1;
                if (__instance.jetpackAudio != null && __instance.jetpackAudio.dopplerLevel != level) __instance.jetpackAudio.dopplerLevel = level;
                if (__instance.jetpackBeepsAudio != null && __instance.jetpackBeepsAudio.dopplerLevel != level) __instance.jetpackBeepsAudio.dopplerLevel = level;
            }
        }
        catch (Exception e) { JetFix.Warn("update", e); }
    }
    private static void SpeedCheck(JetpackItem jet, PlayerControllerB p)
    {
        // The speed is the magnitude of the jetpack's forces vector, not of the player's velocity.
        // MidAir is bound here because the patch only exists once On has bound the entries.
        Vector3 f = JetFix.forces((jet));
        float speed = f.magnitude;
        if (speed <= JetFix.SpeedLimit) return;
        JetpackMidAir behaviour = JetFix.MidAir.Value;
        // Example with OnlyTooHigh: forces (0, 60, 0) at y 120 exceed 54, sit above 110.5 and have
        // f.y above 54, so the player is killed. Forces (60, 0, 0) have the same speed but f.y is
        // 0, so they fall through to the ground check. Off never blasts.
        if (speed > JetFix.BlastSpeed &&
            (behaviour == JetpackMidAir.Always || (behaviour == JetpackMidAir.OnlyTooHigh && jet.transform.position.y > JetFix.TooHigh && f.y > JetFix.BlastSpeed)))
        {
            p.KillPlayer(f, true, JetFix.Is(JetFix.DeathCause) ? CauseOfDeath.Blast : CauseOfDeath.Gravity, 0);
            return;
        }
        // A speed between 50 and 54, or any speed over 50 that skipped the blast, kills the player
        // only if the player is grounded.
        if (JetFix.Is(JetFix.FastCrash) && p.thisController.isGrounded)
        {
            p.KillPlayer(f, true, JetFix.Is(JetFix.DeathCause) ? CauseOfDeath.Inertia : CauseOfDeath.Gravity, 0);
        }
    }
}

// ---------- FastCrash/DeathCause: 제트팩 사용 중 낙하 피해의 사인을 관성으로, 과속 충돌은 체력과 관계없이 즉사.
[HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer")]
[AbsorbedAttribute]
internal static class JetpackDamagePatch
{
    private static bool Prepare() { return JetFix.On; }

    /// <summary>
    /// Priority 600 is above Harmony's normal priority, so this prefix runs before normally
    /// prioritised prefixes and they see the adjusted damage and cause.
    /// </summary>
    [HarmonyPriority(600)]
    private static void Prefix(PlayerControllerB __instance, ref int damageNumber, ref CauseOfDeath causeOfDeath, bool fallDamage)
    {
        try
        {
            if (!__instance.jetpackControls && !__instance.disablingJetpackControls) return; // 제트팩 사용자가 아니면 이 체계는 적용하지 않는다.
            if (causeOfDeath == CauseOfDeath.Gravity && fallDamage && JetFix.Is(JetFix.DeathCause))
            {
                causeOfDeath = CauseOfDeath.Inertia;
            }
            if (!JetFix.Vanilla && JetFix.Is(JetFix.FastCrash) && __instance.jetpackControls && fallDamage
                && (causeOfDeath == CauseOfDeath.Gravity || causeOfDeath == CauseOfDeath.Inertia))
            {
                // Only the local player's damage is raised, and only at an averageVelocity of 50
                // or more.
                if (GameNetworkManager.Instance != null && __instance == GameNetworkManager.Instance.localPlayerController && __instance.averageVelocity >= JetFix.SpeedLimit)
                {
                    // The damage is at least the current health. A player with 250 health takes
                    // 250, and one with 80 takes 100.
                    damageNumber = Mathf.Max(100, __instance.health);
                }
            }
        }
        catch (Exception e) { JetFix.Warn("damage", e); }
    }
}

// ---------- Snake: 제트팩을 끌 때 튤립뱀이 매달려 날고 있으면 뱀 비행이 끊기지 않게 조작을 되살린다.
[HarmonyPatch(typeof(JetpackItem), "DeactivateJetpack")]
[AbsorbedAttribute]
internal static class JetpackDeactivatePatch
{
    private static bool Prepare() { return JetFix.On; }

    private static void Postfix(JetpackItem __instance)
    {
        try
        {
            if (!JetFix.Is(JetFix.Snake)) return;
            // The holder comes from the previous-holder field, not from playerHeldBy.
            PlayerControllerB p = JetFix.prevHolder.Invoke(__instance);
            if (p == null || GameNetworkManager.Instance == null || p != GameNetworkManager.Instance.localPlayerController) return;
            if (!p.disablingJetpackControls) return; // 뱀에 매달린 상태가 아니면 원본 그대로.
            if (!JetFix.SnakeCarrying(p)) return; // 실제로 뱀이 들고 날 때만.
            // Clearing this flag keeps the jetpack controls from being disabled while the snake
            // carries the player.
            p.disablingJetpackControls = false;
            // 거의 똑바로 서 있으면 기울기를 60°로 묶고, 아니면 제한을 푼다.
            if (Vector3.Angle(p.jetpackTurnCompass.up, Vector3.up) <= 60)
            {
                // Example: a 45° tilt is capped at 60 with intensity 120, while an 80° tilt is
                // uncapped so that the current tilt is not clamped.
                p.maxJetpackAngle = 60;
                p.jetpackRandomIntensity = 120;
            }
            else
            {
                JetFix.Uncap(p);
            }
        }
        catch (Exception e) { JetFix.Warn("deactivate", e); }
    }
}

// Snake: 작동 중인 제트팩을 가진 채 뱀이 날갯짓을 시작하면 제트팩 조작을 되살린다.
[HarmonyPatch(typeof(FlowerSnakeEnemy), "SetFlappingLocalClient")]
[AbsorbedAttribute]
internal static class JetpackSnakeDropPatch
{
    private static bool Prepare() { return JetFix.On; }

    // 주머니에 넣지 않은 작동 중인 제트팩인지.
    private static bool Active(GrabbableObject g)
    {
        JetpackItem jet = g as JetpackItem;
        // Pocketed jetpacks never count, even if they are still activated.
        return jet != null && !jet.isPocketed && JetFix.activated((jet));
    }

    private static void Postfix(FlowerSnakeEnemy __instance, bool isMainSnake)
    {
        try
        {
            // Only the main snake's call is handled, and only for the local player it clings to.
            if (!isMainSnake || !JetFix.Is(JetFix.Snake)) return;
            PlayerControllerB p = __instance.clingingToPlayer;
            if (p == null || GameNetworkManager.Instance == null || p != GameNetworkManager.Instance.localPlayerController) return;
            if (!p.disablingJetpackControls) return;
            // Checks the dedicated item slot and the held object first, then scans every inventory
            // slot.
            bool flies = Active(p.ItemOnlySlot) || Active(p.currentlyHeldObjectServer);
            if (!flies && p.ItemSlots != null)
            {
                foreach (GrabbableObject g in p.ItemSlots)
                {
                    if (Active(g))
                    {
                        flies = true;
                        break;
                    }
                }
            }
            if (!flies) return; // 작동 중인 제트팩이 없으면 그대로 둔다.
            p.disablingJetpackControls = false;
            // -1 lies outside the 0 to 360 range checked by the Update postfix, so that postfix
            // leaves this value alone instead of uncapping it.
            p.maxJetpackAngle = -1;
            p.jetpackRandomIntensity = 0;
        }
        catch (Exception e) { JetFix.Warn("snake", e); }
    }
}

// ---------- DropForces: 내려놓을 때 남은 추진력을 지운다.
[HarmonyPatch(typeof(JetpackItem), "DiscardItem")]
[AbsorbedAttribute]
internal static class JetpackDiscardPatch
{
    private static bool Prepare() { return JetFix.On; }

    private static void Postfix(JetpackItem __instance)
    {
        try
        {
            // Writes through the field ref, so the jetpack's own forces vector becomes zero.
            if (JetFix.Is(JetFix.DropForces)) JetFix.forces((__instance)) = Vector3.zero;
        }
        catch (Exception e) { JetFix.Warn("discard", e); }
    }
}

// ---------- Beeps: 근접 경고음 — JetpackWarning이 있으면 원본에 맡긴다. 주변 검사는 CheckSphere로 한다.
[HarmonyPatch(typeof(JetpackItem), "SetJetpackAudios")]
[AbsorbedAttribute]
internal static class JetpackBeepPatch
{
    /// <summary>
    /// Read once when patching; if another plugin is registered under that key, this prefix is
    /// never installed.
    /// </summary>
    private static bool Prepare() { return JetFix.On && !Chainloader.PluginInfos.ContainsKey("JetpackWarning"); }

    /// <summary>
    /// Returning false replaces the original method; returning true, used when Beeps is off or an
    /// exception occurs, lets the original run.
    /// </summary>
    private static bool Prefix(JetpackItem __instance)
    {
        if (!JetFix.Is(JetFix.Beeps)) return true; // 경고음 수정을 끄면 원본 구현으로.
        try
        {
            AudioSource beeps = __instance.jetpackBeepsAudio;
            // An inactive or unheld jetpack always silences the beeps and skips the original.
            if (!JetFix.activated((__instance)) || __instance.playerHeldBy == null)
            {
                beeps.Stop();
                return false;
            }
            ref float interval = ref JetFix.noiseInterval((__instance));
            // The interval accumulates frame time through the field ref. Once it reaches 0.5 s it
            // resets to 0 and emits a noise, so at most one noise is emitted per half second.
            if (interval >= 0.5f)
            {
                interval = 0;
                StartOfRound som = StartOfRound.Instance;
                // The boolean argument is true only when the holder is inside the hangar ship room
                // and the hangar doors are closed.
                RoundManager.Instance.PlayAudibleNoise(__instance.transform.position, 25, 0.85f, 0, __instance.playerHeldBy.isInHangarShipRoom && som != null && som.hangarDoorsClosed, 41);
            }
            else
            {
                interval += Time.deltaTime;
            }
            AudioClip clip = null;
            // Low battery, meaning charge below 0.15, takes precedence; the proximity beep only
            // plays when the battery is fine and a collider lies within 6 units.
            if (__instance.insertedBattery != null && __instance.insertedBattery.charge < 0.15f)
            {
                clip = __instance.jetpackLowBatteriesSFX;
            }
            else if (Physics.CheckSphere(__instance.transform.position, 6, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            {
                clip = __instance.jetpackWarningBeepSFX;
            }
            if (clip == null)
            {
                if (beeps.isPlaying) beeps.Stop();
            }
            else
            {
                // Stopping before swapping the clip makes a new clip start from its beginning.
                if (beeps.clip != clip)
                {
                    beeps.Stop();
                    beeps.clip = clip;
                }
                // Play is called only when the source is stopped, so a clip that is already
                // beeping is not restarted every frame.
                if (!beeps.isPlaying) beeps.Play();
            }
            return false;
        }
        catch (Exception e)
        {
            JetFix.Warn("beeps", e);
            // On failure the original SetJetpackAudios runs for that frame.
            return true;
        }
    }
}

// NoShake: JetpackEffect의 ShakeCamera 호출을 EffectShake로 바꾸고, 켜짐 여부(첫 인자)를 함께 넘긴다.
[HarmonyPatch(typeof(JetpackItem), "JetpackEffect")]
[AbsorbedAttribute]
internal static class JetpackShakePatch
{
    private static bool Prepare() { return JetFix.On; }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
    {
        List<CodeInstruction> c = new List<CodeInstruction>(code);
        MethodInfo shake = AccessTools.Method(typeof(HUDManager), "ShakeCamera");
        bool done = false;
        for (int i = 0; i < c.Count; i++)
        {
            // Only the first ShakeCamera call in JetpackEffect is rewritten; the loop breaks after
            // it.
            if ((c[i].opcode == OpCodes.Callvirt || c[i].opcode == OpCodes.Call) && Equals(c[i].operand, shake))
            {
                // The replacement call keeps the original call's labels and exception blocks.
                c[i] = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(JetFix), "EffectShake")).MoveLabelsFrom(c[i]).MoveBlocksFrom(c[i]);
                // Inserted before the call, so the first declared argument of JetpackEffect is
                // pushed after the HUD and shake type and becomes EffectShake's enable parameter.
                c.Insert(i, new CodeInstruction(OpCodes.Ldarg_1));
                done = true;
                break;
            }
        }
        if (!done) Plugin.Log.LogWarning("controller JetpackFixes: 화면 흔들림 위치 못 찾음");
        return c;
    }
}
