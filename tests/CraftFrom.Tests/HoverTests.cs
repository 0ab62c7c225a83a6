/*
 * Tests for the hover text over stations: the Fill all or Collect all hint, and the panel of cells
 * listing what the next press would use. Each test places stations and chests through session
 * commands, hovers, and matches the printed hover and cell lines. They also cover when the hint
 * and panel disappear (Rows 0, infinite fuel, out of reach) and the Ready in timer for fermenters
 * and smelters.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace CraftFrom.Tests;

public class HoverTests
{
    [Fact]
    public void SmelterSwitchShowsTheFillHintAndTheChestOreInThePanel()
    {
        using var s = new Session();
        // The ore is in a chest, not the inventory, and "know CopperOre" makes it a material the
        // player knows. The panel can then list the chest's 30 CopperOre as the next cell.
        string shown = s.Run("place smelter sm 2 0", "chest c1 -2 0 CopperOre 30", "know CopperOre", "hover sm ore");
        Assert.Contains("hover [Shift + E] Fill all", shown);
        Assert.Contains("hover Uses your inventory first, then the nearest chests", shown);
        Assert.Contains("cell CopperOre ×30 next", shown);
        // Rows 0 turns the panel off; the hint stays.
        string rowless = s.Run("config \"2 - Client\" Rows 0", "hover sm ore");
        Assert.Contains("hover [Shift + E] Fill all", rowless);
        Assert.DoesNotContain("cell", rowless);
    }

    [Fact]
    public void HoldingTheFillKeyOverDoneFoodOffersToCollectIt()
    {
        using var s = new Session();
        // Three RawMeat are given and two are placed. After 11 seconds both have cooked, and one
        // RawMeat is still in the inventory.
        s.Run("place fire_pit fire 1 0", "place piece_cookingstation cs 1 0", "give RawMeat 3",
            "use cs RawMeat", "use cs RawMeat", "wait 11");
        string plain = s.Run("hover cs");
        Assert.Contains("hover [Shift + E] Fill all", plain);
        Assert.Contains("cell RawMeat ×1 next", plain);
        // With LeftShift held, the hint switches from filling to collecting. The count 2 matches
        // the two cooked slots, and the panel lists only done food, with no raw meat.
        string held = s.Run("key LeftShift down", "hover cs");
        Assert.Contains("hover [Shift + E] Collect all (2)", held);
        Assert.Contains("cell CookedMeat Done next", held);
        Assert.Equal(2, Regex.Matches(held, "cell CookedMeat Done").Count);
        Assert.DoesNotContain("cell RawMeat", held);
    }

    [Fact]
    public void UnsupportedAndUnavailableStationsGetNeitherHintNorPanel()
    {
        using var s = new Session();
        s.Run("place fire_pit fire 1 0", "chest c1 -1 0 Wood 20", "know Wood");
        Assert.Contains("cell Wood ×20 next", s.Run("hover fire"));
        // Infinite fuel makes the fire a station the hint does not support. Before this change,
        // the same fire listed the chest Wood.
        s.Host.Named["fire"].GetComponent<Fireplace>().m_infiniteFuel = true;
        string unsupported = s.Run("hover fire");
        Assert.DoesNotContain("Fill all", unsupported);
        Assert.DoesNotContain("Uses your inventory", unsupported);
        Assert.DoesNotContain("cell", unsupported);
        // Out of the station's reach: the station cannot be queried, though its slots are full.
        s.Run("place piece_cookingstation cs 1 0", "give RawMeat 1", "use cs RawMeat", "at 20 0");
        string far = s.Run("hover cs");
        Assert.Contains("hover $item_meat_raw", far);
        Assert.DoesNotContain("Fill all", far);
        Assert.DoesNotContain("cell", far);
    }

    [Fact]
    public void FermenterHoverShowsItsTimeLeftWhileTimersAreOn()
    {
        using var s = new Session();
        s.Run("place fermenter fer -1 0", "give MeadBaseTasty 1", "use fer", "wait 5");
        // After 5 seconds of waiting the timer reads 0:55, so a full batch takes 60 seconds in
        // this session.
        Assert.Contains("hover Ready in 0:55", s.Run("hover fer"));
        Assert.DoesNotContain("Ready in", s.Run("config \"2 - Client\" ShowStationIconsAndTimers false", "hover fer"));
    }

    [Fact]
    public void SmelterTimeLeftCountsDownWhileAnOreSmelts()
    {
        using var s = new Session();
        s.Run("know CopperOre Coal", "chest c1 2 0 CopperOre 5 Coal 5", "place smelter s1 1 0",
            "use s1 fuel", "use s1 fuel", "use s1 ore", "use s1 ore");
        Assert.Contains("hover Ready in 1:00", s.Run("hover s1 ore"));
        // Two ore are in, and 12 seconds later 1:00 has dropped to 0:48.
        Assert.Contains("hover Ready in 0:48", s.Run("wait 12", "hover s1 ore"));
    }
}
