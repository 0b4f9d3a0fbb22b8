/*
 * Gives the mod typed access to private game fields and methods, keeps a per-round tally of scrap
 * value, places the vehicle key at the driver's hand and restores the arm pose, and clears session
 * state on disconnect. The reflection handles in P are built once, when that class is first used.
 * A failed lookup leaves its handle null, so callers test for null before use, as Scrap does with
 * the gift value. Scrap and CruiserKey keep static dictionaries that last across rounds until
 * their Reset methods are called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using RENLELIO.Gift;
using Unity.Netcode;
using Unity.Netcode.Components;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Video;

namespace RENLELIO.Controller {
    // Exposes private game fields and methods through reflection.
    internal static class P {
        /// <summary>
        /// Wraps FieldRefAccess, which throws when the field cannot be found or has the wrong type.
        /// The exception is logged with the type and field name and null is returned, so one
        /// missing field does not stop the static initializer from building the other handles.
        /// </summary>
        private static AccessTools.FieldRef<TC, TF> R<TC, TF>(string n) {
            try { return AccessTools.FieldRefAccess<TC, TF>(n); }
            catch (Exception e) { Plugin.Log.LogWarning($"[ButteryFixes] 필드 {typeof(TC).Name}.{n} 없음: {e.Message}"); return null; }
        }

        /// <summary>
        /// Each handle is a delegate that takes an instance and returns a ref to its field, so it
        /// can read and write. For example, P.SprayTank(item) = 1f assigns the field directly. Any
        /// handle is null if its lookup failed.
        /// </summary>
        public static readonly AccessTools.FieldRef<SprayPaintItem, float> SprayInterval = R<SprayPaintItem, float>("sprayInterval");
        public static readonly AccessTools.FieldRef<SprayPaintItem, float> SprayTank = R<SprayPaintItem, float>("sprayCanTank");
        public static readonly AccessTools.FieldRef<SprayPaintItem, DecalProjector> SprayDecal = R<SprayPaintItem, DecalProjector>("delayedSprayPaintDecal");
        public static readonly AccessTools.FieldRef<SprayPaintItem, int> SprayMat = R<SprayPaintItem, int>("sprayCanMatsIndex");
        public static readonly AccessTools.FieldRef<SprayPaintItem, int> SprayMask = R<SprayPaintItem, int>("sprayPaintMask");
        public static readonly AccessTools.FieldRef<SprayPaintItem, int> SprayDelay = R<SprayPaintItem, int>("addSprayPaintWithFrameDelay");
        public static readonly AccessTools.FieldRef<SprayPaintItem, bool> Spraying = R<SprayPaintItem, bool>("isSpraying");
        public static readonly AccessTools.FieldRef<MicrowaveItem, Coroutine> MicroDelay = R<MicrowaveItem, Coroutine>("microwaveOnDelay");
        public static readonly AccessTools.FieldRef<StunGrenadeItem, int> GrenadeMask = R<StunGrenadeItem, int>("stunGrenadeMask");
        public static readonly AccessTools.FieldRef<Turret, RaycastHit> TurretHit = R<Turret, RaycastHit>("hit");
        public static readonly AccessTools.FieldRef<MoveToExitSpecialAnimation, bool> ChairListening = R<MoveToExitSpecialAnimation, bool>("listeningForInput");
        public static readonly AccessTools.FieldRef<MoveToExitSpecialAnimation, float> ChairTime = R<MoveToExitSpecialAnimation, float>("timeSinceAnimationStarted");
        public static readonly AccessTools.FieldRef<StartMatchLever, bool> LeverSent = R<StartMatchLever, bool>("clientSentRPC");
        public static readonly AccessTools.FieldRef<JetpackItem, PlayerControllerB> JetpackPrev = R<JetpackItem, PlayerControllerB>("previousPlayerHeldBy");
        public static readonly AccessTools.FieldRef<FlashlightItem, PlayerControllerB> FlashPrev = R<FlashlightItem, PlayerControllerB>("previousPlayerHeldBy");
        public static readonly AccessTools.FieldRef<GiftBoxItem, int> GiftValue = R<GiftBoxItem, int>("objectInPresentValue");
        public static readonly AccessTools.FieldRef<GiftBoxItem, bool> GiftUsed = R<GiftBoxItem, bool>("hasUsedGift");
        public static readonly AccessTools.FieldRef<GiftBoxItem, bool> GiftLoaded = R<GiftBoxItem, bool>("loadedItemFromSave");
        public static readonly AccessTools.FieldRef<ExtensionLadderItem, bool> LadderOn = R<ExtensionLadderItem, bool>("ladderActivated");
        public static readonly AccessTools.FieldRef<RandomFlyParticle, ParticleSystem> Flies = R<RandomFlyParticle, ParticleSystem>("flyParticle");
        public static readonly AccessTools.FieldRef<MoldSpreadManager, int> MoldSpores = R<MoldSpreadManager, int>("mostSurroundingSpores");
        public static readonly AccessTools.FieldRef<MoldSpreadManager, Vector3> MoldAggro = R<MoldSpreadManager, Vector3>("aggressivePosition");
        public static readonly AccessTools.FieldRef<MoldSpreadManager, Vector3> MoldHidden = R<MoldSpreadManager, Vector3>("mostHiddenPosition");
        public static readonly AccessTools.FieldRef<InteractTrigger, bool> Triggered = R<InteractTrigger, bool>("hasTriggered");
        public static readonly AccessTools.FieldRef<LoopShapeKey, float> HeartFear = R<LoopShapeKey, float>("fearMultiplier");
        public static readonly AccessTools.FieldRef<LoopShapeKey, SkinnedMeshRenderer> HeartMesh = R<LoopShapeKey, SkinnedMeshRenderer>("skinnedMeshRenderer");
        public static readonly AccessTools.FieldRef<CozyLights, bool> CozyOn = R<CozyLights, bool>("cozyLightsOn");
        public static readonly AccessTools.FieldRef<VehicleController, int> Turbo = R<VehicleController, int>("turboBoosts");
        public static readonly AccessTools.FieldRef<VehicleController, bool> KeyInHand = R<VehicleController, bool>("keyIsInDriverHand");
        public static readonly AccessTools.FieldRef<CadaverGrowthAI, float> InfectInterval = R<CadaverGrowthAI, float>("infectInterval");
        public static readonly AccessTools.FieldRef<CadaverGrowthAI, float> Immunity = R<CadaverGrowthAI, float>("localPlayerImmunityTimer");
        public static readonly AccessTools.FieldRef<HUDManager, float> PingScan = R<HUDManager, float>("playerPingingScan");
        public static readonly AccessTools.FieldRef<DepositItemsDesk, System.Random> DeskRandom = R<DepositItemsDesk, System.Random>("CompanyLevelRandom");
        public static readonly AccessTools.FieldRef<BushWolfEnemy, bool> FoxKilling = R<BushWolfEnemy, bool>("inKillAnimation");
        public static readonly AccessTools.FieldRef<GiantKiwiAI, bool> EggsSpawned = R<GiantKiwiAI, bool>("hasSpawnedEggs");
        public static readonly AccessTools.FieldRef<RedLocustBees, bool> HiveSpawned = R<RedLocustBees, bool>("hasSpawnedHive");
        public static readonly AccessTools.FieldRef<NutcrackerEnemyAI, float> NutSinceSeen = R<NutcrackerEnemyAI, float>("timeSinceSeeingTarget");
        public static readonly AccessTools.FieldRef<NutcrackerEnemyAI, bool> NutAiming = R<NutcrackerEnemyAI, bool>("aimingGun");
        public static readonly AccessTools.FieldRef<NutcrackerEnemyAI, bool> NutReloading = R<NutcrackerEnemyAI, bool>("reloadingGun");
        public static readonly AccessTools.FieldRef<NutcrackerEnemyAI, bool> NutLeader = R<NutcrackerEnemyAI, bool>("isLeaderScript");
        public static readonly AccessTools.FieldRef<DressGirlAI, int> GirlSeen = R<DressGirlAI, int>("timesSeenByPlayer");
        public static readonly AccessTools.FieldRef<MouthDogAI, float> DogSinceHit = R<MouthDogAI, float>("timeSinceHittingOtherEnemy");
        public static readonly AccessTools.FieldRef<TimeOfDay, bool> FloodNav = R<TimeOfDay, bool>("placedFloodNavMesh");
        public static readonly AccessTools.FieldRef<StormyWeather, GrabbableObject> StormTarget = R<StormyWeather, GrabbableObject>("targetingMetalObject");
        public static readonly AccessTools.FieldRef<StormyWeather, float> StormInterval = R<StormyWeather, float>("getObjectToTargetInterval");
        public static readonly AccessTools.FieldRef<StormyWeather, bool> StormWarned = R<StormyWeather, bool>("hasShownStrikeWarning");
        public static readonly AccessTools.FieldRef<NoisemakerProp, System.Random> NoiseRng = R<NoisemakerProp, System.Random>("noisemakerRandom");
        public static readonly AccessTools.FieldRef<AnimatedItem, System.Random> AnimRng = R<AnimatedItem, System.Random>("itemRandomChance");
        public static readonly AccessTools.FieldRef<ManualCameraRenderer, bool> CamOn = R<ManualCameraRenderer, bool>("screenEnabledOnLocalClient");
        public static readonly AccessTools.FieldRef<ManualCameraRenderer, bool> InCaves = R<ManualCameraRenderer, bool>("playerIsInCaves");
        public static readonly AccessTools.FieldRef<ManualCameraRenderer, bool> ContourChecked = R<ManualCameraRenderer, bool>("checkedForContourMap");
        public static readonly AccessTools.FieldRef<ManualCameraRenderer, float> CaveInterval = R<ManualCameraRenderer, float>("checkCaveInterval");
        public static readonly AccessTools.FieldRef<ManualCameraRenderer, float> LineInterval = R<ManualCameraRenderer, float>("updateLineInterval");
        public static readonly AccessTools.FieldRef<ManualCameraRenderer, float> LineIntervalTo = R<ManualCameraRenderer, float>("setLineIntervalTo");
        public static readonly AccessTools.FieldRef<ManualCameraRenderer, float> LineOffset = R<ManualCameraRenderer, float>("dottedLineOffset");
        public static readonly AccessTools.FieldRef<ManualCameraRenderer, int> CaveNode = R<ManualCameraRenderer, int>("checkingCaveNode");
        public static readonly AccessTools.FieldRef<ManualCameraRenderer, NavMeshPath> Path = R<ManualCameraRenderer, NavMeshPath>("path1");
        public static readonly AccessTools.FieldRef<PlayerControllerB, bool> Walking = R<PlayerControllerB, bool>("isWalking");
        public static readonly AccessTools.FieldRef<PlayerControllerB, bool> Throwing = R<PlayerControllerB, bool>("throwingObject");
        public static readonly AccessTools.FieldRef<PlayerControllerB, Vector3> DeathPos = R<PlayerControllerB, Vector3>("positionOfDeath");
        public static readonly AccessTools.FieldRef<InteractTrigger, PlayerControllerB> SpecialAnimPlayer = R<InteractTrigger, PlayerControllerB>("playerScriptInSpecialAnimation");
        /// <summary>
        /// These bind private instance methods as open delegates whose first argument is the target
        /// instance, so P.GrenadeTip(grenade) calls SetControlTipForGrenade on that grenade.
        /// </summary>
        private static TD M<TD>(Type t, string n) where TD : Delegate {
            try { return AccessTools.MethodDelegate<TD>(AccessTools.Method(t, n)); }
            catch (Exception e) { Plugin.Log.LogWarning($"[ButteryFixes] 메서드 {t.Name}.{n} 없음: {e.Message}"); return null; }
        }
        public static readonly Action<IngamePlayerSettings, int> SetPixelRes = M<Action<IngamePlayerSettings, int>>(typeof(IngamePlayerSettings), "SetPixelResolution");
        public static readonly Action<StunGrenadeItem> GrenadeTip = M<Action<StunGrenadeItem>>(typeof(StunGrenadeItem), "SetControlTipForGrenade");
    }

    // End-of-round scrap estimate. Values below zero count as zero.
    internal static class Scrap {
        /// <summary>
        /// Maps each counted scrap object to the value captured when it was first tracked. Total
        /// sums these stored values, so a later change to an object's scrapValue is not seen unless
        /// its entry is overwritten, as GiftOpened does.
        /// </summary>
        private static readonly Dictionary<GrabbableObject, int> seen = new Dictionary<GrabbableObject, int>();
        /// <summary>
        /// Holds objects that came out of an opened gift box. Track skips them because their value
        /// is already folded into the box's entry.
        /// </summary>
        private static readonly HashSet<GrabbableObject> giftContents = new HashSet<GrabbableObject>();
        /// <summary>
        /// Holds value added outside the tracked objects; in this code only CountButlers adds to
        /// it.
        /// </summary>
        public static int Extra;
        /// <summary>
        /// Recomputes the sum on every read. Example: Extra 30 plus entries of 10 and 25 gives 65.
        /// </summary>
        public static int Total => Extra + seen.Sum(x => x.Value);

        /// <summary>
        /// Clears all three parts of the tally. Nothing else removes all entries or zeroes Extra,
        /// so call this between rounds.
        /// </summary>
        public static void Reset() {
            seen.Clear(); giftContents.Clear(); Extra = 0;
        }

        /// <summary>
        /// Records an object at most once, and the first recorded value wins because an existing
        /// entry makes it return early.
        /// </summary>
        public static void Track(GrabbableObject g) {
            // Skips anything that does not count: non-scrap, deactivated objects, objects kept
            // from earlier rounds, ragdolls, and everything seen while BF.Leaving is set.
            if (g == null || BF.Leaving || g.itemProperties == null || !g.itemProperties.isScrap || g.deactivated || g.scrapPersistedThroughRounds || g is RagdollGrabbableObject) return;
            // Only spawned network objects are counted, and gift contents are excluded here.
            if (g.NetworkObject == null || !g.NetworkObject.IsSpawned || giftContents.Contains(g) || seen.ContainsKey(g)) return;
            // Negative values clamp to zero, so -5 is stored as 0.
            int v = Mathf.Max(0, g.scrapValue);
            // On the server the box's stored content value is read and the larger value is kept,
            // so a box worth 0 holding 40 records 40. Elsewhere, or when the handle is null, only
            // scrapValue is used.
            if (g is GiftBoxItem gift && gift.IsServer && P.GiftValue != null) v = Mathf.Max(v, P.GiftValue(gift));
            seen[g] = v;
        }

        /// <summary>
        /// Removes an object from the tally and ignores null. giftContents is left unchanged, so a
        /// forgotten gift content stays excluded.
        /// </summary>
        public static void Forget(GrabbableObject g) { if (g != null) seen.Remove(g); }

        /// <summary>
        /// Marks the content as excluded, then overwrites the box's entry even if Track already
        /// recorded it. Example: a box with scrapValue 10 holding content worth 25 records 25. A
        /// null content records the box's own clamped value.
        /// </summary>
        public static void GiftOpened(GiftBoxItem box, GrabbableObject content) {
            if (box == null || BF.Leaving) return;
            if (content != null) giftContents.Add(content);
            // A box kept from an earlier round is not counted, but its content is still excluded
            // above.
            if (box.scrapPersistedThroughRounds) return;
            seen[box] = Mathf.Max(Mathf.Max(0, box.scrapValue), content != null ? content.scrapValue : 0);
        }

        /// <summary>
        /// Adds the knife prefab's scrap value for every living butler among the active objects
        /// found. Each call adds again, so a second call in one round counts each knife twice.
        /// </summary>
        public static void CountButlers() {
            foreach (ButlerEnemyAI butler in UnityEngine.Object.FindObjectsByType<ButlerEnemyAI>(FindObjectsSortMode.None)) {
                if (butler == null || butler.isEnemyDead) continue;
                // The value comes from the prefab's KnifeItem, not from a spawned knife. A butler
                // with no prefab, or a prefab without that component, adds nothing.
                KnifeItem knife = butler.knifePrefab != null ? butler.knifePrefab.GetComponent<KnifeItem>() : null;
                if (knife != null) Extra += knife.scrapValue;
            }
        }
    }

    // Radar marks for ScanImprovements: live butlers keep their map dot, and the local player's dot
    // shows on the radar while a cadaver infects them.
    internal static class Radar {
        private static readonly List<ButlerEnemyAI> butlers = new List<ButlerEnemyAI>();
        private static GameObject infectedDot;

        public static int ButlerCount => butlers.Count;

        public static void AddButler(ButlerEnemyAI b) {
            if (b != null && !butlers.Contains(b)) butlers.Add(b);
        }

        /// <summary>
        /// Drops destroyed butlers; a dead butler's dot is hidden and it leaves the list.
        /// </summary>
        public static void Refresh() {
            butlers.RemoveAll(b => b == null);
            foreach (ButlerEnemyAI b in butlers.ToList()) {
                Transform dot = b.transform.Find("MapDot");
                if (dot != null) dot.gameObject.SetActive(!b.isEnemyDead);
                if (b.isEnemyDead) butlers.Remove(b);
            }
        }

        public static void Infect(CadaverGrowthAI cadaver) {
            PlayerControllerB me = BF.Local;
            Transform dot = me != null ? me.transform.Find("Misc/MapDot") : null;
            if (cadaver == null || dot == null) return;
            infectedDot = dot.gameObject;
            infectedDot.SetActive(true);
        }

        public static void Cure() {
            infectedDot = null;
        }

        public static void Reset() {
            butlers.Clear();
            infectedDot = null;
        }
    }

    // Cruiser key handling: parenting and hand pose.
    internal static class CruiserKey {
        /// <summary>
        /// Caches one key anchor per driver and reuses it while the transform still exists. A
        /// destroyed transform compares equal to null, so it is rebuilt on the next call.
        /// </summary>
        private static readonly Dictionary<PlayerControllerB, Transform> holders = new Dictionary<PlayerControllerB, Transform>();

        public static void Reset() { holders.Clear(); }

        /// <summary>
        /// Moves the car's key object to the driver's anchor. The key is placed rather than
        /// parented, so it follows the hand only while this keeps being called.
        /// </summary>
        public static void Animate(VehicleController car) {
            PlayerControllerB driver = car.currentDriver;
            if (driver == null || BF.Leaving) return;
            if (!holders.TryGetValue(driver, out Transform holder) || holder == null) {
                // The local driver's anchor is put beside localItemHolder and any other driver's
                // beside serverItemHolder, each with its own fixed local position and rotation.
                if (car.localPlayerInControl && driver.localItemHolder != null) {
                    holder = new GameObject("LHKC_LocalCarKeyHolder").transform;
                    holder.SetParent(driver.localItemHolder.parent, false);
                    holder.SetLocalPositionAndRotation(new Vector3(-0.002f, 0.036f, -0.042f), Quaternion.Euler(-3.616f, -2.302f, -179.855f));
                } else if (!car.localPlayerInControl && driver.serverItemHolder != null) {
                    holder = new GameObject("LHKC_ServerCarKeyHolder").transform;
                    holder.SetParent(driver.serverItemHolder.parent, false);
                    holder.SetLocalPositionAndRotation(new Vector3(-0.0417f, 0.0001f, -0.0375f), Quaternion.Euler(13.794f, -3.466f, -159.053f));
                }
                // If the needed holder is missing, nothing is cached and the key is not moved. The
                // next call tries again.
                if (holder == null) return;
                // The car's positionOffset is applied once, when the anchor is created, in the
                // anchor's own axes with x and y negated. An offset of (0.1, 0.2, 0.3) shifts the
                // anchor by (-0.1, -0.2, 0.3) rotated by the anchor's rotation.
                holder.position += holder.rotation * new Vector3(-car.positionOffset.x, -car.positionOffset.y, car.positionOffset.z);
                holders[driver] = holder;
            }
            car.keyObject.transform.SetPositionAndRotation(holder.position, holder.rotation);
        }

        /// <summary>
        /// Writes fixed local transforms to the arm rig, the arms transform and the body animator.
        /// The parent's 90 degree turn about x and the metarig's -90 degree turn cancel, leaving
        /// the metarig aligned with its grandparent.
        /// </summary>
        public static void ResetPose(PlayerControllerB p) {
            p.playerModelArmsMetarig.parent.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            p.playerModelArmsMetarig.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            p.localArmsTransform.SetLocalPositionAndRotation(new Vector3(0f, -0.008f, -0.43f), Quaternion.Euler(84.78056f, 0f, 0f));
            p.playerBodyAnimator.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.Euler(-90f, 0f, 0f));
        }
    }

    /// <summary>
    /// Runs after GameNetworkManager.Disconnect; Prepare returning false makes Harmony skip the
    /// patch when BF.Ready() fails. Exceptions are logged instead of reaching the disconnect code.
    /// If ResetSession throws, the queue clear that follows does not run.
    /// </summary>
    [Absorbed]
    [HarmonyPatch(typeof(GameNetworkManager), "Disconnect")]
    internal static class BF_Disconnect {
        private static bool Prepare() => BF.Ready();
        private static void Postfix() { try { BF.ResetSession(); BFDropship.ClearRenlelioQueues("disconnect"); } catch (Exception e) { BF.Warn("disconnect", e); } }
    }
}
