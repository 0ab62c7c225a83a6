using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

using HarmonyLib;
using JetBrains.Annotations;

namespace ServerSync;

[PublicAPI]
internal abstract class OwnConfigEntryBase
{
    /// <summary>
    /// The entry follows the server's value unless this is cleared.
    /// </summary>
    public bool SynchronizedConfig = true;
    public object LocalBaseValue;

    public abstract ConfigEntryBase BaseConfig { get; }
}

[PublicAPI]
internal class SyncedConfigEntry<T>(ConfigEntry<T> sourceConfig) : OwnConfigEntryBase
{
    public readonly ConfigEntry<T> SourceConfig = sourceConfig;
    public T Value
    {
        get => SourceConfig.Value;
        set => SourceConfig.Value = value;
    }

    public override ConfigEntryBase BaseConfig => SourceConfig;

    public void AssignLocalValue(T value)
    {
        // A non-null LocalBaseValue means another value is live, so the local one is stored aside
        // instead of overwriting it.
        if (LocalBaseValue == null)
            Value = value;
        else
            LocalBaseValue = value;
    }
}

[PublicAPI]
internal sealed class CustomSyncedValue<T> : CustomSyncedValueBase
{
    public T Value
    {
        get => (T)BoxedValue;
        set => BoxedValue = value;
    }

    /// <summary>
    /// Assigning here boxes a T from the start, so the getter's cast also holds for default.
    /// </summary>
    public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default, int priority = 0)
        : base(configSync, identifier, typeof(T), priority) =>
        Value = value;

    public void AssignLocalValue(T value)
    {
        // Only the owning side writes the shared value; otherwise only the local base changes.
        if (localIsOwner)
            Value = value;
        else
            LocalBaseValue = value;
    }
}

/// <summary>
/// Sends the synced values and the lock from a server to its clients over the routed RPC
/// "&lt;name&gt; ConfigSync": to each peer as it connects, and to all peers when a value changes.
/// A client keeps its own value in LocalBaseValue, so its file keeps it; the server's value is in
/// force while the server's lock holds, the client's own otherwise.
/// </summary>
[PublicAPI]
internal sealed class ConfigSync
{
    /// <summary>
    /// Set on a client whose server lists it as an admin: the lock does not hold for it. Static, so
    /// it outlives a session; the plug-in clears it when this process starts a server.
    /// </summary>
    private static bool lockExempt;
    private static readonly List<ConfigSync> All = new();
    private static Harmony patches;
    private readonly List<OwnConfigEntryBase> entries = new();
    /// <summary>The server's value text of each entry, kept while it is applied here.</summary>
    private readonly Dictionary<OwnConfigEntryBase, string> serverValues = new();
    private ZRoutedRpc registered;
    private bool forceLock;
    /// <summary>The server's lock while its values are applied here; null otherwise.</summary>
    private bool? serverLock;
    private bool applying;

    public readonly string Name;
    public string DisplayName;
    public string CurrentVersion;
    public bool InitialSyncDone { get; private set; }

    public bool IsLocked
    {
        get => (serverLock ?? forceLock) && !lockExempt;
        set
        {
            forceLock = value;
            Broadcast();
        }
    }

    private string Rpc => Name + " ConfigSync";

    public ConfigSync(string name)
    {
        Name = name;
        All.Add(this);
        if (patches != null) return;
        // Own Harmony instance, so the plug-in's [HarmonyPatch] groups never carry these.
        patches = new Harmony("ServerSync." + name);
        try
        {
            patches.Patch(AccessTools.DeclaredMethod(typeof(ZNet), nameof(ZNet.Awake)),
                postfix: new HarmonyMethod(typeof(ConfigSync), nameof(SessionStarted)));
            patches.Patch(AccessTools.DeclaredMethod(typeof(ZRoutedRpc), nameof(ZRoutedRpc.AddPeer)),
                postfix: new HarmonyMethod(typeof(ConfigSync), nameof(PeerAdded)));
            patches.Patch(AccessTools.DeclaredMethod(typeof(ConfigEntryBase), nameof(ConfigEntryBase.GetSerializedValue)),
                prefix: new HarmonyMethod(typeof(ConfigSync), nameof(SerializeLocal)));
        }
        catch (Exception failure)
        {
            UnityEngine.Debug.LogError("ServerSync could not install its patches: " + failure.GetBaseException().Message);
        }
    }

    public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
    {
        SyncedConfigEntry<T> entry = new(configEntry);
        // A plug-in loaded again in this process binds a new entry under the same name.
        entries.RemoveAll(e => e.BaseConfig.Definition == configEntry.Definition);
        entries.Add(entry);
        configEntry.SettingChanged += (_, _) =>
        {
            if (applying) return;
            // A client's own change is its own value; the server's stays in force while locked.
            if (entry.LocalBaseValue != null)
            {
                entry.LocalBaseValue = configEntry.BoxedValue;
                if (IsLocked && serverValues.TryGetValue(entry, out string text)) Apply(entry, text);
            }
            Broadcast();
        };
        return entry;
    }

