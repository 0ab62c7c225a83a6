/*
 * Checks that crafting, once the inventory is used up, draws from containers that other mods let
 * the player carry, and that a sealed gem bag is left alone.
 */
using Xunit;

namespace CraftFrom.Tests;

public class CarriedTests
{
    [Theory]
    [InlineData("Backpacks", "backpack Wood 10", 4, "Club", "Backpack holds: Wood x4")]
    [InlineData("BowsBeforeHoes", "quiver ArrowWood 10", 0, "ArrowFire", "Quiver holds: (empty)")]
    [InlineData("Jewelcrafting", "gembag Ruby 10", 0, "RubyRing", "GemBag holds: (empty)")]
    public void CraftPaysFromACarriedContainerAfterTheInventory(string mod, string bag, int wood, string recipe, string left)
    {
        using var session = new Session("--with", mod);
        session.Run("give-bag " + bag, "place piece_workbench wb 1 0");
        // For Backpacks the player holds 4 of the club's 10 Wood, so 6 come from the backpack and
        // 4 stay in it.
        if (wood > 0) session.Run("give Wood " + wood);
        string crafted = session.Run("open wb", "craft " + recipe);
        Assert.Contains("$msg_crafted", crafted);
        Assert.Contains(left, crafted);
        Assert.Equal(0, session.Count("player", "Wood"));
    }

    [Fact]
    public void SealedGemBagStaysClosed()
    {
        using var session = new Session("--with", "Jewelcrafting");
        string output = session.Run("give-bag sealedbag Ruby 10", "place piece_workbench wb 1 0", "open wb", "craft RubyRing");
        // The sealed bag's 10 rubies are not counted, so the panel shows 0/10 and nothing is
        // crafted.
        Assert.Contains("$item_ruby 0/10", output);
        Assert.DoesNotContain("$msg_crafted", output);
        Assert.EndsWith("GemBag holds: Ruby x10", session.Run("inv").Trim());
    }
}
