using Xunit;

namespace CraftFrom.Tests;

public class CraftingTests
{
    [Fact]
    public void CraftPaysTheMissingPartFromANearbyChest()
    {
        using var session = new Session();
        string panel = session.Run("give Wood 2", "chest c1 2 0 Wood 20", "place piece_workbench wb 1 0", "open wb");
        Assert.Contains("$item_wood 22/10", panel);
        session.Run("craft Club");
        Assert.Equal(1, session.Count("player", "Club"));
        Assert.Equal(12, session.Count("player", "Wood") + session.Count("c1", "Wood"));
    }
}
