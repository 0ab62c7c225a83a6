/*
 * Runs a session through chest setups and checks which nearby chests are offered and paid from.
 * Distance, privacy, wards, chests someone has open and carts all decide it, and the offer is
 * worked out again when any of these changes.
 */
using Xunit;

namespace CraftFrom.Tests;

public class AccessTests
{
    [Fact]
    public void OffersOnlyUsableChestsAndCraftsFromThem()
    {
        using var s = new Session();
        string listed = s.Run("give Wood 2", "place piece_workbench wb 1 0", "chest near 2 0 Wood 8", "chest far 60 0 Wood 10",
            "chest theirs 3 0 private --by 99 Wood 10", "ward w 10 10 3 --by 99", "chest warded 10 10 Wood 10",
            "chest busy 4 0 Wood 10", "open-chest busy", "cart c 5 0 Wood 10", "chests");
        // Only near passes every check: far is out of range, theirs is private to another player,
        // warded sits in a foreign ward, busy is open and c is a cart.
        Assert.Contains("chests: near\n", listed);
        s.Run("open wb", "craft Club");
        Assert.Equal(1, s.Count("player", "Club"));
        // The club costs 10 Wood, which is the player's 2 plus near's 8, so both end empty.
        Assert.Equal(0, s.Count("player", "Wood") + s.Count("near", "Wood"));
        foreach (string other in new[] { "far", "theirs", "warded", "busy", "c" }) Assert.Equal(10, s.Count(other, "Wood"));
    }

    [Fact]
    public void RangePrivacyWardsAndUseAreFollowedAsTheyChange()
    {
        using var s = new Session();
        string listed = s.Run("chest edge 40 0 Wood 1", "chest beyond 40.5 0 Wood 1", "chest mine 2 0 private Wood 1",
            "chest theirs 3 0 --by 99 Wood 1", "ward own -10 0 3", "chest guarded -10 0 Wood 1",
            "ward foreign 10 10 3 --by 99", "chest warded 10 10 Wood 1", "chest busy 4 0 Wood 1", "open-chest busy", "chests");
        Assert.Contains("chests: edge, mine, theirs, guarded\n", listed);
        // From -1 0, edge is 41 away and drops out, while the permit and the closed lid let warded
        // and busy in.
        listed = s.Run("permit foreign me", "close-chest busy", "at -1 0", "chests");
        Assert.Contains("chests: mine, theirs, guarded, warded, busy\n", listed);
    }

    [Theory]
    [InlineData("WardIsLove", "flag Chest on")]
    [InlineData("STUWard", "flag Containers on")]
    public void WardModDecidesWhoMayUseAChest(string mod, string open)
    {
        using var s = new Session("--with", mod);
        string listed = s.Run("ward w 10 10 3 --by 99", "chest inside 10 10 Wood 10", $"ward o -10 0 3 --by 99 {open}",
            "chest opened -10 0 Wood 1", "chests");
        Assert.Contains("chests: opened\n", listed);
        s.Run("give Wood 2", "place piece_workbench wb 1 0", "open wb", "craft Club");
        // Only 2 + 1 Wood are reachable, which is under the club's 10, so nothing is crafted.
        Assert.Equal(0, s.Count("player", "Club"));
        listed = s.Run("permit w me", "chests", "open wb", "craft Club");
        Assert.Contains("chests: inside, opened\n", listed);
        Assert.Equal(1, s.Count("player", "Club"));
    }
}
