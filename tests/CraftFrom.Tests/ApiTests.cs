/*
 * Drives the API through session commands. It counts across the player and chests, pays a use unit
 * by unit, rolls back a failed apply and cancels while a remote chest claim is pending. It also
 * deposits under a storage policy and counts from a registered carried source.
 */
using Xunit;

namespace CraftFrom.Tests;

public class ApiTests
{
    [Fact]
    public void UsePaysEachUnitFromTheChestAndReportsCommitted()
    {
        using var s = new Session();
        Assert.Contains("api count Wood: 22", s.Run("give Wood 2", "chest c1 2 0 Wood 20", "api count Wood"));
        // Three units at 2 Wood each take 6 of the 22, which leaves 16 between player and chest.
        Assert.Contains("api use completed: committed (3 units)", s.Run("api use 3 Coal Wood 2"));
        Assert.Equal(16, s.Count("player", "Wood") + s.Count("c1", "Wood"));
        Assert.Equal(3, s.Count("player", "Coal"));
    }

    [Fact]
    public void FailedApplyIsRolledBackAndTakesNothing()
    {
        using var s = new Session();
        // With --fail the apply step fails, so the Coal already given is removed and no Wood is
        // taken.
        string output = s.Run("give Wood 2", "chest c1 2 0 Wood 20", "api use 3 Coal Wood 2 --fail");
        Assert.Contains("api use rollback 0: removed Coal", output);
        Assert.Contains("api use completed: failed (0 units)", output);
        Assert.Equal(2, s.Count("player", "Wood"));
        Assert.Equal(20, s.Count("c1", "Wood"));
        Assert.Equal(0, s.Count("player", "Coal"));
    }

    [Fact]
    public void CancelWhileTheChestClaimIsPendingTakesNothing()
    {
        // The chest lives on a listening server peer, so the client can take from it only through
        // a claim over the network.
        int port = NetworkTests.FreePort();
        using var server = new NetworkTests.Peer("--listen", port.ToString());
        server.Send("chest c2 2 0 Wood 20");
        server.Expect("chest c2:");
        using var s = new Session("--connect", "127.0.0.1:" + port);
        s.Run("give Wood 2");
        // The client counts the server's chest once the peers know each other and the chest arrived.
        for (int tries = 0; tries < 40 && !s.Run("wait 0.5", "api count Wood").Contains("api count Wood: 22"); tries++) { }
        // With --cancel the use is cancelled while that claim is pending, so no apply runs and c2
        // keeps its 20.
        string output = s.Run("api use 1 Coal Wood 5 --cancel", "wait 1", "look c2");
        Assert.Contains("api use completed: cancelled (0 units)", output);
        Assert.DoesNotContain("api use apply", output);
        Assert.Contains("c2: contents: Wood x20", output);
        Assert.Equal(2, s.Count("player", "Wood"));
    }

    [Fact]
    public void DepositNeedsAPolicyThatAllowsThePlayer()
    {
        using var s = new Session();
        s.Run("give Wood 10", "chest c1 2 0", "place piece_mod_storage box -2 0");
        // A plain chest has no deposit policy, and registering one for piece_mod_storage lets the
        // box take 5 of the player's 10.
        Assert.Contains("api deposit completed: unavailable (0 units)", s.Run("api deposit c1 Wood 5"));
        Assert.Contains("api deposit completed: committed (5 units)", s.Run("api policy piece_mod_storage", "api deposit box Wood 5"));
        Assert.Equal(5, s.Count("box", "Wood"));
        Assert.Equal(5, s.Count("player", "Wood"));
    }

    [Fact]
    public void CarriedSourceCountsPaysThroughItsProviderAndUnregisters()
    {
        using var s = new Session();
        Assert.Contains("api count Wood: 7", s.Run("give Club 1", "api carry Club Wood 7", "api count Wood"));
        string output = s.Run("api use 1 Coal Wood 5");
        // The carried source holds 7 Wood and paying 5 leaves 2 to save; once it is unregistered,
        // nothing is counted.
        Assert.Contains("api carry saved: Wood x2", output);
        Assert.Contains("api use completed: committed (1 units)", output);
        Assert.Contains("api count Wood: 0", s.Run("api uncarry", "api count Wood"));
    }
}
