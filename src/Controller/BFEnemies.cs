/*
 * Adjusts every entry of BF.Enemies once, switching on its key to patch the enemy type, its prefab
 * or the prefab's children, and then resetting spawn counters and LOD fading for all entries. Two
 * helper components are attached to prefab children: BFWormHide ties a renderer to the worm's
 * emerged flag, and BFShrinkHide hides renderers while its object is scaled below a size and
 * raises events when that changes. Both do their work in LateUpdate rather than when they are
 * attached. TrackHive is separate and hands a spawned hive to Scrap.Track.
 */
using System;
using RENLELIO;
using UnityEngine;
using UnityEngine.Events;

namespace RENLELIO.Controller {

// Enemy type fixes applied to every registered enemy
internal static class BFEnemies {

    public static void FixTypes() {
        // The four switches are read once, before the loop, so every entry is judged by the same
        // values.
        bool dataFixes=BF.F("EnemyDataFixes"), radarDots=BF.F("EnemyRadarDots"), fadeFix=BF.F("EnemyLodPop"), playerFix=BF.F("PlayermodelPatches");
        foreach (var entry in BF.Enemies) {
            EnemyType type=entry.Value;
            GameObject prefab=type.enemyPrefab;
            // Set only by the DressGirl and ClaySurgeon cases and read by the shadow step after
            // the switch.
            bool isDuplicated=false;
            // An exception in any step is caught per entry, so one bad entry never stops the
            // others; it also skips that entry's later resets.
            try {
                switch (entry.Key) {
                // Blob can't die unless everything can
                case "Blob":
                    if (dataFixes && !BF.EverythingCanDie) type.canDie=false;
                    break;
                // The nest's scan node doesn't need line of sight and sits at the nest's center
                case "RadMech":
                    ScanNodeProperties scan=type.nestSpawnPrefab!=null ? type.nestSpawnPrefab.GetComponentInChildren<ScanNodeProperties>() : null;
                    if (dataFixes && scan!=null) {
                        scan.requiresLineOfSight=false;
                        // X and Z are zeroed and Y is kept, so the node moves to the nest's
                        // vertical axis without changing height.
                        scan.transform.localPosition=new Vector3(0f, scan.transform.localPosition.y, 0f);
                    }
                    break;
                // Forest Giant's ScanNodeProperties have the wrong name
                case "ForestGiant":
                    ScanNodeProperties scan2=prefab?.GetComponentInChildren<ScanNodeProperties>();
                    if (dataFixes && scan2!=null) scan2.headerText="Forest Keeper";
                    break;
                // These get their shadows turned off below
                case "DressGirl":
                case "ClaySurgeon":
                    isDuplicated=true;
                    break;
                // The Cave Dweller's item isn't conductive
                case "CaveDweller":
                    Item item=prefab?.GetComponent<CaveDwellerPhysicsProp>()?.itemProperties;
                    if (dataFixes && item!=null) item.isConductiveMetal=false;
                    break;
                // Sand worms can't be destroyed
                case "SandWorm":
                    if (dataFixes) type.canBeDestroyed=false;
                    // Hide the worm's renderer while it hasn't emerged
                    SandWormAI worm=prefab?.GetComponent<SandWormAI>();
                    // The path is searched under the worm's own transform and only when the prefab
                    // has a SandWormAI.
                    Renderer render=worm!=null ? worm.transform.Find("MeshContainer/Renderer")?.GetComponent<Renderer>() : null;
                    // The check against an existing BFWormHide keeps a second run from stacking
                    // components.
                    if (dataFixes && render!=null && render.GetComponent<BFWormHide>()==null) render.gameObject.AddComponent<BFWormHide>();
                    break;
                // Mesh is a different size than the regular radar dot
                case "SpringMan":
                    Transform dot=prefab?.transform.Find("SpringManModel/MapDot (2)");
                    if (radarDots && dot!=null) {
                        // The Y scale becomes the mean of X and Z, and the dot is raised by the
                        // new height minus half the old one. For a scale of (0.6, 0.2, 1.0), the
                        // target is 0.8, the dot moves up by 0.8 − 0.1 = 0.7, and the scale
                        // becomes (0.6, 0.8, 1.0).
                        float target=(dot.localScale.x+dot.localScale.z)/2f;
                        dot.localPosition=dot.localPosition+(target-dot.localScale.y/2f)*Vector3.up;
                        dot.localScale=new Vector3(dot.localScale.x, target, dot.localScale.z);
                    }
                    break;
                // Crawler's radar dot is moved to a fixed height
                case "Crawler":
                    Transform dot2=prefab?.transform.Find("CrawlerModel/MapDot");
                    // Only Y is replaced, with a fixed 2; X and Z are kept.
                    if (radarDots && dot2!=null) dot2.localPosition=new Vector3(dot2.localPosition.x, 2f, dot2.localPosition.z);
                    break;
                // The Bush Wolf's player heads are hidden while they're shrunk
                case "BushWolf":
                    Transform bushWolf=prefab?.GetComponent<BushWolfEnemy>()?.creatureAnimator?.transform;
                    if (playerFix && bushWolf!=null) {
                        foreach (string name in new string[]{"PlayerHeadDisconnected", "metarigContainer/metarig/Bone.001/UpperChest/Neck1/Neck2/Neck3/Head/PlayerHead"}) {
                            GameObject playerRoot=bushWolf.Find(name)?.gameObject;
                            // A head that is missing or already has BFShrinkHide is skipped, so
                            // repeat runs add nothing.
                            if (playerRoot==null || playerRoot.GetComponent<BFShrinkHide>()!=null) continue;
                            var shrink=playerRoot.AddComponent<BFShrinkHide>();
                            // minSize must be set before Refresh; the head shows only while every
                            // axis of its local scale is at least 0.3.
                            shrink.minSize=Vector3.one*0.3f;
                            shrink.Refresh();
                            // This searches the head object and its children, because the
                            // component sits on the head.
                            ParticleSystem particle=shrink.GetComponentInChildren<ParticleSystem>();
                            if (particle==null) continue;
                            // Stop the particles while the head is hidden
                            shrink.onAppear.AddListener(particle.Play);
                            shrink.onDisappear.AddListener(particle.Stop);
                        }
                    }
                    break;
                // The Butler's broom and knife are hidden while they're shrunk
                case "Butler":
                    Transform butler=prefab?.GetComponent<ButlerEnemyAI>()?.creatureAnimator?.transform;
                    // Each bone gets its own threshold: 0.01 for the broom and 0.025 for the
                    // knife.
                    if (dataFixes && butler!=null) foreach ((string bone, float min) in new (string, float)[]{("metarig/spine/Broom", 0.01f), ("Rig 1/Arms/RightArm/upperRightArmContainer/upper_arm.R_target/Knife", 0.025f)}) {
                        Transform item2=butler.Find(bone);
                        if (item2==null || item2.GetComponent<BFShrinkHide>()!=null) continue;
                        var shrink=item2.gameObject.AddComponent<BFShrinkHide>();
                        shrink.minSize=Vector3.one*min;
                        shrink.Refresh();
                    }
                    break;
                }
                // We don't want our options to be constrained by the game's whims
                type.numberSpawned=0;
                type.hasSpawnedAtLeastOne=false;
                // LODGroups don't fade between levels
                if (fadeFix && prefab!=null && entry.Key!="BushWolf" && entry.Key!="GiantKiwi") foreach (var lod in prefab.GetComponentsInChildren<LODGroup>()) if (lod.fadeMode!=LODFadeMode.None) lod.fadeMode=LODFadeMode.None;
                // Renderers on layer 19 of these enemies don't cast shadows
                if (dataFixes && isDuplicated && prefab!=null) foreach (var rend in prefab.GetComponentsInChildren<Renderer>()) if (rend.gameObject.layer==19) rend.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
            } catch (Exception e) {
                BF.Warn("enemy type "+entry.Key, e);
            }
        }
    }

