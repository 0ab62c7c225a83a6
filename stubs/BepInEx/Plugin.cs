// Stand-in for BepInEx's plug-in base, plug-in attributes and paths (BepInEx is not available here); written from CraftFrom's callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

public abstract class BaseUnityPlugin : MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        var meta = GetType().GetCustomAttribute<BepInPlugin>()
            ?? throw new InvalidOperationException(GetType() + " has no BepInPlugin attribute.");
        if (!Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info) || info.Type != GetType())
            info = PluginInfo.Describe(GetType(), meta);
        info.Instance = this;
        Info = info;
        Logger = new ManualLogSource(meta.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
    }

    public PluginInfo Info { get; }
    protected ManualLogSource Logger { get; }
    public ConfigFile Config { get; }
}

public class PluginInfo
{
    public BepInPlugin Metadata { get; set; }
    public BaseUnityPlugin Instance { get; set; }
    /// <summary>Path of the assembly that holds the plug-in.</summary>
    public string Location { get; set; }
    public IEnumerable<BepInDependency> Dependencies { get; set; } = [];
    public IEnumerable<BepInIncompatibility> Incompatibilities { get; set; } = [];
    internal Type Type;

    internal static PluginInfo Describe(Type type, BepInPlugin meta) => new()
    {
        Metadata = meta,
        Location = type.Assembly.Location,
        Dependencies = type.GetCustomAttributes<BepInDependency>(),
        Incompatibilities = type.GetCustomAttributes<BepInIncompatibility>(),
        Type = type
    };

    public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
}

[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin(string GUID, string Name, string Version) : Attribute
{
    public string GUID { get; } = GUID;
    public string Name { get; } = Name;
    public System.Version Version { get; } = System.Version.TryParse(Version, out var v) ? v : new System.Version();
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class BepInDependency(string DependencyGUID,
    BepInDependency.DependencyFlags Flags = BepInDependency.DependencyFlags.HardDependency) : Attribute
{
    [Flags]
    public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

    public string DependencyGUID { get; } = DependencyGUID;
    public DependencyFlags Flags { get; } = Flags;
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class BepInIncompatibility(string IncompatibilityGUID) : Attribute
{
    public string IncompatibilityGUID { get; } = IncompatibilityGUID;
}

public static class Paths
{
    /// <summary>
    /// Paths are rooted at a BepInEx folder under the program's base directory unless the host
    /// calls SetRoot, whereas real BepInEx sets them during startup from the game's own folder.
    /// </summary>
    static Paths() => SetRoot(Path.Combine(AppContext.BaseDirectory, "BepInEx"));

    public static string BepInExRootPath { get; private set; }
    public static string ConfigPath { get; private set; }
    public static string PluginPath { get; private set; }

    /// <summary>Stand-in only: the host picks the BepInEx folder (config = root/config, plugins = root/plugins).</summary>
    public static void SetRoot(string bepInExRoot)
    {
        BepInExRootPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(bepInExRoot));
        ConfigPath = Path.Combine(BepInExRootPath, "config");
        PluginPath = Path.Combine(BepInExRootPath, "plugins");
    }
}
