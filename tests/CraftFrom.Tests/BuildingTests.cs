/*
 * Checks that placing pieces pays from nearby chests as crafting does. The build menu counts chest
 * stock and a failed placement puts every item back. Cheated stacks and the no-cost cheat are
 * honoured, and a missing placement hook stops chest payment. Hammer and planting mods keep the
 * cases they handle themselves.
 */
using System;
using System.IO;
using HarmonyLib;
using Xunit;

namespace CraftFrom.Tests;

public class BuildingTests
{
    [Fact]
    public void BuildPaysFromANearbyChestAndTheMenuCountsIt()
    {
        using var session = new Session();
        string before = session.Run("give Wood 2", "chest c1 2 0 Wood 20", "buildmenu");
        Assert.Contains("piece wood_wall: can build", before);
        Assert.Contains("piece stone_floor: cannot build", before);
        // A wood wall costs 10 Wood: 2 carried plus 20 in c1 show as 22/10, and 12/10 after one
        // wall.
        Assert.Contains("$item_wood 22/10", before);
        Assert.Contains("placed wood_wall as w1", session.Run("build wood_wall 3 0 w1"));
        Assert.Equal(12, session.Count("player", "Wood") + session.Count("c1", "Wood"));
        Assert.Contains("$item_wood 12/10", session.Run("buildmenu"));
    }

    [Fact]
    public void NothingCreatedLeavesEveryInventoryAsItWas()
    {
        using var session = new Session();
        session.Run("give Wood 2", "chest c1 2 0 Wood 20", "give Stone 1", "chest c2 -2 0 Stone 2");
        // Too little stone in all; then a spot already taken, found only after the payment.
        Assert.Contains("not placed stone_floor", session.Run("build stone_floor 4 0"));
        Assert.Contains("not placed wood_wall", session.Run("build wood_wall 2 0"));
        // All four counts are at their starting values, so the payment taken before the spot check
        // was put back.
        Assert.Equal((2, 20, 1, 2), (session.Count("player", "Wood"), session.Count("c1", "Wood"),
            session.Count("player", "Stone"), session.Count("c2", "Stone")));
    }

    [Fact]
    public void CheatedChestStackMarksThePiece()
    {
        using var session = new Session();
        session.Run("give Wood 2", "chest c1 2 0 Wood 20");
        // Marking the chest's only stack as cheated must carry over to the piece built from it.
        session.Host.Named["c1"].GetComponent<Container>().GetInventory().GetAllItems()[0].m_cheated = true;
        session.Run("build wood_wall 3 0 w1");
        Assert.Contains("cheated", session.Run("look w1"));
    }

    [Fact]
    public void NoCostCheatIsLeftToTheGame()
    {
        using var session = new Session();
        session.Run("give Wood 2", "chest c1 2 0 Wood 20");
        // With the game's no-placement-cost flag set, nothing is taken, so both counts stay as
        // they were.
        Player.m_localPlayer.m_noPlacementCost = true;
        Assert.Contains("placed wood_wall", session.Run("build wood_wall 3 0"));
        Assert.Equal((2, 20), (session.Count("player", "Wood"), session.Count("c1", "Wood")));
    }

    [Fact]
    public void AMissingBuildingPatchSuspendsChestBuilding()
    {
        using var session = new Session();
        // Removing the PlacePiece prefix under its Harmony owner id makes the hook check fail at
        // the next build. That build reports the suspension, is not placed and takes nothing from
        // c1.
        new Harmony("test").Unpatch(AccessTools.DeclaredMethod(typeof(Player), "PlacePiece"), HarmonyPatchType.Prefix, "zenritor.CraftFrom.Building");
        string output = session.Run("give Wood 2", "chest c1 2 0 Wood 20", "build wood_wall 3 0");
        Assert.Contains("Nearby-chest building suspended: Required building hook is missing: GuardPlacement.", output);
        Assert.Contains("not placed wood_wall", output);
        Assert.Equal(20, session.Count("c1", "Wood"));
    }

    [Fact]
    public void AnOrdinaryHammerSelectionIsPaidFromAChestAndASingleUseOneIsLeftToTheHammer()
    {
        using var session = new Session("--with", "InfinityHammer", "--with", "WorldEditCommands");
        session.Run("give Wood 2", "chest c1 2 0 Wood 20", "hammer-select wood_wall");
        string built = session.Run("build wood_wall 3 0");
        Assert.Contains("placed wood_wall", built);
        Assert.Contains("undo depth 0", built);
        Assert.Equal(12, session.Count("player", "Wood") + session.Count("c1", "Wood"));
        session.Run("hammer-select wood_wall single");
        // A single-use selection is not placed here and takes nothing, so c1 stays at 12.
        Assert.Contains("not placed wood_wall", session.Run("build wood_wall 5 0"));
        Assert.Equal(12, session.Count("c1", "Wood"));
    }

    [Fact]
    public void AGroundworkPlantingIsPaidFromAChestUnlessGroundworkFundsIt()
    {
        // The first planting uses the player's one seed, so the second must come from c1, which
        // drops from 5 to 4.
        string[] plant = ["give CarrotSeeds 1", "chest c1 2 0 CarrotSeeds 5", "build sapling_carrot 4 0"];
        using (var session = new Session("--with", "Groundwork"))
        {
            session.Run(plant);
            Assert.Contains("placed sapling_carrot", session.Run("build sapling_carrot 6 0"));
            Assert.Equal(4, session.Count("c1", "CarrotSeeds"));
        }
        // Groundwork's .cfg, written before start, has it fund plantings itself: the game pays them.
        string root = Path.Combine(Path.GetTempPath(), "craftfrom-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "config"));
        File.WriteAllText(Path.Combine(root, "config", "zenritor.Groundwork.cfg"), "[Planting]\nFunds plantings itself = true\n");
        using (var session = new Session("--root", root, "--with", "Groundwork"))
        {
            Assert.Contains("placed sapling_carrot", session.Run(plant));
            // With the player's seed used up and c1 not offered, the second planting fails and c1
            // keeps all 5.
            Assert.Contains("not placed sapling_carrot", session.Run("build sapling_carrot 6 0"));
            Assert.Equal((0, 5), (session.Count("player", "CarrotSeeds"), session.Count("c1", "CarrotSeeds")));
        }
        // The root is removed only after the session using it has been disposed.
        Directory.Delete(root, true);
    }
}
