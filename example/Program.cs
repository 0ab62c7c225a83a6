// The example host: a console program that plays the game's part for CraftFrom. It boots the
// stand-in world, loads the plug-ins as BepInEx does and reads one player action a line.
namespace CraftFrom.Example;

using Console = System.Console;

internal static class Program
{
    private static int Main(string[] args)
    {
        var host = new Host(Console.Out);
        host.Start(args);
        string line;
        while ((line = Console.ReadLine()) != null && host.Execute(line)) { }
        host.Stop();
        return 0;
    }
}
