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
        bool shouldSetBackingField = LocalBaseValue == null;
        if (shouldSetBackingField)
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
        bool shouldSetBackingValue = localIsOwner;
        if (shouldSetBackingValue)
            Value = value;
        else
            LocalBaseValue = value;
    }
}

internal class ConfigurationManagerAttributes
{
    [UsedImplicitly] public bool? ReadOnly = false;
}
