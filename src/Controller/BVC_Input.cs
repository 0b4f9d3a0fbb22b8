/*
 * Harmony patches on VehicleController that add dedicated driving keys and driving behaviour for
 * the local driver. The GetVehicleInput postfix overrides the pedals, shifts gears automatically
 * and recenters the steering every input frame. The Update postfix handles one-shot key presses
 * such as boost, jump, gear, lights, horn, wipers and magnet. The two classes share centerPressed
 * and hornHeld, which ActivateControl and DisableControl reset. The other classes patch the
 * ignition chance, auto park, time-of-day headlights and the steering-wheel display, with every
 * feature gated at runtime by its BVC.Flag option.
 */
using HarmonyLib;
using System;

namespace RENLELIO.Controller
{

    [Absorbed]
    [HarmonyPatch] internal static class BVC_Input
    {
        /// <summary>
        /// The center key in Buttons sets centerPressed, and Pedals keeps recentering until
        /// steeringInput reaches 0. hornHeld marks a horn that this code started, so only that horn
        /// is ever switched off here.
        /// </summary>
        static bool centerPressed, hornHeld;
        static bool Prepare()
        {
            // Returning false makes Harmony skip every patch in this class.
            if (!BVC.On) return false; BVC.BindNumbers();
            // The options are joined with non-short-circuit |, so every Opt call always runs and
            // registers its option. && binds looser than |, so VehicleKeys.Ensure runs only when
            // at least one option returned true.
            return BVC.Opt("전용 조작 키", true, "가속/브레이크/전진/후진/부스트를 전용 키로 (기본 W/S 주행, Space 브레이크, B 부스트)")
                | BVC.Opt("자동 변속", true, "전진/후진 키를 누르면 드라이브·후진 기어로 자동 변속")
                | BVC.Opt("자동 핸드브레이크 해제", false, "주차 기어에서 가속하면 자동으로 드라이브/후진")
                | BVC.Opt("핸들 자동 복귀", true, "좌우 키를 떼면 핸들이 가운데로 돌아옴")
                | BVC.Opt("점프 키", true, "부스트를 아끼고 점프만 하는 키 (기본 없음)")
                | BVC.Opt("기어 변경 키", true, "기어 올림/내림 키 (기본 마우스 휠)")
                | BVC.Opt("핸들 중앙 키", true, "누르면 핸들을 가운데로 (기본 없음)")
                | BVC.Opt("전조등 키", true, "전조등 켜기/끄기 키 (기본 L)")
                | BVC.Opt("경적 키", true, "누르는 동안 경적 (기본 H)")
                | BVC.Opt("와이퍼 키", true, "와이퍼 키 (기본 없음)")
                | BVC.Opt("자석 키", true, "함선 근처(20m)에서 함선 자석 켜기/끄기 키 (기본 없음)")
                | BVC.Opt("조작 안내 갱신", true, "운전석 조작 안내에 실제 키를 표시")
                   && VehicleKeys.Ensure();
        }

        [HarmonyPatch(typeof(VehicleController), "ActivateControl"), HarmonyPostfix]
        static void Activate(VehicleController __instance)
        {
            centerPressed = false; hornHeld = false;
            try
            {
                var v = __instance;
                if (BVC.Flag("전용 조작 키") && BVC.DoTurbo != null)
                {
                    // Editor test vehicles read their own PlayerInput actions, and every other
                    // vehicle reads the global InputSystem.actions.
                    var map = v.testingVehicleInEditor && v.input != null ? v.input.actions : UnityEngine.InputSystem.InputSystem.actions;
                    var jump = map?.FindAction("Jump");
                    // Delegate removal matches on target and method, so a new delegate for v and
                    // BVC.DoTurbo unsubscribes the game's Jump-to-turbo handler. The Jump key then
                    // no longer spends boost.
                    if (jump != null) jump.performed -= (Action<UnityEngine.InputSystem.InputAction.CallbackContext>)
                        Delegate.CreateDelegate(typeof(Action<UnityEngine.InputSystem.InputAction.CallbackContext>), v, BVC.DoTurbo);
                }
                if (BVC.Flag("조작 안내 갱신") && BVC.Flag("전용 조작 키") && VehicleKeys.I != null)
                { var k = VehicleKeys.I; BVC.Tooltips(v) = new[] {
                    Ctl.L("전진/후진","Drive/Reverse") + ": [" + k.Show("VehForward") + "]/[" + k.Show("VehBackward") + "]",
                    Ctl.L("브레이크","Brake") + ": [" + k.Show("VehBrake") + "]",
                    Ctl.L("부스트","Boost") + ": [" + k.Show("VehTurbo") + "]" }; }
            }
            catch (Exception e) { Ctl.Warn("vehicle activate", e); }
        }

        [HarmonyPatch(typeof(VehicleController), "DisableControl"), HarmonyPostfix]
        static void Deactivate(VehicleController __instance)
        {
            try { if (hornHeld && __instance.honkingHorn) __instance.SetHonkingLocalClient(false); } catch (Exception e) { Ctl.Warn("vehicle deactivate", e); }
            hornHeld = false; centerPressed = false;
        }

        [HarmonyPatch(typeof(VehicleController), "GetVehicleInput"), HarmonyPostfix]
        static void Pedals(VehicleController __instance)
        {
            var v = __instance;
            // A pending center request is dropped when this client isn't driving, so it does not
            // carry over to a later drive.
            if (!v.localPlayerInControl) { centerPressed = false; return; }
            try
            {
                var k = VehicleKeys.I;
                if (k != null && BVC.Flag("전용 조작 키"))
                {
                    if (BVC.Blocked()) { v.drivePedalPressed = false; v.brakePedalPressed = false; }
                    else
                    {
                        v.brakePedalPressed = k.Down("VehBrake");
                        int want = 0;                                   // 0 안 누름 · 1 앞 · 2 뒤
                        // VehGas takes priority over forward and backward and leaves want at 0, so
                        // it presses the pedal without choosing a direction.
                        if (k.Down("VehGas")) v.drivePedalPressed = true;
                        else if (k.Down("VehForward")) { want = 1; v.drivePedalPressed = true; }
                        else if (k.Down("VehBackward")) { want = 2; v.drivePedalPressed = true; }
                        else v.drivePedalPressed = false;
                        // Auto-release acts only in Park, and auto-shift acts only outside Park
                        // with a direction key held. For example, in Reverse, holding forward
                        // gives want 1, which shifts to Drive. In Park with only auto-shift on,
                        // the gear stays in Park.
                        if (v.drivePedalPressed && ((BVC.Flag("자동 핸드브레이크 해제") && v.gear == CarGearShift.Park)
                            || (BVC.Flag("자동 변속") && v.gear != CarGearShift.Park && want != 0)))
                        {
                            // want 2 selects gear number 2, and anything else, including want 0
                            // from the gas key leaving Park, selects Drive.
                            int g = want == 2 ? 2 : (int)CarGearShift.Drive;
                            // Shifting only on a change avoids a shift-and-sync call on every
                            // input frame.
                            if ((int)v.gear != g) v.ShiftToGearAndSync(g);
                        }
                    }
                }
                // Recentering happens only while there is no left or right steering input.
                if (v.moveInputVector.x == 0)
                {
                    if (BVC.Flag("핸들 자동 복귀") || centerPressed)
                    {
                        // r is clamped to -1..20, and a missing setting counts as -1. Below 0 the
                        // vehicle's own turn speed is used, above 0 the steering moves r units per
                        // second, and 0 snaps to center at once. For example, with r = 10,
                        // steeringInput 3 and deltaTime 0.02, the steering moves 0.2 per frame and
                        // reaches 0 after 15 frames.
                        int r = BVC.RecenterSpeed != null ? UnityEngine.Mathf.Clamp(BVC.RecenterSpeed.Value, -1, 20) : -1;
                        if (r < 0) v.steeringInput = UnityEngine.Mathf.MoveTowards(v.steeringInput, 0, v.steeringWheelTurnSpeed * UnityEngine.Time.deltaTime);
                        else if (r > 0) v.steeringInput = UnityEngine.Mathf.MoveTowards(v.steeringInput, 0, r * UnityEngine.Time.deltaTime);
                        else { v.steeringInput = 0; v.steeringAnimValue = 0; BVC.WheelAnim(v) = 0; }
                        // The flag clears only once the wheel is centered, so a single press keeps
                        // recentering across frames even when auto-return is off.
                        if (v.steeringInput == 0) centerPressed = false;
                    }
                }
            }
            catch (Exception e) { Ctl.Warn("vehicle pedals", e); }
        }

        [HarmonyPatch(typeof(VehicleController), "Update"), HarmonyPostfix]
        static void Buttons(VehicleController __instance)
        {
            var v = __instance; var k = VehicleKeys.I;
            // Key presses are handled only for the local driver, and only once the key set exists.
            if (!v.localPlayerInControl || k == null) return;
            try
            {
                if (BVC.Blocked())
                {
                    // While input is blocked, a horn this code started is released, so it does not
                    // stay on.
                    if (hornHeld) { hornHeld = false; if (v.honkingHorn) v.SetHonkingLocalClient(false); }
                    return;
                }
                if (BVC.Flag("전용 조작 키") && k.Pressed("VehTurbo")) Boost(v);
                if (BVC.Flag("점프 키") && k.Pressed("VehJump")) JumpOnly(v);
                // Gear keys are ignored while the drive pedal is pressed. Shifts stay within gear
                // numbers 1 to 3, so at 3 an up press does nothing and at 1 a down press does
                // nothing.
                if (BVC.Flag("기어 변경 키") && !v.drivePedalPressed)
                {
                    int g = (int)v.gear;
                    if (k.Pressed("VehGearUp") && g < 3) v.ShiftToGearAndSync(g + 1);
                    else if (k.Pressed("VehGearDown") && g > 1) v.ShiftToGearAndSync(g - 1);
                }
                // This only sets a flag, and Pedals does the actual recentering on later frames.
                if (BVC.Flag("핸들 중앙 키") && k.Pressed("VehCenter")) centerPressed = true;
                if (BVC.Flag("전조등 키") && k.Pressed("VehLights")) v.ToggleHeadlightsLocalClient();
                if (BVC.Flag("경적 키"))
                {
                    // Pressing starts the horn and marks it as held. Releasing the key stops the
                    // horn only when hornHeld is set, so a horn started some other way is left
                    // alone.
                    if (k.Pressed("VehHorn") && !v.honkingHorn) { v.SetHonkingLocalClient(true); hornHeld = true; }
                    else if (hornHeld && !k.Down("VehHorn")) { hornHeld = false; if (v.honkingHorn) v.SetHonkingLocalClient(false); }
                }
                // Wipers can return null, and then nothing is triggered.
                if (BVC.Flag("와이퍼 키") && k.Pressed("VehWipers")) Wipers(v)?.TriggerAnimation(GameNetworkManager.Instance.localPlayerController);
                if (BVC.Flag("자석 키") && k.Pressed("VehMagnet")) Magnet(v);
            }
            catch (Exception e) { Ctl.Warn("vehicle buttons", e); }
        }

        // ---- 부스트 · 점프 ----
        static void Boost(VehicleController v)
        {
            // The boost is applied locally with the current move input, then requested from the
            // server.
            if (BVC.JumpingInCar(v) || BVC.KeyInHand(v)) return;
            v.UseTurboBoostLocalClient(BVC.Move());
            v.UseTurboBoostServerRpc();
        }
        /// <summary>부스트를 아끼고 점프만 — 원본 RB/Jump 는 부스트를 먼저 쓰므로 여기서 직접 뜬다.</summary>
        static void JumpOnly(VehicleController v)
        {
            if (BVC.JumpingInCar(v) || BVC.KeyInHand(v)) return;
            // With no boosts left or the ignition off, no jump is possible, so the key falls back
            // to a normal boost.
            if (BVC.TurboBoosts(v) == 0 || !v.ignitionStarted) { Boost(v); return; }   // 점프 불가면 부스트로
            if (v.turboBoostParticle != null && v.turboBoostParticle.isPlaying) return;
            // Only the owner starts the jump. It sets JumpingInCar first, which makes later
            // presses return at the guard above, then runs the JerkUp coroutine with the move
            // vector. The spring sound below plays for non-owners as well.
            if (v.IsOwner && BVC.JerkUp != null) { BVC.JumpingInCar(v) = true; GameNetworkManager.Instance.localPlayerController.playerBodyAnimator.SetTrigger("SA_JumpInCar"); v.StartCoroutine((System.Collections.IEnumerator)BVC.JerkUp.Invoke(v, new object[] { (UnityEngine.Vector3)BVC.Move() })); }
            if (v.springAudio != null && v.jumpInCarSFX != null) v.springAudio.PlayOneShot(v.jumpInCarSFX);
        }

        // ---- 차량 기능 ----
        static VehicleController wipersCar; static AnimatedObjectTrigger wipers;
        /// <summary>
        /// Caches the lookup per vehicle, so the search runs only when the vehicle changes. A null
        /// result is cached as well, so a car without wipers is not searched again.
        /// </summary>
        static AnimatedObjectTrigger Wipers(VehicleController v)
        {
            if (wipersCar != v)
            {
                wipersCar = v;
                // Tries the fixed path first. Otherwise it takes the first child, inactive ones
                // included, whose name contains "wiper" in any letter case.
                var t = v.transform.Find("Meshes/Windwipers/WindwipersAnim");                 // 포드 O 의 와이퍼
                wipers = t != null ? t.GetComponent<AnimatedObjectTrigger>()
                                   : System.Linq.Enumerable.FirstOrDefault(v.GetComponentsInChildren<AnimatedObjectTrigger>(true), a => a.name.IndexOf("wiper", System.StringComparison.OrdinalIgnoreCase) >= 0);
            }
            return wipers;
        }
        static void Magnet(VehicleController v)
        {
            var som = StartOfRound.Instance;
            var ml = som != null ? som.magnetLever : null;
            if (ml == null || som.magnetPoint == null) return;
            // The magnet toggles only within 20 units of the magnet point.
            if (UnityEngine.Vector3.Distance(v.transform.position, som.magnetPoint.position) >= 20) return;
            ml.TriggerAnimation(GameNetworkManager.Instance.localPlayerController);
            // The message reads the lever's boolValue straight after triggering it.
            string msg = ml.boolValue ? Ctl.L("함선 자석 켜짐", "Ship magnet ON") : Ctl.L("함선 자석 꺼짐", "Ship magnet OFF");
            // Errors in the notification are swallowed, so the toggle still counts as done.
            try { BVC.Notify?.Invoke(HUDManager.Instance, new object[] { msg }); } catch { }
        }
    }

