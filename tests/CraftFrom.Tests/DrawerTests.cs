using Xunit;

namespace CraftFrom.Tests;

public class DrawerTests
{
    [Fact]
    public void CraftPaysFromADrawer()
    {
        using var session = new Session("--with", "ItemDrawers");
        session.Run("drawer d1 2 0 Stone 14", "give Stone 1", "deposit d1 Stone 1", "place piece_workbench wb 1 0", "open wb", "craft Whetstone");
        Assert.Equal(1, session.Count("player", "Whetstone"));
        Assert.Contains("drawer Stone x10, icon Stone x10", session.Run("look d1"));
    }

    [Fact]
    public void DepositOfAnotherPrefabIsSentBack()
    {
        using var session = new Session("--with", "ItemDrawers");
        string output = session.Run("drawer d1 2 0 Stone 15", "give Wood 5", "deposit d1 Wood 5");
        Assert.Contains("deposit refused; d1: drawer Stone x15", output);
        Assert.Equal(5, session.Count("player", "Wood"));
    }
}
