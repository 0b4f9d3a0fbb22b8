// Stand-in for the BepInEx mod loader's plugin model: BaseUnityPlugin, the BepInPlugin and
// BepInDependency attributes, PluginInfo, Paths.ConfigPath and Chainloader.PluginInfos.
// Written from the callers in src/; example/'s Loader plays the chainloader's part.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public IEnumerable<BepInDependency> Dependencies { get; set; } = Array.Empty<BepInDependency>();
        public BaseUnityPlugin Instance { get; set; }
        public string TypeName { get; set; }
        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";

        /// <summary>Stand-in helper: the info of a plugin class, read from its attributes.</summary>
        public static PluginInfo Of(Type type) => new PluginInfo
        {
            Metadata = type.GetCustomAttribute<BepInPlugin>(),
            Dependencies = type.GetCustomAttributes<BepInDependency>().ToList(),
            TypeName = type.FullName,
        };
    }

    public static class Paths
    {
        /// <summary>
        /// This stub sets the config folder from the working directory and lets any caller reassign
        /// it; in BepInEx the path is derived from the game's BepInEx root at startup and its
        /// setter is not public.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException($"{GetType().FullName} has no [BepInPlugin]");
            Info = Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info) && info != null ? info : PluginInfo.Of(GetType());
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), meta);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
