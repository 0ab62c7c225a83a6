/*
 * Works out which inventory stacks a crafting recipe would consume, and reports how much of each
 * ingredient row is available for display. Supply indexes each allowed stack by item name and then
 * by quality, keeping a total and an on-hand share that counts only non-world sources.
 * DisplaySupply caches that index and GetQuote caches the plan built from it, so repeated UI calls
 * reuse work until the chest catalogue, player, station, world level or excluded item changes.
 * Build turns a supply into a CraftPlan of debits, and Rows reuses the qualities Build chose. Plan
 * bypasses the caches. SourceChoice records one picked stack so a later pick can be compared with
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace CraftFrom
{
    internal static class RecipePlanner
    {
        /// <summary>
        /// Availability of one recipe row, plus whether the row is an alternative that the current
        /// plan did not pick.
        /// </summary>
        internal readonly struct RowAvailability
        {
            internal readonly int Available;
            internal readonly bool UnselectedAlternative;

            /// <summary>
            /// Availability is summed as a long and clamped, so a pool larger than int.MaxValue
            /// shows as int.MaxValue instead of wrapping to a negative count.
            /// </summary>
            internal RowAvailability(long available, bool unselected)
            {
                Available = (int)Math.Min(int.MaxValue, available);
                UnselectedAlternative = unselected;
            }
        }

        /// <summary>
        /// Pool for one item name at one quality: Total counts every allowed stack, OnHand only
        /// stacks from non-world sources, and Stacks keeps each stack in read order, which is the
        /// order debits later drain them.
        /// </summary>
        private sealed class Stock { internal long Total, OnHand; internal readonly List<Debit> Stacks = new List<Debit>(); }

        /// <summary>
        /// ByName keeps each name's qualities in ascending order, which is the order the planners
        /// try them; PlayerStacks maps each non-world item instance back to its pool so an excluded
        /// item can be reserved out of it.
        /// </summary>
        private sealed class Supply
        {
            internal readonly Dictionary<string, SortedDictionary<int, Stock>> ByName = new Dictionary<string, SortedDictionary<int, Stock>>();
            internal readonly Dictionary<ItemDrop.ItemData, Stock> PlayerStacks = new Dictionary<ItemDrop.ItemData, Stock>();
            internal void Add(Inventory inventory, Container chest)
            {
                foreach (var item in inventory.GetAllItemsInGridOrder())
                {
                    string name = item?.m_shared?.m_name;
                    // Unnamed or empty entries, stacks stamped with a world level below the
                    // current game's, and items MaterialSources rejects for this inventory are
                    // never counted.
                    if (name == null || item.m_stack <= 0 || item.m_worldLevel < Game.m_worldLevel || !MaterialSources.Allows(inventory, item)) continue;
                    if (!ByName.TryGetValue(name, out SortedDictionary<int, Stock> qualities)) ByName.Add(name, qualities = new SortedDictionary<int, Stock>());
                    if (!qualities.TryGetValue(item.m_quality, out Stock stock)) qualities.Add(item.m_quality, stock = new Stock());
                    stock.Stacks.Add(new Debit(inventory, chest, item, item.m_stack));
                    stock.Total += item.m_stack;
                    // Every accepted stack adds to Total, but only stacks from non-world sources
                    // add to OnHand and become findable through PlayerStacks.
                    if (!MaterialSources.IsWorld(inventory, chest)) { stock.OnHand += item.m_stack; PlayerStacks[item] = stock; }
                }
            }
        }
        /// <summary>
        /// display is the supply read with world sources and personal the one read without;
        /// personal is built on demand and dropped whenever display is reread, so it is rebuilt
        /// from the same inputs.
        /// </summary>
        private static Supply display, personal;
        /// <summary>
        /// Earliest unscaled time at which standing at a table with runes forces another reread.
        /// </summary>
        private static float nextRuneRefresh;
        private static CraftingStation displayStation;
        private static Player displayPlayer;
        private static ItemDrop.ItemData displayExcluded;
        /// <summary>
        /// Cached result for one key: the plan, the per-row cost signature it was built against,
        /// the quality Build took per row (0 where none), and rows computed lazily from them.
        /// </summary>
        private sealed class Quote
        {
            internal CraftPlan Plan;
            internal bool Alternatives;
            internal (string Name, int Target, int MaxQuality, int ExtraAmount, bool Known)[] Costs;
            internal int[] Qualities;
            internal RowAvailability[] Rows;
        }
        /// <summary>
        /// Keyed by every plan input other than the supply itself; cleared whenever the supply is
        /// reread, because cached plans refer to the old supply's pools.
        /// </summary>
        private static readonly Dictionary<(Recipe Recipe, int Quality, int Multiplier, bool Upgrader, ItemDrop.ItemData Excluded, bool World), Quote> DisplayPlans =
            new Dictionary<(Recipe, int, int, bool, ItemDrop.ItemData, bool), Quote>();
        private static long displayRevision, displayOrderingRevision;
        private static int displayWorldLevel;
        /// <summary>
        /// Nulling display is enough to force the next DisplaySupply call to reread, so the stored
        /// station and revisions need no reset.
        /// </summary>
        internal static void Reset() { personal = null; display = null; displayPlayer = null; displayExcluded = null; DisplayPlans.Clear(); }

        /// <summary>
        /// Inventories are gathered around the current station, or around the player when there is
        /// none, and inventories from nearby runes are added without a chest. An inventory whose
        /// parent is the excluded item is skipped, so materials stored inside that item are not
        /// counted.
        /// </summary>
        private static Supply Read(Player player, IReadOnlyList<Container> chests, ItemDrop.ItemData excluded, bool world)
        {
            var supply = new Supply();
            CraftingStation station = player.GetCurrentCraftingStation();
            foreach (var pair in MaterialSources.Read(player, chests, station ? station.transform.position : player.transform.position, true, world))
            {
                var inventory = pair.Inventory;
                if (excluded != null && MaterialSources.Find(inventory)?.Parent == excluded) continue;
                supply.Add(inventory, pair.Chest);
            }
            foreach (var extra in PovRunes.Nearby(player, null)) supply.Add(extra.Inventory, null);
            return supply;
        }
        private static Supply DisplaySupply(Player player, ItemDrop.ItemData excluded, bool world)
        {
            // Catalogue and supply reads run inside a read-only chest query scope that ends when
            // the method returns.
            using (ChestAuthority.ReadOnlyQuery())
            {
                IReadOnlyList<Container> chests = ChestCatalog.Nearby(player, player.GetCurrentCraftingStation());
                // The table/player stock is not in the chest catalogue revisions.
                // Explicit rune standing is a slow proximity scan, so reread only
                // those two uncatalogued changes on a short throttle while keeping
                // nearby station supply cached.
                if (display == null || displayPlayer != player || displayExcluded != excluded ||
                    displayRevision != ChestCatalog.Revision || displayOrderingRevision != ChestCatalog.OrderingRevision ||
                    displayWorldLevel != Game.m_worldLevel ||
                    displayStation != player.GetCurrentCraftingStation() || PovRunes.AtTable(player) && Time.unscaledTime >= nextRuneRefresh)
                {
                    // Rereading also drops personal, and clears every cached quote below, since
                    // both were derived from the previous supply.
                    display = Read(player, chests, excluded, true); personal = null;
                    nextRuneRefresh = Time.unscaledTime + 0.2f;
                    displayStation = player.GetCurrentCraftingStation();
                    displayRevision = ChestCatalog.Revision;
                    displayOrderingRevision = ChestCatalog.OrderingRevision;
                    displayWorldLevel = Game.m_worldLevel;
                    displayPlayer = player;
                    displayExcluded = excluded;
                    DisplayPlans.Clear();
                }
                // Recipes that may draw from chests get the world supply; others get personal,
                // read with world false on first use.
                return world ? display : personal ?? (personal = Read(player, chests, excluded, false));
            }
        }
        /// <summary>
        /// Returns the cached quote for this key, rebuilding its plan when the entry is new, when
        /// the recipe's row count or alternative mode changed, or when any row's cost signature
        /// differs from the stored one.
        /// </summary>
        private static Quote GetQuote(Player player, Recipe recipe, int quality, int multiplier, ItemDrop.ItemData excluded)
        {
            bool world = PathOfValheiman.ChestsFor(recipe);
            Supply supply = DisplaySupply(player, excluded, world);
            CraftingStation station = player.GetCurrentCraftingStation();
            bool upgrader = station && station.m_upgrader;
            var key = (recipe, quality, multiplier, upgrader, excluded, world);
            bool fresh = !DisplayPlans.TryGetValue(key, out Quote cached);
            if (fresh || cached.Costs.Length != recipe.m_resources.Length ||
                cached.Alternatives != recipe.m_requireOnlyOneIngredient)
            {
                fresh = true;
                cached = new Quote { Alternatives = recipe.m_requireOnlyOneIngredient,
                    Costs = new (string, int, int, int, bool)[recipe.m_resources.Length] };
                DisplayPlans[key] = cached;
            }
            // Each row's signature uses the per-craft amount, since the multiplier is already part
            // of the key; rows for the other station type or with no positive amount stay default,
            // so a requirement that turns on or off still triggers a rebuild.
            for (int i = 0; i < cached.Costs.Length; i++)
            {
                var requirement = recipe.m_resources[i];
                (string Name, int Target, int MaxQuality, int ExtraAmount, bool Known) cost = default;
                if (requirement != null && requirement.m_resItem && requirement.m_upgraderResource == upgrader)
                {
                    int amount = requirement.GetAmount(quality);
                    if (amount > 0)
                    {
                        var shared = requirement.m_resItem.m_itemData.m_shared;
                        // Extra amount and the known flag only matter for alternative recipes,
                        // because Build's second pass admits only known materials.
                        cost = (shared.m_name, amount, shared.m_maxQuality,
                            cached.Alternatives ? requirement.m_extraAmountOnlyOneIngredient : 0,
                            cached.Alternatives && player.IsKnownMaterial(shared.m_name));
                    }
                }
                var old = cached.Costs[i];
                if (old.Name != cost.Name || old.Target != cost.Target || old.MaxQuality != cost.MaxQuality ||
                    old.ExtraAmount != cost.ExtraAmount || old.Known != cost.Known) { cached.Costs[i] = cost; fresh = true; }
            }
            if (fresh)
            {
                // Rows belong to that whole quote and are rebuilt with the plan.
                cached.Rows = null; cached.Qualities = new int[recipe.m_resources.Length];
                // Build fills the new Qualities array with the quality it took for each row, which
                // Rows then reads instead of choosing again.
                cached.Plan = Build(player, recipe, quality, multiplier, excluded, supply, upgrader, cached.Qualities);
            }
            return cached;
        }
        internal static CraftPlan Preview(Player player, Recipe recipe, int quality, int multiplier,
            ItemDrop.ItemData excluded) => GetQuote(player, recipe, quality, multiplier, excluded).Plan;

        // Counts are independent because any key may draw from its complete
        // quality range. A shared pool would make three empty alternatives
        // appear unavailable while they are merely unselected.
        internal static RowAvailability[] Rows(Player player, Recipe recipe, int quality,
            int multiplier, ItemDrop.ItemData excluded)
        {
            // Rows are cached on the quote and cleared whenever GetQuote rebuilds its plan, so
            // they always match the plan's choices.
            Quote quote = GetQuote(player, recipe, quality, multiplier, excluded);
            if (quote.Rows != null) return quote.Rows;
            var rows = new RowAvailability[recipe.m_resources.Length];
            var reserved = new Dictionary<Stock, long>();
            // Same supply GetQuote just used: display for chest-enabled recipes, personal
            // otherwise.
            Supply supply = PathOfValheiman.ChestsFor(recipe) ? display : personal;
            // The excluded item's own count is reserved from its pool so a row never counts it.
            if (excluded != null && supply.PlayerStacks.TryGetValue(excluded, out Stock source))
                reserved[source] = excluded.m_stack;
            CraftingStation station = player.GetCurrentCraftingStation();
            bool upgrader = station && station.m_upgrader;
            for (int i = 0; i < rows.Length; i++)
            {
                var requirement = recipe.m_resources[i];
                if (requirement == null || !requirement.m_resItem || requirement.m_upgraderResource != upgrader) continue;
                // Multiplying in long keeps a large multiplier from overflowing before the
                // positive check.
                long needed = (long)requirement.GetAmount(quality) * multiplier;
                if (needed <= 0) continue;
                var shared = requirement.m_resItem.m_itemData.m_shared;
                int selected = quote.Qualities[i];
                // Marked as an unselected alternative only when the recipe takes one of several
                // ingredients, a plan exists, and Build took no quality for this row.
                bool alternative = recipe.m_requireOnlyOneIngredient && quote.Plan != null && selected == 0;
                long available = 0;
                if (supply.ByName.TryGetValue(shared.m_name, out var qualities))
                {
                    // A row whose quality Build chose reports that pool; otherwise BestRemaining
                    // picks the most useful one.
                    Stock chosen = selected > 0 ? qualities[selected] :
                        BestRemaining(qualities, reserved, shared.m_maxQuality, needed);
                    if (chosen != null)
                    {
                        reserved.TryGetValue(chosen, out long used);
                        available = chosen.Total - used;
                        // Only ordinary recipes reserve what a row uses, so rows drawing on one
                        // pool split it: with Total 10 and two rows needing 6, the rows show 10
                        // and then 4. Alternative rows each see the full pool.
                        if (!recipe.m_requireOnlyOneIngredient)
                            reserved[chosen] = used + Math.Min(available, needed);
                    }
                }
                rows[i] = new RowAvailability(available, alternative);
            }
            return quote.Rows = rows;
        }
        /// <summary>
        /// Walking qualities 1 to maxQuality in ascending order, returns the first pool whose
        /// unreserved on-hand count covers the need; otherwise keeps the pool with the most
        /// unreserved total, stopping once one covers the need. Needing 5 with q1 total 3, q2 total
        /// 7 (on hand 2) and q3 total 9 picks q2. Returns null when no quality is in range.
        /// </summary>
        private static Stock BestRemaining(SortedDictionary<int, Stock> qualities,
            Dictionary<Stock, long> reserved, int maxQuality, long needed)
        {
            Stock result = null; long bestRemaining = -1; bool sufficient = false;
            foreach (var candidate in qualities)
            {
                if (candidate.Key < 1 || candidate.Key > maxQuality) continue;
                var stock = candidate.Value;
                reserved.TryGetValue(stock, out long used);
                if (stock.OnHand - used >= needed) return stock;
                long remaining = stock.Total - used;
                if (!sufficient && remaining > bestRemaining) { result = stock; bestRemaining = remaining; sufficient = remaining >= needed; }
            }
            return result;
        }
        /// <summary>
        /// Reads a fresh supply from the given chests without touching the caches, and passes no
        /// quality array so Build fails on the first unsatisfiable row.
        /// </summary>
        internal static CraftPlan Plan(Player player, Recipe recipe, int quality, int multiplier, IReadOnlyList<Container> chests, ItemDrop.ItemData excluded = null)
        {
            CraftingStation station = player.GetCurrentCraftingStation();
            return Build(player, recipe, quality, multiplier, excluded,
                Read(player, chests, excluded, PathOfValheiman.ChestsFor(recipe)),
                station && station.m_upgrader, null);
        }

        /// <summary>
        /// One row of an ordinary recipe; Assign sets Chosen and Quality.
        /// </summary>
        private sealed class Demand
        {
            internal int Index, Amount, MaxQuality, Quality;
            internal Stock Chosen;
        }

        /// <summary>
        /// Returns null for a quality or multiplier below 1. Without chosenQualities any
        /// unsatisfiable row ends with null at once; with an array Build keeps going so every
        /// satisfiable row records its quality for Rows, then still returns null.
        /// </summary>
        private static CraftPlan Build(Player player, Recipe recipe, int quality, int multiplier, ItemDrop.ItemData excluded, Supply supply, bool upgrader, int[] chosenQualities)
        {
            if (quality < 1 || multiplier < 1) return null;
            var plan = new CraftPlan { Player = player, Recipe = recipe, Quality = quality, Multiplier = multiplier };
            Stock source = null;
            if (excluded != null) supply.PlayerStacks.TryGetValue(excluded, out source);
            var reserved = new Dictionary<Stock, long>();
            // Reserving the excluded item's count hides it from every pool check, and AddDebits
            // also skips it when taking stacks.
            if (source != null) reserved[source] = excluded.m_stack;

            var demands = new List<Demand>();
            var grouped = new Dictionary<string, List<Demand>>();
            // Ordinary recipes start at pass 1, so they run the row loop once.
            bool complete = true;
            // With alternatives, on-hand stock is tried first and the fetchable
            // totals of known materials second; the first ready alternative
            // produces the plan.
            for (int pass = !recipe.m_requireOnlyOneIngredient ? 1 : 0; pass <= 1; pass++)
                for (int index = 0; index < recipe.m_resources.Length; index++)
                {
                    var requirement = recipe.m_resources[index];
                    if (requirement == null || !requirement.m_resItem || requirement.m_upgraderResource != upgrader) continue;
                    long amountLong = (long)requirement.GetAmount(quality) * multiplier;
                    if (amountLong <= 0) continue;
                    var shared = requirement.m_resItem.m_itemData.m_shared;
                    // A row whose amount exceeds int or whose material is absent fails an ordinary
                    // recipe, returning null in strict mode, while an alternative recipe just
                    // moves on to its next row.
                    if (amountLong > int.MaxValue || !supply.ByName.TryGetValue(shared.m_name, out var qualities)) { if (!recipe.m_requireOnlyOneIngredient) { if (chosenQualities == null) return null; complete = false; } continue; }
                    var demand = new Demand { Index = index, Amount = (int)amountLong, MaxQuality = shared.m_maxQuality };
                    if (recipe.m_requireOnlyOneIngredient)
                    {
                        // The fetchable-total pass only considers materials the player already
                        // knows.
                        if (pass == 1 && !player.IsKnownMaterial(shared.m_name)) continue;
                        foreach (var candidate in qualities)
                        {
                            if (candidate.Key < 1 || candidate.Key > demand.MaxQuality) continue;
                            var stock = candidate.Value; reserved.TryGetValue(stock, out long usedAlternative);
                            // Pass 0 compares the unreserved on-hand count and pass 1 the
                            // unreserved total.
                            if ((pass == 0 ? stock.OnHand : stock.Total) - usedAlternative < amountLong) continue;
                            AddDebits(plan, stock, amountLong, excluded);
                            // The first debit's item stands for the whole selection.
                            plan.Selected = plan.Debits[0].Item;
                            plan.SelectedAmount = (int)amountLong;
                            plan.ExtraAmount = requirement.m_extraAmountOnlyOneIngredient;
                            if (chosenQualities != null) chosenQualities[index] = candidate.Key;
                            return plan;
                        }
                        continue;
                    }
                    demands.Add(demand);
                    if (!grouped.TryGetValue(shared.m_name, out var group)) grouped.Add(shared.m_name, group = new List<Demand>());
                    group.Add(demand);
                }
            // No alternative fitted in either pass.
            if (recipe.m_requireOnlyOneIngredient) return null;
            // Each material name is solved on its own, since its demands can only draw from that
            // name's pools.
            foreach (var pair in grouped)
            {
                if (!Assign(pair.Value, 0, supply.ByName[pair.Key], reserved)) { if (chosenQualities == null) return null; complete = false; }
                else if (chosenQualities != null) foreach (var demand in pair.Value) chosenQualities[demand.Index] = demand.Quality;
            }
            if (!complete) return null; // already populated with achievable rows
            // Demands sharing a pool are merged so that pool is walked once from its first stack:
            // rows of 4 and 3 on one pool become a single walk for 7 instead of two walks that
            // would both start at the same stacks.
            var perStock = new Dictionary<Stock, long>();
            foreach (var demand in demands) { perStock.TryGetValue(demand.Chosen, out long current); perStock[demand.Chosen] = current + demand.Amount; }
            foreach (var demand in demands)
                if (perStock.TryGetValue(demand.Chosen, out long needed)) { AddDebits(plan, demand.Chosen, needed, excluded); perStock.Remove(demand.Chosen); }
            return plan;
        }

        /// <summary>
        /// Depth-first backtracking over the demands of one name: each demand first tries pools
        /// whose unreserved on-hand count covers it, then pools that need world stock, reserves the
        /// amount and recurses, and restores the reservation if the later demands cannot be placed.
        /// </summary>
        private static bool Assign(List<Demand> rows, int index, SortedDictionary<int, Stock> qualities, Dictionary<Stock, long> reserved)
        {
            if (index == rows.Count) return true;
            var demand = rows[index];
            for (int preferOnHand = 0; preferOnHand < 2; preferOnHand++)
                foreach (var possibility in qualities)
                {
                    if (possibility.Key < 1 || possibility.Key > demand.MaxQuality) continue;
                    var stock = possibility.Value; reserved.TryGetValue(stock, out long used);
                    bool onHand = stock.OnHand - used >= demand.Amount;
                    // Parsed as (preferOnHand == 0) != onHand, so pass 0 takes only on-hand pools
                    // and pass 1 only the others.
                    if (preferOnHand == 0 != onHand || stock.Total - used < demand.Amount) continue;
                    reserved[stock] = used + demand.Amount;
                    demand.Chosen = stock; demand.Quality = possibility.Key;
                    if (Assign(rows, index + 1, qualities, reserved)) return true;
                    reserved[stock] = used;
                }
            return false;
        }

        /// <summary>
        /// Takes stacks in read order, skipping the excluded item and capping each debit at what is
        /// still needed; the loop simply ends if stacks run out first.
        /// </summary>
        private static void AddDebits(CraftPlan plan, Stock stock, long remaining, ItemDrop.ItemData excluded)
        {
            foreach (var source in stock.Stacks)
            {
                if (source.Item == excluded) continue;
                int count = (int)Math.Min(remaining, source.Amount);
                plan.Debits.Add(new Debit(source.Inventory, source.Chest, source.Item, count));
                remaining -= count;
                if (remaining == 0) break;
            }
        }
    }

    // A retained pick is source-specific: identity, state and container choose one row.
    internal sealed class SourceChoice
    {
        private Inventory inventory;
        private Container chest;
        private ZDOID sourceId;
        private string inputName;
        private int amount;
        private byte[] itemState;
        private ItemDrop.ItemData parent;
        private Component extraTarget;
        /// <summary>
        /// The item is cloned with the picked amount and its custom data is re-sorted ordinally, so
        /// equal data serializes to equal bytes whatever its insertion order. The holder's network
        /// id comes from the chest, else from the extra source's target, else is None.
        /// </summary>
        internal static SourceChoice Capture(Inventory inventory, Container chest, ItemDrop.ItemData item, int amount, string inputName)
        {
            var clone = item.Clone();
            clone.m_stack = amount;
            clone.m_customData = item.m_customData.OrderBy(pair => pair.Key, StringComparer.Ordinal).ToDictionary(
                pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
            var package = new ZPackage(); clone.Save(package);
            var extra = MaterialSources.Find(inventory);
            var holder = chest ? chest.GetComponent<ZNetView>() : extra?.Target ? extra.Target.GetComponent<ZNetView>() : null;
            return new SourceChoice { inventory = inventory, chest = chest, amount = amount, inputName = inputName,
                sourceId = holder && holder.IsValid() ? holder.GetZDO().m_uid : ZDOID.None,
                parent = extra?.Parent, extraTarget = extra?.Target, itemState = package.GetArray() };
        }
        /// <summary>
        /// Every recorded field must agree, and the item bytes must be identical; the inventory
        /// objects may differ only when both picks share the same non-null parent.
        /// </summary>
        internal bool Matches(SourceChoice other) => other != null &&
            (inventory == other.inventory || (parent != null && parent == other.parent)) &&
            parent == other.parent && extraTarget == other.extraTarget &&
            chest == other.chest && sourceId == other.sourceId && amount == other.amount &&
            inputName == other.inputName && itemState.SequenceEqual(other.itemState);
    }
}
