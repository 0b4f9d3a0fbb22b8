// Job K9 (Bacon bundle) with the other mods present: each mod's stand-in in stubs/ is loaded the way the loader loads a plug-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using LethalModDataLib.Features;
using loaforcsSoundAPI.SoundPacks;
using MrovLib.ContentType;
using RENLELIO.Controller;
using UnityEngine;
using Object = UnityEngine.Object;
using Xunit;

namespace RENLELIO.Tests;

public partial class ControllerBundlesTests
{
    /// <summary>
    /// Same id as the plugin's Harmony, so patches made here and owner-based unpatching match the
    /// plugin's own.
    /// </summary>
    const string Owner = "renlelio.controller";
    /// <summary>
    /// Clears each fix class's static "ready" field, so its next patch pass checks again for its
    /// library instead of reusing the earlier result.
    /// </summary>
    static void Fresh(params Type[] fixes) { foreach (var t in fixes) AccessTools.Field(t, "ready").SetValue(null, null); }
    /// <summary>
    /// Resets the fix first, so an earlier test's result cannot decide whether it patches now.
    /// </summary>
    static Harmony PatchWith(Type fix) { Fresh(fix); var h = new Harmony(Owner); h.CreateClassProcessor(fix).Patch(); return h; }
    /// <summary>
    /// Registers the plugin under its GUID, then gives it a live instance on a new GameObject, the
    /// state a successfully loaded plugin has.
    /// </summary>
    static void Load<T>() where T : BaseUnityPlugin
    {
        var info = PluginInfo.Of(typeof(T));
        Chainloader.PluginInfos[info.Metadata.GUID] = info;
        info.Instance = new GameObject(info.Metadata.Name).AddComponent<T>();
    }
    /// <summary>
    /// Entries without an instance are simply removed. A GUID that isn't registered is skipped by
    /// TryGetValue and Remove.
    /// </summary>
    static void Unload(params string[] guids)
    {
        foreach (var g in guids)
        {
            if (Chainloader.PluginInfos.TryGetValue(g, out var i) && i.Instance != null) Object.Destroy(i.Instance.gameObject);
            Chainloader.PluginInfos.Remove(g);
        }
    }

    [Fact]
    public void K9_MrovLibZeroPriceRowsTakeTheirTerminalNodesPrice()
    {
        using var w = World.Start();
        Load<MrovLib.Plugin>();
        var h = PatchWith(typeof(BaconStorePrice));
        try
        {
            TerminalNode Node(int cost, int id = -1) { var n = New<TerminalNode>(); n.itemCost = cost; n.shipUnlockableID = id; return n; }
            // The only keyword's noun links ship unlockable 7 to a node costing 150.
            var kw = New<TerminalKeyword>(); kw.compatibleNouns = new[] { new CompatibleNoun { result = Node(150, 7) } };
            w.Terminal.terminalNodes = New<TerminalNodesList>(); w.Terminal.terminalNodes.allKeywords = new[] { kw };
            // A zero price with a confirm node of 60 becomes 60.
            Assert.Equal(60, new BuyableUnlockable(w.Terminal, new RelatedNodes { Node = Node(0), NodeConfirm = Node(60) }).Price);
            // With no terminal passed, unlockable 7 still gets 150 from the keyword's node.
            Assert.Equal(150, new BuyableUnlockable(null, new RelatedNodes { Node = Node(0, 7) }).Price);
            // Unlockable 8 matches no node and stays at 0.
            Assert.Equal(0, new BuyableUnlockable(w.Terminal, new RelatedNodes { Node = Node(0, 8) }).Price);
            // The $60 case logs once, with '?' as the name.
            Assert.Equal(1, Said("controller/bacon: store price for '?' was $0 in MrovLib, now $60"));
        }
        finally { h.Unpatch(AccessTools.Constructor(typeof(BuyableUnlockable), new[] { typeof(Terminal), typeof(RelatedNodes) }), HarmonyPatchType.All, Owner); Unload("MrovLib"); Fresh(typeof(BaconStorePrice)); }
    }

    static readonly List<(string, Type)> registered = new List<(string, Type)>();
    /// <summary>
    /// Prefix on the four-argument overload that records its GUID and type arguments.
    /// </summary>
    static void SeeRegister(string __0, Type __1) => registered.Add((__0, __1));
    static bool stockRan;
    /// <summary>
    /// Postfix on the parameterless overload. __runOriginal is false when a prefix skipped the
    /// stock method.
    /// </summary>
    static void SeeStock(bool __runOriginal) => stockRan = __runOriginal;

