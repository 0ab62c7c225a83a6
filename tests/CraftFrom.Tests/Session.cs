// Test helper: runs the example host in-process, as the loader starts the plug-in, and keeps
// what it printed.
using System;
using System.IO;
using System.Linq;
using CraftFrom.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CraftFrom.Tests;

internal sealed class Session : IDisposable
{
    private readonly StringWriter output = new();
    private readonly string root = Path.Combine(Path.GetTempPath(), "craftfrom-test-" + Guid.NewGuid().ToString("N"));
    internal Host Host { get; }

    internal Session(params string[] args)
    {
        Host = new Host(output);
        Host.Start(["--root", root, .. args]);
    }

    internal string Output => output.ToString();

    /// <summary>Runs the lines and returns what they printed.</summary>
    internal string Run(params string[] lines)
    {
        int start = output.GetStringBuilder().Length;
        foreach (string line in lines) Host.Execute(line);
        return output.ToString()[start..];
    }

    internal int Count(string owner, string prefab) =>
        (owner == "player" ? Player.m_localPlayer.GetInventory() : Host.Named[owner].GetComponent<Container>().GetInventory())
        .GetAllItems().Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

    public void Dispose()
    {
        Host.Stop();
        try { Directory.Delete(root, true); } catch (IOException) { }
    }
}