    // Track the spawned hive as scrap
    public static void TrackHive(RedLocustBees bees) {
        // Both conditions must hold; a null hive is never passed on.
        if (P.HiveSpawned(bees) && bees.hive!=null) Scrap.Track(bees.hive);
    }

}

// Hides the worm's renderer while the worm hasn't emerged
internal class BFWormHide : MonoBehaviour {

    private SandWormAI worm;
    private Renderer rend;

    /// <summary>
    /// The lookups run lazily on the first LateUpdate; if either part is missing, the component
    /// disables itself, so LateUpdate stops being called.
    /// </summary>
    private void LateUpdate() {
        if (worm==null) {
            worm=GetComponentInParent<SandWormAI>();
            rend=GetComponent<Renderer>();
            if (worm==null || rend==null) {
                enabled=false;
                return;
            }
        }
        // This is re-applied every frame, so the renderer follows the emerged flag both ways.
        rend.forceRenderingOff=!worm.emerged;
    }

}

// Hides the renderers while the object is scaled below minSize
internal class BFShrinkHide : MonoBehaviour {

    public readonly UnityEvent onAppear=new();
    public readonly UnityEvent onDisappear=new();
    /// <summary>
    /// Compared per axis against local scale, so a single axis below its bound hides the object.
    /// </summary>
    public Vector3 minSize;

    /// <summary>
    /// Starts true, so the first LateUpdate fires an event only if the object is already too small.
    /// </summary>
    private bool shown=true;
    /// <summary>
    /// Empty until Refresh fills it, so earlier changes still fire events but hide nothing.
    /// </summary>
    private Renderer[] rends=new Renderer[0];

    /// <summary>
    /// Collects the renderers once and applies the current shown state to them; renderers added
    /// later are not covered until it is called again.
    /// </summary>
    public void Refresh() {
        rends=GetComponentsInChildren<Renderer>();
        foreach (var rend in rends) rend.forceRenderingOff=!shown;
    }

    private void LateUpdate() {
        // With minSize (0.3, 0.3, 0.3), a scale of (0.3, 0.3, 0.3) shows the object, but (0.29, 1,
        // 1) hides it.
        bool showIt=transform.localScale is Vector3 scale && scale.x>=minSize.x && scale.y>=minSize.y && scale.z>=minSize.z;
        // Renderers and events are touched only when the state flips, not every frame.
        if (showIt==shown) return;
        shown=showIt;
        foreach (var rend in rends) if (rend!=null) rend.forceRenderingOff=!showIt;
        (showIt ? onAppear : onDisappear).Invoke();
    }

}

}