    [Absorbed]
    [HarmonyPatch] internal static class BVC_Ignition
    {
        static bool Prepare()
        {
            if (!BVC.On) return false; BVC.BindNumbers();
            // Both options are registered and Prepare always returns true when enabled, so these
            // patches are always applied and each flag is checked at runtime.
            BVC.Opt("자동 핸드브레이크 당김", false, "시동 키를 뽑으면 주차 기어로");
            BVC.Opt("시간대 전조등", true, "크루저가 나타날 때 낮이면 전조등 끄고 밤이면 켬");
            return true;
        }

        /// <summary>설정값이 있으면 그것을 시동 확률로 쓴다.</summary>
        [HarmonyPatch(typeof(VehicleController), "TryIgnition"), HarmonyPrefix]
        static void Chance(ref float ___chanceToStartIgnition)
        {
            // A missing setting or a value of 0 or less leaves the game's own chance untouched.
            // For example, 250 is capped to 101.
            int want = BVC.IgnitionChance?.Value ?? 0;
            if (want > 0) ___chanceToStartIgnition = UnityEngine.Mathf.Min(want, 101);          // >=100 은 무조건 성공
        }

        [HarmonyPatch(typeof(VehicleController), "RemoveKeyFromIgnition"), HarmonyPostfix]
        static void AutoPark(VehicleController __instance)
        {
            // Parks only for the local driver, and only when not already in Park.
            try { if (BVC.Flag("자동 핸드브레이크 당김") && __instance.localPlayerInControl && __instance.gear != CarGearShift.Park) __instance.ShiftToGearAndSync((int)CarGearShift.Park); }
            catch (Exception e) { Ctl.Warn("vehicle park", e); }
        }

        [HarmonyPatch(typeof(VehicleController), "Start"), HarmonyPostfix]
        static void Headlights(VehicleController __instance)
        {
            try
            {
                var v = __instance;
                if (!BVC.Flag("시간대 전조등") || !v.IsOwner || !v.IsSpawned || v.headlightsContainer == null || TimeOfDay.Instance == null) return;
                // A normalizedTimeOfDay of 0.63 or later counts as night. For example, at 0.7 the
                // lights should be on, and they are toggled only if their current state differs.
                bool want = TimeOfDay.Instance.normalizedTimeOfDay >= 0.63f;
                if (v.headlightsContainer.activeSelf != want) v.ToggleHeadlightsLocalClient();
            }
            catch (Exception e) { Ctl.Warn("vehicle headlights", e); }
        }
    }