    /// <summary>
    /// A new session first puts back the player's own values, then listens on the session's RPC.
    /// </summary>
    private static void SessionStarted()
    {
        foreach (ConfigSync sync in All)
        {
            sync.RestoreLocal();
            sync.Register();
        }
    }

    private static void PeerAdded(ZNetPeer peer)
    {
        foreach (ConfigSync sync in All)
        {
            sync.Register();
            if (ZNet.instance && ZNet.instance.IsServer()) sync.Send(peer.m_uid);
        }
    }

    /// <summary>
    /// While the lock holds and a server's value is in use, the file gets the player's own value.
    /// </summary>
    private static bool SerializeLocal(ConfigEntryBase __instance, ref string __result)
    {
        foreach (ConfigSync sync in All)
            foreach (OwnConfigEntryBase entry in sync.entries)
                if (ReferenceEquals(entry.BaseConfig, __instance) && entry.LocalBaseValue != null && sync.IsLocked)
                {
                    __result = TomlTypeConverter.ConvertToString(entry.LocalBaseValue, __instance.SettingType);
                    return false;
                }
        return true;
    }

    private void Register()
    {
        ZRoutedRpc rpc = ZRoutedRpc.instance;
        if (rpc == null || ReferenceEquals(rpc, registered)) return;
        registered = rpc;
        rpc.Register<ZPackage>(Rpc, Receive);
    }

    private void Broadcast()
    {
        if (!ZNet.instance || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
        foreach (ZNetPeer peer in ZNet.instance.GetPeers()) Send(peer.m_uid);
    }

    /// <summary>
    /// The package holds the lock, whether the server's admin list holds the target's player, then
    /// each synced entry as "section", "key", value text.
    /// </summary>
    private void Send(long target)
    {
        if (ZRoutedRpc.instance == null) return;
        ZPackage package = new();
        package.Write(IsLocked);
        package.Write(ZNet.instance.GetPeer(target) is { } peer && ZNet.instance.IsAdmin(peer.m_playerID));
        List<OwnConfigEntryBase> synced = entries.FindAll(entry => entry.SynchronizedConfig);
        package.Write(synced.Count);
        foreach (OwnConfigEntryBase entry in synced)
        {
            ConfigEntryBase config = entry.BaseConfig;
            package.Write(config.Definition.Section);
            package.Write(config.Definition.Key);
            package.Write(TomlTypeConverter.ConvertToString(config.BoxedValue, config.SettingType));
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(target, Rpc, package);
    }

    private void Receive(long sender, ZPackage package)
    {
        // Only a client takes values, and only from its server.
        if (!ZNet.instance || ZNet.instance.IsServer() || ZNet.instance.GetServerPeer()?.m_uid != sender) return;
        serverLock = package.ReadBool();
        lockExempt = package.ReadBool();
        for (int count = package.ReadInt(); count > 0; count--)
        {
            string section = package.ReadString(), key = package.ReadString(), text = package.ReadString();
            OwnConfigEntryBase entry = entries.Find(e => e.BaseConfig.Definition.Section == section &&
                                                        e.BaseConfig.Definition.Key == key);
            if (entry is not { SynchronizedConfig: true }) continue;
            // The player's own value is kept aside once, before the first server value lands.
            entry.LocalBaseValue ??= entry.BaseConfig.BoxedValue;
            serverValues[entry] = text;
            Apply(entry, IsLocked ? text : null);
        }
        InitialSyncDone = true;
    }

    /// <summary>Puts the server's value text in force, or the player's own value for null.</summary>
    private void Apply(OwnConfigEntryBase entry, string text)
    {
        ConfigEntryBase config = entry.BaseConfig;
        applying = true;
        try { config.BoxedValue = text == null ? entry.LocalBaseValue : TomlTypeConverter.ConvertToValue(text, config.SettingType); }
        finally { applying = false; }
    }

    private void RestoreLocal()
    {
        serverLock = null;
        InitialSyncDone = false;
        serverValues.Clear();
        foreach (OwnConfigEntryBase entry in entries)
        {
            if (entry.LocalBaseValue == null) continue;
            Apply(entry, null);
            entry.LocalBaseValue = null;
        }
    }
}

/// <summary>A value synced beside the config entries. The plug-in declares none, so it holds only its state.</summary>
[PublicAPI]
internal abstract class CustomSyncedValueBase
{
    public object LocalBaseValue;
    public object BoxedValue { get; set; }
    protected bool localIsOwner = true;

    protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type, int priority)
    {
    }
}

internal class ConfigurationManagerAttributes
{
    [UsedImplicitly] public bool? ReadOnly = false;
}
