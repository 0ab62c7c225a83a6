/*
 * Tests the cooking station. A shift use collects every done slot in one batch, and while it runs
 * the batch refuses other uses and removal requests from other peers. Cooking experience is left
 * to FineDining when it is loaded. Batch patches CookingStation.SpawnItem for one shift use, so
 * that a test action runs inside the batch at its first drop.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace CraftFrom.Tests;

public class CookingTests
{
    /// A cooking station (three slots) by a fire with that many cooked meats on it.
    private static Session Cooked(int meats = 3)
    {
        var s = new Session();
        // Holding LeftShift while using the station with RawMeat fills one slot per meat, and the
        // 11-second wait cooks them.
        s.Run("place fire_pit fire 1 0", "place piece_cookingstation cs 1 0", $"give RawMeat {meats}",
            "key LeftShift down", "use cs RawMeat", "key LeftShift up", "wait 11");
        return s;
    }

    [Fact]
    public void FillAllCollectsEveryDoneSlotInOneUseAndAPlainUseOne()
    {
        using Session s = Cooked();
        Assert.Contains("cs: slots: empty, empty, empty", s.Run("key LeftShift down", "use cs", "key LeftShift up"));
        Assert.Equal(3, s.Count("player", "CookedMeat"));
        // Two plain inserts fill two slots, then a plain use collects one, making 3 + 1 = 4.
        s.Run("give RawMeat 2", "use cs RawMeat", "use cs RawMeat", "wait 11");
        Assert.Contains("cs: slots: empty, CookedMeat done, empty", s.Run("use cs"));
        Assert.Equal(4, s.Count("player", "CookedMeat"));
    }

    [Fact]
    public void WithFineDiningCraftFromLeavesCookingExperienceToIt()
    {
        foreach ((string[] args, string skills) in new[] { (Array.Empty<string>(), "skills: Cooking 0.4"), (["--with", "FineDining"], "skills: none") })
        {
            using var s = new Session(args);
            s.Run("place fire_pit fire 1 0", "place piece_cookingstation cs 1 0", "give RawMeat 1");
            // Without FineDining one use raises Cooking to 0.4; with it loaded, no skill is
            // recorded.
            Assert.Contains(skills, s.Run("use cs", "skills"));
        }
    }

    private static Action duringSpawn;

    private static void Spawned()
    {
        // The action is cleared before it runs, so later drops of the same batch, or a spawn the
        // action itself causes, don't run it again.
        Action act = duringSpawn;
        duringSpawn = null;
        act?.Invoke();
    }

    /// Runs act once while the batch spawns its first drop; the batch then goes on.
    private static string Batch(Session s, Action act)
    {
        var harmony = new Harmony("tests.cooking");
        harmony.Patch(AccessTools.Method(typeof(CookingStation), nameof(CookingStation.SpawnItem)),
            postfix: new HarmonyMethod(typeof(CookingTests), nameof(Spawned)));
        try
        {
            duringSpawn = act;
            return s.Run("key LeftShift down", "use cs", "key LeftShift up");
        }
        finally { harmony.UnpatchAll(harmony.Id); }
    }

    [Fact]
    public void WhileABatchRunsOtherUsesAndInsertionsAreRefused()
    {
        using Session s = Cooked(2);
        s.Run("give RawMeat 1");
        CookingStation station = s.Host.Named["cs"].GetComponent<CookingStation>();
        Player player = Player.m_localPlayer;
        bool used = true, inserted = true;
        Batch(s, () =>
        {
            Input.SetKey(KeyCode.LeftShift, false);
            used = station.OnInteract(player);
            inserted = station.OnUseItem(player, player.GetInventory().GetAllItems().Find(i => i.m_dropPrefab.name == "RawMeat"));
        });
        // Both calls are refused during the batch: the raw meat stays with the player and the
        // batch still delivers both cooked meats.
        Assert.False(used);
        Assert.False(inserted);
        Assert.Equal(1, s.Count("player", "RawMeat"));
        Assert.Equal(2, s.Count("player", "CookedMeat"));
    }

    [Fact]
    public void TheOwnerAcceptsOnlyTheBatchsOwnRemovalWhileItRuns()
    {
        using Session s = Cooked();
        CookingStation station = s.Host.Named["cs"].GetComponent<CookingStation>();
        // Adding one to the local UID gives a sender id that is never this peer's own.
        long remote = ZNet.GetUID() + 1;
        // Removal requests as they arrive from the network: from another peer and from this one.
        Batch(s, () =>
        {
            station.RPC_RemoveDoneItem(remote, Vector3.zero);
            station.RPC_RemoveDoneItem(ZNet.GetUID(), Vector3.zero);
        });
        s.Run("frames 1");
        // The remote request is not served during the batch, so the player gets all three.
        Assert.Equal(3, s.Count("player", "CookedMeat"));
        // Without a batch, a removal from another peer passes.
        s.Run("give RawMeat 1", "use cs RawMeat", "wait 11");
        station.RPC_RemoveDoneItem(remote, Vector3.zero);
        s.Run("frames 1");
        Assert.Equal(4, s.Count("player", "CookedMeat"));
    }
}
