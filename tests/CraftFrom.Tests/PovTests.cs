/*
 * Tests for the Path of Valheiman integration, where chest use, doubled cauldron crafts, halved
 * building costs, rune ledgers, self-feeding smelters, queued fermenter batches and unique repairs
 * depend on PoV skill nodes or build options. Pov starts every session with that integration, and
 * the tests switch nodes with "node <name> on". Each test checks stack counts in the player,
 * chests and ledgers before and after the action to show exactly what was paid and from where.
 */
using Xunit;

namespace CraftFrom.Tests;

public class PovTests
{
    private static Session Pov() => new("--with", "PathOfValheiman");

    [Fact]
    public void ChestsAreUsedOnlyWithTheSkillNode()
    {
        using var session = Pov();
        session.Run("give Wood 2", "chest c1 2 0 Wood 20", "place piece_workbench wb 1 0", "open wb");
        // Without the CraftFromChests node, the 20 chest Wood is invisible. With only 2 Wood of
        // its own, the player fails the Club, and nothing moves.
        Assert.Contains("message Center: $msg_missingrequirement", session.Run("craft Club"));
        Assert.Equal((0, 2, 20), (session.Count("player", "Club"), session.Count("player", "Wood"), session.Count("c1", "Wood")));
        // Once the node is on, the requirement line counts 2 + 20 = 22 against the 10 needed.
        // After the craft, 12 Wood remain across the player and the chest.
        Assert.Contains("$item_wood 22/10", session.Run("node CraftFromChests on", "open wb"));
        session.Run("craft Club");
        Assert.Equal((1, 12), (session.Count("player", "Club"), session.Count("player", "Wood") + session.Count("c1", "Wood")));
    }

    [Fact]
    public void DoublePotDoublesACauldronCraftOnlyWhenBothCanBePaid()
    {
        using var session = Pov();
        // Five RawMeat pay for a doubled craft: 2 stews for 4 meat, leaving 1.
        session.Run("give RawMeat 5", "place piece_cauldron ca 1 0", "node DoublePot on", "open ca", "craft MeatStew");
        Assert.Equal((2, 1), (session.Count("player", "MeatStew"), session.Count("player", "RawMeat")));
        // With 3 meat, the double (4) cannot be paid, so only one stew is made: 3 stews in total
        // and 1 meat left.
        session.Run("give RawMeat 2", "craft MeatStew");
        Assert.Equal((3, 1), (session.Count("player", "MeatStew"), session.Count("player", "RawMeat")));
    }

    [Fact]
    public void BuildingNodeHalvesAPieceCost()
    {
        using var session = Pov();
        // Paid from a chest beyond PoV's own reach, the halved cost is what the chest must cover.
        session.Run("know Wood", "node ChestsBuilding on", "chest c1 12 0 Wood 5");
        // The chest's 5 Wood is all that the halved wall costs, so the chest ends empty.
        Assert.Contains("placed wood_wall", session.Run("node BuildingEconomy on", "build wood_wall 1 0"));
        Assert.Equal(0, session.Count("c1", "Wood"));
        session.Run("give Wood 20", "node BuildingEconomy on");
        Assert.Contains("placed wood_wall", session.Run("build wood_wall 3 0"));
        // 20 - 15 shows the second wall, paid from the inventory, also cost 5.
        Assert.Equal(15, session.Count("player", "Wood"));
    }

    [Fact]
    public void RuneDustRecipeIsPaidFromANearbyAnvilLedger()
    {
        using var session = Pov();
        session.Run("runes a1 2 0 anvil PT_AzuriteDust 40", "place PT_RuneCarverTable t 1 1", "open t", "craft PT_RuneBlank 2");
        Assert.Equal(2, session.Count("player", "PT_RuneBlank"));
        // Two blanks took 40 - 30 = 10 dust from the anvil ledger, 5 each.
        Assert.Contains("ledger PT_AzuriteDust x30", session.Run("look a1"));
    }

    [Fact]
    public void ACarvedRuneIsPaidFromANearbyVaultLedgerUntilItFallsShort()
    {
        using var session = Pov();
        session.Run("runes v1 2 0 vault PT_RuneBlank 3 PT_AzuriteDust 7", "chest c1 -2 0 Stone 5", "place PT_RuneCarverTable t 1 1",
            "node CraftFromChests on", "open t", "craft PT_CarvedRune");
        // One carved rune took 2 of the vault's 3 blanks and 1 Stone from the chest. The vault's
        // dust is untouched.
        Assert.Equal((1, 4), (session.Count("player", "PT_CarvedRune"), session.Count("c1", "Stone")));
        Assert.Contains("ledger PT_AzuriteDust x7, PT_RuneBlank x1", session.Run("look v1"));
        // With 1 blank left, the second craft fails, and the unchanged ledger shows that nothing
        // was taken partway.
        Assert.Contains("message Center: $msg_missingrequirement", session.Run("craft PT_CarvedRune"));
        Assert.Contains("ledger PT_AzuriteDust x7, PT_RuneBlank x1", session.Run("look v1"));
    }

