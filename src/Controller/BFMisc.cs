/*
 * Hooks scene-load, scene-unload and per-camera render events once, then edits each additively
 * loaded scene by its scene name. Those edits move, rescale or disable named transforms, add
 * colliders and rebuild one mesh, and queue names in pendingOff and ladderOff for shared steps
 * after the switch. FixLevels rewrites the text of certain levels in place. FixTiles gathers every
 * tile object reachable from the flows listed in interiors and edits each by its name. BeginCam
 * and EndCam bracket every camera render so that BF.ViewArms is forced off only for two cameras,
 * with armsWere holding its prior value in between, and ExitPoint chooses between two exit
 * positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using DunGen;
using DunGen.Graph;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering.HighDefinition;

namespace RENLELIO.Controller
{
    static class BFMisc
    {
        /// <summary>
        /// Flow names whose tiles FixTiles edits. The match is exact by Array.IndexOf, so any other
        /// flow, even one with a similar name, is skipped.
        /// </summary>
        static readonly string[] interiors = new[] { "Level1Flow", "Level1Flow3Exits", "Level2Flow", "Level3Flow" };

        /// <summary>
        /// Set on the first Hook call so that later calls return before subscribing again; a second
        /// subscription would run every handler twice per event.
        /// </summary>
        static bool hooked;
        public static void Hook()
        {
            if (hooked) return;
            hooked = true;
            // The wrapper keeps an exception in SceneLoaded from leaving the event handler; it is
            // passed to BF.Warn with the scene name instead.
            SceneManager.sceneLoaded += (s, m) => { try { SceneLoaded(s, m); } catch (Exception ex) { BF.Warn("scene " + s.name, ex); } };
            // Runs on every scene unload, and any exception from it is discarded without a report.
            SceneManager.sceneUnloaded += s => { try { BFItems.ClearMicrowave(); } catch { } };
            SceneManager.sceneLoaded += BFFilmGrain.OnScene;
            // These two render events bracket each camera's render, which is what lets the
            // override below apply to only some cameras.
            RenderPipelineManager.beginCameraRendering += BeginCam;
            RenderPipelineManager.endCameraRendering += EndCam;
        }

        /// <summary>
        /// Null means nothing is saved. Otherwise it holds BF.ViewArms.forceRenderingOff as it was
        /// before BeginCam overrode it.
        /// </summary>
        static bool? armsWere;
        static void BeginCam(ScriptableRenderContext ctx, Camera cam)
        {
            // Any value still saved from an earlier camera is put back first, so every camera not
            // chosen below renders with the original setting.
            RestoreArms();
            // The override applies only when BF.ViewArms exists, the camera is BF.ShipCam or
            // BF.SecurityCam, and BF.F("CctvHideArms") is true.
            if (BF.ViewArms == null || ((cam != BF.ShipCam && cam != BF.SecurityCam) || !BF.F("CctvHideArms"))) return;
            armsWere = BF.ViewArms.forceRenderingOff;
            BF.ViewArms.forceRenderingOff = true;
        }
        static void EndCam(ScriptableRenderContext ctx, Camera cam) { RestoreArms(); }
        static void RestoreArms()
        {
            // Writes back only when a value was saved. Clearing it afterwards makes the repeated
            // calls from EndCam and the next BeginCam harmless.
            if (armsWere != null && BF.ViewArms != null) BF.ViewArms.forceRenderingOff = (bool)armsWere;
            armsWere = null;
        }

        /// <summary>
        /// Edits each level in sor.levels in place, chosen by its asset name, and returns at once
        /// unless BF.F("TerminalTexts") is true. Each Replace changes text only where the exact
        /// phrase is present, and none of the new phrases contains an old one, so a second call
        /// changes nothing more. For example, "Embrion is devoid" becomes "Devoid", which no longer
        /// matches.
        /// </summary>
        public static void FixLevels(StartOfRound sor)
        {
            if (!BF.F("TerminalTexts")) return;
            foreach (var l in sor.levels)
            {
                if (l == null) continue;
                switch (l.name)
                {
                    case "VowLevel":
                        l.LevelDescription = l.LevelDescription
                            .Replace("Rough terrain. Teeming with plant-life.", "Rough terrain.")
                            .Replace("A competitive ecosystem supports aggressive lifeforms.", "Diverse, teeming with plant-life.");
                        break;
                    case "OffenseLevel":
                        // The reel is cleared only when its name matches exactly, so a different
                        // reel is left in place.
                        if (l.videoReel != null && l.videoReel.name == "MapView220Ass") l.videoReel = null;
                        break;
                    case "TitanLevel":
                        // The text stays unchanged whenever BF.Has("AutoScroll") is true.
                        if (!BF.Has("AutoScroll"))
                            l.LevelDescription = l.LevelDescription
                                .Replace("This moon was mined for resources. It's easy to get lost here.", "It's easy to get lost here.")
                                .Replace("Dangerous entities have been rumored to take residence in the vast network of tunnels.", "Dangerous entities rumored to reside in its vast tunnels.");
                        break;
                    case "EmbrionLevel":
                        l.LevelDescription = l.LevelDescription.Replace("Embrion is devoid", "Devoid");
                        break;
                }
            }
        }



        /// <summary>
        /// Single-mode loads return at once. Once the MoonSceneFixes switch is skipped, pendingOff
        /// stays empty and ladderOff stays 0, so only the ship-node and contour steps at the end
        /// still run.
        /// </summary>
        static void SceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Null-tolerant helper that replaces the whole local position, unlike the inline edits
            // below that keep y or z.
            void Move(Transform hi, Vector3 hp)
            {
                if (hi != null) hi.localPosition = hp;
            }
            if (mode != LoadSceneMode.Additive) return;
            bool enabled = BF.F("MoonSceneFixes");
            // The leading slash makes GameObject.Find match only a root object named Environment.
            // Every later lookup under map uses ?., so a scene without that path simply skips
            // those edits.
            var map = GameObject.Find("/Environment/Map")?.transform;
            var machine = map?.Find("DiageticAmbiance/BigMachine");
            var pendingOff = new List<string>();
            // 0 leaves the ladder alone, 1 hides its renderers, and 2 also disables its colliders.
            int ladderOff = 0;

            if (enabled) switch (scene.name)
            {
                case "Level1Experimentation":
                    if (machine != null) machine.localPosition = new Vector3(-96.45731f, machine.localPosition.y, machine.localPosition.z);
                    // Each tuple is name, x, z, x-scale, z-scale. The y of both position and scale
                    // is kept.
                    foreach (var r in new[] { ("Cube (7)", -147.8f, -81.2f, 129.6264f, 184.7249f), ("Cube (9)", -145.4f, -42.1f, 171.2598f, 326.2066f), ("Cube (8)", -117.39f, -87.23f, 10.4316f, 15.95104f) })
                    {
                        var t = GameObject.Find("/Environment/ReverbTriggers (1)/" + r.Item1)?.transform;
                        if (t != null) { t.localPosition = new Vector3(r.Item2, t.localPosition.y, r.Item3); t.localScale = new Vector3(r.Item4, t.localScale.y, r.Item5); }
                    }
                    var door = GameObject.Find("/Environment/SteelDoor")?.transform;
                    if (door != null)
                    {
                        door.localPosition = new Vector3(-194.668f, 19.788f, door.localPosition.z);
                        var it = door.Find("DoorMesh/Cube")?.GetComponent<InteractTrigger>();
                        // Changed only when the hover tip contains the exact spaced form.
                        if (it != null) it.hoverTip = it.hoverTip.Replace("[ LMB ]", "[LMB]");
                    }
                    var cube = map?.Find("Cube (1)")?.GetComponent<Renderer>();
                    // Only the Renderer is disabled; the object and any collider on it stay
                    // active.
                    if (cube != null) cube.enabled = false;
                    var buttress = map?.Find("ModelsIntroScene/Cube.007/Buttresses.001")?.gameObject;
                    // The check prevents a second MeshCollider when the object already has one.
                    if (buttress != null && buttress.GetComponent<MeshCollider>() == null) buttress.AddComponent<MeshCollider>();
                    // These names are matched later against the direct children of
                    // ModelsIntroScene only.
                    pendingOff.AddRange(new[] { "BendingPipe", "Bolt", "CatwalkChunk", "CatwalkChunk.004", "CatwalkChunk.005", "CatwalkRailPost", "CatwalkStairTile", "ChainlinkFenceBend", "ChainlinkFenceCut", "CordConnector", "Cube.001", "Cube.004", "Cube.006", "Girder1", "GridPlate", "LadderFrame", "LongCord1", "LongCord2", "LongCord3", "LongCord4", "MeterBoxDevice", "MiscShelf1", "MiscShelf2", "NurbsPath", "Pipework2", "PlayerScaleCube.001", "PlayerScaleRef", "PlayerScaleRef.001", "RaisedCementPlatform", "Scaffolding", "SiloTall", "SpawnRoom", "StandardDoorSize", "StandardDoorSize.001", "StandardDoorSize.002", "TelephonePoleCordsC", "TrainCarRailLowDetail", "ValveWithHandle.001" });
                    break;
                case "Level2Assurance":
                    pendingOff.AddRange(new[] { "ChainlinkFenceCut", "NurbsPath", "Pipework2", "PlayerScaleCube.001", "PlayerScaleRef", "PlayerScaleRef.001" });
                    // Renderers only; the ladder's colliders stay enabled.
                    ladderOff = 1;
                    break;
                case "Level4March":
                    var trees = map?.Find("Trees");
                    if (trees != null)
                    {
                        // Template for trees missing their LOD1 renderer: the first child with the
                        // expected name and mesh that also has a Renderer. If none exists, cloning
                        // is skipped.
                        var that = trees.GetComponentsInChildren<MeshFilter>().FirstOrDefault(m => m.name == "WychElmA_LOD1" && m.sharedMesh != null && m.sharedMesh.name == "WychElmTreeALOD1" && m.GetComponent<Renderer>() != null)?.gameObject;
                        foreach (Transform tree in trees)
                        {
                            if (!tree.name.StartsWith("WychElmA")) continue;
                            var r1 = tree.Find("WychElmA_LOD1")?.GetComponent<Renderer>();
                            // A tree that still has its LOD1 child only needs that renderer
                            // re-enabled.
                            if (r1 != null) { r1.enabled = true; continue; }
                            var lg = tree.GetComponent<LODGroup>();
                            if (that == null || lg == null) continue;
                            var lods = lg.GetLODs();
                            // Index 1 is edited below, so a group with fewer than two levels is
                            // left alone.
                            if (lods.Length < 2) continue;
                            if (lods[1].renderers == null || lods[1].renderers.Length == 0 || lods[1].renderers[0] == null)
                            {
                                // The clone is parented under the tree. GetLODs returns a copy of
                                // the array, so SetLODs is needed for the new renderer to take
                                // effect.
                                lods[1].renderers = new[] { UnityEngine.Object.Instantiate(that, tree).GetComponent<Renderer>() };
                                lg.SetLODs(lods);
                            }
                        }
                    }
                    break;
                case "Level5Rend":
                    var co = map?.Find("CementFacility1/Cube.002")?.gameObject;
                    // Requires both a MeshCollider and a Renderer, and no sibling named Cube.002
                    // (2) yet, so running again on the same scene adds no duplicate.
                    if (co != null && co.TryGetComponent<MeshCollider>(out var mc) && co.TryGetComponent<Renderer>(out var mr) && co.transform.parent.Find("Cube.002 (2)") == null)
                    {
                        var n = new GameObject("Cube.002 (2)") { layer = co.layer };
                        n.transform.SetParent(co.transform.parent);
                        n.transform.SetLocalPositionAndRotation(new Vector3(-24.297f, co.transform.localPosition.y, 19.699f), co.transform.localRotation);
                        n.transform.localScale = new Vector3(co.transform.localScale.x, 0.655802f, co.transform.localScale.z);
                        // The visible copy takes its mesh from the collider's sharedMesh and uses
                        // its own position and y-scale. The original keeps its collider, but its
                        // renderer is turned off below.
                        n.AddComponent<MeshFilter>().sharedMesh = mc.sharedMesh;
                        n.AddComponent<MeshRenderer>().sharedMaterial = mr.sharedMaterial;
                        mr.enabled = false;
                    }
                    Move(machine, new Vector3(63.55667f, -18.09991f, -139.49373f));
                    break;
                case "Level6Dine":
                    var kt = map?.Find("KillTrigger (4)");
                    if (kt != null) { kt.localPosition = new Vector3(148.11f, kt.localPosition.y, 83.61f); kt.localScale = new Vector3(35.3778f, kt.localScale.y, kt.localScale.z); }
                    // SetActive(false) hides each listed child of map along with its colliders and
                    // children.
                    if (map != null) foreach (var x in new[] { "Cube.001", "Cube.001 (1)", "Cube.001 (2)", "Cube.001 (5)", "Cube.001 (6)", "GridPlate", "GridPlate (3)" })
                            map.Find(x)?.gameObject.SetActive(false);
                    break;
                case "Level7Offense":
                    Move(machine, new Vector3(27.601871f, 24.056633f, -67.70342f));
                    pendingOff.AddRange(new[] { "ChainlinkFenceCut", "CreeperVine", "MiscShelf1", "NurbsPath", "Pipework2", "PlayerScaleCube.001", "PlayerScaleRef", "PlayerScaleRef.001", "LargePipeCorner (1)", "LargePipeCorner (2)", "Girder1 (4)", "ChainlinkFence (18)", "SiloShort" });
                    ladderOff = 2;
                    break;
                case "Level8Titan":
                    Move(machine, new Vector3(-36.07f, 55.12f, 26.15f));
                    break;
                case "Level9Artifice":
                    // Hides the beam object; its colliders and children go with it.
                    map?.Find("WarehouseV1 (2)/CircularRoofBeam")?.gameObject.SetActive(false);
                    var fd = GameObject.Find("/Environment/FireExit/FireExitDoorContainer/FireExitDoor")?.transform;
                    if (fd != null) fd.localPosition = new Vector3(12.356f, fd.localPosition.y, -13.3f);
                    break;
                case "Level10Adamance":
                    Move(machine, new Vector3(-108.44491f, -3.2953954f, 8.043371f));
                    var sign = GameObject.Find("/Environment/Props/QuicksandSign");
                    // A BoxCollider is added only when the sign has none, so an existing one is
                    // never resized.
                    if (sign != null && sign.GetComponent<BoxCollider>() == null)
                    {
                        var bc = sign.AddComponent<BoxCollider>();
                        bc.center = new Vector3(-0.0035f, -0.01205f, 2.01862f);
                        bc.size = new Vector3(1.5744f, 0.14967f, 4.20356f);
                    }
                    break;
                case "Level11Embrion":
                    Move(machine, new Vector3(202.6046f, 14.0158f, 3.280455f));
                    break;
                case "CompanyBuilding":
                    // GameObject.Find returns only an active object, so just the first active
                    // match at this path is switched off.
                    GameObject.Find("/Environment/ScanNodes/ScanNode")?.SetActive(false);
                    var rmat = map?.Find("GiantDrill/SteelBolt")?.GetComponent<MeshRenderer>()?.sharedMaterial;
                    // This changes the shared material, so every renderer using it gets alpha
                    // clipping, unlike the chandeliers in FixTiles, which get a cloned material.
                    if (rmat != null) HDMaterial.SetAlphaClipping(rmat, true);
                    break;
            }

            var models = map?.Find("ModelsIntroScene");
            if (models != null && pendingOff.Count > 0)
                foreach (Transform t in models) if (pendingOff.Remove(t.name)) t.gameObject.SetActive(false);

            if (ladderOff > 0)
            {
                var lad = map?.Find("Ladder1.5x (1)");
                if (lad != null)
                {
                    // Covers every renderer under the ladder, children included.
                    foreach (var r in lad.GetComponentsInChildren<Renderer>()) r.enabled = false;
                    if (ladderOff >= 2)
                        foreach (var c in lad.GetComponentsInChildren<Collider>()) c.enabled = false;
                }
            }

            // find the ship's scan node and remember its offset from the default position.
            if (!BF.GeneralImprovements)
            {
                // FindObjectsSortMode.None gives no defined order, so with several nodes headed
                // "Ship" the chosen one is arbitrary. Example: a node at (10,2,-5) with
                // BF.ShipNodeDefault at (10,0,-5) gives an offset of (0,2,0).
                BF.ShipNode = UnityEngine.Object.FindObjectsByType<ScanNodeProperties>(FindObjectsSortMode.None).FirstOrDefault(s => s.headerText == "Ship")?.transform;
                if (BF.ShipNode != null)
                    BF.ShipNodeOffset = BF.ShipNode.position - BF.ShipNodeDefault;
            }


            // let the ship radar map rebuild its contour.
            if (StartOfRound.Instance != null && P.ContourChecked != null)
                P.ContourChecked(StartOfRound.Instance.mapScreen) = false;
        }
        #region Interior tile fixes
        /// <summary>
        /// Collects the tiles of the matching flows into a HashSet, so a tile shared by several
        /// sets or flows is edited only once. Null flows, sets, weights and values are skipped. The
        /// edits change the referenced tile objects themselves, so tiles instantiated from them
        /// later carry the changes. Each tile is edited in its own try, so a failure goes to
        /// BF.Warn with the tile name and the rest still run.
        /// </summary>
        public static void FixTiles(IndoorMapType[] types)
        {
            if (!BF.F("InteriorTileFixes") || types == null) return;
            HashSet<GameObject> tiles = new HashSet<GameObject>();
            foreach (var m in types)
            {
                var flow = m?.dungeonFlow;
                if (flow == null || Array.IndexOf(interiors, flow.name) < 0) continue;
                List<TileSet> sets = new List<TileSet>();
                foreach (var node in flow.Nodes) sets.AddRange(node.TileSets);
                foreach (var line in flow.Lines)
                    foreach (var arch in line.DungeonArchetypes)
                    {
                        sets.AddRange(arch.TileSets);
                        sets.AddRange(arch.BranchStartTileSets);
                        sets.AddRange(arch.BranchCapTileSets);
                    }
                foreach (var set in sets)
                    if (set?.TileWeights?.Weights != null)
                        foreach (var w in set.TileWeights.Weights)
                            if (w?.Value != null) tiles.Add(w.Value);
            }
            // The scale is assigned, not multiplied, so calling FixTiles again leaves the door
            // containers at the same size.
            Vector3 dScale = Vector3.one * 1.176471f;

            foreach (var tile in tiles)
            {
                Transform t = tile.transform;
                // Set inside the switch and acted on after it, so tiles that share these edits run
                // them from one place.
                bool swingDoor = false, doorway = false;
                try
                {
                    switch (tile.name)
                    {
                        case "DoubleDoorRoom":
                            swingDoor = true;
                            break;
                        case "MediumRoomHallway1B":
                            swingDoor = true;
                            Transform v = t.Find("Vents (2)/Vent (1)");
                            if (v != null) v.localPosition = new Vector3(-13.095f, v.localPosition.y, v.localPosition.z);
                            break;
                        case "4x4BigStairTile":
                            // Only spawn objects whose names start with SmallItemsSpawn are
                            // disabled; other scrap spawns stay.
                            foreach (var s in tile.GetComponentsInChildren<RandomScrapSpawn>())
                                if (s.name.StartsWith("SmallItemsSpawn")) s.gameObject.SetActive(false);
                            break;
                        case "KitchenTile":
                            var cte = t.Find("TablesMisc/ArrangementA/coffeeTable")?.GetComponent<BoxCollider>();
                            var ctc = t.Find("TablesMisc/ArrangementB/coffeeTable (1)")?.GetComponent<BoxCollider>();
                            // Copies arrangement B's collider bounds onto arrangement A's, and
                            // only when both exist.
                            if (cte != null && ctc != null) { cte.center = ctc.center; cte.size = ctc.size; }
                            break;
                        case "ManorStartRoom":
                        case "ManorStartRoomSmall":
                            Transform rm = t.Find("ManorStartRoomMesh");
                            Material opq = null;
                            if (rm == null) break;
                            foreach (var ex in new[] { "Chandelier", "Chandelier2" })
                            {
                                var rr = rm.Find(ex)?.GetComponent<Renderer>();
                                if (rr == null) continue;
                                // One cloned material is made per tile from the first chandelier
                                // found and reused for the second. The original shared material is
                                // left untouched.
                                if (opq == null) { opq = UnityEngine.Object.Instantiate(rr.sharedMaterial); HDMaterial.SetAlphaClipping(opq, true); }
                                rr.sharedMaterial = opq;
                            }
                            break;
                        case "ManorStairTile":
                            Transform glass = t.Find("Vents/Vent (8)");
                            if (glass != null) glass.localPosition = new Vector3(glass.localPosition.x, -5.96f, glass.localPosition.z);
                            break;
                        case "GreenhouseTile":
                            foreach (var cn in new[] { "Colliders/Cube (4)", "Colliders/Cube (6)", "Colliders/Cube (7)", "Colliders/Cube (5)" })
                                t.Find(cn)?.gameObject.SetActive(false);
                            break;
                        case "GarageTile":
                            // Skipped whenever BF.Has returns true for this key.
                            if (BF.Has("watergun.v72lightfix")) break;
                            Transform barL = t.Find("HangingLEDBarLight (4)");
                            Transform barR = barL?.Find("IndirectLight (1)");
                            // Renames the nested light only when barL has no direct child already
                            // named IndirectLight, so a later Find by that name resolves to it.
                            if (barR != null && barL.Find("IndirectLight") == null) barR.name = "IndirectLight";
                            break;
                        case "TunnelSplit":
                        case "TunnelSplitBranchStart Variant":
                        case "TunnelSplitBranchStart2 Variant":
                            Transform excha = t.Find("Props/PropSet2/AlleyExitDoorContainer");
                            if (excha != null)
                            {
                                excha.localScale = dScale;
                                var ref2 = excha.Find("FireExitDoor/Light");
                                if (ref2 != null) ref2.localPosition = new Vector3(0.229f, ref2.localPosition.y, ref2.localPosition.z);
                            }
                            Transform exchb = t.Find("EastWallProps/AlleyExitDoorContainer (1)");
                            if (exchb != null) exchb.localScale = dScale;
                            doorway = true;
                            break;
                        case "TunnelSplitEndTile":
                            foreach (var name in new[] { "AlleyExitDoorContainer", "AlleyExitDoorContainer (1)" })
                            { var dr = t.Find(name); if (dr != null) dr.localScale = dScale; }
                            doorway = true;
                            break;
                        case "GrandTunnelRamp":
                            foreach (var name in new[] { "AlleyExitDoorContainerN", "AlleyExitDoorContainerS" })
                            {
                                var ramp = t.Find(name);
                                if (ramp == null) continue;
                                ramp.localScale = dScale;
                                var rl = ramp.Find("FireExitDoor/Light");
                                if (rl != null) rl.localPosition = new Vector3(0.052f, rl.localPosition.y, rl.localPosition.z);
                            }
                            foreach (var n in new[] { "BreakerBoxSpawn", "BreakerBoxSpawn (1)" })
                            {
                                var bx = t.Find(n);
                                // Adds 180 degrees to the current local y angle and keeps x and z.
                                if (bx != null) bx.localRotation = Quaternion.Euler(bx.localEulerAngles.x, bx.localEulerAngles.y + 180f, bx.localEulerAngles.z);
                            }
                            break;
                    }
                    // Names containing Tunnel anywhere also pass, so the TunnelSplit tiles above
                    // get the rain and light changes, while LOD fading is changed for Cave tiles
                    // only.
                    if (tile.name.StartsWith("Cave") || tile.name.Contains("Tunnel"))
                    {
                        foreach (var rs in tile.GetComponentsInChildren<ParticleSystemRenderer>())
                            if (rs.sharedMaterial != null && rs.sharedMaterial.name.StartsWith("RainParticle")
                                && !rs.name.StartsWith("RainHit") && rs.renderMode != ParticleSystemRenderMode.VerticalBillboard)
                                rs.renderMode = ParticleSystemRenderMode.VerticalBillboard;
                        if (tile.name.StartsWith("Cave"))
                            foreach (var lg in tile.GetComponentsInChildren<LODGroup>())
                                if (lg.fadeMode != LODFadeMode.None) lg.fadeMode = LODFadeMode.None;
                        foreach (var an in tile.GetComponentsInChildren<Animator>())
                            if (!an.CompareTag("PoweredLight") && an.runtimeAnimatorController != null
                                && (an.runtimeAnimatorController.name.StartsWith("MineshaftSpotlight") || an.runtimeAnimatorController.name.StartsWith("LEDHangingLight")))
                                an.tag = "PoweredLight";
                    }
                    // Applies to the two tiles that set swingDoor: DoubleDoorRoom and
                    // MediumRoomHallway1B.
                    if (swingDoor) t.Find("AnomalySpawns")?.gameObject.SetActive(false);
                    if (doorway)
                    {
                        Transform vs = t.Find("VentSpawnS");
                        // Only z changes on each vent spawn; x and y are kept.
                        if (vs != null) vs.localPosition = new Vector3(vs.localPosition.x, vs.localPosition.y, 0.1f);
                        Transform ns = t.Find("NorthWallVentSpawn");
                        if (ns != null) ns.localPosition = new Vector3(ns.localPosition.x, ns.localPosition.y, 7.901f);
                    }
                }
                catch (Exception ex){BF.Warn("tile " + tile.name, ex);}
            }
        }
        #endregion
        /// <summary>
        /// Returns the mineshaft elevator's bottom point when currentDungeonType is 4, an elevator
        /// exists, and the point 3.75 units below the map camera lies outside BF.MineStart;
        /// otherwise it returns BF.MainEntrance. Example: with the camera at y = 10, the tested
        /// point is at y = 6.25.
        /// </summary>
        public static Vector3 ExitPoint(ManualCameraRenderer cam)
        {
            RoundManager r = RoundManager.Instance;
            if (r.currentDungeonType == 4 && r.currentMineshaftElevator != null
                && !BF.MineStart.Contains(cam.mapCamera.transform.position - Vector3.up * 3.75f))
                return r.currentMineshaftElevator.elevatorBottomPoint.position;
            return BF.MainEntrance;
        }
    }

    /// <summary>
    /// RestoreFilmGrain: on each loaded scene, switches on the film grain of the scene's volume
    /// profiles, everywhere for Full and only where a menu runs for MenusOnly.
    /// </summary>
    internal static class BFFilmGrain
    {
        public static void OnScene(Scene s, LoadSceneMode m)
        {
            BFFilmGrainMode mode = BFConfig.FilmGrain != null ? BFConfig.FilmGrain.Value : BFFilmGrainMode.None;
            if (mode == BFFilmGrainMode.None) return;
            if (mode == BFFilmGrainMode.MenusOnly && UnityEngine.Object.FindObjectOfType<MenuManager>() == null) return;
            foreach (Volume v in UnityEngine.Object.FindObjectsOfType<Volume>())
                if (v.sharedProfile != null && v.sharedProfile.TryGet(out FilmGrain grain)) grain.active = true;
        }
    }
}
