/*
 * Applies startup corrections to item definitions and ship unlockable prefabs, with each group
 * gated by BF.F config flags. FixItems walks StartOfRound's item list once, editing prefab
 * components, noisemaker cooldowns, scan visuals and Item properties. A try/catch around each
 * entry logs a failure through BF.Warn and lets the loop continue. Rename changes display text on
 * the Item and its prefab scan node, and RenameScanNode applies the same text change to a spawned
 * object's own scan node. FixUnlockables adjusts furniture layers, colliders, triggers and hover
 * tips, and caches the jack-o'-lantern mesh and material in BF.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace RENLELIO.Controller;

// Per-item prefab and ItemProperties patches.
internal static class BFItems
{
    // Startup fixes + config tweaks.
    public static void FixItems()
    {
        // Keys are compared with item.name, the asset name, so Rename's changes to itemName never
        // affect these lookups.
        Dictionary<string, bool> conductive = new()
        {
            { "ControlPad", false }, { "DustPan", true }, { "FancyCup", true },
            { "LockPicker", true }, { "Shotgun", true }, { "SprayPaint", true }
        };
        Dictionary<string, bool> canGrab = new()
        {
            { "Airhorn", false }, { "CashRegister", false }, { "ChemicalJug", true },
            { "ClownHorn", false }, { "ComedyMask", false }, { "RubberDuck", false },
            { "TragedyMask", false }
        };
        Dictionary<string, bool> canInspect = new()
        {
            { "BabyKiwiEgg", false }, { "PillBottle", true }, { "SodaCanRed", true },
            { "SprayPaint", true }, { "WeedKillerBottle", true }
        };

        // These two flags are read once before the loop, while MakeConductive is read inside the
        // loop for each listed item.
        bool data = BF.F("ItemDataFixes");
        bool cooldowns = BF.F("AdjustCooldowns");

        foreach (Item item in StartOfRound.Instance.allItemsList.itemsList)
        {
#pragma warning disable UNT0031
            // Null entries in the list are skipped.
            if (item == null)
            {
                continue;
            }
#pragma warning restore UNT0031

            try
            {
                GameObject prefab = item.spawnPrefab;
                // Looked up once and shared by the Knife case and the kinematic Rigidbody step. It
                // is null when the prefab is missing or has no scan node.
                ScanNodeProperties scan = prefab != null ? prefab.GetComponentInChildren<ScanNodeProperties>() : null;

                // Prefab
                if (data && prefab != null)
                {
                    // When a case's guard fails, that item is simply left unchanged, because no
                    // other case matches the same name.
                    switch (item.name)
                    {
                        case "BabyKiwiEgg" when prefab.GetComponent<KiwiBabyItem>() is { } kiwi:
                            kiwi.isInFactory = false;
                            break;
                        case "RedLocustHive" when prefab.GetComponent<PhysicsProp>() is { } hive:
                            hive.isInFactory = false;
                            break;
                        case "ExtensionLadder" when prefab.GetComponentInChildren<KillLocalPlayer>() is { } e:
                            e.causeOfDeath = CauseOfDeath.Bludgeoning;
                            break;
                        case "FancyLamp":
                            item.verticalOffset = 0f;
                            break;
                        case "SeveredTongue":
                            item.syncDiscardFunction = true;
                            break;

                        // The when guard applies to both names. sharedMaterials returns a copy of
                        // the array, so slot 1 is set on the copy and the array is assigned back.
                        case "ProFlashlight" or "Flashlight" when prefab.GetComponent<FlashlightItem>() is { } f
                            && f.flashlightMesh != null:
                        {
                            Material[] mats = f.flashlightMesh.sharedMaterials;
                            if (mats.Length > 1)
                            {
                                mats[1] = f.bulbDark;
                                f.flashlightMesh.sharedMaterials = mats;
                            }
                            break;
                        }

                        // Copies the KnifeItem's scrap value onto the scan node and rebuilds the
                        // subtext. For example, a scrapValue of 35 gives "Value: $35".
                        case "Knife" when prefab.GetComponent<KnifeItem>() is { } k && scan != null:
                            scan.scrapValue = k.scrapValue;
                            scan.subText = $"Value: ${scan.scrapValue}";
                            break;

                        // The guard requires an untouched second material, whose name starts with
                        // BottleBin and whose scale is exactly (2, 0.4). After the edit the scale
                        // is (8.2, 0.7), so a later run no longer matches. The material is
                        // instantiated so the shared asset itself is not modified.
                        case "BottleBin" when prefab.transform.Find("BinFullOfBottles_lowDetail")?
                            .GetComponent<Renderer>() is { } bin
                            && bin.sharedMaterials.Length == 2
                            && bin.sharedMaterials[1] is { } newMat
                            && newMat.name.StartsWith("BottleBin")
                            && bin.sharedMaterials[1].GetTextureScale("_BaseColorMap") == new Vector2(2f, 0.4f):
                            Material baseMat = UnityEngine.Object.Instantiate(bin.sharedMaterials[1]);
                            Vector2 scale = new(8.2f, 0.7f);
                            baseMat.SetTextureScale("_BaseColorMap", scale);
                            baseMat.SetTextureScale("_MainTex", scale);
                            bin.sharedMaterials = [bin.sharedMaterials[0], baseMat];
                            break;

                        case "SeveredHeart":
                            // A BFHeart is added only where none exists yet, so running this again
                            // does not stack components.
                            LoopShapeKey[] keys = prefab.GetComponentsInChildren<LoopShapeKey>();
                            for (int i = 0; i < keys.Length; i++)
                            {
                                if (keys[i].GetComponent<BFHeart>() == null)
                                {
                                    keys[i].gameObject.AddComponent<BFHeart>().key = keys[i];
                                }
                            }
                            if (prefab.GetComponent<LODGroup>() is { } group)
                            {
                                // GetLODs returns an array of structs, so the change takes effect
                                // only through SetLODs. LOD 1 is filled only when it has no
                                // renderer or its first renderer is null.
                                LOD[] lods = group.GetLODs();
                                Renderer mesh = prefab.transform.Find("HeartLOD1")?.GetComponent<Renderer>();
                                if (lods.Length > 1 && mesh != null
                                    && (lods[1].renderers.Length < 1 || lods[1].renderers[0] == null))
                                {
                                    lods[1].renderers = [mesh];
                                    group.SetLODs(lods);
                                    group.size = 55f;
                                }
                            }
                            break;

                        // Swaps material slots 1 and 2 only while slot 1 is the Bone material and
                        // slot 2 is the Hand material. After the swap the guard fails, so a repeat
                        // run cannot flip them back.
                        case "SeveredThigh"
                            when prefab.transform.Find("SeveredThighLOD1")?.GetComponent<MeshRenderer>() is { } th
                            && th.sharedMaterials.Length == 4
                            && th.sharedMaterials[1] != null
                            && th.sharedMaterials[1].name.Contains("Bone")
                            && th.sharedMaterials[2] != null
                            && th.sharedMaterials[2].name.Contains("Hand"):
                            th.sharedMaterials = [th.sharedMaterials[0], th.sharedMaterials[2], th.sharedMaterials[1],
                                th.sharedMaterials[3]];
                            break;
                    }
                }

                // Cooldowns
                if (cooldowns && prefab != null)
                {
                    // -1 marks an unlisted item and is never applied. For example, ClownHorn gets
                    // 0.35, but only if its prefab has a NoisemakerProp.
                    float cd = item.name == "CashRegister" ? 2.35f
                            : item.name == "ClownHorn" ? 0.35f
                            : item.name == "Hairdryer" ? 1.35f
                            : -1f;
                    if (cd > 0 && prefab.GetComponent<NoisemakerProp>() is { } noise)
                    {
                        noise.useCooldown = cd;
                    }
                }

                // Prefab
                if (data && prefab != null)
                {
                    // Every enabled renderer on layer 13, anywhere under the prefab including
                    // inactive children, is switched off.
                    Renderer[] scanRenderers = prefab.GetComponentsInChildren<Renderer>();
                    for (int i = 0; i < scanRenderers.Length; i++)
                    {
                        Renderer scanRenderer = scanRenderers[i];
                        if (scanRenderer.enabled && scanRenderer.gameObject.layer == 13)
                        {
                            scanRenderer.enabled = false;
                        }
                    }
                    // The kinematic Rigidbody is added to the scan node's GameObject only when the
                    // prefab root has one and the scan node does not, so repeat runs add nothing.
                    if (prefab.GetComponent<Rigidbody>() != null && scan != null
                        && scan.GetComponent<Rigidbody>() == null)
                    {
                        scan.gameObject.AddComponent<Rigidbody>().isKinematic = true;
                    }
                }

                // ItemProperties
                if (data && canInspect.TryGetValue(item.name, out bool inspect))
                {
                    item.canBeInspected = inspect;
                }

                // Inspect hint
                if (data && item.canBeInspected && item.toolTips != null && item.toolTips.Length < 3
                    && !item.toolTips.Any(x => x != null && x.StartsWith("Inspect")))
                {
                    item.toolTips = item.toolTips.AddToArray("Inspect : [Z]");
                }

                // Because of short-circuiting, the MakeConductive flag is checked only for names
                // in the table.
                if (conductive.TryGetValue(item.name, out bool cond) && BF.F("MakeConductive"))
                {
                    item.isConductiveMetal = cond;
                }

                // && binds more loosely than &, so this reads TryGetValue && (!GeneralImprovements
                // & data). Both sides of & are evaluated.
                if (canGrab.TryGetValue(item.name, out bool grab) && !BF.GeneralImprovements & data)
                {
                    item.canBeGrabbedBeforeGameStart = grab;
                }
            }
            catch (Exception ex)
            {
                // The item's asset name is logged with the exception, and the remaining items are
                // still processed.
                BF.Warn($"item data {item.name}", ex);
            }
        }
    }

    // Rename items and their prefab scan nodes.
    public static void Rename()
    {
        foreach (Item item in StartOfRound.Instance.allItemsList.itemsList)
        {
#pragma warning disable UNT0031
            if (item == null)
            {
                continue;
            }
#pragma warning restore UNT0031

            // When the prefab or its scan node is missing, scan is null, and itemName is still
            // renamed.
            ScanNodeProperties scan = item.spawnPrefab != null
                ? item.spawnPrefab.GetComponentInChildren<ScanNodeProperties>()
                : null;

            // After the replacement no "Golden cup" text remains, so repeat calls change nothing.
            if (item.name == "FancyCup" && BF.F("TheGoldenGoblet"))
            {
                if (scan != null)
                {
                    scan.headerText = scan.headerText.Replace("Golden cup", "Golden goblet");
                }
                item.itemName = item.itemName.Replace("Golden cup", "Golden goblet");
            }
            else if (item.name == "Flask" && BF.F("ChemistryFlasks") && !item.itemName.Contains("Chemistry"))
            {
                if (scan != null)
                {
                    scan.headerText = scan.headerText.Replace("Flask", "Chemistry flask");
                }
                item.itemName = item.itemName.Replace("Flask", "Chemistry flask");
            }
        }
    }

    // Rename same-instance scan node.
    public static void RenameScanNode(GrabbableObject g)
    {
        // A missing object or missing itemProperties ends the call quietly.
        if (g?.itemProperties == null)
        {
            return;
        }

        // Reads the scan node on the spawned instance rather than the prefab. The item is
        // identified by its asset name.
        ScanNodeProperties scan = g.GetComponentInChildren<ScanNodeProperties>();
        if (scan == null)
        {
            return;
        }

        if (g.itemProperties.name == "FancyCup" && BF.F("TheGoldenGoblet"))
        {
            scan.headerText = scan.headerText.Replace("Golden cup", "Golden goblet");
        }
        else if (g.itemProperties.name == "Flask" && BF.F("ChemistryFlasks") && !scan.headerText.Contains("Chemistry"))
        {
            scan.headerText = scan.headerText.Replace("Flask", "Chemistry flask");
        }
    }

    // Unlockables and furniture fixes.
    public static void FixUnlockables()
    {
        // Read once. Each case below checks whichever flag it needs.
        bool cooldowns = BF.F("AdjustCooldowns");
        bool fur = BF.F("FurnitureFixes");

        foreach (UnlockableItem unlock in StartOfRound.Instance.unlockablesList.unlockables)
        {
            // A null unlockable or a missing prefab is skipped.
            GameObject prefab = unlock?.prefabObject;
#pragma warning disable UNT0031
            if (prefab == null)
            {
                continue;
            }
#pragma warning restore UNT0031

            // Captures prefab and fur. It moves the child at the given path from layer 0 to layer
            // 8, only when fur is set. A child on any other layer, or a path that is not found, is
            // left as is.
            void Solid(string path)
            {
                Transform t = prefab.transform.Find(path);
                if (fur && t != null && t.gameObject.layer == 0)
                {
                    t.gameObject.layer = 8;
                }
            }

            try
            {
                switch (unlock.unlockableName)
                {
                    case "JackOLantern":
                        InteractTrigger jol = prefab.GetComponentInChildren<InteractTrigger>();
                        // Only raises the cooldown to a floor of 0.45: a longer existing cooldown
                        // is kept.
                        if (cooldowns && jol != null && jol.cooldownTime < 0.45f)
                        {
                            jol.cooldownTime = 0.45f;
                        }
                        // Mesh and material caching happens regardless of either flag. A missing
                        // MeshFilter or MeshRenderer leaves the matching BF field null.
                        Transform pumpkin = prefab.transform.Find("PumpkinMesh");
                        if (pumpkin != null)
                        {
                            BF.PumpkinMesh = pumpkin.GetComponent<MeshFilter>()?.sharedMesh;
                            BF.PumpkinMat = pumpkin.GetComponent<MeshRenderer>()?.sharedMaterial;
                        }
                        break;

                    // Raises the cooldown to a floor of 0.2, and only when cooldown adjustment is
                    // on.
                    case "Plushie pajama man" when prefab.GetComponentInChildren<InteractTrigger>() is { } plush
                        && cooldowns && plush.cooldownTime < 0.2f:
                        plush.cooldownTime = 0.2f;
                        break;

                    // Runs only when furniture fixes are on and GeneralImprovements is off.
                    case "Inverse Teleporter"
                        when prefab.GetComponentInChildren<ShipTeleporter>()?.buttonTrigger is { } blink
                        && fur && !BF.GeneralImprovements:
                        blink.hoverTip = blink.hoverTip.Replace("Beam up", "Beam out");
                        break;

                    case "Microwave":
                        // Solid applies its own fur check. The hover-tip change below also needs
                        // fur.
                        Solid("MicrowaveBody");
                        if (prefab.transform.Find("MicrowaveBody/MicrowaveDoor/DoorButtonClose")?
                            .GetComponent<InteractTrigger>() is { } mw && fur)
                        {
                            mw.hoverTip = mw.hoverTip.Replace("Store item", "Use microwave");
                        }
                        break;

                    // The whole case is gated on fur, so with the flag off no other case runs for
                    // the fridge.
                    case "Fridge" when fur:
                        Transform[] refrig = prefab.GetComponentsInChildren<Transform>();
                        for (int i = 0; i < refrig.Length; i++)
                        {
                            Transform rt = refrig[i];
                            // A transform named FridgeBody is always moved to layer 8, so the else
                            // branch never clears its collider's trigger flag.
                            if (rt.name == "FridgeBody" || rt.gameObject.layer == 6)
                            {
                                rt.gameObject.layer = 8;
                            }
                            else if (rt.GetComponent<PlaceableObjectsSurface>() != null
                                     && rt.TryGetComponent(out Collider fc))
                            {
                                fc.isTrigger = false;
                            }
                        }
                        break;

                    case "Table":
                        Solid("TableMesh");
                        break;
                    case "Romantic table":
                        Solid("RTableMesh");
                        break;
                    case "Electric chair":
                        Solid("ElectricChair");
                        break;
                    case "Dog house":
                        Solid("DoghouseMesh");
                        break;

                    case "Sofa chair":
                        Transform sofa = prefab.transform.Find("SofaChairMesh");
                        if (fur && sofa != null)
                        {
                            // Iterating a Transform visits only its direct children, so deeper
                            // "Cube" objects are not changed.
                            foreach (Transform st in sofa)
                            {
                                if (st.name.StartsWith("Cube") && st.gameObject.layer == 0)
                                {
                                    st.gameObject.layer = 8;
                                }
                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // The failure is logged under the unlockable's name, and the loop moves on to the
                // next unlockable.
                BF.Warn($"unlockable {unlock.unlockableName}", ex);
            }
        }
    }

    // Clear microwaved list.
    public static void ClearMicrowave()
    {
        // Null or destroyed entries are skipped, and the list is cleared afterwards in every case.
        foreach (GrabbableObject g in BF.Microwaved)
        {
            if (g != null)
            {
                g.rotateObject = false;
            }
        }
        BF.Microwaved.Clear();
    }
}

/// <summary>
/// FixItems adds this component next to each LoopShapeKey on the heart prefab. Every LateUpdate it
/// advances its own clock and drives blend shapes 0 and 1 of the mesh returned by P.HeartMesh.
/// </summary>
internal class BFHeart : MonoBehaviour
{
    public LoopShapeKey key;
    /// <summary>
    /// Accumulated animation time. It is never reset and keeps advancing even when nothing is
    /// drawn.
    /// </summary>
    private float t;

    private void LateUpdate()
    {
        // When key was not assigned, it is taken from the same GameObject. If that also fails the
        // component disables itself. This frame returns either way, so animation starts on the
        // next frame.
        if (key == null)
        {
            key = GetComponent<LoopShapeKey>();
            if (key == null)
            {
                enabled = false;
            }
            return;
        }

        // A null P.HeartMesh gives a null body, and no weights are set. A null P.HeartFear leaves
        // the time scale at 1.
        SkinnedMeshRenderer body = P.HeartMesh?.Invoke(key);
        t += Time.deltaTime * (P.HeartFear?.Invoke(key) ?? 1f);

        if (body != null && key.enabled)
        {
            // Each weight moves between 0 and 100 at a different rate. For example, at t = 1,
            // shape 0 gets PingPong(156, 100) = 44 and shape 1 gets PingPong(120, 100) = 80.
            body.SetBlendShapeWeight(0, Mathf.PingPong(t * 156f, 100f));
            body.SetBlendShapeWeight(1, Mathf.PingPong(t * 120f, 100f));
        }
    }
}