    /// <summary>핸들이 안 돌아가던 버그 — SetCarEffects 가 로컬은 steeringInput, 원격은 steeringAnimValue 로
    /// 핸들 애니메이션 값을 덮어써서, 애니메이션이 켜지면 핸들 표시와 앞바퀴 표시가 서로 달랐다.</summary>
    [Absorbed]
    [HarmonyPatch(typeof(VehicleController), "SetCarEffects")]
    internal static class BVC_SteeringVisual
    {
        /// <summary>
        /// Returns false when BVC.On is false or the option is off at patch time, and then
        /// SetCarEffects is left unpatched.
        /// </summary>
        static bool Prepare() => BVC.On && BVC.Opt("핸들 표시 동기화", true, "핸들과 앞바퀴 모양이 실제 조향과 어긋나지 않게 (다른 사람이 운전하는 차 포함)");
        static void Prefix(VehicleController __instance, ref float setSteering, ref float ___steeringWheelAnimFloat)
        {
            if (!BVC.Flag("핸들 표시 동기화")) return;
            setSteering = 0;
            if (__instance.IsOwner)
            {
                // 조향 값 ±6 을 핸들 애니메이션 값으로 정규화한다
                ___steeringWheelAnimFloat = UnityEngine.Mathf.Clamp(__instance.steeringInput / 6f, -0.99f, 0.99f);
                return;
            }
            // 원격 플레이어: 네트워크로 받은 조향값을 부드럽게 따라간다
            ___steeringWheelAnimFloat = UnityEngine.Mathf.MoveTowards(___steeringWheelAnimFloat,
                UnityEngine.Mathf.Clamp(__instance.steeringAnimValue / 6f, -0.99f, 0.99f), 2f * UnityEngine.Time.deltaTime);
        }
    }

}
