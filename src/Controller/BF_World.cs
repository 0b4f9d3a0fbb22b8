/*
 * Harmony patches that change game managers, radar cameras, weather, menus, sound and foliage,
 * most of them gated by a BF.F feature flag. The level-generation postfix records the main
 * entrance position and the bounds of cave tiles in BF. The radar patches then read those bounds
 * to decide whether the target is in a cave, using a per-camera scan state reached through the P
 * accessors, which return refs into each ManualCameraRenderer. The scrap-sync postfix registers
 * items with Scrap and reseeds their randomness, and it hides some pipe renderers. The weather,
 * menu, sound and grass patches work independently of each other.
 */
using DunGen;
using DunGen.Graph;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace RENLELIO.Controller
{
    [AbsorbedAttribute]
    [HarmonyPatch]
    internal static class BF_World
	{

        /// <summary>
        /// One tinted clone of the low-detail grass material, created lazily by the first Grass
        /// call and then shared by every later FoliageDetailDistance.
        /// </summary>
        private static Material lowGrass;


		/// <summary>
		/// Harmony calls this before applying the class; returning false skips every patch here,
		/// and BFMisc.Hook only runs once BF reports ready.
		/// </summary>
		private static bool Prepare()
		{
			if (!BF.Ready()) return false;
            BFMisc.Hook();
			return true;

		}


        [HarmonyPostfix, HarmonyPatch(typeof(RoundManager), "PowerSwitchOffClientRpc")]
		private static void PowerOff()
        {

            // Silences the breaker hum when the power-off RPC arrives; BF.Breaker may still be
            // unset, so it is checked first.
            if (BF.F("BreakerBoxHum") && BF.Breaker != null) BF.Breaker.breakerBoxHum.Stop();

        }


        [HarmonyPostfix, HarmonyPatch(typeof(RoundManager), "Awake")]
        private static void Tiles(RoundManager __instance)
        {

            // Failures are logged through BF.Warn instead of escaping from the RoundManager.Awake
            // postfix.
            try
            {

                BFMisc.FixTiles(__instance.dungeonFlowTypes);

            } catch (Exception ex) { BF.Warn("tiles", ex); }

        }


        [HarmonyPrefix, HarmonyPatch(typeof(RoundManager), "RefreshLightsList")]
        private static void Neon()
        {

            // Runs before RefreshLightsList, so the list refresh that follows already sees the
            // retagged objects.
            string scene = StartOfRound.Instance.currentLevel.sceneName;

            // Only on these two scenes, and only when rebalanced moons are absent; NeonLights
            // objects at y -100 or lower keep their PoweredLight tag.
            if (!BF.RebalancedMoons && (scene == "Level6Dine" || scene == "Level9Artifice") && BF.F("MoonSceneFixes"))

                foreach (GameObject obj in GameObject.FindGameObjectsWithTag("PoweredLight"))

                    if (obj.name.StartsWith("NeonLights") && obj.transform.position.y > -100)

                        obj.tag = "Untagged";

        }


        [HarmonyPostfix, HarmonyPatch(typeof(RoundManager), "SpawnOutsideHazards")]
        private static void DineFence()
        {

            if (BF.RebalancedMoons || StartOfRound.Instance.currentLevel.sceneName != "Level6Dine" || !BF.F("MoonSceneFixes")) return;

            // Each name is looked up directly under /Environment/Map, so a found object always has
            // a parent to attach the new collider to.
            foreach (string name in new string[] { "ChainlinkFence", "ChainlinkFence (1)", "ChainlinkFence (2)", "ChainlinkFence (3)", "Collider", "Collider (1)" })
            {

                GameObject fence = GameObject.Find("/Environment/Map/" + name);

                if (fence == null) continue;
                // An object without a Renderer is only moved to layer 28 and gets no extra
                // collider.
                if (fence.GetComponent<Renderer>() == null) { fence.layer = 28; continue; }
                // An existing sibling named name+"Collider" means this fence was already handled,
                // so a repeated call in the same scene adds nothing.
                if (fence.transform.parent.Find(name + "Collider") != null) continue;

                // The new object is a sibling with the fence's position, rotation and local scale,
                // so the copied local center and size produce the same world-space box on layer
                // 28.
                GameObject collider = new GameObject(name + "Collider") { layer = 28 };

                collider.transform.SetParent(fence.transform.parent);
                collider.transform.SetPositionAndRotation(fence.transform.position, fence.transform.rotation);
                collider.transform.localScale = fence.transform.localScale;

                foreach (BoxCollider col in fence.GetComponents<BoxCollider>())
                {

                    // The fence's own box is turned off and its shape moves to the sibling; other
                    // collider types on the fence stay enabled.
                    col.enabled = false;

                    BoxCollider copy = collider.AddComponent<BoxCollider>();

                    copy.center = col.center; copy.size = col.size;
                }
            }

        }


        [HarmonyPostfix, HarmonyPatch(typeof(RoundManager), "FinishGeneratingNewLevelClientRpc")]
		private static void Generated(RoundManager __instance)
        {

            try
            {

                // Takes the teleport with entrance id 0 whose isEntranceToBuilding is false; when
                // none exists, MainEntrance becomes the zero vector.
                EntranceTeleport main = UnityEngine.Object.FindObjectsByType<EntranceTeleport>(FindObjectsSortMode.None).FirstOrDefault(t => t.entranceId == 0 && !t.isEntranceToBuilding);

                BF.MainEntrance = main != null ? main.entrancePoint.position : default;

                // Cleared on every generation, so bounds from a previous level never reach the
                // radar checks, even when this level is not dungeon type 4.
                BF.CaveTiles.Clear();

                if (__instance.currentDungeonType != 4) return;

                // Falls back to the scene path when the generator or its root is null.
                GameObject root = __instance.dungeonGenerator?.Root ?? GameObject.Find("/Systems/LevelGeneration/LevelGenerationRoot");

                if (root == null) return;

                // Tiles that override their bounds have the local override box transformed into
                // world space, while the rest use tile.Bounds directly.
                foreach (Tile tile in root.GetComponentsInChildren<Tile>())

                    if (tile.name.StartsWith("Cave"))

                        BF.CaveTiles.Add(tile.OverrideAutomaticTileBounds ? UnityUtil.TransformBounds(tile.transform, tile.TileBoundsOverride) : tile.Bounds);


                    else if (tile.name.StartsWith("MineshaftStartTile"))

                    {

                        // The box starts at zero size on the first local corner, and the loop adds
                        // the other seven corners of the local box x -16..14, y 41.37..61.37, z
                        // -4.3..10.7. Transforming every corner keeps a rotated tile fully
                        // enclosed by the axis-aligned result.
                        Bounds mine = new Bounds(tile.transform.TransformPoint(new Vector3(-16, 41.37f, -4.3f)), Vector3.zero);

                        foreach (Vector3 point in new Vector3[] { new Vector3(14, 41.37f, -4.3f), new Vector3(-16, 61.37f, -4.3f), new Vector3(14, 61.37f, -4.3f), new Vector3(-16, 41.37f, 10.7f), new Vector3(14, 41.37f, 10.7f), new Vector3(-16, 61.37f, 10.7f), new Vector3(14, 61.37f, 10.7f) })

                            mine.Encapsulate(tile.transform.TransformPoint(point));

                        BF.MineStart = mine;

                    }

            } catch (Exception ex) { BF.Warn("level generated", ex); }

        }


        [HarmonyPrefix, HarmonyPatch(typeof(RoundManager), "DespawnPropsAtEndOfRound")]
        private static void Despawn(RoundManager __instance)
        {

            // Clients only, and before the original runs: ship scrap is flagged as persisted so
            // that the despawn which follows treats it that way.
            if (__instance.IsServer || !BF.F("ClientScrapPersist")) return;

            foreach (GrabbableObject obj in __instance.scrapDroppedInShip)

                if (obj != null && obj.isInShipRoom)

                    obj.scrapPersistedThroughRounds = true;

        }


        [HarmonyPostfix, HarmonyPatch(typeof(RoundManager), "SyncScrapValuesClientRpc")]
        private static void ScrapSync(RoundManager __instance, NetworkObjectReference[] spawnedScrap)

        {

			try
			{

                StartOfRound round = StartOfRound.Instance;

                bool sync = BF.F("ItemRngSync");

                // References that fail to resolve, objects without a GrabbableObject and gift
                // boxes are skipped; each remaining item is tracked even when RNG sync is off.
                foreach (NetworkObjectReference reference in spawnedScrap)

                    if (reference.TryGet(out NetworkObject obj, null) && obj.TryGetComponent(out GrabbableObject grab) && !(grab is GiftBoxItem))

                    {

                        Scrap.Track(grab);

                        if (!sync) continue;

                        // Each seed is built only from the map seed, level ID and item ID, so
                        // clients with equal values get equal sequences; seed 1000, level 5, item
                        // 12 gives new Random(1017). All noisemakers in a round share the seed
                        // plus 85.
                        if (grab is AnimatedItem anim && P.AnimRng != null)

                            P.AnimRng(anim) = new System.Random(round.randomMapSeed + round.currentLevelID + anim.itemProperties.itemId);

                        else if (grab is NoisemakerProp noise && P.NoiseRng != null)

                            P.NoiseRng(noise) = new System.Random(round.randomMapSeed + 85);

                    }

                // The pipe cleanup needs dungeon type 4, a known breaker and the InteriorTileFixes
                // flag.
                if (__instance.currentDungeonType != 4 || BF.Breaker == null || !BF.F("InteriorTileFixes")) return;

                GameObject root = __instance.dungeonGenerator?.Generator?.Root;

                if (root == null) return;

                List<Vector3> positions = new List<Vector3> { BF.Breaker.transform.position };

                // Adds the entrance point of every interior-side teleport with an id above 0 next
                // to the breaker position.
                positions.AddRange(UnityEngine.Object.FindObjectsByType<EntranceTeleport>(FindObjectsSortMode.None).Where(t => t.entranceId > 0 && !t.isEntranceToBuilding).Select(t => t.entrancePoint.position));

                // With fewer than two positions, only the breaker was found, so nothing is hidden.
                if (positions.Count < 2) return;

                foreach (Renderer rend in root.GetComponentsInChildren<Renderer>())

                    if ((rend.name.StartsWith("Pipe.001 (9)") || rend.name.StartsWith("Pipe.001 (10)")) && positions.Any(p => Vector3.Distance(rend.transform.position, p) < 2))

                    {

                        // Only pipe renderers within 2 units of one of the positions are hidden;
                        // disabling, forcing render off and deactivating the object together keep
                        // them hidden.
                        rend.enabled = false; rend.forceRenderingOff = true; rend.gameObject.SetActive(false);

                    }

            } catch (Exception ex) { BF.Warn("scrap sync", ex); }

        }


        [HarmonyPostfix, HarmonyPatch(typeof(ManualCameraRenderer), "Update")]
        private static void RadarArrow(ManualCameraRenderer __instance)

        {

            List<TransformAndName> targets = __instance.radarTargets;

            int index = __instance.targetTransformIndex;

            // Guards an index that is out of range or that points at a destroyed transform before
            // the target is read.
            if (targets == null || index < 0 || index >= targets.Count || targets[index]?.transform == null

                || __instance.shipArrowUI == null || !BF.F("RadarFixes")) return;

            // Only acts while the arrow is visible; once the target's z drops below 995 this patch
            // does not turn the arrow back on.
            if (targets[index].transform.position.z >= 995 && __instance.shipArrowUI.activeSelf)

            {

                __instance.shipArrowUI.SetActive(false);

                if (__instance.shipIcon != null) __instance.shipIcon.SetActive(false);

            }

        }


        [HarmonyPostfix, HarmonyPatch(typeof(ManualCameraRenderer), "LateUpdate")]
        private static void RadarLate(ManualCameraRenderer __instance)

        {

            if (__instance.LostSignalUI == null || !BF.F("RadarFixes")) return;

            PlayerControllerB target = __instance.targetedPlayer;

            // Applies to a dead target that is not redirected to an enemy and whose body is
            // missing or inactive.
            if (target != null && target.isPlayerDead && target.redirectToEnemy == null && __instance.headMountedCamUI != null)

            {

                if (target.deadBody == null || !target.deadBody.gameObject.activeSelf)

                {

                    __instance.headMountedCamUI.enabled = false;

                    if (__instance.headMountedCam != null) __instance.headMountedCam.enabled = false;

                    // With NoBodyNoSignal, lost signal is shown and the cave handling below is
                    // skipped for this frame.
                    if (BF.F("NoBodyNoSignal")) { __instance.LostSignalUI.SetActive(true); return; }

                }
            }

            if (P.InCaves == null || BF.NoSignalPatch) return;

			ref bool cave = ref P.InCaves(__instance);

            // A cave result is dropped when it no longer applies: ship phase, a camera used for
            // something else, another dungeon type, or a target outside or missing.
            if (cave)

            {

                if (StartOfRound.Instance.inShipPhase || __instance.overrideCameraForOtherUse || RoundManager.Instance.currentDungeonType != 4

                    || target == null || !target.isInsideFactory)

                {

                    cave = false;

                    // If a scan was in progress, it is cancelled and the next one waits a full
                    // second.
                    if (P.CaveNode(__instance) >= 0) { P.CaveInterval(__instance) = 1; P.CaveNode(__instance) = -1; }

                }

            }

            // The lost-signal UI follows the cave flag every frame, so it also turns off as soon
            // as the flag clears.
            __instance.LostSignalUI.SetActive(cave);

        }


        [HarmonyPrefix, HarmonyPatch(typeof(ManualCameraRenderer), "CheckIfPlayerIsInCaves")]
        private static bool Caves(ManualCameraRenderer __instance, Vector3 targetPosition)

        {

            // Returning true runs the original method, which happens when the patch is disabled or
            // when dungeon type 4 has no recorded cave bounds.
            if (BF.NoSignalPatch || P.InCaves == null || !BF.F("RadarFixes") || (RoundManager.Instance.currentDungeonType == 4 && BF.CaveTiles.Count < 1)) return true;

            // While the camera is off and not forced on, neither the original nor the scan runs,
            // and the scan state stays frozen.
            if (!P.CamOn(__instance) && !__instance.overrideRadarCameraOnAlways) return false;

            PlayerControllerB target = __instance.targetedPlayer;

            if (RoundManager.Instance.currentDungeonType != 4 || target == null || !target.isInsideFactory)

            {

                P.InCaves(__instance) = false; P.CaveInterval(__instance) = 1f; P.CaveNode(__instance) = -1;

                return false;

            }


            ref int node = ref P.CaveNode(__instance);

            // Node -1 means idle: the interval counts down by deltaTime, and at zero or below the
            // scan starts at tile 0 and the interval resets to one second.
            if (node == -1)

            {

                ref float waitlen = ref P.CaveInterval(__instance);

                if (waitlen <= 0f) { node = 0; waitlen = 1f; }

                else waitlen -= Time.deltaTime;

                return false;
            }

            // Each call tests a single tile, which spreads the work over frames. With three cave
            // tiles and the target in none, tiles 0, 1 and 2 are tested on successive calls, the
            // fourth call clears the flag, and then the one-second wait begins again.
            if (node >= BF.CaveTiles.Count) { P.InCaves(__instance) = false; node = -1; return false; }
            if (BF.CaveTiles[node].Contains(targetPosition)) { P.InCaves(__instance) = true; node = -1; return false; }
            node++; return false;

        }



        [HarmonyPrefix, HarmonyPatch(typeof(ManualCameraRenderer), "CheckIfPlayerIsInCavesInstantly")]
        private static bool CavesNow(ManualCameraRenderer __instance, PlayerControllerB player)

        {

            if (BF.NoSignalPatch || P.InCaves == null || !BF.F("RadarFixes") || (RoundManager.Instance.currentDungeonType == 4 && BF.CaveTiles.Count < 1)) return true;

            if (!P.CamOn(__instance) && !__instance.overrideRadarCameraOnAlways) return false;

            // Scan state is reset first, so any early return below leaves the camera out of caves
            // and idle.
            P.InCaves(__instance) = false; P.CaveInterval(__instance) = 1f; P.CaveNode(__instance) = -1;

            PlayerControllerB target = __instance.targetedPlayer;

            // Whether the check applies depends on the targeted player, but the point tested comes
            // from the player argument.
            if (RoundManager.Instance.currentDungeonType != 4 || target == null || !target.isInsideFactory || player == null) return false;

            // The point is lifted 0.25 units, and every cave tile is tested in one call instead of
            // one per frame.
            Vector3 pt = player.transform.position + 0.25f * Vector3.up;

            P.InCaves(__instance) = BF.CaveTiles.Any(b => b.Contains(pt));

            return false;

        }


        [HarmonyPrefix, HarmonyPatch(typeof(ManualCameraRenderer), "SetLineToExitFromRadarTarget")]
        [HarmonyBefore("ScienceBird.ScienceBirdTweaks")]
        private static bool ExitLine(ManualCameraRenderer __instance)

        {

            if (P.Path == null || !BF.F("RadarFixes")) return true;

            LineRenderer line = __instance.lineFromRadarTargetToExit;

            PlayerControllerB target = __instance.targetedPlayer;

            // The line is hidden when the camera is off, in a cave or showing lost signal, or when
            // the camera is at y -80 or above. It is also hidden when a dead target is redirected
            // to an outside enemy, or when a dead or uncontrolled target has no active body and no
            // redirect.
            bool hide = (__instance.overrideCameraForOtherUse || !P.CamOn(__instance) || P.InCaves(__instance)

                || (__instance.LostSignalUI != null && __instance.LostSignalUI.activeSelf) || target == null

                || !(target.isPlayerControlled || target.isPlayerDead) || !(target.isInsideFactory || target.isPlayerDead)

                || __instance.mapCamera.transform.position.y >= -80f || (target.isPlayerDead && target.redirectToEnemy != null && target.redirectToEnemy.isOutside)

                || ((target.isPlayerDead || !target.isPlayerControlled) && (target.deadBody == null || !target.deadBody.gameObject.activeSelf) && target.redirectToEnemy == null));

            if (hide) { line.enabled = false; return false; } line.enabled = true;

            ref float cd = ref P.LineInterval(__instance);

            // Between path recalculations, the line only scrolls its texture backwards by
            // deltaTime and pins its first point 2.5 units below the camera.
            if (cd > 0f)

            {

                cd -= Time.deltaTime;

                ref float offset = ref P.LineOffset(__instance);

                offset -= Time.deltaTime;

                Vector2 pos = new Vector2(offset, 0);

                line.material.SetTextureOffset("_UnlitColorMap", pos);

                line.material.SetTextureOffset("_MainTex", pos);

                line.SetPosition(0, __instance.mapCamera.transform.position + 2.5f * Vector3.down);

                return false;

            }


            Vector3 exit = BFMisc.ExitPoint(__instance);

            NavMeshPath path = P.Path(__instance);

            // A missing exit point, a missing path object or a failed CalculatePath returns
            // without redrawing; the countdown stays at zero or below, so the next frame tries
            // again.
            if (exit == Vector3.zero || path == null || !NavMesh.CalculatePath(__instance.mapCamera.transform.position + 3.75f * Vector3.down, exit, -1, path))

                return false;


            ref float len = ref P.LineIntervalTo(__instance);

            // More than 50 corners waits 2 s, fewer than 36 waits 0.4 s, and 36 to 50 keeps the
            // previous interval.
            if (path.corners.Length > 50) len = 2.0f; else if (path.corners.Length < 36) len = 0.4f;

            // At most 20 points are drawn; a 60-corner path shows its first 20. Corner 0 of the
            // path is replaced by the point below the camera, and the others are raised 1.25
            // units.
            int count = Mathf.Clamp(path.corners.Length, 1, 20);

            line.positionCount = count;

            Vector3[] corners = new Vector3[count];

            corners[0] = __instance.mapCamera.transform.position + 2.5f * Vector3.down;

            for (int i = 1; i < count; i++) corners[i] = path.corners[i] + 1.25f * Vector3.up;

            line.SetPositions(corners);

            cd = len;

            return false;

        }


        [HarmonyPostfix, HarmonyPatch(typeof(StormyWeather), "Update")]
        private static void Storm(StormyWeather __instance)

        {

            // Only the RoundManager owner acts, and only on a storm target inside the ship room
            // while no warning is pending.
            if (P.StormTarget == null || !RoundManager.Instance.IsOwner || !BF.F("StormyShipItems")) return;

            GrabbableObject item = P.StormTarget(__instance);

            Bounds room = StartOfRound.Instance.shipInnerRoomBounds.bounds;

            if (item == null || P.StormWarned(__instance) || !room.Contains(item.transform.position)) return;

            // A held item counts only if its holder is also flagged as in the ship room and stands
            // inside the room bounds; a loose item is assigned to the local player.
            if (item.playerHeldBy != null && (!item.playerHeldBy.isInHangarShipRoom || !room.Contains(item.playerHeldBy.transform.position))) return;

            (item.playerHeldBy ?? BF.Local).SetItemInElevator(true, true, item);

            // The target is cleared and the interval set to 3.86 s after the item is marked as in
            // the ship.
            P.StormTarget(__instance) = null;

            P.StormInterval(__instance) = 3.86f;

        }


        [HarmonyPostfix, HarmonyPatch(typeof(StormyWeather), "LightningStrike")]
        private static void Strike(StormyWeather __instance, Vector3 strikePosition)

        {

            ParticleSystem ps = __instance.explosionEffectParticle;

            // A strike is recorded only when its position lies within 0.3 units of the explosion
            // particle's position.
            if (ps != null && Vector3.Distance(strikePosition, ps.transform.position) < 0.3f)

            {

                BF.LastStrike = ps.transform.position;

                BF.LastStrikeTime = Time.realtimeSinceStartup;

            }

        }


        [HarmonyPostfix, HarmonyPatch(typeof(StormyWeather), "OnDisable")]
        private static void StormOff()

        {

            // Resets the strike time and moves the last strike to a point far from the origin.
            BF.LastStrikeTime = 0; BF.LastStrike = new Vector3(3000, 0, 3000);

        }


        [HarmonyPostfix, HarmonyPatch(typeof(StormyWeather), "OnEnable")]
        private static void StormOn(StormyWeather __instance)

        {

            ParticleSystemRenderer renderer = __instance.staticElectricityParticle != null ? __instance.staticElectricityParticle.GetComponent<ParticleSystemRenderer>() : null;

            // Vertical billboards on the static-electricity particles become view-aligned
            // billboards.
            if (renderer != null && renderer.renderMode == ParticleSystemRenderMode.VerticalBillboard && BF.F("WeatherVisuals"))

            {

                renderer.renderMode = ParticleSystemRenderMode.Billboard;

                renderer.alignment = ParticleSystemRenderSpace.View;

            }

        }


        [HarmonyPrefix, HarmonyPatch(typeof(TimeOfDay), "SetWeatherBasedOnVariables")]
        private static void FloodPre(TimeOfDay __instance, out bool __state)

        {

            // Captures the flag before the original runs, so the postfix can tell whether this
            // call switched it on.
            __state = P.FloodNav != null && P.FloodNav(__instance);

        }


        [HarmonyPostfix, HarmonyPatch(typeof(TimeOfDay), "SetWeatherBasedOnVariables")]
        private static void FloodPost(TimeOfDay __instance, bool __state)

        {

            // Acts only when the flag was false before the call and true after it.
            if ((P.FloodNav == null || !P.FloodNav(__instance)) || __state || !BF.F("FloodNavMesh")) return;

            Transform target = GameObject.FindGameObjectWithTag("OutsideLevelNavMesh")?.transform.Find("FloodWeatherNavArea(Clone)");

            if (target == null) return;

            float low = __instance.currentWeatherVariable, high = __instance.currentWeatherVariable2;

            // The x and z are fixed, and y is the midpoint between low and low+high; low 2 and
            // high 6 give Lerp(2, 8, 0.5) = 5.
            target.position = new Vector3(24.7886f, Mathf.Lerp(low, low + high, 0.5f), 5.0901f);

        }


        [HarmonyPostfix, HarmonyPatch(typeof(TimeOfDay), "Awake")]
        private static void Rain(TimeOfDay __instance)

        {

            if (!BF.F("WeatherVisuals")) return;

            // Inactive children are included; only rain systems whose collision is already enabled
            // gain layer 30 in their mask.
            foreach (ParticleSystem part in __instance.GetComponentsInChildren<ParticleSystem>(true))

            {

                ParticleSystem.CollisionModule collide = part.collision;

                ParticleSystemRenderer rend = part.GetComponent<ParticleSystemRenderer>();

                if (collide.enabled && rend != null && rend.sharedMaterial != null && rend.sharedMaterial.name.StartsWith("RainParticle"))

                    collide.collidesWith = collide.collidesWith | (1 << 30);

            }

        }


        [HarmonyPostfix, HarmonyPatch(typeof(TimeOfDay), "SetBeginMeteorShowerClientRpc")]
        private static void MeteorRpc(TimeOfDay __instance)

        {

            // Only records the time when the day has already started.
            if (__instance.currentDayTimeStarted) BF.MeteorRpcTime = Time.realtimeSinceStartup;

        }


        [HarmonyPrefix, HarmonyPatch(typeof(MeteorShowers), "ResetMeteorWeather")]
        private static bool MeteorReset()

        {

            // A reset arriving within 10 seconds of that RPC is skipped by returning false.
            return !BF.F("MeteorReset") || Time.realtimeSinceStartup - BF.MeteorRpcTime > 10f;

        }


        [HarmonyPostfix, HarmonyPatch(typeof(IngamePlayerSettings), "SetMotionBlur")]
        private static void Blur(int value)

        {

            if (!BF.F("MotionBlurOff")) return;

            Volume volume = HUDManager.Instance?.insanityScreenFilter;

            // Changes the shared profile asset, so every volume using that profile is affected;
            // setting 2 turns the blur off and any other value turns it on.
            if (volume != null && volume.sharedProfile != null && volume.sharedProfile.TryGet<UnityEngine.Rendering.HighDefinition.MotionBlur>(out var blur))

                blur.active = value != 2;

        }


        [HarmonyPostfix, HarmonyPatch(typeof(MenuManager), "Start")]
        [HarmonyAfter("me.swipez.melonloader.morecompany")]
        private static void Menu()

        {

            if (!BF.MoreCompany || !BF.F("MoreCompanyMenuFix")) return;

            HDAdditionalCameraData ui = GameObject.Find("/UICamera")?.GetComponent<HDAdditionalCameraData>();

            if (ui == null) return;

            // Copies the UI camera's volume layer mask to every other HD camera in the scene.
            foreach (HDAdditionalCameraData other in UnityEngine.Object.FindObjectsByType<HDAdditionalCameraData>(FindObjectsSortMode.None))

                if (other != ui) other.volumeLayerMask = ui.volumeLayerMask;

        }


        [HarmonyPostfix, HarmonyPatch(typeof(SoundManager), "Start")]
        private static void Sound(SoundManager __instance)

        {

            if (!BF.F("SoundInit")) return;

            // Setting the stored ID to 4 first makes it differ from the snapshot 0 requested next;
            // echoEnabled is set true before echo is turned off for the same reason.
            __instance.currentMixerSnapshotID = 4;

            __instance.SetDiageticMixerSnapshot(0, 0.2f);

            __instance.echoEnabled = true;

            __instance.SetEchoFilter(false);

        }


        [HarmonyPostfix, HarmonyPatch(typeof(FoliageDetailDistance), "Start")]
        private static void Grass(FoliageDetailDistance __instance)

        {

            // Level IDs of 13 and above keep their own grass material.
            if (StartOfRound.Instance == null || StartOfRound.Instance.currentLevelID >= 13 || !BF.F("FoliageColor")) return;

            // Instantiate leaves the original asset untouched; the clone takes the high-detail
            // colour of the first instance seen, and later instances reuse that clone whatever
            // their own materials are.
            if (lowGrass == null) { lowGrass = Object.Instantiate(__instance.lowDetailMaterial); lowGrass.color = __instance.highDetailMaterial.color; }

            __instance.lowDetailMaterial = lowGrass;

        }

    }
}
