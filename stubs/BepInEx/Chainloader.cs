// Stand-in for BepInEx's Chainloader (BepInEx is not available here); written from CraftFrom's callers and the example host's needs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap;

public static class Chainloader
{
    private static readonly ManualLogSource Log = new("BepInEx");
    private static GameObject manager;

    /// <summary>The loaded plug-ins by GUID.</summary>
    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

    /// <summary>
    /// Stand-in only: finds the [BepInPlugin] classes in the assemblies, leaves out those with a
    /// present incompatibility or a missing hard dependency, and adds the rest, dependencies first,
    /// as components of one manager object (Awake runs now; Start and Update with the frames).
    /// </summary>
    public static List<PluginInfo> Load(IEnumerable<Assembly> assemblies)
    {
        var found = new SortedDictionary<string, PluginInfo>(StringComparer.Ordinal);
        foreach (var type in assemblies.SelectMany(a => a.GetTypes()))
        {
            if (!type.IsAbstract && type.IsSubclassOf(typeof(BaseUnityPlugin)) &&
                type.GetCustomAttribute<BepInPlugin>() is { } meta)
                found[meta.GUID] = PluginInfo.Describe(type, meta);
        }
        var order = new List<PluginInfo>();
        var seen = new HashSet<string>();
        void Visit(PluginInfo plugin)
        {
            if (!seen.Add(plugin.Metadata.GUID)) return;
            foreach (var dependency in plugin.Dependencies)
                if (found.TryGetValue(dependency.DependencyGUID, out var first)) Visit(first);
            order.Add(plugin);
        }
        foreach (var plugin in found.Values) Visit(plugin);

        if (!manager) manager = new GameObject("BepInEx_Manager");
        var loaded = new List<PluginInfo>();
        foreach (var plugin in order)
        {
            var guid = plugin.Metadata.GUID;
            var incompatible = plugin.Incompatibilities.Select(i => i.IncompatibilityGUID)
                .FirstOrDefault(id => found.ContainsKey(id) || PluginInfos.ContainsKey(id));
            var missing = plugin.Dependencies.FirstOrDefault(d =>
                d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !PluginInfos.ContainsKey(d.DependencyGUID));
            var reason = PluginInfos.ContainsKey(guid) ? "it is already loaded"
                : incompatible != null ? "it is incompatible with " + incompatible
                : missing != null ? "it needs " + missing.DependencyGUID
                : null;
            if (reason != null)
            {
                Log.LogWarning($"Skipping {plugin} ({guid}) because {reason}.");
                continue;
            }
            PluginInfos[guid] = plugin;
            try
            {
                manager.AddComponent(plugin.Type);
                loaded.Add(plugin);
            }
            catch (Exception failure)
            {
                PluginInfos.Remove(guid);
                Log.LogError($"Error loading {plugin} ({guid}): {failure}");
            }
        }
        return loaded;
    }

    /// <summary>Stand-in only: destroys the manager object (OnDestroy runs) and forgets all plug-ins.</summary>
    public static void Unload()
    {
        if (manager) UnityEngine.Object.DestroyImmediate(manager);
        manager = null;
        PluginInfos.Clear();
    }
}
