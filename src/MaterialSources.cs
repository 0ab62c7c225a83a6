/*
 * Keeps a weak map from inventories to registered ExtraInventory sources and uses it to list,
 * check and draw from every place crafting materials can come from. Read yields sources in a fixed
 * order: the player's own inventory, then carried containers and carried providers, then world
 * chests and drawers, giving each inventory at most once. Ready, Allows and Remove check the
 * registered source, when there is one, before touching an inventory, and Persist or Save write
 * changes back after a removal. Reset clears the helper registries and drops every registration at
 * once.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CraftFrom;

internal static class MaterialSources
{
    /// <summary>
    /// Keyed weakly by inventory, so an entry does not keep its inventory alive; each inventory
    /// maps to at most one source.
    /// </summary>
    private static ConditionalWeakTable<Inventory, ExtraInventory> Extra = new();
    /// <summary>
    /// Add throws on an existing key, so the old entry is removed first and the latest registration
    /// wins.
    /// </summary>
    internal static void Register(ExtraInventory source) { Extra.Remove(source.Inventory); Extra.Add(source.Inventory, source); }
    internal static void Forget(ExtraInventory source)
    {
        // Only removes the entry when it is this exact object, so a stale source cannot unregister
        // a newer one for the same inventory.
        if (Extra.TryGetValue(source.Inventory, out var current) && ReferenceEquals(current, source)) Extra.Remove(source.Inventory);
    }
    internal static ExtraInventory Find(Inventory inventory) => inventory is not null && Extra.TryGetValue(inventory, out var source) ? source : null;
    /// <summary>
    /// Uses Unity's object truthiness: a live chest, or a registered source whose Target is live,
    /// counts as world storage.
    /// </summary>
    internal static bool IsWorld(Inventory inventory, Container chest) => chest || Find(inventory)?.Target;
    /// <summary>
    /// Locked items are always refused; inventories with no registered source accept any other
    /// item.
    /// </summary>
    internal static bool Allows(Inventory inventory, ItemDrop.ItemData item) => !PathOfValheiman.Locked(item) && (Find(inventory)?.Allows(item) ?? true);

    internal static System.Collections.Generic.IEnumerable<(Inventory Inventory, Container Chest)> Read(
        Player player, System.Collections.Generic.IReadOnlyList<Container> chests, Vector3 origin,
        bool byDistance = true, bool allowWorld = true)
    {
        // Deduplicates by inventory, so an inventory reachable by two routes is yielded only by
        // the first.
        var visited = new System.Collections.Generic.HashSet<Inventory>();
        var own = player.GetInventory();
        if (own is not null && visited.Add(own)) yield return (own, null);
        // Written as a negation so a NaN range also stops here; without a positive range only the
        // player's own inventory is offered.
        if (!(ChestCatalog.Range > 0f)) yield break;
        foreach (var carried in CarriedContainers.Read(player))
            if (visited.Add(carried.Inventory)) yield return (carried.Inventory, null);
        foreach (var provided in CarriedMaterialProviders.Read(player))
            if (visited.Add(provided)) yield return (provided, null);
        if (!allowWorld) yield break;
        var drawers = DrawerStorage.RefreshNearby(player, true);
        // With no drawers nearby, chests are yielded in the caller's list order without sorting.
        if (drawers.Count == 0)
        {
            foreach (var chest in chests)
                if (chest && MaterialPolicies.SourceAllowed(chest) && visited.Add(chest.GetInventory()))
                    yield return (chest.GetInventory(), chest);
            yield break;
        }
        var sources = new System.Collections.Generic.List<(Inventory Inventory, Container Chest, Component Target)>();
        foreach (var chest in chests)
            if (chest && MaterialPolicies.SourceAllowed(chest)) sources.Add((chest.GetInventory(), chest, chest));
        foreach (var drawer in drawers) sources.Add((drawer.Inventory, null, drawer.Target));
        // Sorts nearest first by squared distance (or all 0 when byDistance is false), then by ZDO
        // user id and id so equal distances keep a stable order; a target without a ZNetView or
        // ZDO sorts as 0.
        var ordered = sources.OrderBy(s => byDistance ? (s.Target.transform.position - origin).sqrMagnitude : 0f)
            .ThenBy(s => s.Target.GetComponent<ZNetView>()?.GetZDO()?.m_uid.UserID ?? 0L)
            .ThenBy(s => s.Target.GetComponent<ZNetView>()?.GetZDO()?.m_uid.ID ?? 0u);
        foreach (var source in ordered)
            if (source.Inventory is not null && visited.Add(source.Inventory)) yield return (source.Inventory, source.Chest);
    }

    /// <summary>
    /// Chests defer to ChestAuthority; an inventory with no registered source is always ready, a
    /// registered one needs a positive range and its own Ready.
    /// </summary>
    internal static bool Ready(Inventory inventory, Container chest)
    {
        if (chest) return ChestAuthority.Ready(chest);
        var source = Find(inventory);
        return source is null || ChestCatalog.Range > 0f && source.Ready();
    }

    internal static bool Remove(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        var source = Find(inventory);
        if (PathOfValheiman.Locked(item)) return false;
        if (source is not null && !(ChestCatalog.Range > 0f && source.Ready() && source.BeforeRemove(item))) return false;
        // Mutating stays set for the whole removal and is cleared in finally, even if the check
        // below throws.
        if (source is not null) source.Mutating = true;
        try
        {
            var original = item.m_stack;
            // Rejects non-positive amounts, amounts above the stack and items not in this
            // inventory before removing anything.
            if (amount <= 0 || original < amount || !inventory.ContainsItem(item) || !inventory.RemoveItem(item, amount)) return false;
            // Checks the exact outcome: with a stack of 5, removing 5 must leave the item gone,
            // removing 3 must leave it present with 2.
            if (inventory.ContainsItem(item) != original > amount || original > amount && item.m_stack != original - amount)
                throw new System.InvalidOperationException("Material source did not remove the exact selected stack.");
            // The source is saved only after a verified removal.
            source?.Save();
            return true;
        }
        finally { if (source is not null) source.Mutating = false; }
    }
    internal static void Persist(Inventory inventory, Container chest)
    {
        if (chest) ChestAuthority.Persist(chest);
        else Find(inventory)?.Save();
    }
    /// <summary>
    /// Unity truthiness in Where drops null and destroyed targets before Distinct.
    /// </summary>
    internal static Component[] Targets(System.Collections.Generic.IEnumerable<Inventory> inventories) =>
        inventories.Select(i => Find(i)?.Target).Where(t => t).Distinct().ToArray();
    /// <summary>
    /// Always adds carried containers and the player's inventory to the given ones, so snapshots
    /// cover them even if the caller did not list them.
    /// </summary>
    internal static InventorySnapshot[] Snapshots(System.Collections.Generic.IEnumerable<Inventory> inventories, Player player) =>
        inventories.Concat(CarriedContainers.Read(player).Select(source => source.Inventory)).Append(player.GetInventory()).Distinct()
            .Select(i => new InventorySnapshot(i)).ToArray();
    internal static void Restored(Inventory inventory) => Find(inventory)?.SaveRestored();
    internal static void Reset()
    {
        CarriedContainers.Reset();
        CarriedMaterialProviders.Reset();
        DrawerStorage.Reset();
        // A fresh table replaces the old one rather than removing entries one by one.
        Extra = new ConditionalWeakTable<Inventory, ExtraInventory>();
    }
}
