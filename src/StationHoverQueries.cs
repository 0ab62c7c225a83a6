using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace CraftFrom
{
    /// <summary>
    /// What the hover panel and the fill hint show for one side of a station. Status is
    /// "unsupported", "unavailable", "ready" (something can be put in) or "collect" (nothing can be
    /// put in; with the fill key held over finished food, CompletedSlots counts what it takes out).
    /// Items, Available, Planned and Backpack run in parallel. A returned instance never changes,
    /// so callers may compare previews by reference.
    /// </summary>
    public sealed class StationHoverPreview
    {
        private static readonly ItemDrop[] NoItems = new ItemDrop[0];
        private static readonly int[] NoCounts = new int[0];

        public string Status { get; }
        /// <summary>Inputs that can go in now, in the planner's input order.</summary>
        public IReadOnlyList<ItemDrop> Items { get; }
        /// <summary>Units of each input the player and nearby sources hold.</summary>
        public IReadOnlyList<int> Available { get; }
        /// <summary>Units of each input the next use would put in.</summary>
        public IReadOnlyList<int> Planned { get; }
        /// <summary>Units of each input carried by the player rather than stored in the world.</summary>
        public IReadOnlyList<int> Backpack { get; }
        /// <summary>The input that goes in first, or -1.</summary>
        public int NextIndex { get; }
        public int CompletedSlots { get; }

        internal StationHoverPreview(string status, int completedSlots = 0, ItemDrop[] items = null,
            int[] available = null, int[] planned = null, int[] backpack = null, int nextIndex = -1)
        {
            Status = status;
            CompletedSlots = completedSlots;
            Items = items ?? NoItems;
            Available = available ?? NoCounts;
            Planned = planned ?? NoCounts;
            Backpack = backpack ?? NoCounts;
            NextIndex = nextIndex;
        }

        internal bool SameAs(StationHoverPreview other) =>
            other != null && other.Status == Status && other.CompletedSlots == CompletedSlots &&
            other.NextIndex == NextIndex && other.Items.SequenceEqual(Items) &&
            other.Available.SequenceEqual(Available) && other.Planned.SequenceEqual(Planned) &&
            other.Backpack.SequenceEqual(Backpack);
    }

    /// <summary>One occupied cooking slot: the item, its status text and whether it comes out next.</summary>
    internal sealed class CookingProgress
    {
        internal ItemDrop Item { get; }
        internal string Text { get; }
        internal bool CollectNext { get; }

        internal CookingProgress(ItemDrop item, string text, bool collectNext)
        {
            Item = item;
            Text = text;
            CollectNext = collectNext;
        }

        internal bool SameAs(CookingProgress other) =>
            other != null && ReferenceEquals(other.Item, Item) && other.Text == Text && other.CollectNext == CollectNext;
    }

    internal static class StationHoverQueries
    {
        // The last answer is handed out again while a fresh one has the same content.
        private static StationHoverPreview last;

        internal static StationHoverPreview Get(Component station, bool fuel, bool fillAll)
        {
            StationHoverPreview next = Build(station, fuel, fillAll);
            if (!next.SameAs(last)) last = next;
            return last;
        }

        private static StationHoverPreview Build(Component station, bool fuel, bool fillAll)
        {
            // The same checks and limit as a use of the station (ProductionExecution.Start).
            using var read = ChestAuthority.ReadOnlyQuery();
            Player player = Player.m_localPlayer;
            if (!ProductionPlanner.Supports(station, fuel)) return new StationHoverPreview("unsupported");
            if (!player || !ProductionExecution.Available(station, false) || !ChestAuthority.CanQuery(station))
                return new StationHoverPreview("unavailable");
            // The fill key takes finished food off a cooking station before it fills anything.
            int completed = fillAll && !fuel && station is CookingStation cooking ? CookingCollection.ReadyCount(cooking) : 0;
            if (completed > 0) return new StationHoverPreview("collect", completed);
            int limit = ProductionPlanner.Limit(station, fuel, fillAll || PovStations.BatchCook(station, fuel));
            // One uncapped plan gives every usable unit; the use would take its first `limit` units,
            // since the planner drains sources in the same order either way.
            List<ProductionDebit> plan = limit > 0
                ? ProductionPlanner.PlanStation(player, station, fuel, ChestCatalog.Nearby(player, station), int.MaxValue)
                : new List<ProductionDebit>();
            // A full station, or one with nothing to put in: no fill hint, and the panel shows only
            // the cooking slots (StationFillHint and StationHoverUi.Show treat "collect" so).
            if (plan.Count == 0) return new StationHoverPreview("collect");
            ItemDrop[] items = ProductionPlanner.Inputs(station, fuel).Distinct()
                .Where(input => plan.Exists(debit => ReferenceEquals(debit.Input, input))).ToArray();
            int[] available = new int[items.Length], planned = new int[items.Length], backpack = new int[items.Length];
            int remaining = limit, next = -1;
            foreach (ProductionDebit debit in plan)
            {
                int index = Array.IndexOf(items, debit.Input);
                if (index < 0) continue;
                available[index] += debit.Amount;
                if (!MaterialSources.IsWorld(debit.Inventory, debit.Chest)) backpack[index] += debit.Amount;
                int take = Math.Min(remaining, debit.Amount);
                if (take <= 0) continue;
                if (next < 0) next = index;
                planned[index] += take;
                remaining -= take;
            }
            return new StationHoverPreview("ready", 0, items, available, planned, backpack, next);
        }

        internal static void Reset() { last = null; }
    }

    // FineDining draws a cooking station's panel itself from the hover contract (API.cs), so the
    // cooking item side is left to it when it is loaded.
    internal static class StationHoverRouting
    {
        private static bool? fineDining;

        internal static bool AllowStandalone(Component station, bool fuel)
        {
            if (!(station is CookingStation) || fuel) return true;
            fineDining ??= Chainloader.PluginInfos.ContainsKey("zenritor.FineDining");
            return !fineDining.Value;
        }

        internal static void Reset() { fineDining = null; }
    }

    // Time left on hover text, and the state of each occupied cooking slot.
    internal static class StationHoverTime
    {
        private static readonly Func<CookingStation, string, bool> Done =
            AccessTools.MethodDelegate<Func<CookingStation, string, bool>>(
                AccessTools.DeclaredMethod(typeof(CookingStation), "IsItemDone", new[] { typeof(string) }));
        private static readonly IReadOnlyList<CookingProgress> NoSlots = new CookingProgress[0];
        private static IReadOnlyList<CookingProgress> lastSlots = NoSlots;
        private static bool warned;

        /// <summary>
        /// Adds one time line: a fermenter's batch, a smelter's ore queue or fuel, a cooking
        /// station's next raw slot, a shield generator's fuel. Text already holding the line, any
        /// other station or an error leaves the text unchanged.
        /// </summary>
        internal static string Append(Component station, bool fuel, string text)
        {
            if (string.IsNullOrEmpty(text) || Plugin.ShowStationIconsAndTimers?.Value != true) return text;
            try
            {
                ZNetView view = ProductionFacilities.View(station);
                if (!view || !view.IsValid()) return text;
                double left = SecondsLeft(station, fuel, view.GetZDO());
                if (double.IsNaN(left) || double.IsInfinity(left) || left <= 0d) return text;
                string line = Clock(fuel ? "fuel_left" : "ready_in", left);
                if (text.IndexOf(line, StringComparison.Ordinal) >= 0) return text;
                return text + (text.EndsWith("\n", StringComparison.Ordinal) ? "" : "\n") + line;
            }
            catch (Exception error)
            {
                if (!warned) { warned = true; Plugin.Log?.LogWarning(
                    "Station time could not be displayed: " + error.GetBaseException().Message); }
                return text;
            }
        }

        private static double SecondsLeft(Component station, bool fuel, ZDO state)
        {
            switch (station)
            {
                case Fermenter fermenter when !fuel:
                    return ProductionFacilities.FermenterEmpty(fermenter) || PovStations.Ready(fermenter) ? double.NaN
                        : fermenter.m_fermentationDuration - ProductionFacilities.FermentationTime(fermenter);
                case Smelter smelter:
                    // One ore per m_secPerProduct, each burning m_fuelPerProduct fuel; the ore in
                    // work is s_bakeTimer seconds along.
                    return fuel ? ProductionFacilities.Fuel(smelter) / smelter.m_fuelPerProduct * smelter.m_secPerProduct
                        : state.GetInt(ZDOVars.s_queued) * (double)smelter.m_secPerProduct - state.GetFloat(ZDOVars.s_bakeTimer);
                case CookingStation cooking when !fuel:
                    double next = double.NaN;
                    for (int index = 0; index < cooking.m_slots.Length; index++)
                    {
                        double slot = CookLeft(cooking, state.GetString("slot" + index), state.GetFloat("slot" + index));
                        if (slot < next || double.IsNaN(next)) next = slot;
                    }
                    return next;
                case ShieldGenerator shield:
                    return ProductionFacilities.ShieldFuel(shield) * (double)shield.m_secPerFuel;
                default:
                    return double.NaN;
            }
        }

        /// <summary>
        /// Occupied slots only, lowest index first; the first finished one comes out next. The same
        /// list comes back until a slot's item or text changes.
        /// </summary>
        internal static IReadOnlyList<CookingProgress> CookingSlots(CookingStation station)
        {
            List<CookingProgress> slots = new List<CookingProgress>();
            ZNetView view = ProductionFacilities.View(station);
            if (view && view.IsValid() && station.m_slots != null)
            {
                ZDO state = view.GetZDO();
                bool marked = false;
                for (int index = 0; index < station.m_slots.Length; index++)
                {
                    // The "slot" key holds the item name as a string and the elapsed time as a float.
                    string name = state.GetString("slot" + index);
                    if (string.IsNullOrEmpty(name)) continue;
                    bool done = Done(station, name);
                    string text = station.m_overCookedItem && station.m_overCookedItem.gameObject.name == name
                        ? ModText.Get("slot_burnt")
                        : done ? ModText.Get("slot_done") : Clock("ready_in", CookLeft(station, name, state.GetFloat("slot" + index)));
                    slots.Add(new CookingProgress(Prefab(name), text, done && !marked));
                    marked |= done;
                }
            }
            if (slots.Count != lastSlots.Count || slots.Where((slot, index) => !slot.SameAs(lastSlots[index])).Any())
                lastSlots = slots;
            return lastSlots;
        }

        private static ItemDrop Prefab(string name)
        {
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
            return prefab ? prefab.GetComponent<ItemDrop>() : null;
        }

        // Cook time left of a raw item; NaN for an empty slot or an item no conversion starts from.
        private static double CookLeft(CookingStation station, string name, float elapsed)
        {
            var conversion = string.IsNullOrEmpty(name) ? null
                : station.m_conversion?.FirstOrDefault(c => c != null && c.m_from && c.m_from.gameObject.name == name);
            return conversion == null ? double.NaN : conversion.m_cookTime - elapsed;
        }

        /// <summary>Whole seconds, rounded up: 42.1 s shows as 0:43 and 3725 s as 1:02:05.</summary>
        private static string Clock(string key, double seconds)
        {
            if (double.IsNaN(seconds)) return "";
            int total = (int)Math.Ceiling(Math.Max(0d, Math.Min(seconds, int.MaxValue)));
            string clock = total >= 3600
                ? $"{total / 3600}:{total / 60 % 60:00}:{total % 60:00}"
                : $"{total / 60}:{total % 60:00}";
            return ModText.Get(key).Replace("{time}", clock);
        }

        internal static void Reset()
        {
            lastSlots = NoSlots;
            warned = false;
        }
    }

    // Plugin.Start hands the hover group's Harmony here once every plug-in is loaded, so a station
    // time hook for Freydis would be patched with it and removed with that group. No
    // Freydis type or method is bound, so nothing is patched and nothing can throw.
    internal static class StationFreydisTime
    {
        internal static void Install(Harmony harmony) { }
    }
}
