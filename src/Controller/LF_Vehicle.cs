/*
 * Harmony patches on the vehicle controller, each gated by an LF config entry and loaded only when
 * LF.Prep() allows. A prefix can block a passenger seating call that has no player. Another prefix
 * drives the steering wheel animation from a steering value kept per vehicle instance in a shared
 * dictionary. A postfix on taking control starts a coroutine that, one second later, lifts the
 * local player out of the driver seat if control went elsewhere. Exceptions are logged through
 * Ctl.Warn rather than thrown into the game's methods.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using RENLELIO.Gift;
using UnityEngine;

namespace RENLELIO.Controller
{
    // 차량(CJ-Cruiser) — 원본 ModSync.Cruiser 패치와 동일한 로직.
    [Absorbed]
    [HarmonyPatch]
    internal static class LF_Vehicle
    {
        /// <summary>
        /// When this returns false, Harmony applies none of the patches in this class.
        /// </summary>
        static bool Prepare() => LF.Prep();

        // (핸들 미러용 인스턴스별 조향값 — 원본 ModSync.drivingDictionary 그대로)
        static readonly Dictionary<int, float> mirror = new Dictionary<int, float>();

        // 원본: SetPassengerInCar — 운전자 없으면 동승원이 들어오지 못함
        [HarmonyPrefix]
        [HarmonyPatch(typeof(VehicleController), "SetPassengerInCar")]
        static bool Passenger(PlayerControllerB player) => player != null || !LF.CarPassenger.Value;

        // 원본: SetCarEffects — 핸들 조향값 공유(미러 포함)
        [HarmonyPrefix]
        [HarmonyPatch(typeof(VehicleController), "SetCarEffects")]
        static void Wheel(VehicleController __instance, ref float setSteering, ref float ___steeringWheelAnimFloat)
        {
            if (!LF.CarWheel.Value) return;
            // Returning early here leaves setSteering untouched, so the patched method handles it
            // unchanged.
            if (BVC.On && BVC.Flag("핸들 표시 동기화")) return; // 우리 쪽에 전용 패치 있음(최신값·bugfix)
            try
            {
                int id = __instance.GetInstanceID();
                float steer;
                // The owning local driver uses live input. Every other client integrates the
                // received setSteering rate over the frame and clamps the result to ±3. For
                // example, a stored 1, setSteering 1, turn speed 4 and deltaTime 0.25 give 2.
                if (__instance.localPlayerInControl && __instance.IsOwner)
                {
                    steer = __instance.steeringInput;
                }
                else
                {
                    mirror.TryGetValue(id, out steer);
                    steer = Mathf.Clamp(steer + setSteering * __instance.steeringWheelTurnSpeed * Time.deltaTime, -3f, 3f);
                }
                mirror[id] = steer;
                // Dividing by 6 maps the ±3 steering range onto ±0.5 of the animation float, so a
                // full lock of 3 shows as 0.5.
                ___steeringWheelAnimFloat = Mathf.Clamp(steer / 6f, -0.99f, 0.99f);
                // Zeroed before the patched method runs, so that method receives no steering delta
                // from this call.
                setSteering = 0f;
            }
            catch (Exception e) { Ctl.Warn("LethalFixes car wheel", e); }
        }

        // 원본(우리는 후열·크래시 방어 강화판): 같은 좌석 껴안고 있으면 자동 이탈
        [HarmonyPostfix]
        [HarmonyPatch(typeof(VehicleController), "TakeControlOfVehicle")]
        static void Seat(VehicleController __instance)
        {
            try
            {
                if (!LF.CarSeat.Value) return;
                // If this client already controls the vehicle, there is no seat conflict to
                // resolve.
                if (__instance.localPlayerInControl) return;
                __instance.StartCoroutine(Unstick(__instance));
            }
            catch (Exception e) { Ctl.Warn("LethalFixes car seat", e); }
        }

        static IEnumerator Unstick(VehicleController car)
        {
            yield return new WaitForSeconds(1f);
            // The car may have been destroyed during the wait, or control may have reached this
            // client after all. Either case ends the coroutine.
            if (car == null || car.localPlayerInControl) yield break;
            var p = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // The player is pulled out only if still locked in the driver seat's trigger
            // animation. A player in any other seat is left alone.
            if (p != null && car.driverSeatTrigger != null && p.currentTriggerInAnimationWith == car.driverSeatTrigger)
            {
                p.CancelSpecialTriggerAnimations();
                Plugin.Log.LogInfo("LethalFixes: 운전석 동시 탑승 → 좌석에서 내림");
            }
        }
    }
}
