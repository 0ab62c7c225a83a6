// The example host's settings: CraftFrom's config entries as the settings screen would set them
// and show them, the game language, and the server's lock.
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;

namespace CraftFrom.Example;

public sealed partial class Host
{
    private static Traverse CraftFromPlugin => Traverse.Create(AccessTools.TypeByName("CraftFrom.Plugin"));

    /// <summary>CraftFrom's ConfigSync (Plugin.Sync).</summary>
    private static Traverse Sync => CraftFromPlugin.Field("Sync");

    /// <summary>config SECTION KEY VALUE: sets one entry of CraftFrom's config file.</summary>
    [Command("config")]
    private void Config(string[] args)
    {
        ConfigEntryBase entry = Chainloader.PluginInfos[CraftFromId].Instance.Config[args[0], args[1]];
        entry.SetSerializedValue(args[2]);
        Frames(1);
        Print($"config [{args[0]}] {args[1]} = {entry.GetSerializedValue()}");
    }

    /// <summary>
    /// settings: the language and lock, then each setting as the settings screen lists it: its
    /// category, name, the value in force (and the player's own, as the file keeps it, when that
    /// differs) and its description.
    /// </summary>
    [Command("settings")]
    private void Settings(string[] args)
    {
        Frames(1);
        string state = !ZNet.instance || ZNet.instance.IsServer() ? "own values"
            : Sync.Property("InitialSyncDone").GetValue<bool>() ? "synced from the server" : "waiting for the server";
        Print($"settings {Localization.instance.GetSelectedLanguage()}, {(Sync.Property("IsLocked").GetValue<bool>() ? "locked" : "unlocked")}, {state}");
        ConfigFile config = Chainloader.PluginInfos[CraftFromId].Instance.Config;
        var shown = config.Keys.Select(key => config[key.Section, key.Key])
            .Select(entry => (Entry: entry, Text: Traverse.Create(entry.Description.Tags.First(t => t.GetType().Name == "ConfigurationManagerAttributes"))))
            .OrderByDescending(s => s.Text.Property("CategoryOrder").GetValue<int?>())
            .ThenByDescending(s => s.Text.Property("Order").GetValue<int?>());
        foreach (var (entry, text) in shown)
        {
            // The synced entries' values in force are the plug-in's (range 0 while waiting).
            object value = entry.Definition.Key switch
            {
                "SearchRange" => CraftFromPlugin.Property("ActiveSearchRange").GetValue(),
                "RequirePoVChestNodes" => CraftFromPlugin.Property("PoVChestNodesRequired").GetValue(),
                _ => entry.BoxedValue
            };
            string inForce = TomlTypeConverter.ConvertToString(value, entry.SettingType), own = entry.GetSerializedValue();
            Print($"setting [{text.Property("Category").GetValue<string>()}] {text.Property("DispName").GetValue<string>()} = {inForce}" +
                  (own != inForce ? $" (own {own})" : "") + $": {text.Property("Description").GetValue<string>()}");
        }
    }

    /// <summary>language NAME: switches the game language (e.g. English, Korean).</summary>
    [Command("language")]
    private void Language(string[] args)
    {
        Localization.instance.SetLanguage(args[0]);
        Frames(1);
        Print("language " + Localization.instance.GetSelectedLanguage());
    }

    /// <summary>lock on|off: the server's lock on CraftFrom's synced settings (sent to the clients).</summary>
    [Command("lock")]
    private void Lock(string[] args)
    {
        if (args is not ["on" or "off"]) throw new System.ArgumentException("lock takes on or off");
        if (!ZNet.instance.IsServer())
        {
            Print("lock: on a client only the server's lock counts");
            return;
        }
        Sync.Property("IsLocked").SetValue(args[0] == "on");
        Frames(1);
        Print("lock " + args[0]);
    }
}
