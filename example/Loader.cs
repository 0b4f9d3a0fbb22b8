// The start: does the mod loader's part and no more. It takes the plugin classes from the
// input-utils, Gift, Curse and Controller assemblies, orders them by [BepInDependency], puts each
// PluginInfo into Chainloader.PluginInfos and adds each plugin to one manager GameObject, so that
// the stand-in engine runs its Awake. Tests start the plugins through this same code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

public static class Loader
{
    public static readonly string[] Assemblies = { "LethalCompanyInputUtils", "RENLELIO_Gift", "RENLELIO_Curse", "RENLELIO_Controller" };
    static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
    static readonly object gate = new object();
    static List<string> lines;

    /// <summary>The manager object that holds every plugin; null before Start.</summary>
    public static GameObject Manager { get; private set; }

    /// <summary>Loads the plugins once per process and returns the lines that tell what loaded
    /// and what was skipped; later calls return the same lines. configDir, when given, becomes
    /// Paths.ConfigPath.</summary>
    public static List<string> Start(string configDir = null)
    {
        lock (gate)
        {
            if (lines != null) return lines;
            if (configDir != null) Paths.ConfigPath = Path.GetFullPath(configDir);
            var found = new List<Type>();
            foreach (var name in Assemblies)
            {
                Assembly asm;
                try { asm = Assembly.Load(new AssemblyName(name)); }
                catch (FileNotFoundException) { continue; }
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                found.AddRange(types.Where(t => t.IsClass && !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)
                    && t.GetCustomAttribute<BepInPlugin>() != null));
            }

            var infos = new Dictionary<string, PluginInfo>();
            var typeOf = new Dictionary<PluginInfo, Type>();
            var result = new List<string>();
            foreach (var t in found)
            {
                var info = PluginInfo.Of(t);
                if (infos.ContainsKey(info.Metadata.GUID)) { Skip(result, info, "another plugin has the same GUID"); continue; }
                infos[info.Metadata.GUID] = info;
                typeOf[info] = t;
            }

            Manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(Manager);
            var loaded = new HashSet<string>();
            foreach (var info in Order(infos))
            {
                var missing = info.Dependencies.FirstOrDefault(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0
                    && !loaded.Contains(d.DependencyGUID));
                if (missing != null)
                {
                    Skip(result, info, infos.ContainsKey(missing.DependencyGUID)
                        ? $"its hard dependency {missing.DependencyGUID} did not load"
                        : $"its hard dependency {missing.DependencyGUID} is missing");
                    continue;
                }
                Chainloader.PluginInfos[info.Metadata.GUID] = info;
                string awakeError = null;
                Application.LogCallback onLog = (msg, stack, type) => { if (type == LogType.Exception) awakeError ??= msg; };
                Application.logMessageReceived += onLog;
                try { info.Instance = (BaseUnityPlugin)Manager.AddComponent(typeOf[info]); }
                catch (Exception e)
                {
                    var inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                    Log.LogError($"Error loading {info.Metadata.GUID}: {inner}");
                    Skip(result, info, $"it threw while loading: {inner.GetType().Name}: {inner.Message}");
                    continue;
                }
                finally { Application.logMessageReceived -= onLog; }
                if (awakeError != null) Log.LogError($"{info.Metadata.GUID} threw in Awake: {awakeError}");
                loaded.Add(info.Metadata.GUID);
                result.Add($"Loaded {Describe(info)}" + (awakeError != null ? $" (Awake threw: {awakeError.Split('\n')[0].Trim()})" : ""));
            }
            return lines = result;
        }
    }

    static string Describe(PluginInfo info) => $"{info.Metadata.GUID} ({info.Metadata.Name} {info.Metadata.Version})";

    static void Skip(List<string> result, PluginInfo info, string reason)
    {
        Log.LogWarning($"Skipping {Describe(info)}: {reason}");
        result.Add($"Skipped {Describe(info)}: {reason}");
    }

    /// <summary>Dependencies (hard or soft) that are present come first; otherwise the found order stays.</summary>
    static List<PluginInfo> Order(Dictionary<string, PluginInfo> infos)
    {
        var order = new List<PluginInfo>();
        var seen = new HashSet<string>();
        void Visit(PluginInfo info)
        {
            if (!seen.Add(info.Metadata.GUID)) return;
            foreach (var d in info.Dependencies)
                if (infos.TryGetValue(d.DependencyGUID, out var dep)) Visit(dep);
            order.Add(info);
        }
        foreach (var info in infos.Values) Visit(info);
        return order;
    }
}
