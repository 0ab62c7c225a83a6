using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace CraftFrom.Tests;

/// Two example hosts, each its own process (the plug-in's state is static), over a loopback port.
public class NetworkTests
{
    /// <summary>One example host process: lines go to its input, its output is kept.</summary>
    internal sealed class Peer : IDisposable
    {
        private readonly Process process;
        private readonly StringBuilder output = new();
        private readonly string root = Path.Combine(Path.GetTempPath(), "craftfrom-net-" + Guid.NewGuid().ToString("N"));

        internal Peer(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string arg in (string[])[Path.Combine(AppContext.BaseDirectory, "CraftFrom.Example.dll"), "--root", root, .. args])
                start.ArgumentList.Add(arg);
            process = Process.Start(start)!;
            process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        internal int Id => process.Id;

        private int mark;

        internal void Send(params string[] lines)
        {
            foreach (string line in lines) process.StandardInput.WriteLine(line);
        }

        /// <summary>
        /// Waits until the output since the last Expect holds the text, sending `repeat` every half
        /// second meanwhile; returns that output.
        /// </summary>
        internal string Expect(string expected, string repeat = null)
        {
            for (int tries = 0; tries < 60; tries++)
            {
                if (repeat != null) Send(repeat);
                Thread.Sleep(500);
                lock (output)
                    if (output.ToString(mark, output.Length - mark) is var text && text.Contains(expected))
                    {
                        mark = output.Length;
                        return text;
                    }
            }
            lock (output) throw new TimeoutException($"no \"{expected}\" in:\n{output}");
        }

        public void Dispose()
        {
            try { process.Kill(true); process.WaitForExit(); } catch (InvalidOperationException) { }
            process.Dispose();
            try { Directory.Delete(root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>A server with chest c1 at X 0 holding 20 Wood, and a client that counts it as a participant.</summary>
    private static (Peer Server, Peer Client) Start(int chestX)
    {
        int port = FreePort();
        var server = new Peer("--listen", port.ToString());
        Peer client = null;
        try
        {
            server.Expect("listening on");
            server.Send($"chest c1 {chestX} 0 Wood 20");
            server.Expect("chest c1: Wood x20");
            client = new Peer("--connect", "127.0.0.1:" + port);
            client.Expect("server runs CraftFrom", "peers");
            return (server, client);
        }
        catch
        {
            client?.Dispose();
            server.Dispose();
            throw;
        }
    }

    [Fact]
    public void ClientCraftsFromAChestTheServerOwns()
    {
        var (server, client) = Start(2);
        using (server)
        using (client)
        {
            client.Expect("c1: contents: Wood x20", "look c1");
            client.Send("give Wood 2", "place piece_workbench wb 1 0", "open wb", "craft Club");
            Assert.Contains("$msg_crafted $item_club", client.Expect("inventory: Club x1", "inv"));
            Assert.Contains("Wood x12; piece $piece_chest_wood", client.Expect("owned here", "look c1"));
            Assert.Contains("owned by", server.Expect("c1: contents: Wood x12", "look c1"));
            // The client leaves: the server drops it from its peers.
            client.Send("quit");
            server.Expect("server, 0 peers", "peers");
        }
    }

    [Fact]
    public void ALateBuildGrantIsDroppedOnceTheGhostMoved()
    {
        var (server, client) = Start(2);
        using (server)
        using (client)
        {
            client.Expect("c1: contents: Wood x20", "look c1");
            // The server holds its changes back, so the chest's handoff reaches the client late.
            server.Send("lag on");
            client.Send("give Wood 2", "select wood_wall", "aim 5 0", "press", "frames 2", "aim 6 0");
            client.Expect("selected wood_wall");
            server.Send("lag off");
            client.Send("wait 2");
            Assert.Contains("inventory: Wood x2", client.Expect("inventory:", "inv"));
            client.Expect("c1: contents: Wood x20", "look c1");
            // Left where it is, the same late grant places the piece and pays from the chest.
            server.Send("lag on");
            client.Send("aim 3 0", "press", "frames 2");
            server.Send("lag off");
            client.Expect("c1: contents: Wood x12", "look c1");
        }
    }

    [Fact]
    public void ServerRefusesAClaimFromWhereItLastSawTheClient()
    {
        var (server, client) = Start(38);
        using (server)
        using (client)
        {
            // The server last saw the client at -3 (41 from the chest, past the range of 40); the
            // client steps to 1 while its changes are held back, so it lists the chest and claims it.
            client.Send("at -3 0", "give Wood 2", "place piece_workbench wb -1 0", "lag on", "at 1 0", "open wb");
            Assert.Contains("recipe Club: can craft", client.Expect("recipe Coal"));
            client.Send("craft Club");
            Assert.Contains("inventory: Wood x2", client.Expect("$msg_missingrequirement", "inv"));
            Assert.Contains("owned by", client.Expect("c1: contents: Wood x20", "look c1"));
            Assert.Contains("owned here", server.Expect("c1: contents: Wood x20", "look c1"));
            // Once the client owns the chest by opening it, the refused claim no longer holds it back.
            client.Send("lag off", "wait 1", "open-chest c1", "wait 1", "close-chest c1", "wait 1", "craft Club");
            client.Expect("c1: contents: Wood x12", "look c1");
        }
    }

    [Fact]
    public void ClaimTimesOutWhenTheOwnerStopsAnswering()
    {
        var (server, client) = Start(2);
        using (server)
        using (client)
        {
            client.Send("give Wood 2", "place piece_workbench wb 1 0", "open wb");
            client.Expect("recipe Club: can craft");
            Process.Start("kill", ["-STOP", server.Id.ToString()])!.WaitForExit();
            client.Send("craft Club", "wait 3", "peers");
            Assert.DoesNotContain("$msg_missingrequirement", client.Expect("me "));
            client.Send("wait 4", "inv");
            string late = client.Expect("inventory: Wood x2");
            Assert.Contains("$msg_missingrequirement", late);
            Assert.DoesNotContain("Club", late);
            Assert.Contains("owned by", client.Expect("c1: contents: Wood x20", "look c1"));
        }
    }
}
