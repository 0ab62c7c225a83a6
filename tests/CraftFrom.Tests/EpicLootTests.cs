using Xunit;

namespace CraftFrom.Tests;

public class EpicLootTests
{
    [Fact]
    public void EnchantPaysTheMissingEssenceFromANearbyChest()
    {
        using var session = new Session("--with", "EpicLoot");
        string shown = session.Run("give Club 1", "give MagicEssence 2", "chest c1 2 0 MagicEssence 10", "enchant enchant Club");
        Assert.Contains("$item_magicessence 12/5", shown);
        Assert.Contains("result: $item_club is now magic", shown);
        Assert.Equal(0, session.Count("player", "MagicEssence"));
        Assert.Equal(7, session.Count("c1", "MagicEssence"));
    }

    [Fact]
    public void AFailedActionLeavesEveryInventoryAsItWas()
    {
        using var session = new Session("--with", "EpicLoot");
        session.Run("know Runestone RareEssence", "give Club 1", "give MagicEssence 10", "chest c1 2 0 RareEssence 4 Runestone 3");
        // The chests cannot cover the rare essence: the panel is cancelled before anything is paid.
        Assert.Contains("result: cancelled", session.Run("enchant enchant Club 1"));
        Assert.Equal(4, session.Count("c1", "RareEssence"));
        // Paid (the runestone from the chest), but the reward has no room: all of it is undone.
        session.Run("give Stone 1500");
        string shown = session.Run("enchant convert MagicEssence");
        Assert.Contains("material action restored", shown);
        Assert.Equal(10, session.Count("player", "MagicEssence"));
        Assert.Equal(3, session.Count("c1", "Runestone"));
        Assert.Equal(0, session.Count("player", "RareEssence"));
    }
}
