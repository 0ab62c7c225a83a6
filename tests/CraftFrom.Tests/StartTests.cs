/*
 * Checks that the plugin loads, registers each of its four Harmony patch groups, and runs a few
 * frames without any CraftFrom warning or any error in the log.
 */
using Xunit;

namespace CraftFrom.Tests;

public class StartTests
{
    [Fact]
    public void PluginLoadsWithEveryPatchGroupAndRunsFrames()
    {
        using var session = new Session();
        // Joins the startup log with the frame output, because the load and patch lines are
        // printed when the session starts.
        string output = session.Output + session.Run("frames 3");
        Assert.Contains("loaded zenritor.CraftFrom CraftFrom 1.0.0", output);
        foreach (string group in new[] { "zenritor.CraftFrom:", "zenritor.CraftFrom.Collection:", "zenritor.CraftFrom.Building:", "zenritor.CraftFrom.Hover:" })
            Assert.Contains("patches " + group, output);
        Assert.DoesNotContain("[Warning:CraftFrom]", output);
        Assert.DoesNotContain("[Error", output);
    }
}
