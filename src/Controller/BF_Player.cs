/*
 * Helpers for player fixes: jump noise from per-client sprint state, helmet lamps from pocketed
 * flashlights, smoke on bodies, and timed coroutines that collect or shake a body or lock the
 * camera. The coroutines poll for up to two real-time seconds and then act, or give up. The patch
 * at the end turns damage-only kill triggers into 25 damage.
 */
using System.Collections;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace RENLELIO.Controller
{
    static class BFPlayer
    {
        /// <summary>
        /// Indexed by actualClientId; ids of 64 or more are not recorded.
        /// </summary>
        static readonly bool[] lastSprinting = new bool[64];

        public static void NoteSprint(PlayerControllerB p, bool sprinting)
        {
            // A large ulong id can wrap to a negative int when cast, so both bounds are checked.
            int c = (int)p.actualClientId;
            if (c >= 0 && c < lastSprinting.Length) lastSprinting[c] = sprinting;
        }

        public static void JumpNoise(PlayerControllerB p)
        {
            bool hangar = p.isInHangarShipRoom && StartOfRound.Instance.hangarDoorsClosed;
            int c = (int)p.actualClientId;
            // The owner reads its own flag; for any other player the recorded value is used, which
            // is false when nothing was recorded or the id is out of range.
            bool sprint = p.IsOwner ? p.isSprinting
                : c >= 0 && c < lastSprinting.Length && lastSprinting[c];
            // Sprinting passes 22 and 0.6 instead of 17 and 0.4.
            RoundManager.Instance.PlayAudibleNoise(p.transform.position, sprint ? 22 : 17, sprint ? 0.6f : 0.4f, 0, hangar, 3322);
        }

        public static void RefreshHelmetLights(PlayerControllerB p, bool forceOff = false)
        {
            if (p?.allHelmetLights == null) return;
            // Each lamp index is matched against a flashlight's flashlightTypeID.
            for (int type = 0; type < p.allHelmetLights.Length; type++)
            {
                bool on = false;
                if (!forceOff)
                {
                    // The item-only slot is checked first, then the regular slots, and the first
                    // lit match ends the search; a null slot never matches.
                    if (LitPocket(p.ItemOnlySlot, type)) on = true;
                    else foreach (GrabbableObject g in p.ItemSlots) if (LitPocket(g, type)) { on = true; break; }
                }
                // The lamp is only written when its state changes, and null lamp entries are
                // skipped.
                if (p.allHelmetLights[type] != null && p.allHelmetLights[type].enabled != on)
                    p.allHelmetLights[type].enabled = on;
            }
        }

        static bool LitPocket(GrabbableObject g, int type) =>
            g is FlashlightItem f && f.flashlightTypeID == type && f.isPocketed && f.isBeingUsed
            && f.insertedBattery != null && f.insertedBattery.charge > 0f;

        public static void Smoke(Transform body)
        {
            // Only a SkinnedMeshRenderer on the body transform itself counts, since the particle
            // shape needs it.
            if (BF.Smoke == null || !body.TryGetComponent<SkinnedMeshRenderer>(out SkinnedMeshRenderer smr)) return;
            // Unity names an instantiated clone after its prefab, so a child with that prefix
            // means smoke is already attached.
            foreach (Transform c in body) if (c.name.StartsWith(BF.Smoke.name)) return;
            GameObject go = Object.Instantiate(BF.Smoke, body);
            go.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
            go.transform.localScale = Vector3.one;
            var ps = go.GetComponent<ParticleSystem>();
            if (ps != null) { var shape = ps.shape; shape.skinnedMeshRenderer = smr; }
        }

        public static IEnumerator AutoCollect(DeadBodyInfo body)
        {
            float t0 = Time.realtimeSinceStartup;
            while (Time.realtimeSinceStartup - t0 <= 2f && body != null && body.grabBodyObject == null) yield return null;
            if (body != null && body.playerScript != null) BF.CollectBody(body);
        }

        public static IEnumerator LightningShake(DeadBodyInfo body)
        {
            // Waits one physics step before reading the body.
            yield return new WaitForFixedUpdate();
            // Gives up unless a strike happened within the last 2 seconds and within 7 units of
            // the death position.
            if (body == null || body.playerScript == null || Time.realtimeSinceStartup - BF.LastStrikeTime > 2f
                || Vector3.Distance(BF.LastStrike, P.DeathPos(body.playerScript)) > 7f) yield break;

            var shake = body.gameObject.AddComponent<ShakeRigidbodies>();
            // Only layer-20 rigidbodies are shaken, excluding names ending in "lower" or starting
            // with "shin".
            shake.rigidBodies = body.GetComponentsInChildren<Rigidbody>()
                .Where(r => r.gameObject.layer == 20 && !r.name.EndsWith("lower") && !r.name.StartsWith("shin")).ToArray();
            shake.shakeTimer = 5f;
            shake.shakeIntensity = 4755f;
        }

        public static IEnumerator LockCameraDuring(InteractTrigger trig)
        {
            if (trig == null) yield break;
            float t0 = Time.realtimeSinceStartup;
            while (P.SpecialAnimPlayer(trig) != BF.Local && Time.realtimeSinceStartup - t0 < 2f) yield return null;
            if (P.SpecialAnimPlayer(trig) != BF.Local) yield break;

            // A counter rather than a flag lets overlapping locks nest, and the guarded decrement
            // never goes below zero.
            BF.CameraLocks++;
            yield return new WaitForSeconds(trig.animationWaitTime);
            if (BF.CameraLocks > 0) BF.CameraLocks--;
        }
    }

    [AbsorbedAttribute]
    [HarmonyPatch(typeof(KillLocalPlayer), nameof(KillLocalPlayer.KillPlayer))]
    static class BF_KillTrigger
    {
        static bool Prepare() => BF.Ready();

        static bool Prefix(KillLocalPlayer __instance, PlayerControllerB playerWhoTriggered)
        {
            // Kill triggers, a missing player and a disabled option all run the original
            // unchanged.
            if (!__instance.justDamage || playerWhoTriggered == null || !BF.F("DeathCauses")) return true;
            // Returning false here skips the original, so there is neither a kill nor any damage.
            if (__instance.disallowKillingInShip && playerWhoTriggered.isInHangarShipRoom) return false;
            playerWhoTriggered.DamagePlayer(25, true, true, __instance.causeOfDeath);
            return false;
        }
    }
}