    [Fact]
    public void K9_ModDataScanRegistersLoadedPluginsAndSkipsFailedOnes()
    {
        const string lib = "MaxWasUnavailable.LethalModDataLib";
        Load<LethalModDataLib.Plugin>();
        // An entry with no Instance, in the state of a plugin that failed to load.
        Chainloader.PluginInfos["renlelio.tests.broken"] = new PluginInfo();
        var all = AccessTools.Method(typeof(ModDataAttributeCollector), "RegisterModDataAttributes", Type.EmptyTypes);
        var probe = new Harmony("renlelio.tests.moddata");
        var h = PatchWith(typeof(BaconModData));
        try
        {
            probe.Patch(AccessTools.Method(typeof(ModDataAttributeCollector), "RegisterModDataAttributes", new[] { typeof(string), typeof(Type), typeof(object), typeof(string) }),
                prefix: new HarmonyMethod(typeof(ControllerBundlesTests), nameof(SeeRegister)));
            probe.Patch(all, postfix: new HarmonyMethod(typeof(ControllerBundlesTests), nameof(SeeStock)));
            registered.Clear(); stockRan = true;
            ModDataAttributeCollector.RegisterModDataAttributes();
            // The stock parameterless scan is skipped.
            Assert.False(stockRan);
            // Both the library itself and the controller are registered, each under its own GUID.
            Assert.Contains((lib, typeof(ModDataAttributeCollector)), registered);
            Assert.Contains((Owner, typeof(BaconModData)), registered);
            int asms = Chainloader.PluginInfos.Values.Where(i => i.Instance != null).Select(i => i.Instance.GetType().Assembly).Distinct().Count();
            // One registration GUID per distinct assembly among plugins that have an instance. The
            // broken entry adds none and is counted as skipped.
            Assert.Equal(asms, registered.Select(r => r.Item1).Distinct().Count());
            Assert.Equal(1, Said($"mod data: scanned {asms} plugin assemblies, skipped 1 plugin(s) that failed to load"));
        }
        finally { probe.UnpatchAll(probe.Id); h.Unpatch(all, HarmonyPatchType.All, Owner); Unload(lib, "renlelio.tests.broken"); Fresh(typeof(BaconModData)); }
    }

    [Fact]
    public void K9_SoundPackEventsOfMissingModsGetEmptyMappings()
    {
        Load<loaforcsSoundAPI.Plugin>();
        var h = PatchWith(typeof(BaconSoundPackMappings));
        var dir = Path.Combine(Path.GetTempPath(), "renlelio-pack-" + Guid.NewGuid().ToString("N"));
        // The pipeline's static mapping table. It is cleared in finally so no entries carry over
        // into other tests.
        var map = SoundPackLoadPipeline.mappings;
        try
        {
            Directory.CreateDirectory(Path.Combine(dir, "replacers", "more"));
            // A replacer file with a match list naming a mod that is already mapped (known) and
            // one that is not (weather).
            File.WriteAllText(Path.Combine(dir, "replacers", "a.json"), "{\"match\": [\"#weather\", \"#known\"]}");
            // A nested file holding a plain array repeats weather and adds moon, so subfolders are
            // scanned too.
            File.WriteAllText(Path.Combine(dir, "replacers", "more", "b.json"), "[\"#moon\", \"#weather\"]");
            // Not a .json file, so "#ignored" gets no mapping.
            File.WriteAllText(Path.Combine(dir, "replacers", "notes.txt"), "\"#ignored\"");
            map["known"] = new List<string> { "other" };
            // The second pack's folder has no replacers folder and adds nothing.
            SoundPackLoadPipeline.LoadSoundReplacementCollections(new SoundPack { Name = "Pack", PackFolder = dir });
            SoundPackLoadPipeline.LoadSoundReplacementCollections(new SoundPack { Name = "NoReplacers", PackFolder = Path.Combine(dir, "more") });
            Assert.Equal(new[] { "known", "moon", "weather" }, map.Keys.OrderBy(k => k));
            // The existing "known" mapping is kept, and the missing mods get empty lists. The log
            // names them once, sorted as moon then weather.
            Assert.Equal(new[] { "other" }, map["known"]);
            Assert.Empty(map["weather"]);
            Assert.Equal(1, Said("controller/bacon: sound pack 'Pack' maps sounds of mods that aren't installed; those stay vanilla: moon, weather"));
        }
        finally
        {
            h.Unpatch(AccessTools.Method(typeof(SoundPackLoadPipeline), nameof(SoundPackLoadPipeline.LoadSoundReplacementCollections)), HarmonyPatchType.All, Owner);
            map.Clear(); Directory.Delete(dir, true); Unload("me.loaforc.soundapi"); Fresh(typeof(BaconSoundPackMappings));
        }
    }

    sealed class Unloadable : System.Reflection.TypeDelegator
    {
        public Unloadable() : base(typeof(ControllerBundlesTests)) { }
        /// <summary>
        /// Every interface lookup on this type throws TypeLoadException, as happens with a type
        /// whose dependencies cannot load.
        /// </summary>
        public override Type[] GetInterfaces() => throw new TypeLoadException();
    }

