/*
 * Tests for stations taking their input from nearby chests: smelter switches, a cooking station,
 * fire, fermenter, shield generator, turret and oven. Smelter builds the common setup of a smelter
 * beside a chest of 30 ore and 30 coal, then runs any extra commands. Each test reads the
 * station's state and the chest and player counts to show how many units one press, a Fill all
 * press, or a held repeat moves, and when a station keeps its own use.
 */
using Xunit;

namespace CraftFrom.Tests;

public class StationTests
{
    private static Session Smelter(params string[] more)
    {
        var s = new Session();
        // Spreads the extra commands after the setup, so they can depend on the smelter and chest
        // existing.
        s.Run(["place smelter sm 2 0", "chest c1 -2 0 CopperOre 30 Coal 30", .. more]);
        return s;
    }

    [Fact]
    public void EachSwitchPressMovesOneUnitFromANearbyChest()
    {
        using Session s = Smelter("know CopperOre Coal");
        Assert.Contains("sm: ore 1/10 (CopperOre x1), fuel 0/20", s.Run("use sm ore"));
        Assert.Contains("sm: ore 1/10 (CopperOre x1), fuel 1/20", s.Run("use sm fuel"));
        Assert.Equal(29, s.Count("c1", "CopperOre"));
        Assert.Equal(29, s.Count("c1", "Coal"));
    }

    [Fact]
    public void FillAllFillsToTheRoomAndAFullStationIsRefused()
    {
        using Session s = Smelter("know CopperOre Coal", "use sm ore", "key LeftShift down");
        // After one earlier ore, Fill all adds 9 ore and 20 coal up to capacity. The chest ends at
        // 30 - 10 = 20 ore and 30 - 20 = 10 coal.
        Assert.Contains("sm: ore 10/10 (CopperOre x10), fuel 20/20", s.Run("use sm ore", "use sm fuel"));
        Assert.Contains("message Center: $msg_itsfull", s.Run("use sm ore"));
        Assert.Contains("message Center: $msg_itsfull", s.Run("use sm fuel"));
        Assert.Equal(20, s.Count("c1", "CopperOre"));
        Assert.Equal(10, s.Count("c1", "Coal"));
    }

    [Fact]
    public void AnItemUsedOnTheSwitchDrawsOnlyFromThatStack()
    {
        using Session s = Smelter("know CopperOre", "give CopperOre 3", "key LeftShift down");
        // The 3 ore come from the stack the player used. The chest's 30 are not touched, even with
        // Fill all held and room left.
        Assert.Contains("sm: ore 3/10 (CopperOre x3)", s.Run("use sm ore CopperOre"));
        Assert.Equal(0, s.Count("player", "CopperOre"));
        Assert.Equal(30, s.Count("c1", "CopperOre"));
    }

    [Fact]
    public void MaterialsThePlayerDoesNotKnowStayInTheChest()
    {
        using Session s = Smelter();
        string used = s.Run("use sm ore");
        // Without a know command, the chest's ore is not offered, so the switch reports nothing to
        // process.
        Assert.Contains("message Center: $msg_noprocessableitems", used);
        Assert.Contains("sm: ore 0/10", used);
        Assert.Equal(30, s.Count("c1", "CopperOre"));
    }

    [Fact]
    public void OtherStationsTakeTheirInputFromChests()
    {
        using var s = new Session();
        s.Run("chest c1 0 -2 RawMeat 5 Wood 20 MeadBaseTasty 2 Bones 5 Resin 5", "know RawMeat Wood MeadBaseTasty Bones Resin",
            "place fire_pit fire 1 0", "place piece_cookingstation cs 1 0", "place fermenter fer -1 0", "place shield_generator sh 0 1",
            "place piece_turret tur -1 -1", "place piece_oven oven 1 -1", "give TurretBolt 5");
        // Each station takes one unit per press. Fire and oven fuel both come from Wood (20 - 2 =
        // 18), the shield generator takes Bones, and the turret loads from the player's own bolts.
        Assert.Contains("cs: slots: RawMeat 0.1/10s, empty, empty, fire lit", s.Run("use cs"));
        Assert.Contains("fire: fuel 4/10, burning", s.Run("use fire"));
        Assert.Contains("fer: fermenter Fermenting MeadBaseTasty", s.Run("use fer"));
        Assert.Contains("sh: fuel 1/10", s.Run("use sh fuel"));
        Assert.Contains("tur: ammo 1/40 TurretBolt", s.Run("use tur TurretBolt"));
        Assert.Contains("oven: slots: empty, empty, fuel 1/10", s.Run("use oven fuel"));
        Assert.Equal(4, s.Count("c1", "RawMeat"));
        Assert.Equal(18, s.Count("c1", "Wood"));
        Assert.Equal(1, s.Count("c1", "MeadBaseTasty"));
        Assert.Equal(4, s.Count("c1", "Bones"));
        Assert.Equal(4, s.Count("player", "TurretBolt"));
    }

    [Fact]
    public void HeldRepeatsAddNothingWhileFillAllIsHeld()
    {
        using Session s = Smelter("know CopperOre Coal", "give Wood 20", "give TurretBolt 5", "place fire_pit fire 1 0",
            "place piece_turret tur -1 -1", "wait 1", "key LeftShift down");
        Interactable[] held = [s.Host.Named["sm"].transform.Find("ore").GetComponent<Switch>(),
            s.Host.Named["tur"].GetComponent<Turret>(), s.Host.Named["fire"].GetComponent<Fireplace>()];
        // Interact's second argument marks a held repeat. With LeftShift down, these repeats must
        // add nothing: the fire stays at its starting 3 fuel.
        foreach (Interactable used in held) used.Interact(Player.m_localPlayer, true, false);
        string look = s.Run("frames 2", "look sm", "look tur", "look fire");
        Assert.Contains("ore 0/10", look);
        Assert.Contains("ammo 0/40", look);
        Assert.Contains("fuel 3/10", look);
        // Without fill-all a held repeat adds one unit.
        s.Run("key LeftShift up");
        foreach (Interactable used in held) used.Interact(Player.m_localPlayer, true, false);
        // Two frames let the interactions take effect before the states are read.
        look = s.Run("frames 2", "look sm", "look tur", "look fire");
        Assert.Contains("ore 1/10", look);
        Assert.Contains("ammo 1/40", look);
        Assert.Contains("fuel 4/10", look);
    }

    [Fact]
    public void ALitFireThatTurnsOffAndAnExposedFermenterKeepTheirOwnUse()
    {
        using var s = new Session();
        s.Run("chest c1 0 -2 Wood 20 MeadBaseTasty 2", "know Wood MeadBaseTasty", "place fire_pit fire 1 0", "place fermenter fer -1 0");
        s.Host.Named["fire"].GetComponent<Fireplace>().m_canTurnOff = true;
        s.Host.Named["fer"].GetComponent<Fermenter>().m_sheltered = false;
        // A fire that can be turned off is switched off by a plain use instead of being fed. With
        // Fill all, it is filled from 3 to 10, taking 7 Wood (20 - 7 = 13).
        Assert.Contains("fire: fuel 3/10, out", s.Run("use fire"));
        Assert.Contains("fire: fuel 10/10", s.Run("key LeftShift down", "use fire"));
        // An unsheltered fermenter does not start, and the chest keeps both bases.
        Assert.Contains("fer: fermenter Empty", s.Run("use fer"));
        Assert.Equal(13, s.Count("c1", "Wood"));
        Assert.Equal(2, s.Count("c1", "MeadBaseTasty"));
    }
}
