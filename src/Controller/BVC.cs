/*
 * Holds the cruiser-control settings and reflection handles into VehicleController's private
 * fields and methods. Boolean options are bound lazily the first time Opt reads them, and Flag
 * only reads options that already exist. The three number settings are bound together by
 * BindNumbers, and Turbo clamps the turbo limit. Blocked and Move read the local player's state
 * and the Move input action.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace RENLELIO.Controller
{
    // 크루저 조종 개선 — 설정 항목과 VehicleController 내부 필드·메서드 접근
    static class BVC
    {
        /// <summary>
        /// Prefix shared by every config key in this class.
        /// </summary>
        const string P = "BetterVehicleControls ";

        // 기능별 on/off
        static readonly Dictionary<string, ConfigEntry<bool>> flags = new Dictionary<string, ConfigEntry<bool>>();

        /// <summary>
        /// Each read calls Ctl.Use again with the same key and description.
        /// </summary>
        public static bool On => Ctl.Use(P + "사용", "크루저 조작 개선 전체 (끄면 아래 항목 모두 꺼짐)", "uk.1a3.bettervehiclecontrols", "BetterVehicleControls");

        // 항목을 읽을 때 지연 등록
        public static bool Opt(string name, bool def, string desc)
        {
            // The first call fixes the default and description for that name; later calls with
            // other values only read the existing entry.
            if (!flags.TryGetValue(name, out ConfigEntry<bool> c)) flags[name] = c = Ctl.Bind(P + name, def, desc);
            return c.Value;
        }
        /// <summary>
        /// Returns false for any name that Opt has not bound yet, whatever its default would be.
        /// </summary>
        public static bool Flag(string name) => flags.TryGetValue(name, out ConfigEntry<bool> c) && c.Value;

        /// <summary>
        /// Null until BindNumbers runs.
        /// </summary>
        public static ConfigEntry<int> RecenterSpeed, IgnitionChance, MaxTurbo;

        // 숫자 옵션은 필요할 때만 등록한다.
        public static void BindNumbers()
        {
            // The null checks let BindNumbers be called many times while binding each entry only
            // once.
            if (RecenterSpeed == null)
                RecenterSpeed = Ctl.Bind(
                    P + "핸들 복귀 속도",
                    -1,
                    "핸들이 가운데로 돌아오는 속도 (-1 = 바닐라 조향 속도, 0 = 즉시, 1~20)");

            if (IgnitionChance == null)
                IgnitionChance = Ctl.Bind(
                    P + "시동 확률",
                    0,
                    "시동 성공 확률 % (0 = 바닐라: 실패할수록 확률 증가, 1~100)");

            if (MaxTurbo == null)
                MaxTurbo = Ctl.Bind(
                    P + "터보 최대 개수",
                    5,
                    "모아 둘 수 있는 터보 개수 (바닐라 5, 1~100)");
        }

        /// <summary>
        /// FieldRef delegates read and write private VehicleController fields by name, without
        /// reflection on each access.
        /// </summary>
        public static readonly AccessTools.FieldRef<VehicleController, int> TurboBoosts =
            AccessTools.FieldRefAccess<VehicleController, int>("turboBoosts");
        public static readonly AccessTools.FieldRef<VehicleController, bool> JumpingInCar =
            AccessTools.FieldRefAccess<VehicleController, bool>("jumpingInCar");
        public static readonly AccessTools.FieldRef<VehicleController, bool> KeyInHand =
            AccessTools.FieldRefAccess<VehicleController, bool>("keyIsInDriverHand");
        public static readonly AccessTools.FieldRef<VehicleController, string[]> Tooltips =
            AccessTools.FieldRefAccess<VehicleController, string[]>("carTooltips");
        public static readonly AccessTools.FieldRef<VehicleController, float> WheelAnim =
            AccessTools.FieldRefAccess<VehicleController, float>("steeringWheelAnimFloat");

        /// <summary>
        /// MethodInfo handles for private methods, which can only be called through reflection.
        /// </summary>
        public static readonly System.Reflection.MethodInfo JerkUp =
            AccessTools.Method(typeof(VehicleController), "jerkCarUpward");
        public static readonly System.Reflection.MethodInfo DoTurbo =
            AccessTools.Method(typeof(VehicleController), "DoTurboBoost");
        public static readonly System.Reflection.MethodInfo Notify =
            AccessTools.Method(typeof(HUDManager), "DisplayGlobalNotification");

        /// <summary>
        /// For example, a configured 0 gives 1, 250 gives 100, and 5 is used before BindNumbers has
        /// run.
        /// </summary>
        public static int Turbo => MaxTurbo != null ? Mathf.Clamp(MaxTurbo.Value, 1, 100) : 5;

        // 로컬 플레이어 조종 가능 여부 (채팅·터미널·메뉴 중이면 막힘)
        public static bool Blocked()
        {
            // A missing local player also counts as blocked.
            PlayerControllerB p = GameNetworkManager.Instance?.localPlayerController;
            return p == null || p.isTypingChat || p.inTerminalMenu ||
                   (p.quickMenuManager != null && p.quickMenuManager.isMenuOpen);
        }

        // Move 액션 직접 읽기
        public static Vector2 Move()
        {
            // Passing false makes FindAction return null when no "Move" action exists, which
            // yields a zero vector.
            InputAction m = InputSystem.actions?.FindAction("Move", false);
            return m == null ? Vector2.zero : m.ReadValue<Vector2>();
        }
    }
}