    [Fact]
    public void APovBuiltSmelterFeedsItselfFromItsChest()
    {
        using var session = Pov();
        session.Run("place smelter s1 0 3", "chest c1 2 3 CopperOre 5 Coal 5", "wait 3");
        // Before the chestfeed build option, three seconds pass and the smelter takes nothing from
        // the chest.
        Assert.Equal((5, 5), (session.Count("c1", "CopperOre"), session.Count("c1", "Coal")));
        session.Run("pov-build s1 chestfeed", "wait 6");
        // Once built with chestfeed, the smelter pulls all 5 ore and 5 coal within 6 seconds.
        Assert.Contains("ore 5/10 (CopperOre x5), fuel 5/20", session.Run("look s1"));
        Assert.Equal((0, 0), (session.Count("c1", "CopperOre"), session.Count("c1", "Coal")));
    }

    [Fact]
    public void ADoubleFermenterQueuesASecondBatchFromAChestAndStartsItAfterTheTap()
    {
        using var session = Pov();
        session.Run("place fermenter f1 0 3", "chest c1 2 3 MeadBaseTasty 3", "pov-build f1 double", "give MeadBaseTasty 1",
            "use f1 MeadBaseTasty", "key LeftShift down", "use f1", "key LeftShift up");
        // The shift-use queues a second batch, taking one MeadBaseTasty from the chest (3 to 2).
        Assert.Contains("queued MeadBaseTasty", session.Run("look f1"));
        Assert.Equal(2, session.Count("c1", "MeadBaseTasty"));
        // 61 seconds outlasts a 60 second batch. Tapping starts the queued batch without taking
        // another base from the chest.
        string after = session.Run("wait 61", "use f1", "look f1");
        Assert.DoesNotContain("queued", after);
        Assert.Contains("fermenter Fermenting MeadBaseTasty", after);
        Assert.Equal(2, session.Count("c1", "MeadBaseTasty"));
    }

    [Fact]
    public void AUniqueRepairIsPaidFromAChestWithTheNodeAndRefundedWhenItFails()
    {
        using var session = Pov();
        session.Run("chest d1 -2 0 PT_AzuriteDust 30", "place PT_RuneCarverTable t 1 1", "give PT_UniqueBlade 1", "open t");
        // Without the ChestsRepair node, the 30 chest dust is not counted, and the repair asks for
        // 10 dust.
        Assert.Contains("message Center: $pt_msg_needdust 10", session.Run("repair PT_UniqueBlade 20"));
        Assert.Contains("PT_UniqueBlade durability 100/100", session.Run("node ChestsRepair on", "repair PT_UniqueBlade"));
        // With the node, the repair takes 10 dust from the chest: 30 - 20.
        Assert.Equal(20, session.Count("d1", "PT_AzuriteDust"));
        // A shattered item is mended only at an anvil: the table's repair fails and the dust goes back.
        Assert.Contains("message Center: $msg_cantrepair", session.Run("repair PT_UniqueBlade 0"));
        Assert.Equal(20, session.Count("d1", "PT_AzuriteDust"));
        // With PoV's own Auto repair on, PoV repairs it from the inventory and the chest is left alone.
        PassiveTree.Loot.UniqueRepair.Auto = true;
        try { Assert.Contains("PT_UniqueBlade durability 100/100", session.Run("give PT_AzuriteDust 10", "repair PT_UniqueBlade 20")); }
        finally { PassiveTree.Loot.UniqueRepair.Auto = false; }
        // The 10 given dust paid the repair, and the chest still holds 20.
        Assert.Equal((0, 20), (session.Count("player", "PT_AzuriteDust"), session.Count("d1", "PT_AzuriteDust")));
    }

    [Fact]
    public void TheRepairButtonIsLeftToRepairRequiresMaterials()
    {
        using var session = new Session("--with", "PathOfValheiman", "--with", "RepairRequiresMaterials");
        // Even with ChestsRepair on, the chest dust is not offered once RepairRequiresMaterials is
        // loaded. The repair asks for dust, and the chest keeps 30.
        session.Run("chest d1 -2 0 PT_AzuriteDust 30", "place PT_RuneCarverTable t 1 1", "give PT_UniqueBlade 1", "node ChestsRepair on", "open t");
        Assert.Contains("message Center: $pt_msg_needdust 10", session.Run("repair PT_UniqueBlade 20"));
        Assert.Equal(30, session.Count("d1", "PT_AzuriteDust"));
    }
}
