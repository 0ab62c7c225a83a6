/*
 * Checks that crafting at a workbench pays whatever the player lacks from nearby chests and shows
 * the combined stock in the panel. Nothing is taken when even the chests fall short. A
 * one-of-several recipe is planned around what the chests hold, and a search range of 0 uses only
 * the inventory.
 */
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
        // The club costs 10 Wood, so of the 22 held, 12 are left between player and chest.
        Assert.Equal(12, session.Count("player", "Wood") + session.Count("c1", "Wood"));
    }

    [Fact]
    public void ACraftTheChestsCannotCoverShowsTheMessageAndTakesNothing()
    {
        using var session = new Session();
        session.Run("give Wood 2", "chest c1 2 0 Wood 20", "place piece_workbench wb 1 0", "open wb");
        Assert.Contains("message Center: $msg_missingrequirement", session.Run("craft Club 3"));
        Assert.Equal(0, session.Count("player", "Club"));
        Assert.Equal(2, session.Count("player", "Wood"));
        Assert.Equal(20, session.Count("c1", "Wood"));
    }

    [Fact]
    public void AOneOfSeveralRecipePlansTheIngredientTheChestsHold()
    {
        using var session = new Session();
        // Chest stock is offered for an alternative the player knows.
        string panel = session.Run("give Wood 2", "know Resin", "chest c1 2 0 Resin 3", "place piece_workbench wb 1 0", "open wb");
        Assert.Contains("$item_wood 2/5 grey", panel);
        Assert.Contains("$item_resin 3/3", panel);
        session.Run("craft Coal");
        // The Resin option is paid entirely from c1, and the player's 2 Wood, short of 5, stay.
        Assert.Equal(2, session.Count("player", "Coal"));
        Assert.Equal(0, session.Count("c1", "Resin"));
        Assert.Equal(2, session.Count("player", "Wood"));
    }

    [Fact]
    public void SearchRangeZeroPaysFromTheOwnInventoryOnly()
    {
        using var session = new Session();
        session.Run("give Wood 2", "chest c1 2 0 Wood 20", "place piece_workbench wb 1 0", "config \"1 - General\" SearchRange 0");
        Assert.Contains("$item_wood 2/10", session.Run("open wb"));
        Assert.Contains("$msg_missingrequirement", session.Run("craft Club"));
        // With 10 Wood carried the club is paid from the inventory alone, and c1 keeps its 20.
        session.Run("give Wood 8", "craft Club");
        Assert.Equal(1, session.Count("player", "Club"));
        Assert.Equal(0, session.Count("player", "Wood"));
        Assert.Equal(20, session.Count("c1", "Wood"));
    }
}
