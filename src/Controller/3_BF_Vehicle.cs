/*
 * Patches the cruiser vehicle, the game's cruiser lookups and the ship's cozy lights through
 * Harmony. Each class is applied only when its Prepare returns true. The first VehicleController
 * to wake is stored in BF.Cruiser with its turbo meter renderer. That shared reference drives the
 * wreck handling, the turbo meter hiding and the cached lookup in BF_CacheCruiser, which scans
 * again whenever the stored object is null or destroyed. LateUpdate records the last driver, and
 * the rewritten cargo collection later credits each collected item to that player instead of the
 * original caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using UnityEngine;
using HarmonyLib;
using RENLELIO.Gift;

namespace RENLELIO.Controller
{
    // ================================================================= CAR
    // Cruiser destruction, key animation and cargo collection.
    // Ready-gated: without the reference we touch nothing here.

    [Absorbed, HarmonyPatch(typeof(VehicleController))]
    static class BF_Cruiser
    {
        /// <summary>
        /// Renderer under the first cruiser's turbo meter, cached in Awake; it stays null when that
        /// cruiser has no meter, and the turbo handling below then does nothing.
        /// </summary>
        static Renderer turbo;

        /// <summary>
        /// Harmony calls Prepare before patching, and when it returns false none of this class's
        /// patches are applied.
        /// </summary>
        static bool Prepare() => BF.Ready();

        [HarmonyPostfix, HarmonyPatch("Awake")]
        static void Awake(VehicleController __instance)
        {
            // Only the first instance is kept while BF.Cruiser still refers to a live object.
            // Unity's overloaded null check treats a destroyed cruiser as null, so a later cruiser
            // replaces a destroyed one.
            if (BF.Cruiser != null) return;
            BF.Cruiser = __instance;
            turbo = __instance.turboMeter != null
                ? __instance.turboMeter.GetComponentInChildren<Renderer>() : null;
        }

        // Wrecked cruiser: silence the hood, hide its meters and detach it
        // from the ship; magnet is refused while destroyed.
        [HarmonyPostfix, HarmonyPatch("DestroyCar")]
        static void Destroyed(VehicleController __instance)
        {
            // This postfix runs after the game's own wreck logic, so only the extra hiding and
            // detaching depend on BF.F(BF.CruiserDestroyed).
            if (!BF.F(BF.CruiserDestroyed)) return;
            try
            {
                // The hood and meter changes apply only to the cruiser with vehicleID 0, while the
                // detaching below applies to any id.
                if (__instance.vehicleID == 0)
                {
                    if (__instance.hoodAudio != null) __instance.hoodAudio.mute = true;
                    var h = __instance.healthMeter != null
                        ? __instance.healthMeter.GetComponentInChildren<Renderer>() : null;
                    if (h != null) h.forceRenderingOff = true;
                    // The cached turbo renderer is hidden only when this instance's turboMeter is
                    // that renderer's own GameObject, so a renderer cached from another cruiser is
                    // left alone.
                    if (turbo != null && __instance.turboMeter == turbo.gameObject)
                        turbo.forceRenderingOff = true;
                }
                // Clearing attachedVehicle stops StartOfRound from treating the wreck as the
                // vehicle attached to the ship.
                if (StartOfRound.Instance.attachedVehicle == __instance)
                    StartOfRound.Instance.attachedVehicle = null;
            }
            catch (Exception ex) { BF.Warn("car destroyed", ex); }
        }

        /// <summary>
        /// A prefix that returns false skips the original, so magneting is refused only when the
        /// car is destroyed and BF.F(BF.CruiserDestroyed) holds; in every other case StartMagneting
        /// runs unchanged.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch("StartMagneting")]
        static bool NoMagnetWhenDestroyed(VehicleController __instance)
            => !__instance.carDestroyed || !BF.F(BF.CruiserDestroyed);

        [HarmonyPostfix, HarmonyPatch("Update")]
        static void Update(VehicleController __instance)
        {
            // All four checks must pass on each frame before the key animation runs, and an
            // exception is logged through BF.Warn instead of escaping the game's Update.
            if (!P.KeyInHand(__instance)) return;
            if (__instance.vehicleID != 0) return;
            if (__instance.currentDriver == null) return;
            if (!BF.F(BF.CruiserKeyAnim)) return;
            try { CruiserKey.Animate(__instance); }
            catch (Exception e) { BF.Warn("car key", e); }
        }

        // Remember whoever drove last, so collected cargo is credited to them.
        [HarmonyPostfix, HarmonyPatch("LateUpdate")]
        static void Late(VehicleController __instance)
        {
            // A driver is recorded only while the car is off the ship, and BF.LastDriver keeps its
            // value after that player leaves, so someone who parks and walks away is still
            // credited.
            if (__instance.currentDriver != null
                && BF.LastDriver != __instance.currentDriver
                && !__instance.magnetedToShip)
                BF.LastDriver = __instance.currentDriver;
        }

        // Turbo meter is hidden while the charge is empty or the car is wrecked.
        [HarmonyPostfix, HarmonyPatch("AddTurboBoostOnLocalClient"), HarmonyPatch("UseTurboBoostLocalClient")]
        static void Turbo(VehicleController __instance)
        {
            // This runs after both adding and using turbo, so the meter's visibility is updated
            // whenever the charge changes.
            if (__instance.vehicleID != 0 || turbo == null) return;
            if (__instance.turboMeter != turbo.gameObject) return;
            if (!BF.F(BF.CruiserDestroyed)) return;
            // Example: a charge read as 0 hides the meter and a charge of 1 or more shows it,
            // unless the car is destroyed.
            turbo.forceRenderingOff = P.Turbo(__instance) < 1 || __instance.carDestroyed;
        }

        // OverlapSphere -> Overlap, everywhere in the method.
        [HarmonyTranspiler, HarmonyPatch("CollectItemsInTruck")]
        static IEnumerable<CodeInstruction> Collect(IEnumerable<CodeInstruction> code)
        {
            // This is the four-argument OverlapSphere overload; Overlap has the same parameter
            // list, so the swapped call consumes the same stack.
            var orig = AccessTools.Method(typeof(Physics), nameof(Physics.OverlapSphere),
                new[] { typeof(Vector3), typeof(float), typeof(int), typeof(QueryTriggerInteraction) });
            var sub = AccessTools.Method(typeof(BF_Cruiser), nameof(Overlap));

            // The credit goes to the player who last drove.
            var credit = AccessTools.Method(typeof(PlayerControllerB), nameof(PlayerControllerB.SetItemInElevator));
            // The inner swap replaces the overlap calls and the outer swap then replaces the
            // SetItemInElevator calls, each with int.MaxValue as the last argument.
            return BF.SwapCall(BF.SwapCall(code, orig, sub, "truck overlap", int.MaxValue),
                credit, AccessTools.Method(typeof(BF_Cruiser), nameof(SetInElevator)), "truck credit", int.MaxValue);
        }

        /// <summary>
        /// Returns the same result as the call it replaces, except that trigger colliders are
        /// forced into the query when BF.F(BF.CruiserCollect) holds and BF.Has returns false for
        /// that GUID.
        /// </summary>
        static Collider[] Overlap(Vector3 p, float r, int mask, QueryTriggerInteraction q)
        {
            bool forced = BF.F(BF.CruiserCollect) && !BF.Has("4902.Cruiser_Additions");
            return Physics.OverlapSphere(p, r, mask,
                forced ? QueryTriggerInteraction.Collide : q);
        }

        /// <summary>
        /// The first parameter takes the instance call's receiver, so the player already on the
        /// stack arrives as p. The item is then registered by BF.LastDriver when one is recorded
        /// and BF.F(BF.CruiserCollect) holds, and otherwise by p.
        /// </summary>
        static void SetInElevator(PlayerControllerB p, bool inRoom, bool onElev, GrabbableObject g)
        {
            var owner = BF.LastDriver != null && BF.F(BF.CruiserCollect) ? BF.LastDriver : p;
            owner.SetItemInElevator(inRoom, onElev, g);
        }

        [HarmonyTranspiler, HarmonyPatch("SetCarEffects")]
        static IEnumerable<CodeInstruction> Effects(IEnumerable<CodeInstruction> code)
        {
            // Finds a PlayAudibleNoise call that is followed by an unconditional branch. Right
            // after that call it inserts a call to EffectsOn and a Brtrue to the branch's target,
            // which skips the code in between whenever EffectsOn returns true.
            var list = code.ToList();
            var noise = AccessTools.Method(typeof(RoundManager), nameof(RoundManager.PlayAudibleNoise));
            for (int i = 0; i < list.Count - 1; i++)
            {
                if (!list[i].Calls(noise)) continue;
                // With the fix on, jump to where the next branch leads.
                for (int j = i + 1; j < list.Count; j++)
                {
                    // The first Br or Br_S after the noise call supplies the label; if none
                    // follows, the outer loop moves on to the next noise call.
                    if (list[j].opcode == System.Reflection.Emit.OpCodes.Br
                        || list[j].opcode == System.Reflection.Emit.OpCodes.Br_S)
                    {
                        // The inserted pair leaves the stack as it was, because the call pushes a
                        // bool and Brtrue pops it.
                        list.InsertRange(i + 1, new[]
                        {
                            new CodeInstruction(System.Reflection.Emit.OpCodes.Call,
                                AccessTools.Method(typeof(BF_Cruiser), nameof(EffectsOn))),
                            new CodeInstruction(System.Reflection.Emit.OpCodes.Brtrue, list[j].operand),
                        });
                        // Only the first match is patched.
                        return list;
                    }
                }
            }
            // When nothing matches, a warning is logged and the instructions are returned
            // unchanged, so the game's behaviour is kept.
            Plugin.Log.LogWarning("[ButteryFixes] 크루저 소음 수정 실패 (원래대로)");
            return list;
        }

        /// <summary>
        /// This is evaluated on every pass through the patched code rather than at patch time.
        /// </summary>
        static bool EffectsOn() => BF.F(BF.CruiserNoiseOnce);
    }

    // FindObjectOfType scans on every call. One scan, kept alive.
    [Absorbed, HarmonyPatch]
    static class BF_CacheCruiser
    {
        /// <summary>
        /// Both conditions are checked once, when the class is patched.
        /// </summary>
        static bool Prepare() => BF.Ready() && BF.F(BF.CacheLookups);

        /// <summary>
        /// Each (type, method name) pair is resolved by name, and a pair that does not resolve is
        /// skipped instead of failing the whole class.
        /// </summary>
        static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (var t in new[] {
                (typeof(BushWolfEnemy), "Update"),
                (typeof(CadaverBloomAI), "GetPhysicsParentAtEnemyPosition"),
                (typeof(ClipboardItem), "Update"),
                (typeof(ForestGiantAI), "OnCollideWithPlayer"),
                (typeof(GiantKiwiAI), "AttackIfThreatened"),
                (typeof(GiantKiwiAI), "CheckLOSForCreatures"),
                (typeof(GiantKiwiAI), "IsEggInsideClosedTruck"),
                (typeof(GiantKiwiAI), "NavigateTowardsTargetPlayer"),
                (typeof(Landmine), "SpawnExplosion"),
                (typeof(MouthDogAI), "OnCollideWithPlayer"),
                (typeof(StartOfRound), "SyncShipUnlockablesClientRpc"),
                (typeof(Terminal), "LoadNewNodeIfAffordable") })
            {
                var m = AccessTools.Method(t.Item1, t.Item2);
                if (m != null) yield return m;
            }
        }

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            // Matches only the generic, parameterless FindObjectOfType<VehicleController>. Like
            // that call, Get takes no arguments and returns the cruiser, so swapping the operand
            // keeps the stack intact.
            var find = AccessTools.Method(typeof(UnityEngine.Object), nameof(UnityEngine.Object.FindObjectOfType),
                Type.EmptyTypes, new[] { typeof(VehicleController) });
            var cached = AccessTools.Method(typeof(BF_CacheCruiser), nameof(Get));
            foreach (var inst in code)
            {
                if (inst.Calls(find))
                {
                    // The opcode is set to Call explicitly because Get is static.
                    inst.opcode = System.Reflection.Emit.OpCodes.Call;
                    inst.operand = cached;
                }
                yield return inst;
            }
        }

        /// <summary>
        /// Shares BF.Cruiser with BF_Cruiser.Awake, so a full scan happens only when the stored
        /// cruiser is missing or destroyed. A scan that finds nothing leaves it null, and the next
        /// call scans again.
        /// </summary>
        static VehicleController Get()
        {
            if (BF.Cruiser == null)
                BF.Cruiser = UnityEngine.Object.FindObjectOfType<VehicleController>();
            return BF.Cruiser;
        }
    }

    /// <summary>
    /// Takes over CozyLights.Update during the firing cutscene while the ship's alarm is ringing.
    /// </summary>
    [Absorbed, HarmonyPatch(typeof(CozyLights), "Update")]
    static class BF_CozyLights
    {
        static bool Prepare() => BF.Ready();

        /// <summary>
        /// Returning true runs the game's Update and false skips it; each early check falls through
        /// to the original, and so does any exception.
        /// </summary>
        static bool Prefix(CozyLights __instance)
        {
            try
            {
                var sor = StartOfRound.Instance;
                if (sor == null || !sor.firingPlayersCutsceneRunning)
                    return true;
                if (BF.ShipAnimator == null || !BF.F(BF.CozyLightsFiring))
                    return true;
                if (!BF.ShipAnimator.GetBool("AlarmRinging"))
                    return true;
                // P.CozyOn is assigned to, so it returns a reference. The animator is switched off
                // and the stored state cleared once, and later frames skip this block.
                if (P.CozyOn(__instance))
                {
                    __instance.cozyLightsAnimator.SetBool("on", false);
                    P.CozyOn(__instance) = false;
                }
                // SetAudio still runs on every skipped frame as long as turnOnAudio is set.
                if (__instance.turnOnAudio != null) __instance.SetAudio();
                return false;
            }
            catch (Exception e) { BF.Warn("cozy lights", e); return true; }
        }
    }
}
