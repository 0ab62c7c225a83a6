/*
 * Works out how many items a production station can take and which inventory stacks should pay for
 * them. Supports and Inputs describe each station kind in either fuel mode or input mode, Capacity
 * and Limit turn the station's synced state into a count, and Accepts checks a single stack.
 * PlanStation and Plan turn that count into ProductionDebit records: the player's inventory first,
 * then nearby non-world sources, then world sources, with Take doing the per-stack bookkeeping.
 * Debit and CraftPlan hold the stacks chosen for a craft and compare them, in order, with earlier
 * SourceChoice snapshots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CraftFrom
{
  internal static class ProductionPlanner
  {
    /// <summary>
    /// Open delegates built once from CookingStation's non-public methods; each is called with the
    /// station instance as its only argument.
    /// </summary>
    internal static readonly Func<CookingStation, bool> FireLit = AccessTools.MethodDelegate<Func<CookingStation, bool>>(
        AccessTools.DeclaredMethod(typeof(CookingStation), "IsFireLit"));

    internal static readonly Func<CookingStation, bool> HaveDone = AccessTools.MethodDelegate<Func<CookingStation, bool>>(
        AccessTools.DeclaredMethod(typeof(CookingStation), "HaveDoneItem"));

    internal static readonly Func<CookingStation, int> FreeSlot = AccessTools.MethodDelegate<Func<CookingStation, int>>(
        AccessTools.DeclaredMethod(typeof(CookingStation), "GetFreeSlot"));

    internal static bool Supported(Component station)
    {
      return station is CookingStation ||
             station is Smelter ||
             station is Fireplace ||
             station is Fermenter ||
             station is ShieldGenerator ||
             station is Turret;
    }

    /// <summary>
    /// The fuel flag selects the mode: true asks whether the station can be refuelled, false
    /// whether it takes input items. The first matching case wins.
    /// </summary>
    internal static bool Supports(Component station, bool fuel)
    {
      // Unity's bool conversion is false for both null and destroyed objects.
      if (!(bool)station)
        return false;

      switch (station)
      {
        case Fireplace f:
          // Fireplaces are fuel-only: they must be refillable, have finite fuel, have a fuel item
          // and have a positive, finite maximum.
          return fuel && f.m_canRefill && !f.m_infiniteFuel && f.m_fuelItem && f.m_maxFuel > 0 && !float.IsInfinity(f.m_maxFuel);
        case CookingStation c:
          // In input mode a cooking station is always supported; fuel mode needs m_useFuel, a fuel
          // item and a positive maximum.
          return !fuel || c.m_useFuel && c.m_fuelItem && c.m_maxFuel > 0;
        case Smelter s:
          return !fuel || s.m_fuelItem && s.m_maxFuel > 0;
        case Fermenter ferment:
          // Fermenters and turrets are input-only and shield generators are fuel-only, so the
          // other mode always returns false for them.
          return !fuel && ferment.m_conversion != null && ferment.m_conversion.Any(c => c != null && c.m_from);
        case ShieldGenerator g:
          return fuel && g.m_maxFuel > 0 && g.m_fuelItems != null && g.m_fuelItems.Any(x => x);
        case Turret t:
          return !fuel && t.m_maxAmmo > 0 && t.m_allowedAmmo != null && t.m_allowedAmmo.Any(x => x.m_ammo);
        default:
          return false;
      }
    }

    /// <summary>
    /// Returns the prefabs the station takes in the given mode, or an empty array when Supports
    /// rejects that mode.
    /// </summary>
    internal static ItemDrop[] Inputs(Component station, bool fuel)
    {
      if (!Supports(station, fuel))
        return Array.Empty<ItemDrop>();

      switch (station)
      {
        case Fireplace f:
          return new[] { f.m_fuelItem };
        case Fermenter ferment:
          return ferment.m_conversion.Where(c => c != null && c.m_from).Select(c => c.m_from).ToArray();
        case ShieldGenerator shield:
          return shield.m_fuelItems.Where(x => x).ToArray();
        case Turret turret:
          // An ammo prefab is skipped if it counts as a trophy. While the turret still holds ammo,
          // only prefabs with the loaded ammo's name are offered.
          return turret.m_allowedAmmo.Select(x => x.m_ammo).Where(x => x &&
            !ProductionFacilities.TurretTrophy(turret, x.m_itemData) &&
            (turret.GetAmmo() <= 0 || turret.GetAmmoType() == x.gameObject.name)).ToArray();
        case Smelter s when fuel:
          return new[] { s.m_fuelItem }.Where(x => x).ToArray();
        case Smelter s:
          return s.m_conversion.Where(x => x != null && x.m_from).Select(x => x.m_from).ToArray();
        case CookingStation c when fuel:
          return new[] { c.m_fuelItem }.Where(x => x).ToArray();
        case CookingStation c:
          return c.m_conversion.Where(x => x != null && x.m_from).Select(x => x.m_from).ToArray();
        default:
          return Array.Empty<ItemDrop>();
      }
    }

    /// <summary>
    /// Counts how many more units fit, reading fuel, queue and slot state through the station's
    /// network view. Returns 0 when the mode is unsupported or the view is missing or invalid.
    /// </summary>
    internal static int Capacity(Component station, bool fuel)
    {
      if (!Supports(station, fuel))
        return 0;

      var view = ProductionFacilities.View(station);
      if (!(bool)view || !view.IsValid())
        return 0;
      var zdo = view.GetZDO();

      if (fuel)
      {
        float current = ProductionFacilities.Fuel(station);
        // Adding one unit must raise the level, so a full fireplace, clamped by FuelAfterOne,
        // yields 0 here.
        if (float.IsNaN(current) || float.IsInfinity(current) || FuelAfterOne(station, current) <= current)
          return 0;

        switch (station)
        {
          case Fireplace fire:
            // Whole units are counted by rounding both sides up: with a maximum of 10 and 3.4
            // current, the result is 10 - 4 = 6.
            double space = Math.Ceiling(fire.m_maxFuel) - Math.Ceiling(Math.Max(0f, current));
            return (int)Math.Min(int.MaxValue, Math.Max(0, space));
          case Smelter smelter:
            {
              // Other stations round the remaining room down: with a maximum of 10 and 3.4
              // current, floor(6.6) gives 6.
              float roomForSmelter = smelter.m_maxFuel - current;
              return float.IsNaN(roomForSmelter) || float.IsInfinity(roomForSmelter)
                ? 0
                : Math.Max(0, Mathf.FloorToInt(roomForSmelter));
            }
          case ShieldGenerator gen:
            {
              float roomForGen = gen.m_maxFuel - current;
              return float.IsNaN(roomForGen) || float.IsInfinity(roomForGen)
                ? 0
                : Math.Max(0, Mathf.FloorToInt(roomForGen));
            }
          case CookingStation cook:
            {
              float roomForCook = cook.m_maxFuel - current;
              return float.IsNaN(roomForCook) || float.IsInfinity(roomForCook)
                ? 0
                : Math.Max(0, Mathf.FloorToInt(roomForCook));
            }
          default:
            return 0;
        }
      }

      if (station is Smelter queueSmelter)
        return Math.Max(0, queueSmelter.m_maxOre - zdo.GetInt(ZDOVars.s_queued));

      if (station is Fermenter fermenter)
      {
        // Fermenter room is 0 while a promotion is pending. Otherwise an occupied fermenter takes
        // 1 only if Second allows it, and an empty one takes 2 when Double holds and 1 when it
        // does not.
        if (PovStations.PromotionPending(fermenter))
          return 0;
        bool occupied = !ProductionFacilities.FermenterEmpty(fermenter);
        if (occupied)
          return PovStations.Second(fermenter, true) ? 1 : 0;
        return PovStations.Double(fermenter) ? 2 : 1;
      }

      if (station is Turret ammoTurret)
      {
        int ammo = ammoTurret.GetAmmo();
        // A negative ammo count is treated as no room.
        if (ammo < 0)
          return 0;
        return Math.Max(0, ammoTurret.m_maxAmmo - ammo);
      }

      if (station is not CookingStation cooking)
        return 0;

      // Cooking stations that need fire take nothing while it is unlit. Otherwise every slot whose
      // synced "slot" + index string is empty counts as one free slot.
      if (cooking.m_requireFire && !FireLit(cooking))
        return 0;

      int free = 0;
      for (int i = 0; i < cooking.m_slots.Length; i++)
        if (zdo.GetString("slot" + i, "") == "")
          free++;
      return free;
    }

    /// <summary>
    /// For a fireplace the level is clamped to [0, max] before and after adding one, so a current
    /// level at or above max yields max, and Capacity sees no gain.
    /// </summary>
    internal static float FuelAfterOne(Component station, float current)
    {
      if (station is not Fireplace fire)
        return current + 1;
      float clamped = Mathf.Clamp(current, 0f, fire.m_maxFuel);
      return Mathf.Clamp(clamped + 1f, 0f, fire.m_maxFuel);
    }

    /// <summary>
    /// Without fillAll at most one unit is placed per action; with it, the full capacity is used.
    /// </summary>
    internal static int Limit(Component station, bool fuel, bool fillAll)
    {
      int space = Capacity(station, fuel);
      return fillAll ? space : Math.Min(space, 1);
    }

    /// <summary>
    /// Automatic feeding only uses ammo, non-equipable ammo or consumable items whose ammo type
    /// matches the turret's.
    /// </summary>
    static bool AutomaticAmmo(Turret turret, ItemDrop.ItemData item)
    {
      return item?.m_shared != null &&
             (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo ||
              item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable ||
              item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) &&
             item.m_shared.m_ammoType == turret.m_ammoType;
    }

    internal static bool Accepts(Component station, bool fuel, ItemDrop.ItemData item, bool automatic = false)
    {
      // Stacks without shared data or a drop prefab, and stacks below the current world level, are
      // always rejected.
      if (!Supports(station, fuel) || item?.m_shared == null || !item.m_dropPrefab || item.m_worldLevel < Game.m_worldLevel)
        return false;
      if (station is Turret turret)
      {
        if (automatic && !AutomaticAmmo(turret, item))
          return false;
        return !ProductionFacilities.TurretTrophy(turret, item) && ProductionFacilities.TurretAmmoAllowed(turret, item) &&
          (turret.GetAmmo() <= 0 || turret.GetAmmoType() == item.m_dropPrefab.name);
      }
      return Inputs(station, fuel).Any(input => Matches(item, input));
    }

    internal static List<ProductionDebit> PlanStation(Player player, Component station, bool fuel,
      IReadOnlyList<Container> chests, int limit, ItemDrop.ItemData selected = null, bool batchCook = false)
    {
      // Batch cooking fills the limit in three passes: the selected stack from the player's
      // inventory, then other stacks of that same input from any source, then the remaining
      // inputs. The last pass excludes the first input so that stacks already taken in the second
      // pass are not taken again, since each Plan call keeps its own seen set.
      if (batchCook && selected != null && !fuel && station is CookingStation)
      {
        var inputs = Inputs(station, false);
        var origin = station.transform.position;
        var plan = Plan(player, inputs, chests, limit, selected, origin: origin);
        if (plan.Count == 0)
          return plan;
        // With a limit of 5 and 2 taken from the selected stack, the second pass may take up to 3
        // more.
        limit -= plan[0].Amount;
        if (limit <= 0)
          return plan;
        var first = plan[0].Input;
        // The selected stack is filtered out here because this fresh Plan call would otherwise
        // debit it a second time.
        var same = Plan(player, new[] { first }, chests, limit, filter: item => item != selected, origin: origin);
        plan.AddRange(same);
        limit -= same.Sum(d => d.Amount);
        if (limit > 0)
          plan.AddRange(Plan(player, inputs, chests, limit, filter: item => !Matches(item, first), origin: origin));
        return plan;
      }
      if (station is not Turret turret)
        return Plan(player, Inputs(station, fuel), chests, limit, selected, origin: station.transform.position);

      if (!Supports(station, fuel) || limit <= 0)
        return new();

      ItemDrop ammo;
      if (selected != null)
      {
        if (!Accepts(station, fuel, selected))
          return new();
        // A chosen stack is mapped to the allowed ammo prefab with the same name. Otherwise a
        // one-unit automatic plan finds the first usable ammo in source order and its input prefab
        // sets the type.
        ammo = turret.m_allowedAmmo.Select(a => a.m_ammo).FirstOrDefault(a => Matches(selected, a));
      }
      else
      {
        ammo = Plan(player, Inputs(station, fuel), chests, 1, filter: item => AutomaticAmmo(turret, item), origin: station.transform.position)
          .FirstOrDefault()?.Input;
      }
      if (!(bool)ammo)
        return new();

      // An empty turret gets only one round when its ammo type differs from the default ammo.
      if (turret.GetAmmo() <= 0 && (bool)turret.m_defaultAmmo && turret.m_defaultAmmo.name != ammo.name)
        limit = Math.Min(limit, 1);
      // When a stack was chosen, Plan takes only from that stack in the player's inventory.
      return Plan(player, new[] { ammo }, chests, limit, selected, selected == null
        ? item => AutomaticAmmo(turret, item)
        : null, origin: station.transform.position);
    }

    /// <summary>
    /// When a stack is selected, only that stack in the player's inventory is debited, capped at
    /// both the limit and its stack size. Otherwise stacks are gathered by priority until the limit
    /// runs out.
    /// </summary>
    internal static List<ProductionDebit> Plan(Player player, ItemDrop[] inputs, IReadOnlyList<Container> chests,
      int limit, ItemDrop.ItemData selected = null, Func<ItemDrop.ItemData, bool> filter = null,
      Vector3? origin = null)
    {
      var result = new List<ProductionDebit>();
      if (!(bool)player || limit <= 0)
        return result;

      var hand = player.GetInventory();
      if (selected != null)
      {
        var input = inputs.FirstOrDefault(x => Matches(selected, x));
        if ((bool)input && hand.ContainsItem(selected) && Eligible(selected))
          result.Add(new() { Inventory = hand, Item = selected, Input = input, Amount = Math.Min(limit, selected.m_stack) });
        return result;
      }

      // seen keeps a stack from being debited twice across sources. grids caches each inventory's
      // grid-ordered item list so that repeated scans reuse it.
      var seen = new HashSet<ItemDrop.ItemData>();
      var grids = new Dictionary<Inventory, List<ItemDrop.ItemData>>();
      Take(hand, null, inputs, null, grids, seen, result, ref limit, filter);

      var sources = MaterialSources.Read(player, chests, origin ?? player.transform.position, true, true).Where(s => s.Inventory != hand).ToArray();
      foreach (var source in sources.Where(s => !MaterialSources.IsWorld(s.Inventory, s.Chest)))
        Take(source.Inventory, source.Chest, inputs, null, grids, seen, result, ref limit, filter);

      // World sources are drained input by input, so an earlier input in the array is exhausted
      // before a later one, and only materials the player already knows are taken.
      foreach (var input in inputs)
      {
        if (limit <= 0)
          break;
        if (!input)
          continue;
        foreach (var source in sources.Where(s => MaterialSources.IsWorld(s.Inventory, s.Chest)))
        {
          if (limit <= 0)
            break;
          if (player.IsKnownMaterial(input.m_itemData.m_shared.m_name))
            Take(source.Inventory, source.Chest, inputs, input, grids, seen, result, ref limit, filter);
        }
      }
      return result;
    }

    internal static bool Eligible(ItemDrop.ItemData item)
    {
      return item != null && item.m_stack > 0 && item.m_worldLevel >= Game.m_worldLevel;
    }

    /// <summary>
    /// A stack matches when both its drop prefab name and its shared display name equal the input
    /// prefab's.
    /// </summary>
    internal static bool Matches(ItemDrop.ItemData item, ItemDrop input)
    {
      return item?.m_dropPrefab && input && item.m_dropPrefab.name == input.gameObject.name &&
             item.m_shared.m_name == input.m_itemData.m_shared.m_name;
    }

    /// <summary>
    /// Walks the inventory in grid order and debits each usable stack until remaining reaches 0,
    /// decrementing the caller's limit through ref. With remaining 5 and stacks of 3 and 4, it
    /// records 3 and then 2.
    /// </summary>
    static void Take(Inventory inventory, Container chest, ItemDrop[] inputs, ItemDrop onlyInput,
      Dictionary<Inventory, List<ItemDrop.ItemData>> grids, HashSet<ItemDrop.ItemData> seen,
      List<ProductionDebit> result, ref int remaining, Func<ItemDrop.ItemData, bool> filter)
    {
      if (inventory == null)
        return;
      if (!grids.TryGetValue(inventory, out var items))
      {
        items = inventory.GetAllItemsInGridOrder();
        grids.Add(inventory, items);
      }
      foreach (var item in items)
      {
        if (remaining <= 0)
          return;
        if (!Eligible(item) || seen.Contains(item) || !MaterialSources.Allows(inventory, item) ||
            filter != null && !filter(item))
          continue;
        // With onlyInput set, only that prefab may match. Otherwise the first matching entry in
        // inputs is used.
        var input = onlyInput ? (Matches(item, onlyInput) ? onlyInput : null) :
          inputs.FirstOrDefault(candidate => Matches(item, candidate));
        if (!input)
          continue;
        seen.Add(item);
        int amount = Math.Min(remaining, item.m_stack);
        result.Add(new ProductionDebit
        {
          Inventory = inventory,
          Chest = chest,
          Item = item,
          Input = input,
          Amount = amount
        });
        remaining -= amount;
      }
    }
  }

  /// <summary>
  /// One fixed amount to be drawn from one stack, along with its inventory and chest.
  /// </summary>
  internal sealed class Debit
  {
    internal readonly Inventory Inventory;
    internal readonly Container Chest;
    internal readonly ItemDrop.ItemData Item;
    internal readonly int Amount;

    internal Debit(Inventory inventory, Container chest, ItemDrop.ItemData item, int amount)
    {
      Inventory = inventory;
      Chest = chest;
      Item = item;
      Amount = amount;
    }

    internal SourceChoice CaptureChoice()
    {
      return SourceChoice.Capture(Inventory, Chest, Item, Amount, Item.m_shared.m_name);
    }
  }

  internal sealed class CraftPlan
  {
    internal Player Player;
    internal Recipe Recipe;
    internal int Quality;
    internal int Multiplier;
    internal ItemDrop.ItemData Selected;
    internal int SelectedAmount;
    internal int ExtraAmount;
    /// <summary>
    /// Debits are kept in order, and CaptureChoices returns snapshots at the same indices.
    /// </summary>
    internal readonly List<Debit> Debits = new();

    internal SourceChoice[] CaptureChoices()
    {
      var result = new SourceChoice[Debits.Count];
      for (int i = 0; i < result.Length; i++)
        result[i] = Debits[i].CaptureChoice();
      return result;
    }

    /// <summary>
    /// A match needs the same count, with each snapshot matching the debit at the same index, so
    /// reordered debits do not match.
    /// </summary>
    internal bool MatchesChoices(SourceChoice[] expected)
    {
      if (expected.Length != Debits.Count)
        return false;
      for (int i = 0; i < expected.Length; i++)
        if (!expected[i].Matches(Debits[i].CaptureChoice()))
          return false;
      return true;
    }
  }
}
