/*
 * Records an inventory's items so that an operation on them can be rolled back, and keeps
 * prefab-based policies that decide whether a container may serve as a material source or
 * destination. InventorySnapshot is built before the change and passed to RestoreAll afterwards.
 * RestoreAll rewrites only the inventories that differ from their snapshot, then raises their
 * change notification and MaterialSources.Restored while the related ExtraInventory sources are
 * flagged Mutating. Registering or disposing a policy invalidates ChestCatalog, and registering
 * also resets RecipePlanner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CraftFrom {
    internal sealed class InventorySnapshot {
        /// <summary>
        /// Delegate bound once to Inventory's non-public Changed(bool, bool), so RestoreAll can
        /// raise the change notification itself.
        /// </summary>
        private static readonly Action<Inventory, bool, bool> Changed =
            AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(
                AccessTools.DeclaredMethod(
                    typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) }
                )
            );

        private readonly Inventory inventory;
        private readonly Entry[] entries;

        /// <summary>
        /// Entries keep the order of GetAllItems. Matches compares by index, so reordered but
        /// otherwise identical items still count as a change.
        /// </summary>
        internal InventorySnapshot(Inventory inventory) {
            this.inventory = inventory;
            var items = inventory.GetAllItems();
            entries = new Entry[items.Count];
            for (int i = 0; i < items.Count; i++) entries[i] = new Entry(items[i]);
        }

        /// <summary>
        /// True only if the list has the same count, the same item objects at the same indexes, and
        /// each item still has its recorded stack, position, cheat flag and copied fields. For
        /// example, one removed item makes the counts differ, so this returns false.
        /// </summary>
        private bool Matches(List<ItemDrop.ItemData> items) {
            if (items.Count != entries.Length) return false;
            for (int i = 0; i < entries.Length; i++) {
                var entry = entries[i];
                if (!ReferenceEquals(entry.Item, items[i])
                    || entry.Item.m_stack != entry.Stack
                    || entry.Item.m_gridPos != entry.Position
                    || entry.Item.m_cheated != entry.Cheated
                    || !entry.Matches()) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The first pass collects the Parent item of each source that persists parent data.
        /// Restore leaves custom data untouched on those items.
        /// </summary>
        internal static void RestoreAll(InventorySnapshot[] snapshots) {
            HashSet<ItemDrop.ItemData> replacedParents = null;
            foreach (var original in snapshots) {
                ExtraInventory source = MaterialSources.Find(original.inventory);
                if (source != null && source.PersistsParentData) {
                    (replacedParents ?? (replacedParents = new HashSet<ItemDrop.ItemData>())).Add(source.Parent);
                }
            }

            var changed = new List<Inventory>();
            foreach (var snapshot in snapshots) {
                var items = snapshot.inventory.GetAllItems();
                if (snapshot.Matches(items)) continue;
                // Restores in place by clearing the list from GetAllItems and refilling it with
                // the same item objects in snapshot order, so other references to those items stay
                // valid.
                items.Clear();
                foreach (var entry in snapshot.entries) {
                    entry.Restore(replacedParents?.Contains(entry.Item) ?? false);
                    items.Add(entry.Item);
                }
                changed.Add(snapshot.inventory);
            }

            Exception persistenceError = null;
            // Distinct flags each source once, even when several changed inventories map to it.
            // The finally block clears Mutating even if a step throws.
            var mutating = changed.Select(MaterialSources.Find)
                .Where(source => source != null).Distinct().ToArray();
            foreach (var source in mutating) source.Mutating = true;
            try {
                foreach (var inventory in changed) {
                    // A failed notification is only logged, so the remaining inventories are still
                    // processed.
                    try { Changed(inventory, false, false); }
                    catch (Exception e) {
                        Plugin.Log.LogError($"Inventory rollback notification failed. {e}");
                    }
                    // Only the first persistence failure is kept. It is rethrown, wrapped, after
                    // every inventory is handled and Mutating is reset.
                    try { MaterialSources.Restored(inventory); }
                    catch (Exception e) {
                        if (persistenceError == null) persistenceError = e;
                    }
                }
            } finally {
                foreach (var source in mutating) source.Mutating = false;
            }
            if (persistenceError != null) {
                throw new InvalidOperationException(
                    "An external inventory could not persist its restored contents.",
                    persistenceError);
            }
        }

        /// <summary>
        /// Values is a detached ItemData that holds copies of the fields. CustomData holds the
        /// item's original dictionary reference, while Values.m_customData is a separate copy of
        /// its pairs.
        /// </summary>
        private readonly struct Entry {
            internal readonly ItemDrop.ItemData Item;
            internal readonly int Stack;
            internal readonly Vector2i Position;
            internal readonly bool Cheated;
            internal readonly ItemDrop.ItemData Values;
            internal readonly Dictionary<string, string> CustomData;

            internal Entry(ItemDrop.ItemData item) {
                Item = item;
                Stack = item.m_stack;
                Position = item.m_gridPos;
                Cheated = item.m_cheated;
                CustomData = item.m_customData;
                Values = new ItemDrop.ItemData {
                    m_durability = item.m_durability, m_quality = item.m_quality,
                    m_variant = item.m_variant, m_worldLevel = item.m_worldLevel,
                    m_pickedUp = item.m_pickedUp, m_shared = item.m_shared,
                    m_crafterID = item.m_crafterID, m_crafterName = item.m_crafterName,
                    m_equipped = item.m_equipped, m_dropPrefab = item.m_dropPrefab,
                    m_lastAttackTime = item.m_lastAttackTime,
                    m_lastProjectile = item.m_lastProjectile,
                    m_customData = item.m_customData == null ? null
                        : new Dictionary<string, string>(item.m_customData)
                };
            }

            /// <summary>
            /// m_shared and the custom data dictionary must be the very same objects, and the
            /// dictionary's pairs must also equal the copy.
            /// </summary>
            internal bool Matches() {
                return Item.m_durability == Values.m_durability
                    && Item.m_quality == Values.m_quality
                    && Item.m_variant == Values.m_variant
                    && Item.m_worldLevel == Values.m_worldLevel
                    && Item.m_pickedUp == Values.m_pickedUp
                    && ReferenceEquals(Item.m_shared, Values.m_shared)
                    && Item.m_crafterID == Values.m_crafterID
                    && Item.m_crafterName == Values.m_crafterName
                    && Item.m_equipped == Values.m_equipped
                    && Item.m_dropPrefab == Values.m_dropPrefab
                    && Item.m_lastAttackTime == Values.m_lastAttackTime
                    && Item.m_lastProjectile == Values.m_lastProjectile
                    && ReferenceEquals(Item.m_customData, CustomData)
                    && CustomMatches(CustomData, Values.m_customData);
            }

            /// <summary>
            /// saved is non-null exactly when current is. Matches has already checked that current
            /// is the recorded dictionary, and saved was copied from it when it was not null.
            /// </summary>
            private static bool CustomMatches(
                Dictionary<string, string> current,
                Dictionary<string, string> saved) {
                return current != null
                    ? current.Count == saved.Count && saved.All(
                        pair => current.TryGetValue(pair.Key, out var value) && value == pair.Value)
                    : saved == null;
            }

            /// <summary>
            /// Restores the stack, position and copied fields. With keepParentData it stops before
            /// custom data. Otherwise it reattaches the original dictionary and refills it from the
            /// copy, so holders of that dictionary see the restored pairs. For example, saved {a:1}
            /// and current {a:2, b:3} become {a:1}.
            /// </summary>
            internal void Restore(bool keepParentData) {
                Item.m_stack = Stack;
                Item.m_gridPos = Position;
                Item.m_cheated = Cheated;
                Item.m_durability = Values.m_durability;
                Item.m_quality = Values.m_quality;
                Item.m_variant = Values.m_variant;
                Item.m_worldLevel = Values.m_worldLevel;
                Item.m_pickedUp = Values.m_pickedUp;
                Item.m_shared = Values.m_shared;
                Item.m_crafterID = Values.m_crafterID;
                Item.m_crafterName = Values.m_crafterName;
                Item.m_equipped = Values.m_equipped;
                Item.m_dropPrefab = Values.m_dropPrefab;
                Item.m_lastAttackTime = Values.m_lastAttackTime;
                Item.m_lastProjectile = Values.m_lastProjectile;
                if (keepParentData) return;
                Item.m_customData = CustomData;
                if (CustomData == null) return;
                CustomData.Clear();
                foreach (var pair in Values.m_customData) CustomData.Add(pair.Key, pair.Value);
            }
        }
    }

    internal static class MaterialPolicies {
        /// <summary>
        /// Registration returns a Policy as the handle. Disposing it deactivates the policy, but
        /// the policy stays in the registry.
        /// </summary>
        private sealed class Policy : IDisposable {
            internal readonly string Id;
            internal readonly HashSet<string> Prefabs;
            private readonly HashSet<int> networkPrefabIds;
            internal Func<Container, long, bool> Access;
            internal bool Active = true;

            internal Policy(string id, HashSet<string> prefabs, Func<Container, long, bool> access) {
                Id = id;
                Prefabs = prefabs;
                // The ZDO stores the prefab as the stable hash of its name, so names are hashed
                // once here for network matching.
                networkPrefabIds = new HashSet<int>(prefabs.Select(
                    name => name.GetStableHashCode()));
                Access = access;
            }

            internal bool Matches(ZDO state) {
                return networkPrefabIds.Contains(state.GetPrefab());
            }

            /// <summary>
            /// Falls back to the instance's prefab name when it has no ZNetView or ZDO.
            /// </summary>
            internal bool Matches(GameObject instance) {
                var view = instance.GetComponent<ZNetView>();
                ZDO state = view?.GetZDO();
                if (state == null) return Prefabs.Contains(Utils.GetPrefabName(instance));
                return Matches(state);
            }

            /// <summary>
            /// After this, OwnsDestination returns false for the policy and DestinationAllowed
            /// rejects chests it matches. IsProtected still counts it.
            /// </summary>
            public void Dispose() {
                Active = false;
                Access = null;
                ChestCatalog.Invalidate();
            }
        }

        private static readonly Dictionary<string, Policy> Policies =
            new Dictionary<string, Policy>(StringComparer.Ordinal);

        /// <summary>
        /// Registering an existing id replaces the stored policy with one that has the new access
        /// check and the union of old and new prefab names. For example, registering "x" with A and
        /// then with B covers both A and B.
        /// </summary>
        internal static IDisposable Register(
            string id, string[] prefabs, Func<Container, long, bool> access) {
            if (string.IsNullOrWhiteSpace(id) || prefabs == null || prefabs.Length == 0
                || prefabs.Any(string.IsNullOrWhiteSpace)) {
                throw new ArgumentException("A policy needs an ID and exact prefab names.");
            }
            var registeredPrefabs = new HashSet<string>(prefabs, StringComparer.Ordinal);
            if (Policies.TryGetValue(id, out Policy previous)) {
                registeredPrefabs.UnionWith(previous.Prefabs);
            }
            Policy policy = new Policy(id, registeredPrefabs, access);
            Policies[id] = policy;
            ChestCatalog.Invalidate();
            RecipePlanner.Reset();
            return policy;
        }

        internal static bool IsProtected(GameObject instance) {
            // Counts every registered policy, active or not. The Unity bool check returns false
            // for destroyed objects.
            return instance && Policies.Values.Any(p => p.Matches(instance));
        }

        internal static bool SourceAllowed(Container chest) {
            // A chest can be a material source only if no policy matches it and PovRunes.Special
            // does not exclude it.
            return chest && !IsProtected(chest.gameObject) && !PovRunes.Special(chest);
        }

        /// <summary>
        /// True only for the policy registered under this exact id, while it is active with an
        /// access check, and when its network prefab hashes include the ZDO's prefab.
        /// </summary>
        internal static bool OwnsDestination(string provider, ZDO state) {
            return provider != null && state != null
                && Policies.TryGetValue(provider, out Policy policy)
                && policy.Active && policy.Access != null && policy.Matches(state);
        }

        /// <summary>
        /// Every matching policy must grant access, and an inactive policy, a missing access check
        /// or a thrown exception denies it. A chest that no policy matches is refused, as is player
        /// id zero.
        /// </summary>
        internal static bool DestinationAllowed(Container chest, long playerId) {
            if (!chest || playerId == 0L) return false;
            bool implicated = false;
            foreach (var policy in Policies.Values) {
                if (!policy.Matches(chest.gameObject)) continue;
                implicated = true;
                if (!policy.Active || policy.Access == null) return false;
                try {
                    if (!policy.Access(chest, playerId)) return false;
                } catch (Exception e) {
                    Plugin.Log.LogWarning(
                        $"Material destination policy {policy.Id} failed. "
                        + e.GetBaseException().Message);
                    return false;
                }
            }
            return implicated;
        }
    }
}
