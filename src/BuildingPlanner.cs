/*
 * Plans and checks building costs against the player's inventory and nearby chests. GetCosts folds
 * a piece's requirement rows into per-item totals cached per piece. Plan turns those totals into
 * debits drawn from readable inventories. CanBuild, Count and Required answer display queries from
 * a stock snapshot that RefreshDisplay rebuilds. Chest stock counts toward a piece only when
 * PathOfValheiman.ChestsFor allows chests for it and the player knows the material.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Random = UnityEngine.Random;
using Object = UnityEngine.Object;

namespace CraftFrom
{
    // Builds a consistent, short-lived plan for selected building costs.
    internal static class BuildingPlanner
    {
        /// <summary>
        /// Cost cache keyed by Piece reference, with one entry per piece no matter which
        /// requirement array built it.
        /// </summary>
        private static readonly Dictionary<Piece, Costs> Quotes = new Dictionary<Piece, Costs>();
        /// <summary>
        /// Maps each item name to its backpack and chest stock; the long fields in Stock keep large
        /// sums from overflowing.
        /// </summary>
        private static readonly Dictionary<string, Stock> DisplayStock = new Dictionary<string, Stock>(StringComparer.Ordinal);
        private static Player displayPlayer;
        private static Inventory displayInventory;
        private static long displayRevision = -1;
        private static int displayWorldLevel;
        /// <summary>
        /// Unscaled time after which the snapshot is rebuilt even if nothing else changed.
        /// </summary>
        private static float refreshAt;
        private readonly struct Stock
        {
            internal readonly long Backpack, Chests;
            internal Stock(long backpack, long chests) { Backpack = backpack; Chests = chests; }
        }

        private sealed class Costs
        {
            /// <summary>
            /// One entry per requirement row, kept so the staleness check can compare rows in
            /// place.
            /// </summary>
            internal readonly (string Name, int Amount)[] Rows;
            internal readonly Dictionary<string, int> Totals = new Dictionary<string, int>(StringComparer.Ordinal);
            /// <summary>
            /// False when a positive row has no item name or a total passes int.MaxValue; callers
            /// then treat the piece as unbuildable.
            /// </summary>
            internal bool Valid = true;
            internal Costs(int rows) { Rows = new (string, int)[rows]; }
        }

        internal static Container[] Sources(Player player)
        {
            if (!player) return Array.Empty<Container>();
            // No player gives an empty array; destroyed chests and those refused by
            // MaterialPolicies are filtered out.
            return ChestCatalog.Nearby(player, player).Where(c => c && MaterialPolicies.SourceAllowed(c)).ToArray();
        }

        private static (string Name, int Amount) Row(Piece.Requirement requirement)
        {
            // Null rows, rows without an item, and rows with a zero or negative amount become
            // (null, 0) and add nothing; a positive row whose item lacks shared data keeps its
            // amount with a null name.
            if (requirement == null || !requirement.m_resItem || requirement.m_amount <= 0)
                return (null, 0);
            return (requirement.m_resItem.m_itemData?.m_shared?.m_name, requirement.m_amount);
        }

        // Costs are cached per piece and rebuilt when a row's name or amount
        // changes.
        private static Costs GetCosts(Piece piece, Piece.Requirement[] effective = null)
        {
            if (!piece || piece.m_resources == null)
                return null;
            // An explicit effective array replaces the piece's own resources, but a piece with no
            // resource array still returns null.
            var rows = effective ?? piece.m_resources;
            // Each row is compared against the cached one, so passing a different array for the
            // same piece than the previous call rebuilds the entry.
            var stale = !Quotes.TryGetValue(piece, out var cached) || cached.Rows.Length != rows.Length;
            for (var i = 0; !stale && i < rows.Length; i++)
            {
                var old = cached.Rows[i]; var cur = Row(rows[i]);
                stale = old.Name != cur.Name || old.Amount != cur.Amount;
            }
            if (!stale) return cached;
            cached = new Costs(rows.Length);
            for (var i = 0; i < rows.Length; i++)
            {
                cached.Rows[i] = Row(rows[i]);
                var row = cached.Rows[i];
                if (row.Amount <= 0) continue;
                if (row.Name == null) cached.Valid = false;
                else
                {
                    // Rows naming the same item add up: Wood 2 and Wood 3 give a Wood total of 5.
                    cached.Totals.TryGetValue(row.Name, out var current);
                    // Summed as a long, so a total over int.MaxValue marks the costs invalid
                    // instead of wrapping.
                    var sum = (long)current + row.Amount;
                    if (sum > int.MaxValue) cached.Valid = false; else cached.Totals[row.Name] = (int)sum;
                }
            }
            Quotes[piece] = cached;
            return cached;
        }

        internal static CraftPlan Plan(Player player, Piece piece, System.Collections.Generic.IReadOnlyList<Container> chests,
            Piece.Requirement[] bill = null)
        {
            // An explicit bill takes precedence over the PathOfValheiman build costs.
            var costs = GetCosts(piece, bill ?? PathOfValheiman.BuildCosts(player, piece));
            if (!player || player.GetInventory() == null || chests == null || costs == null || !costs.Valid) return null;
            // A copy of the totals, reduced as debits are added, so Totals in the cache stays
            // untouched.
            var needed = new Dictionary<string, int>(costs.Totals, StringComparer.Ordinal);
            var plan = new CraftPlan { Player = player, Quality = 0, Multiplier = 1 };
            // Tracks item instances already used, so an item reached through more than one read is
            // debited only once.
            var seen = new HashSet<ItemDrop.ItemData>();
            foreach (var read in MaterialSources.Read(player, chests, player.transform.position, true, PathOfValheiman.ChestsFor(piece)))
            {
                var inventory = read.Inventory; var source = read.Chest;
                if (inventory == null) continue;
                foreach (var item in inventory.GetAllItemsInGridOrder())
                {
                    var name = item?.m_shared?.m_name;
                    // Items below the current world level, items with unneeded names, and items
                    // their source disallows are skipped.
                    if (name == null || item.m_stack <= 0 ||
                        item.m_worldLevel < Game.m_worldLevel || !needed.TryGetValue(name, out var remaining) || remaining <= 0 ||
                        !seen.Add(item) || !MaterialSources.Allows(inventory, item)) continue;
                    // Stock from world containers also requires the material to be known to the
                    // player.
                    if (MaterialSources.IsWorld(inventory, source) && !player.IsKnownMaterial(name)) continue;
                    // Greedy in read order: needing 10 Wood with 4 in the first source and 8 in
                    // the next gives debits of 4 and 6.
                    var take = Math.Min(remaining, item.m_stack);
                    plan.Debits.Add(new Debit(inventory, source, item, take));
                    needed[name] = remaining - take;
                }
            }
            // The plan is returned only when every total has reached zero; any shortfall returns
            // null and discards the partial debits.
            if (!needed.Values.Any(amount => amount > 0)) return plan;
            return null;
        }

        // Backpack and chest stock snapshot, rebuilt when its inputs change or
        // after 0.2 seconds.
        private static void RefreshDisplay(Player player)
        {
            // Nearby chests are fetched before the cache check, on every call.
            var chests = ChestCatalog.Nearby(player, player);
            var inventory = player.GetInventory();
            // The snapshot is kept while the player, inventory object, chest revision and world
            // level are unchanged and the 0.2 second window is still open.
            if (ReferenceEquals(displayPlayer, player) && ReferenceEquals(displayInventory, inventory) &&
                displayRevision == ChestCatalog.Revision && displayWorldLevel == Game.m_worldLevel &&
                Time.unscaledTime < refreshAt)
                return;
            DisplayStock.Clear();
            var seen = new HashSet<ItemDrop.ItemData>();
            // Chests are always read here, whatever the piece allows; Available decides later
            // whether chest stock counts.
            foreach (var read in MaterialSources.Read(player, chests, player.transform.position, true, true))
            {
                var store = read.Inventory; var source = read.Chest;
                var world = MaterialSources.IsWorld(store, source);
                if (store == null) continue;
                foreach (var item in store.GetAllItems())
                {
                    var name = item?.m_shared?.m_name;
                    if (name == null || item.m_stack <= 0 ||
                        item.m_worldLevel < Game.m_worldLevel || !seen.Add(item) || !MaterialSources.Allows(store, item)) continue;
                    DisplayStock.TryGetValue(name, out var current);
                    // Stack sizes go to Chests for world containers and to Backpack otherwise.
                    DisplayStock[name] = world
                        ? new Stock(current.Backpack, current.Chests + item.m_stack)
                        : new Stock(current.Backpack + item.m_stack, current.Chests);
                }
            }
            displayPlayer = player; displayInventory = inventory; displayRevision = ChestCatalog.Revision;
            displayWorldLevel = Game.m_worldLevel; refreshAt = Time.unscaledTime + 0.2f;
        }

        // Chest stock counts only when chests are allowed and the material is
        // known to the player; otherwise only the backpack counts.
        private static long Available(Player player, string name, bool world)
        {
            // Names missing from the snapshot count as zero.
            if (name == null || !DisplayStock.TryGetValue(name, out var stock)) return 0;
            return stock.Backpack + (world && player.IsKnownMaterial(name) ? stock.Chests : 0);
        }

        internal static bool CanBuild(Player player, Piece piece)
        {
            if (!player) return false;
            var costs = GetCosts(piece, PathOfValheiman.BuildCosts(player, piece));
            if (costs == null || !costs.Valid) return false;
            // Reads run inside a read-only chest query scope, which is disposed when the block
            // exits.
            using (ChestAuthority.ReadOnlyQuery())
            {
                RefreshDisplay(player);
                var world = PathOfValheiman.ChestsFor(piece);
                // Every summed total must be covered; costs with no positive rows have no totals,
                // so the result is true.
                foreach (var need in costs.Totals)
                    if (Available(player, need.Key, world) < need.Value) return false;
                return true;
            }
        }

        internal static int Count(Player player, Piece.Requirement requirement, Piece piece = null)
        {
            if (!player) return 0;
            var name = Row(requirement).Name;
            if (name == null) return 0;
            using (ChestAuthority.ReadOnlyQuery())
            {
                RefreshDisplay(player);
                // Capped at int.MaxValue because backpack plus chest stock is a long. Chest
                // permission follows the given piece or, when none is given, the selected piece.
                return (int)Math.Min(int.MaxValue, Available(player, name, PathOfValheiman.ChestsFor(piece ?? player.GetSelectedPiece())));
            }
        }

        internal static long Required(Piece piece, Piece.Requirement requirement, Piece.Requirement[] effective = null)
        {
            var costs = GetCosts(piece, effective);
            // Invalid or missing costs report int.MaxValue + 1, that is 2147483648, which no int
            // count can reach.
            if (costs == null || !costs.Valid) return int.MaxValue + 1L;
            var name = Row(requirement).Name;
            // Returns the total for the row's item rather than the row's own amount, so two Wood
            // rows of 2 and 3 both report 5; an unnamed requirement, or one absent from the
            // totals, gives 0.
            return name != null && costs.Totals.TryGetValue(name, out var amount) ? amount : 0;
        }

        /// <summary>
        /// Clears both caches and the snapshot key, so the next query rebuilds everything;
        /// displayWorldLevel is left as it is, but the null player already forces a rebuild.
        /// </summary>
        internal static void Reset() { Quotes.Clear(); DisplayStock.Clear(); displayPlayer = null; displayInventory = null; displayRevision = -1; refreshAt = 0; }
    }
}