    [Fact]
    public void K9_SoftMaskPatchedAtStartAndUnloadableTypeCountsAsNoReplacer()
    {
        var check = AccessTools.Method(typeof(SoftMasking.MaterialReplacer), nameof(SoftMasking.MaterialReplacer.IsMaterialReplacerType));
        // The SoftMask check is already patched by the plugin at start-up, with no patching done
        // in this test.
        Assert.Contains(Owner, Harmony.GetPatchInfo(check).Owners);
        Assert.False(SoftMasking.MaterialReplacer.IsMaterialReplacerType(new Unloadable()));
        // A second check on a new instance of the same type also returns false but logs nothing
        // new. The skip is logged once, naming the type and its assembly.
        Assert.False(SoftMasking.MaterialReplacer.IsMaterialReplacerType(new Unloadable()));
        Assert.Equal(1, Said("controller/bacon: SoftMask type scan skipped RENLELIO.Tests.ControllerBundlesTests from tests (TypeLoadException)"));
        Assert.Equal(1, Said("SoftMask type scan skipped"));
    }

    static IEnumerable<CodeInstruction> SlotFixCall(IEnumerable<CodeInstruction> code)
    {
        var l = code.ToList();
        // Inserts two instructions just before the final one: a load of the first argument (the
        // slot index) and a call to the slot fix's UpdateSlotIcons. This is the call the test
        // expects the bacon patch to replace.
        l.InsertRange(l.Count - 1, new[] { new CodeInstruction(OpCodes.Ldarg_1),
            new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(DestroyItemInSlotFix.Plugin), nameof(DestroyItemInSlotFix.Plugin.UpdateSlotIcons))) });
        return l;
    }

    [Fact]
    public void K9_SlotFixCallInDestroyItemInSlotBecomesTheVanillaIconLine()
    {
        using var w = World.Start();
        var slot = AccessTools.Method(typeof(PlayerControllerB), nameof(PlayerControllerB.DestroyItemInSlot));
        var mod = new Harmony("renlelio.tests.slotfix");
        var h = new Harmony(Owner);
        Load<DestroyItemInSlotFix.Plugin>();
        Chainloader.PluginInfos["com.github.teamxiaolan.dawnlib"] = new PluginInfo();
        try
        {
            mod.Patch(slot, transpiler: new HarmonyMethod(typeof(ControllerBundlesTests), nameof(SlotFixCall)));
            var icon = w.Hud.itemSlotIcons[2] = w.Add<UnityEngine.UI.Image>();
            w.Me.DestroyItemInSlot(2);
            // With the mod's call in place, the icon stays enabled after the item is destroyed.
            Assert.True(icon.enabled);
            h.CreateClassProcessor(typeof(BaconDestroyItemSlot)).Patch();
            w.Me.DestroyItemInSlot(2);
            // After the bacon transpiler is applied, the same call leaves the icon disabled, and
            // the replacement is logged once.
            Assert.False(icon.enabled);
            Assert.Equal(1, Said("controller/bacon: restored the vanilla icon lines DestroyItemInSlotFix replaced"));
        }
        finally { mod.UnpatchAll(mod.Id); h.Unpatch(slot, HarmonyPatchType.Transpiler, Owner); Unload("JacobG5.DestroyItemInSlotFix", "com.github.teamxiaolan.dawnlib"); }
    }

    [Fact]
    public void K9_SpectatingPausesWhilePoltergeistFreeCameraIsOn()
    {
        // Spectate's static detection state, saved so the finally can put it back.
        var state = new[] { "ghostChecked", "ghostFlag", "ghostInst" }.Select(n => AccessTools.Field(typeof(Spectate), n)).ToArray();
        var was = state.Select(f => f.GetValue(null)).ToArray();
        using var w = World.Start();
        try
        {
            // Setting ghostChecked to false makes the spectate code look for Poltergeist again
            // during this test.
            state[0].SetValue(null, false);
            var cam = Poltergeist.SpectatorCamController.instance = w.Add<Poltergeist.SpectatorCamController>();
            cam.enabled = false;
            w.Hud.Inventory.targetAlpha = 1f;
            Ref<HUDManager, bool>("hasLoadedSpectateUI")(w.Hud) = true;
            w.Me.isPlayerDead = true;
            Engine.Run(10);
            // With the free camera off, spectating runs and hides the inventory.
            Assert.True(Spectate.Active);
            Assert.Equal(0f, w.Hud.Inventory.targetAlpha);
            cam.enabled = true;
            Engine.Run(10);
            // With the camera on, spectating pauses and the inventory fade returns to 1. Turning
            // it off again resumes spectating.
            Assert.False(Spectate.Active);
            Assert.Equal(1f, w.Hud.Inventory.targetAlpha);
            cam.enabled = false;
            Engine.Run(10);
            Assert.Equal(0f, w.Hud.Inventory.targetAlpha);
            Assert.Contains(started.Log, l => l.Contains("controller spectate: Poltergeist found, pausing while its free camera is on"));
        }
        finally
        {
            // Ten frames alive end spectating before the camera instance is cleared and the saved
            // state restored.
            w.Me.isPlayerDead = false; Engine.Run(10);
            Poltergeist.SpectatorCamController.instance = null;
            for (int i = 0; i < state.Length; i++) state[i].SetValue(null, was[i]);
        }
    }
}
