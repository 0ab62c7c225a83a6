// The example host: a console program that plays the game's part for CraftFrom. It boots the
// stand-in world, loads the plug-ins as BepInEx does and reads one player action a line.
namespace CraftFrom.Example;

using System.Collections.Concurrent;
using System.Threading;
using Console = System.Console;

internal static class Program
{
    private static int Main(string[] args)
    {
        var host = new Host(Console.Out);
        host.Start(args);
        // Lines are read aside, so a networked host keeps running frames while none arrives.
        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            string read;
            while ((read = Console.ReadLine()) != null) lines.Add(read);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();
        while (!lines.IsCompleted)
        {
            if (!lines.TryTake(out string line)) host.Idle();
            else if (!host.Execute(line)) break;
        }
        host.Stop();
        return 0;
    }
}
