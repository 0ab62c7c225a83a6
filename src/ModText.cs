/*
 * Supplies mod text from YAML dictionaries, with the embedded English table as the base for every
 * language. Reload runs when the game language changes, or lazily on the first Revision read once
 * the start screen or game exists; it layers user English files, the embedded Korean table when
 * Korean is selected, and user files for the selected language, later layers overriding earlier
 * ones. FindTranslations walks the BepInEx tree to find those user files and orders them by
 * location, and MergeUserFile validates each one before merging it. Revision goes up on every
 * reload or stop so callers can tell when cached text is stale.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using YamlDotNet.Serialization;

namespace CraftFrom;

internal static class ModText
{
    /// <summary>
    /// Duplicate key checking makes a file with a repeated key fail to deserialize, which
    /// MergeUserFile then logs and skips.
    /// </summary>
    private static readonly IDeserializer Yaml = new DeserializerBuilder().WithDuplicateKeyChecking().Build();
    /// <summary>
    /// Loaded once when the type initializes; it is both the fallback text and the reference for
    /// placeholder checks.
    /// </summary>
    private static readonly Dictionary<string, string> English = ReadBuiltIn("English");
    private static Dictionary<string, string> current = English;
    /// <summary>
    /// Paths compare case-insensitively when the separator is a backslash, as on Windows, and
    /// exactly elsewhere.
    /// </summary>
    private static readonly StringComparison PathComparison = Path.DirectorySeparatorChar == '\\'
        ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
    /// <summary>
    /// Whether a Reload has run since start or the last Stop; Revision uses it to trigger the first
    /// load.
    /// </summary>
    private static bool selected;
    private static int revision;
    private static string pluginDirectory;
    private static string DirectoryPath => Path.Combine(BepInEx.Paths.ConfigPath, "zenritor.CraftFrom", "translations");
    private static Stream OpenBuiltIn(string language) => typeof(ModText).Assembly.GetManifestResourceStream("CraftFrom.translations." + language + ".yml");
    private static Dictionary<string, string> ReadBuiltIn(string language)
    {
        using var reader = new StreamReader(OpenBuiltIn(language));
        return Yaml.Deserialize<Dictionary<string, string>>(reader);
    }

    internal static void Initialize(string pluginPath)
    {
        // Falls back to the assembly's own location; if both are empty, pluginDirectory stays null
        // and no folder gets priority 0.
        if (String.IsNullOrEmpty(pluginPath)) pluginPath = typeof(ModText).Assembly.Location;
        pluginDirectory = String.IsNullOrEmpty(pluginPath) ? null : Path.GetDirectoryName(Path.GetFullPath(pluginPath));
        Localization.OnLanguageChange += Reload;
        try
        {
            Directory.CreateDirectory(DirectoryPath);
            var example = Path.Combine(DirectoryPath, "English.example.yml");
            // The example is written only when missing; CreateNew fails rather than overwrite if
            // the file appears meanwhile, and that failure is only logged.
            if (!File.Exists(example))
            {
                using var source = OpenBuiltIn("English");
                using var target = new FileStream(example, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                source.CopyTo(target);
            }
        }
        catch (Exception exception) { Plugin.Log.LogWarning("Could not create translation example: " + exception.Message); }
    }

    /// <summary>
    /// Restores English and bumps the revision so cached text is refreshed after the handler is
    /// removed.
    /// </summary>
    internal static void Stop()
    {
        Localization.OnLanguageChange -= Reload;
        current = English;
        selected = false;
        revision++;
    }
    internal static int Revision
    {
        get
        {
            // Unity truthiness: the first load waits until the start screen or game instance
            // exists, then happens once.
            if (!selected && (FejdStartup.instance || Game.instance)) Reload();
            return revision;
        }
    }
    internal static string Get(string key)
    {
        // Read only for its side effect, so Get also triggers the first load.
        _ = Revision;
        // Dictionary indexing throws for a key missing from both English and every merged
        // translation.
        return current[key];
    }
    internal static string EnglishText(string key) => English[key];

    private static void Reload()
    {
        string language;
        try { language = Localization.instance.GetSelectedLanguage(); }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning("Could not read the game language: " + exception.Message);
            language = "English";
        }
        // Both the native Korean name and "Korean" map to the name of the embedded table and file
        // lookup.
        if (language == "한국어" || String.Equals(language, "Korean", StringComparison.OrdinalIgnoreCase)) language = "Korean";
        if (String.Equals(language, "English", StringComparison.OrdinalIgnoreCase)) language = "English";
        // Starting from a copy of English means any key a translation leaves out keeps its English
        // text.
        var next = new Dictionary<string, string>(English, StringComparer.Ordinal);
        var paths = FindTranslations(language);
        // Order matters because later writes win: user English overrides, then embedded Korean,
        // then user files for the selected language. When English is selected, every found file is
        // an English file, so the last loop does nothing.
        foreach (var file in paths.Where(file => file.IsEnglish))
            MergeUserFile(next, file.Path);
        if (language == "Korean")
            foreach (var pair in ReadBuiltIn(language)) next[pair.Key] = pair.Value;
        foreach (var file in paths.Where(file => !file.IsEnglish))
            MergeUserFile(next, file.Path);
        // The finished dictionary is swapped in whole, so Get never sees a half-merged table.
        current = next;
        selected = true;
        revision++;
    }
    /// <summary>
    /// Depth-first scan of the whole BepInEx tree using an explicit stack instead of recursion.
    /// </summary>
    private static List<(string Path, bool IsEnglish, int Priority)> FindTranslations(string language)
    {
        var exactFile = language + ".yml";
        const string prefix = "CraftFrom.";
        var configRoot = Path.GetFullPath(BepInEx.Paths.ConfigPath);
        var configDirectory = configRoot + Path.DirectorySeparatorChar;
        var translationsDirectory = Path.GetFullPath(DirectoryPath);
        var found = new List<(string Path, bool IsEnglish, int Priority)>();
        var directories = new Stack<DirectoryInfo>();
        directories.Push(new DirectoryInfo(BepInEx.Paths.BepInExRootPath));
        while (directories.Count > 0)
        {
            var folder = directories.Pop();
            try
            {
                var inTranslationsFolder = folder.FullName.Equals(translationsDirectory, PathComparison);
                var inPluginOrConfigRoot = folder.FullName.Equals(BepInEx.Paths.PluginPath, PathComparison) || folder.FullName.Equals(configRoot, PathComparison);
                // Config tree files get 2, the mod's own folder 0, other folders 1; sorting
                // ascending merges config files last so they win, e.g. Korean files in the plugin
                // folder, another plugin folder and the translations folder apply in that order.
                var priority = folder.FullName.Equals(configRoot, PathComparison) || folder.FullName.StartsWith(configDirectory, PathComparison) ? 2
                    : folder.FullName.Equals(pluginDirectory, PathComparison) ? 0 : 1;
                foreach (var entry in folder.GetFileSystemInfos())
                {
                    if (entry is DirectoryInfo directory)
                    {
                        // Linked folders (reparse points) are only followed when their parent is
                        // the plugin or config root, or when the link is itself one of those
                        // roots.
                        if ((directory.Attributes & FileAttributes.ReparsePoint) == 0 || inPluginOrConfigRoot
                            || directory.FullName.Equals(configRoot, PathComparison) || directory.FullName.Equals(BepInEx.Paths.PluginPath, PathComparison))
                            directories.Push(directory);
                        continue;
                    }
                    var logicalName = entry.Name;
                    // A "CraftFrom." prefix matches anywhere, so CraftFrom.Korean.yml is found in
                    // any folder, while a bare Korean.yml counts only in the translations folder.
                    if (logicalName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        logicalName = logicalName.Substring(prefix.Length);
                    else if (!inTranslationsFolder)
                        continue;
                    var englishFile = logicalName.Equals("English.yml", StringComparison.OrdinalIgnoreCase);
                    // Only English.yml or the exact language file qualifies, so the generated
                    // English.example.yml is never merged.
                    if (englishFile || logicalName.Equals(exactFile, StringComparison.OrdinalIgnoreCase))
                        found.Add((entry.FullName, englishFile, priority));
                }
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                // An unreadable folder is logged and skipped; the scan goes on with the remaining
                // stack.
                Plugin.Log.LogWarning("Could not scan translations in '" + folder.FullName + "': " + exception.Message);
            }
        }
        // Ties within a priority are broken by the path with '/' separators, compared ordinally,
        // so the order matches across platforms.
        return found.OrderBy(file => file.Priority).ThenBy(file => file.Path.Replace(Path.DirectorySeparatorChar, '/'), StringComparer.Ordinal).ToList();
    }
    /// <summary>
    /// Validates the whole file before writing anything: one blank key or value, or a value missing
    /// a placeholder such as {count} that its English text contains, rejects every entry in that
    /// file. Keys with no English entry skip the placeholder check but are still merged, and an
    /// empty file changes nothing.
    /// </summary>
    private static void MergeUserFile(Dictionary<string, string> destination, string path)
    {
        try
        {
            using var reader = File.OpenText(path);
            var values = Yaml.Deserialize<Dictionary<string, string>>(reader);
            if (values == null) return;
            foreach (var pair in values)
            {
                if (String.IsNullOrWhiteSpace(pair.Key) || String.IsNullOrWhiteSpace(pair.Value))
                    throw new FormatException("Translation keys and values must contain text.");
                if (English.TryGetValue(pair.Key, out var englishText))
                    foreach (Match placeholder in Regex.Matches(englishText, @"\{\w+\}"))
                        if (!pair.Value.Contains(placeholder.Value)) throw new FormatException(pair.Key + " requires " + placeholder.Value);
            }
            foreach (var pair in values) destination[pair.Key] = pair.Value;
        }
        catch (Exception exception) { Plugin.Log.LogWarning("Ignoring translation '" + path + "': " + exception.Message); }
    }
}
