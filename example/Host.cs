// The example host's core: it starts the plug-ins the way the BepInEx loader does, builds the
// stand-in world, runs the frame loop and dispatches the commands of the other Host files.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CraftFrom.Example;

/// <summary>Marks a host method as the command of that name; arguments arrive as words.</summary>
[AttributeUsage(AttributeTargets.Method)]
internal sealed class CommandAttribute(string name) : Attribute
{
    internal string Name { get; } = name;
}

public sealed partial class Host
{
    internal const float FrameTime = 0.05f;
    private readonly TextWriter output;
    private readonly Dictionary<string, MethodInfo> commands = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> mods = new();

    /// <summary>Objects the commands placed, by the name given on the line.</summary>
    public Dictionary<string, GameObject> Named { get; } = new(StringComparer.OrdinalIgnoreCase);

    public Player Player => Player.m_localPlayer;

    public Host(TextWriter output)
    {
        this.output = output;
        foreach (MethodInfo method in typeof(Host).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic))
            if (method.GetCustomAttribute<CommandAttribute>() is { } command) commands[command.Name] = method;
    }

    /// <summary>
    /// Options: --with NAME (a mod stand-in, repeatable), --root DIR (the BepInEx folder, and a
    /// server's adminlist.txt), --listen PORT or --connect HOST:PORT (two hosts over loopback),
    /// --player ID (the player's id, e.g. one a server's admin list names).
    /// </summary>
    public void Start(params string[] args)
    {
        string root = Path.Combine(AppContext.BaseDirectory, "BepInEx");
        int listen = 0;
        long player = 0;
        string connect = null;
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--with": mods.Add(args[++i]); break;
                case "--root": root = args[++i]; break;
                case "--listen": listen = int.Parse(args[++i], CultureInfo.InvariantCulture); break;
                case "--connect": connect = args[++i]; break;
                case "--player": player = long.Parse(args[++i], CultureInfo.InvariantCulture); break;
                default: throw new ArgumentException("Unknown option " + args[i]);
            }
        }
        StubRuntime.Reset();
        Paths.SetRoot(root);
        ZNet.m_saveFolder = root;
        BepInEx.Logging.Logger.LogEvent += Log;
        Debug.Sink = text => Print("[Unity] " + text);
        var assemblies = new List<Assembly> { Assembly.Load("CraftFrom") };
        assemblies.AddRange(mods.Select(mod => Assembly.Load(mod)));
        foreach (PluginInfo info in Chainloader.Load(assemblies))
            Print($"loaded {info.Metadata.GUID} {info.Metadata.Name} {info.Metadata.Version}");
        PrintPatches();
        StubRuntime.Frame(FrameTime);
        World.Build(connect == null);
        if (mods.Contains("EpicLoot")) World.EpicLoot();
        if (mods.Contains("PathOfValheiman")) World.Pov();
        World.Plantings();
        World.Access(mods.Contains("WardIsLove"), mods.Contains("STUWard"));
        // The player exists before connecting, so the server learns its id with the handshake.
        World.SpawnPlayer(player);
        StartNetwork(listen > 0 || connect != null);
        if (listen > 0)
        {
            ZNet.instance.Listen(listen);
            Print("listening on " + listen);
        }
        if (connect != null)
        {
            string[] parts = connect.Split(':');
            ZNet.instance.ConnectTo(parts[0], int.Parse(parts[1], CultureInfo.InvariantCulture));
        }
        Frames(2);
    }

    public void Stop()
    {
        apiCarried?.Dispose();
        apiPolicy?.Dispose();
        Chainloader.Unload();
        StubRuntime.Reset();
        BepInEx.Logging.Logger.LogEvent -= Log;
    }

    /// <summary>Runs one command line; false once the host should quit.</summary>
    public bool Execute(string line)
    {
        string[] words = Words(line);
        if (words.Length == 0 || words[0].StartsWith('#')) return true;
        if (words[0] == "quit") return false;
        if (!commands.TryGetValue(words[0], out MethodInfo method))
        {
            Print("unknown command " + words[0]);
            return true;
        }
        try
        {
            method.Invoke(this, [words.Skip(1).ToArray()]);
        }
        catch (TargetInvocationException failure)
        {
            Print("error: " + failure.InnerException!.Message);
        }
        PrintMessages();
        return true;
    }

    /// <summary>Splits a line into words; double quotes keep spaces inside one word.</summary>
    private static string[] Words(string line)
    {
        var words = new List<string>();
        var word = new System.Text.StringBuilder();
        bool quoted = false, any = false;
        foreach (char c in line)
        {
            if (c == '"') { quoted = !quoted; any = true; }
            else if (char.IsWhiteSpace(c) && !quoted)
            {
                if (any) words.Add(word.ToString());
                word.Clear();
                any = false;
            }
            else { word.Append(c); any = true; }
        }
        if (any) words.Add(word.ToString());
        return words.ToArray();
    }

    internal void Print(string text) => output.WriteLine(text);

    private void Log(LogLevel level, string source, string text) => Print($"[{level}:{source}] {text}");

    /// <summary>Each Harmony group of CraftFrom with the methods it patched.</summary>
    private void PrintPatches()
    {
        var groups = new SortedDictionary<string, SortedSet<string>>(StringComparer.Ordinal);
        foreach (MethodBase method in Harmony.GetAllPatchedMethods())
            foreach (string owner in Harmony.GetPatchInfo(method).Owners)
                if (owner.StartsWith(CraftFromId, StringComparison.Ordinal))
                {
                    if (!groups.TryGetValue(owner, out SortedSet<string> set)) groups[owner] = set = new SortedSet<string>();
                    set.Add(method.DeclaringType!.Name + "." + method.Name);
                }
        foreach (var group in groups) Print($"patches {group.Key}: {string.Join(", ", group.Value)}");
    }

    internal const string CraftFromId = "zenritor.CraftFrom";

    /// <summary>New centre and corner messages since the last command, taken off the HUD.</summary>
    private void PrintMessages()
    {
        if (!MessageHud.instance) return;
        foreach (string message in MessageHud.instance.m_messages) Print("message " + message);
        MessageHud.instance.m_messages.Clear();
    }

    internal void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            StubRuntime.Frame(FrameTime);
            Pace();
        }
    }

    internal GameObject Find(string name) =>
        Named.TryGetValue(name, out GameObject found) && found ? found : FindShared(name) ?? throw new ArgumentException("nothing named " + name);

    internal static int Int(string word) => int.Parse(word, CultureInfo.InvariantCulture);

    internal static float Float(string word) => float.Parse(word, CultureInfo.InvariantCulture);

    /// <summary>Items of an inventory as "Prefab xN" words, in grid order.</summary>
    internal static string Contents(Inventory inventory) =>
        string.Join(", ", inventory.GetAllItems().Select(item =>
            $"{(item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name)} x{item.m_stack}" +
            (item.m_quality > 1 ? $" q{item.m_quality}" : ""))) is { Length: > 0 } text ? text : "(empty)";

    [Command("frames")]
    private void FramesCommand(string[] args) => Frames(Int(args[0]));

    [Command("wait")]
    private void Wait(string[] args) => Frames(Mathf.CeilToInt(Float(args[0]) / FrameTime));
}
