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
    /// "unsupported", "unavailable", "idle" (nothing to fill now), "ready" or "collect". Items,
    /// Available, Planned and Backpack run in parallel and always have the same length. An instance
    /// is never changed once returned, so callers may compare previews by reference.
    /// </summary>
    public sealed class StationHoverPreview
    {
        private static readonly ItemDrop[] NoItems = new ItemDrop[0];
        private static readonly int[] NoCounts = new int[0];

        public string Status { get; }
        /// <summary>Inputs that can be filled now, in the planner's input order.</summary>
        public IReadOnlyList<ItemDrop> Items { get; }
        /// <summary>Units of each input that nearby sources and the player can give.</summary>
        public IReadOnlyList<int> Available { get; }
        /// <summary>Units of each input the next use would put in.</summary>
        public IReadOnlyList<int> Planned { get; }
        /// <summary>Units of each input carried by the player rather than stored in the world.</summary>
        public IReadOnlyList<int> Backpack { get; }
        /// <summary>The input that goes in first, or -1 when none does.</summary>
        public int NextIndex { get; }
        /// <summary>Finished cooking slots the fill key would collect.</summary>
        public int CompletedSlots { get; }

        internal StationHoverPreview(string status, int completedSlots, ItemDrop[] items = null,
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

        internal bool SameAs(StationHoverPreview other)
        {
            return other != null && other.Status == Status && other.CompletedSlots == CompletedSlots &&
                   other.NextIndex == NextIndex && other.Items.SequenceEqual(Items) &&
                   other.Available.SequenceEqual(Available) && other.Planned.SequenceEqual(Planned) &&
                   other.Backpack.SequenceEqual(Backpack);
        }
    }

    /// <summary>
    /// One cooking slot as the panel shows it: the item, a short status and whether the fill key
    /// collects it next.
    /// </summary>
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

        internal bool SameAs(CookingProgress other)
        {
            return other != null && ReferenceEquals(other.Item, Item) && other.Text == Text &&
                   other.CollectNext == CollectNext;
        }
    }

    internal static class StationHoverQueries
    {
        /// <summary>
        /// The last answer is handed out again while a fresh one has the same content, so callers
        /// that compare by reference redraw only on a change.
        /// </summary>
        private static StationHoverPreview last;

        internal static StationHoverPreview Get(Component station, bool fuel, bool fillAll)
        {
            StationHoverPreview next = Build(station, fuel, fillAll);
            if (!next.SameAs(last)) last = next;
            return last;
        }

        private static StationHoverPreview Build(Component station, bool fuel, bool fillAll)
        {
            // The read-only query scope covers the checks and the plan, as in the API's station
            // queries.
            using var read = ChestAuthority.ReadOnlyQuery();
            Player player = Player.m_localPlayer;
            if (!ProductionPlanner.Supports(station, fuel)) return new StationHoverPreview("unsupported", 0);
            if (!player || !ProductionExecution.Available(station, false) || !ChestAuthority.CanQuery(station))
                return new StationHoverPreview("unavailable", 0);
            // Finished food counts only on a cooking station's item side, where the fill key
            // collects it before filling anything.
            int completed = !fuel && station is CookingStation cooking ? CookingCollection.ReadyCount(cooking) : 0;
            if (fillAll && completed > 0) return new StationHoverPreview("collect", completed);
            int limit = ProductionPlanner.Limit(station, fuel, fillAll || PovStations.BatchCook(station, fuel));
            if (limit <= 0) return new StationHoverPreview("idle", completed);

            // One uncapped plan gives every usable unit. The capped plan the fill would use is its
            // first `limit` units, because the planner drains sources in the same order either way.
            List<ProductionDebit> plan = ProductionPlanner.PlanStation(player, station, fuel,
                ChestCatalog.Nearby(player, station), int.MaxValue);
            if (plan.Count == 0) return new StationHoverPreview("idle", completed);
            ItemDrop[] items = ProductionPlanner.Inputs(station, fuel).Distinct()
                .Where(input => plan.Exists(debit => ReferenceEquals(debit.Input, input))).ToArray();
            int[] available = new int[items.Length], planned = new int[items.Length], backpack = new int[items.Length];
            int remaining = limit, next = -1;
            foreach (ProductionDebit debit in plan)
            {
                int index = Array.IndexOf(items, debit.Input);
                if (index < 0) continue;
                available[index] += debit.Amount;
                // Carried sources (the player's inventory, backpacks) are the ones not in the world.
                if (!MaterialSources.IsWorld(debit.Inventory, debit.Chest)) backpack[index] += debit.Amount;
                int take = Math.Min(remaining, debit.Amount);
                if (take <= 0) continue;
                if (next < 0) next = index;
                planned[index] += take;
                remaining -= take;
            }
            return new StationHoverPreview("ready", completed, items, available, planned, backpack, next);
        }

        internal static void Reset() { last = null; }
    }

    // Leaves a cooking station's panel to FineDining, which draws its own from the hover contract.
    internal static class StationHoverRouting
    {
        private const string FineDiningId = "zenritor.FineDining";
        /// <summary>
        /// Plug-ins do not come and go while the game runs, so the lookup is kept until Reset.
        /// </summary>
        private static bool? fineDining;

        internal static bool AllowStandalone(Component station, bool fuel)
        {
            if (!(station is CookingStation) || fuel) return true;
            fineDining ??= Chainloader.PluginInfos.ContainsKey(FineDiningId);
            return !fineDining.Value;
        }

        internal static void Reset() { fineDining = null; }
    }

    // Time left on a fermenter's hover text, and the state of each occupied cooking slot.
    internal static class StationHoverTime
    {
        private static readonly Func<CookingStation, string, bool> Done =
            AccessTools.MethodDelegate<Func<CookingStation, string, bool>>(
                AccessTools.DeclaredMethod(typeof(CookingStation), "IsItemDone", new[] { typeof(string) }));
        private static readonly IReadOnlyList<CookingProgress> NoSlots = new CookingProgress[0];
        private static IReadOnlyList<CookingProgress> lastSlots = NoSlots;
        private static bool warned;

        /// <summary>
        /// Adds one "ready in" line to a fermenter that is still fermenting. Any other station, a
        /// line that is already there, or an error leaves the text unchanged.
        /// </summary>
        internal static string Append(Component station, bool fuel, string text)
        {
            if (string.IsNullOrEmpty(text) || fuel || !(station is Fermenter fermenter) ||
                StationFreydisTime.Present || Plugin.ShowStationIconsAndTimers?.Value != true)
                return text;
            try
            {
                ZNetView view = ProductionFacilities.View(fermenter);
                // An empty or finished batch keeps the game's own text.
                if (!view || !view.IsValid() || ProductionFacilities.FermenterEmpty(fermenter) ||
                    PovStations.Ready(fermenter)) return text;
                double left = fermenter.m_fermentationDuration - ProductionFacilities.FermentationTime(fermenter);
                if (double.IsNaN(left) || double.IsInfinity(left)) return text;
                string line = ReadyIn(left);
                // Hover text is rebuilt every frame; the check keeps the line from being added
                // twice.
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

        /// <summary>
        /// Occupied slots only, lowest index first. The first finished slot is the one the fill key
        /// collects next. The same list comes back until a slot's item or text changes.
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
                    // The same "slot" key holds the item name as a string and the elapsed time as
                    // a float.
                    string name = state.GetString("slot" + index);
                    if (string.IsNullOrEmpty(name)) continue;
                    bool done = Done(station, name);
                    slots.Add(new CookingProgress(Prefab(name),
                        SlotText(station, name, done, state.GetFloat("slot" + index)), done && !marked));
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

        private static string SlotText(CookingStation station, string name, bool done, float elapsed)
        {
            if (station.m_overCookedItem && station.m_overCookedItem.gameObject.name == name)
                return ModText.Get("slot_burnt");
            if (done) return ModText.Get("slot_done");
            // A raw item counts down its conversion's cook time; an item no conversion knows shows
            // nothing.
            var conversion = station.m_conversion?.FirstOrDefault(c => c != null && c.m_from && c.m_from.gameObject.name == name);
            return conversion == null ? "" : ReadyIn(conversion.m_cookTime - elapsed);
        }

        /// <summary>
        /// Whole seconds, rounded up: 42.1 s shows as 0:43 and 3725 s as 1:02:05.
        /// </summary>
        private static string ReadyIn(double seconds)
        {
            int total = (int)Math.Ceiling(Math.Max(0d, Math.Min(seconds, int.MaxValue)));
            string clock = total >= 3600
                ? $"{total / 3600}:{total / 60 % 60:00}:{total % 60:00}"
                : $"{total / 60}:{total % 60:00}";
            return ModText.Get("ready_in").Replace("{time}", clock);
        }

        internal static void Reset()
        {
            lastSlots = NoSlots;
            warned = false;
        }
    }

    // Leaves fermenter time to a loaded plug-in with "Freydis" in its id, so the hover text shows
    // one timer, not two. Nothing is patched.
    internal static class StationFreydisTime
    {
        internal static bool Present { get; private set; }

        internal static void Install(Harmony harmony)
        {
            try
            {
                Present = Chainloader.PluginInfos.Keys.Any(id =>
                    id != null && id.IndexOf("Freydis", StringComparison.OrdinalIgnoreCase) >= 0);
            }
            catch (Exception error)
            {
                Present = false;
                Plugin.Log?.LogWarning("Freydis time check failed: " + error.GetBaseException().Message);
            }
        }
    }
}
