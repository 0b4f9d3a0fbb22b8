/*
 * Loads the controller plugin and patches, one class at a time, every type in this assembly that
 * is marked both Absorbed and HarmonyPatch. It also provides the helpers those patches share.
 * While patching runs, Ctl.Patching is true, which lets Ctl.Use bind each module's config switch
 * and decide it once; later calls only read the stored answer. A module is off when its config
 * entry is false or when the standalone plugin with the given GUID is loaded. The soft
 * dependencies make such plugins load first, so that check can see them.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using RENLELIO.Gift;

namespace RENLELIO.Controller
{
    // Marks a patch class absorbed from a standalone mod; the plugin
    // patches only classes carrying it.
    [AttributeUsage(AttributeTargets.Class)]
    sealed class AbsorbedAttribute : Attribute { }

    // The hard dependency keeps this plugin from loading without renlelio.gift. Each soft
    // dependency only orders loading, so a named plugin that is present is already in
    // Chainloader.PluginInfos when Ctl.Use checks it.
    [BepInPlugin("renlelio.controller", "RENLELIO_Controller", "1.0.0")]
    [BepInDependency("renlelio.gift", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(Ctl.GuidClock, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(Ctl.GuidShipLoot, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(Ctl.GuidSellLimit, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(Ctl.GuidLoadingInfo, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(Ctl.GuidMapNumbers, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(Ctl.GuidSpectator, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(Ctl.GuidBaconFixer, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(Ctl.GuidLethalFixes, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(Ctl.GuidIntroTweaks, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(Ctl.GuidFixCamera, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(Ctl.GuidLogNeuter, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(Ctl.GuidVentSpawnFix, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(Ctl.GuidSpawnCycleFixes, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(Ctl.GuidSpiderFix, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(Ctl.GuidLateCompany, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(Ctl.GuidMoreCompany, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(Ctl.GuidMelee, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(Ctl.GuidJetpack, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(Ctl.GuidJetpackWarning, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(Ctl.GuidShadow, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(Ctl.GuidVehicleControls, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(Ctl.GuidEnemySound, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(Ctl.GuidButteryFixes, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("scandal.v55cruiser", BepInDependency.DependencyFlags.SoftDependency)]
    public class ControllerPlugin : BaseUnityPlugin
    {
        void Awake()
        {
            var harmony = new Harmony("renlelio.controller");
            // Set before any class processor runs, so Prepare methods that call Ctl.Use can bind
            // config; the finally block resets it even if enumerating the types throws.
            Ctl.Patching = true;
            try
            {
                foreach (var t in typeof(ControllerPlugin).Assembly.GetTypes())
                {
                    // IsDefined is called with inherit false, so a subclass of an Absorbed class
                    // is patched only if it carries the attribute itself.
                    if (!t.IsDefined(typeof(AbsorbedAttribute), false)) continue;
                    if (!t.IsDefined(typeof(HarmonyPatch), false)) continue;
                    // Each class gets its own processor, so a class that fails is logged and the
                    // rest still patch.
                    try { harmony.CreateClassProcessor(t).Patch(); }
                    catch (Exception e)
                    { Plugin.Log.LogWarning($"controller patch {t.Name} skipped: {e.Message}"); }
                }
            }
            finally { Ctl.Patching = false; }
        }
    }

    // ================================================================= BASE
    static class Ctl
    {
        /// <summary>
        /// Config section shared by Use and Bind.
        /// </summary>
        public const string Section = "컨트롤러";

        /// <summary>
        /// True only inside ControllerPlugin.Awake's patch loop.
        /// </summary>
        public static bool Patching;

        // ko / en label by the current language.
        public static string L(string ko, string en)
            => Loc.En ? en : ko;

        // Per-module switch, decided once while patching: off by config, or
        // off when the standalone mod is installed.
        static readonly Dictionary<string, bool> state = new Dictionary<string, bool>();

        /// <summary>
        /// Example: the first call made while Patching is true binds the entry with default true.
        /// If the user set it to false, the module stays off; if it is true but the GUID is in
        /// Chainloader.PluginInfos, it becomes false. Either result is stored and returned on every
        /// later call. A key first asked for after patching returns false and is not stored.
        /// </summary>
        public static bool Use(string key, string desc, string guid, string original)
        {
            bool on;
            if (state.TryGetValue(key, out on)) return on;
            if (!Patching) return false;
            // The entry is bound before the GUID check, so it appears in the config even when the
            // standalone plugin takes over.
            on = Plugin.I.Config.Bind(Section, key, true, desc).Value;
            if (!on)
                Plugin.Log.LogInfo($"controller: {original} module off by config");
            else if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(guid))
            {
                on = false;
                Plugin.Log.LogInfo($"controller: {original} ({guid}) is installed, built-in module skipped");
            }
            state[key] = on;
            return on;
        }

        /// <summary>
        /// Binds into the same section, without the on/off logic or the caching of Use.
        /// </summary>
        public static ConfigEntry<T> Bind<T>(string key, T def, string desc)
            => Plugin.I.Config.Bind(Section, key, def, desc);

        /// <summary>
        /// Holds the where|type|message strings already logged.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<string> warned
            = new System.Collections.Generic.HashSet<string>();
        public static void Warn(string where, System.Exception e)
        {
            string s = where + "|" + e.GetType().Name + "|" + e.Message;
            // Duplicates are dropped. Once 200 distinct messages have been logged, every later
            // warning, new or not, is dropped too, which keeps the log bounded.
            if (warned.Count >= 200 || !warned.Add(s)) return;
            Plugin.Log.LogWarning($"controller {where}: {e}");
        }

        /// <summary>
        /// Plugin GUIDs that Use looks up and that are listed as soft dependencies.
        /// </summary>
        public const string GuidClock = "AUniqueName.AlwaysShowClock";
        public const string GuidShipLoot = "com.github.tinyhoot.ShipLoot";
        public const string GuidSellLimit = "viviko.NoSellLimit";
        public const string GuidLoadingInfo = "LoadingInfo";
        public const string GuidMapNumbers = "PlayerMapNumbers";
        public const string GuidSpectator = "BetterSpectator";
        public const string GuidBaconFixer = "baconfixer";
        public const string GuidLethalFixes = "uk.1a3.lethalfixes";
        public const string GuidIntroTweaks = "IntroTweaks";
        public const string GuidFixCamera = "Rumi.FixCameraResolutions";
        public const string GuidLogNeuter = "BlueAmulet.LogNeuter";
        public const string GuidVentSpawnFix = "butterystancakes.lethalcompany.ventspawnfix";
        public const string GuidSpawnCycleFixes = "butterystancakes.lethalcompany.spawncyclefixes";
        public const string GuidSpiderFix = "fandovec03.SpiderPositionFix";
        public const string GuidLateCompany = "twig.latecompany";
        public const string GuidMoreCompany = "me.swipez.melonloader.morecompany";
        public const string GuidMelee = "butterystancakes.lethalcompany.meleefixes";
        public const string GuidJetpack = "butterystancakes.lethalcompany.jetpackfixes";
        public const string GuidJetpackWarning = "JetpackWarning";
        public const string GuidShadow = "shadowthrottle";
        public const string GuidVehicleControls = "uk.1a3.bettervehiclecontrols";
        public const string GuidEnemySound = "butterystancakes.lethalcompany.enemysoundfixes";
        public const string GuidButteryFixes = "butterystancakes.lethalcompany.butteryfixes";
    }
}
