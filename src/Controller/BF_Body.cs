/*
 * Adjusts dead crew bodies as they spawn and while they are handled. The body-start postfix queues
 * auto-collection for bodies that died in the ship room. It then reapplies the dead player's suit
 * material, can swap in a burnt material, and rebuilds head, hip and badge attachments on named
 * bones. Because the charred path can call ChangeMesh itself, it sets the shared skipRendererCheck
 * flag first, and the ChangeMesh postfix consumes and clears it on that one call. Other postfixes
 * zero ragdoll scrap value, register bodies teleported into the ship and stop held drowned bodies
 * from floating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using HarmonyLib;
using GameNetcodeStuff;
using RENLELIO.Gift;

namespace RENLELIO.Controller
{
    /// <summary>
    /// The class-level attribute names no target, so each method below is patched through its own
    /// HarmonyPatch attribute.
    /// </summary>
    [HarmonyPatch]
    [Absorbed]
    internal static class BF_Body
    {
        // ButteryFixes BodyPatch / BodyEquipPatch 원본 그대로
        private static bool skipRendererCheck;

        /// <summary>
        /// Harmony calls Prepare before patching, and when BF.Ready() returns false none of this
        /// class's patches are applied.
        /// </summary>
        private static bool Prepare() { return BF.Ready(); }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(DeadBodyInfo), "Start")]
        private static void Start(DeadBodyInfo __instance)
        {
            // Every later step reads the dead player's position, suit or badges, so a body with no
            // player script is left as it is.
            PlayerControllerB scrpt = __instance.playerScript;
            if (scrpt == null) { return; }
            StartOfRound round = StartOfRound.Instance;
            // Collection has its own try block, so a failure there is only logged and the look
            // fixes below still run.
            try
            {
                if (BF.F("BodiesCollectSelf"))
                {
                    // Either test is enough: a player flagged as in the hangar room, or a death
                    // position inside the ship's inner room bounds.
                    if (scrpt.isInHangarShipRoom || round.shipInnerRoomBounds.bounds.Contains(P.DeathPos(scrpt))) // isInHangarShipRoom doesn't always set properly on death exit
                    {
                        // Bodies whose name contains "Mask Variant" only collect themselves when
                        // BF.AtCompany is true.
                        if (!__instance.name.Contains("Mask Variant") || BF.AtCompany)
                        {
                            __instance.StartCoroutine(BFPlayer.AutoCollect(__instance));
                        }
                    }
                }
            }
            catch (Exception e) { BF.Warn("body collect", e); }
            // Everything after this reshapes the body's look, and all of it is skipped when BF.F
            // returns false for PlayermodelPatches.
            if (!BF.F("PlayermodelPatches")) { return; }
            try
            {
                if (__instance.causeOfDeath == CauseOfDeath.Stabbing)
                {
                    __instance.MakeCorpseBloody();
                }
                // The lightning shake needs a blast death in stormy weather with the death
                // position at or above y = -100, so a body at y = -150 gets none.
                if (__instance.causeOfDeath == CauseOfDeath.Blast && round.currentLevel.currentWeather == LevelWeatherType.Stormy && P.DeathPos(scrpt).y >= -100f)
                {
                    __instance.StartCoroutine(BFPlayer.LightningShake(__instance));
                }
                // Without a skinned mesh there is no base material to copy, so the whole look pass
                // stops here.
                SkinnedMeshRenderer meshRenderer = __instance.GetComponentInChildren<SkinnedMeshRenderer>();
                if (meshRenderer == null) { return; }
                List<UnlockableItem> unlockablesList = round.unlockablesList.unlockables;
                // With 10 unlockables, a suit id of 10 or -1 returns here before any material
                // work.
                if (scrpt.currentSuitID < 0 || scrpt.currentSuitID >= unlockablesList.Count) // suit id greater after modifying charred bodies setting
                {
                    return;
                }
                UnlockableItem unlockableItem = unlockablesList[scrpt.currentSuitID];
                if (unlockableItem == null) { return; } // suit no longer exists
                // Slot 0 is taken as the suit material, and the head, the legs and repainted
                // costumes below all use it unless the burnt material replaces it.
                Material material = meshRenderer.sharedMaterials[0];
                bool charred = false;
                // A body counts as charred after a blast death, or when it is the local player's
                // body while BF.LocalJetpackCrash is set, or after an electrocution death when it
                // is BF.FriedPlayer. The last two markers are cleared on use so only one body
                // takes them, and setMaterialToPlayerSuit is cleared on that body.
                if (BF.F("CharredBodies"))
                {
                    charred = __instance.causeOfDeath == CauseOfDeath.Blast;
                    if (!charred && BF.LocalJetpackCrash && scrpt == BF.Local)
                    {
                        charred = true;
                        BF.LocalJetpackCrash = false;
                        __instance.setMaterialToPlayerSuit = false;
                    }
                    else if (!charred && __instance.causeOfDeath == CauseOfDeath.Electrocution && scrpt == BF.FriedPlayer)
                    {
                        charred = true;
                        BF.FriedPlayer = null;
                        __instance.setMaterialToPlayerSuit = false;
                    }
                    // Assigning the burnt material also updates the local material, so the head,
                    // legs and costumes below are painted burnt too.
                    if (charred && BF.BurntSuit != null)
                    {
                        if (material != BF.BurntSuit)
                        {
                            material = meshRenderer.sharedMaterial = BF.BurntSuit;
                            BFPlayer.Smoke(__instance.transform); // ash only makes noise and looks cool when setMaterialToPlayerSuit
                        }
                        else // don't recall ChangeMesh unless needed
                        {
                            // When slot 0 already holds the burnt material, ChangeMesh is called
                            // with BF.PlayerBody and no material, and the flag makes its postfix
                            // return early on this call only.
                            skipRendererCheck = true;
                            __instance.ChangeMesh(BF.PlayerBody, null);
                        }
                    }
                }
                // A detached part named DecapitatedLegs marks a body split at the waist, and legs
                // then decides where the hip and head costumes attach.
                bool legs = false;
                Transform head = __instance.detachedHeadObject;
                if (head != null && head.TryGetComponent(out Renderer headRenderer))
                {
                    if (head.name != "DecapitatedLegs")
                    {
                        headRenderer.sharedMaterial = material; // head (or legs)
                    }
                    else
                    {
                        legs = true;
                        // The array is edited at slot 0 and assigned back, because changing the
                        // returned array alone does not change the renderer.
                        Material[] headMaterials = headRenderer.sharedMaterials;
                        headMaterials[0] = material; // legs
                        headRenderer.materials = headMaterials; // other material is a neck gore mask
                    }
                }
                Transform upperTorso = __instance.transform.Find("spine.001");
                // Both bones are found by name. If any link is missing, gear is null, so the
                // spine.004 head fallback, the badges and the final section are all skipped.
                Transform gear = upperTorso != null ? upperTorso.Find("spine.002/spine.003") : null; // joints for gear
                if (unlockableItem.lowerTorsoCostumeObject != null) // Renderer.BoundsIntersect error doesn't seem to be an issue
                {
                    Transform attachTo = legs ? head : upperTorso; // attach hips accessory to legs if present
                    if (attachTo != null)
                    {
                        // The costume is parented to the chosen bone at that bone's world pose, so
                        // it moves with the ragdoll.
                        GameObject costume = UnityEngine.Object.Instantiate<GameObject>(unlockableItem.lowerTorsoCostumeObject, attachTo.position, attachTo.rotation, attachTo);
                        // Costumes keep their own materials only when the body still takes the
                        // player suit and is not charred. Otherwise every renderer gets the body
                        // material.
                        if (!__instance.setMaterialToPlayerSuit || charred)
                        {
                            foreach (Renderer renderer in costume.GetComponentsInChildren<Renderer>())
                            {
                                renderer.sharedMaterial = material;
                            }
                        }
                        if (legs)
                        {
                            // On the legs part the hip costume is moved to a fixed local pose
                            // relative to the legs object.
                            costume.transform.SetLocalPositionAndRotation(new Vector3(-0.04f, -0.0655f, -0.0346f), Quaternion.Euler(19.44f, 0.0117f, 0.053f)); // confirmed lines up
                        }
                    }
                }
                if (unlockableItem.headCostumeObject != null)
                {
                    bool partyHat = unlockableItem.headCostumeObject.name.StartsWith("PartyHatContainer"); // other hats bounds problems?
                    // Party hats are placed only on a body that is neither charred nor already
                    // wearing the burnt material. Any other head costume is always considered.
                    if (!partyHat || (!charred && material != BF.BurntSuit))
                    {
                        Transform attachTo = head; // attach worn head cosmetics to body if possible
                        // With no detached head, or when the detached part is the legs, the hat
                        // goes on spine.004 under gear. If that bone is missing too, attachTo
                        // stays null and no head costume is made.
                        if ((attachTo == null | legs) && gear != null) // body or upper torso if headless; upper torso joint to be safe, although head seems to work with body attached
                        {
                            attachTo = gear.Find("spine.004");
                        }
                        if (attachTo != null)
                        {
                            GameObject costume = UnityEngine.Object.Instantiate<GameObject>(unlockableItem.headCostumeObject, attachTo.position, attachTo.rotation, attachTo);
                            if (attachTo == head)
                            {
                                costume.transform.SetLocalPositionAndRotation(BF.HeadCostumePos, BF.HeadCostumeRot); // attachment points appears different on whole bodies vs. just heads
                                // Dividing each axis by the head's scale cancels it: a head scaled
                                // 2 on x turns a costume x scale of 1 into 0.5, so the costume
                                // still shows at 1 in the world.
                                costume.transform.localScale = new Vector3(costume.transform.localScale.x / attachTo.localScale.x, costume.transform.localScale.y / attachTo.localScale.y, costume.transform.localScale.z / attachTo.localScale.z);
                            }
                            // Party hats always keep their own materials; only other hats are
                            // repainted when the suit material is off or the body is charred.
                            if ((!__instance.setMaterialToPlayerSuit || charred) && !partyHat)
                            {
                                foreach (Renderer renderer in costume.GetComponentsInChildren<Renderer>())
                                {
                                    renderer.sharedMaterial = material;
                                }
                            }
                        }
                    }
                }
                // Badges are copied only onto a body that has the gear joint, still takes the
                // player suit and is not charred.
                if (gear == null || !__instance.setMaterialToPlayerSuit || charred)
                {
                    return;
                }
                bool local = scrpt == BF.Local;
                var levels = HUDManager.Instance.playerLevels;
                // For the local player the level badge is copied only when playerLevelNumber
                // indexes playerLevels, because its mesh is then read from that table; other
                // players' badges are copied as they are.
                if (!local || (scrpt.playerLevelNumber >= 0 && scrpt.playerLevelNumber < levels.Length)) // copy level sticker from player
                {
                    // The clone goes under gear, and the player's own badge object stays where it
                    // is.
                    Transform transform = UnityEngine.Object.Instantiate<Transform>(scrpt.playerBadgeMesh.transform, gear);
                    if (local)
                    {
                        transform.GetComponent<MeshFilter>().mesh = levels[scrpt.playerLevelNumber].badgeMesh; // local player can change level after body spawns
                        transform.GetComponent<Renderer>().enabled = true; // mesh gets culled in some circumstances
                    }
                }
                // The beta badge is copied when it is visible on the player, or for the local
                // player when the general save says playedDuringBeta; that load falls back to true
                // when the key is missing.
                if (scrpt.playerBetaBadgeMesh.GetComponent<Renderer>().enabled || (local && ES3.Load("playedDuringBeta", "LCGeneralSaveData", true)))
                {
                    Transform transform = UnityEngine.Object.Instantiate<Transform>(scrpt.playerBetaBadgeMesh.transform, gear); // have to duplicate badge as can't have two parents
                    transform.GetComponent<Renderer>().enabled = true;
                }
            }
            catch (Exception e) { BF.Warn("body look", e); }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(DeadBodyInfo), nameof(DeadBodyInfo.ChangeMesh))]
        private static void Mesh(DeadBodyInfo __instance, Material changeMaterial)
        {
            if (skipRendererCheck)
            {
                skipRendererCheck = false; // don't recall ChangeMesh unless needed (i.e. singular call from DeadBodyInfo.Start)
                return;
            }
            if (!BF.F("PlayermodelPatches")) { return; }
            // Only layer-0 renderers are looked at. Beta badges and level stickers are hidden with
            // forceRenderingOff, and every layer-0 renderer is hidden when the new material's name
            // starts with SpooledPlayerMat.
            foreach (Renderer renderer in __instance.GetComponentsInChildren<Renderer>())
            {
                if (renderer.gameObject.layer == 0)
                {
                    if (renderer.name.StartsWith("BetaBadge") || renderer.name.StartsWith("LevelSticker") || (changeMaterial != null && changeMaterial.name.StartsWith("SpooledPlayerMat")))
                    {
                        renderer.forceRenderingOff = true;
                    }
                }
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(RagdollGrabbableObject), "Start")]
        private static void RagdollValue(RagdollGrabbableObject __instance)
        {
            StartOfRound round = StartOfRound.Instance;
            // The value is zeroed only outside challenge files, away from BF.AtCompany, with
            // StartOfRound present and when BF.F allows RagdollNoValue.
            if (round != null && !round.isChallengeFile && !BF.AtCompany)
            {
                if (BF.F("RagdollNoValue"))
                {
                    __instance.scrapValue = 0;
                }
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(DeadBodyInfo), nameof(DeadBodyInfo.SetRagdollPositionSafely))]
        private static void Teleported(DeadBodyInfo __instance, Vector3 newPosition)
        {
            // Only a live, active body whose new position lies inside the ship's inner room bounds
            // is registered.
            if (!__instance.deactivated && __instance.gameObject.activeSelf)
            {
                if (StartOfRound.Instance.shipInnerRoomBounds.bounds.Contains(newPosition))
                {
                    if (BF.F("BodiesCollectSelf"))
                    {
                        GrabbableObject bodyGrabbable = __instance.grabBodyObject;
                        if (bodyGrabbable == null || bodyGrabbable.deactivated) { return; } // dismembered/isn't actual grabbable?
                        BF.Local.SetItemInElevator(true, true, bodyGrabbable); // sync with others (autocollect has this count too)
                        RoundManager.Instance.CollectNewScrapForThisRound(bodyGrabbable); // won't fire normally
                    }
                }
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(RagdollGrabbableObject), "Update")]
        private static void Floating(RagdollGrabbableObject __instance)
        {
            DeadBodyInfo body = __instance.ragdoll;
            // This runs on every ragdoll update, but only drowned bodies that still have a player
            // script are checked.
            if (body != null && !body.deactivated && body.causeOfDeath == CauseOfDeath.Drowning && body.playerScript != null)
            {
                // Any holder counts, enemy or player. StopFloatingBody is then called on every
                // update while the body is held, the player's underwaterCollider exists and BF.F
                // allows DrownedBodyHeld.
                if (__instance.isHeldByEnemy || __instance.heldByEnemy || __instance.playerHeldBy != null)
                {
                    if (body.playerScript.underwaterCollider != null && BF.F("DrownedBodyHeld")) // disable floating so fixed physics hold
                    {
                        body.StopFloatingBody();
                    }
                }
            }
        }
    }
}
