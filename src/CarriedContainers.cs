/*
 * Exposes inventories carried inside items in the local player's inventory as extra material
 * sources. These come from containers of three optional plugins, plus containers that other code
 * registers through callbacks. Install binds to each loaded plugin by reflection into a Binding.
 * Read walks the player's items, wraps each accepted container in a Carried entry, registers it
 * with MaterialSources and caches the list briefly. A Carried entry stays usable only while its
 * item is still carried, unchanged and allowed, and Save writes changes back through the plugin.
 * CarriedMaterialProviders does the same for callback registrations, each holding at most one
 * current View.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace CraftFrom {
    internal static class CarriedContainers {
        /// <summary>
        /// Read reuses its last result for at most this many seconds.
        /// </summary>
        private const float ReadSeconds = 0.2f;
        private static readonly List<Binding> Bindings = new List<Binding>();
        /// <summary>
        /// Keyed by the carrying item; each entry stays subscribed to its inventory's m_onChanged
        /// until Retire unsubscribes it.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData, Carried> Cached = new Dictionary<ItemDrop.ItemData, Carried>();
        /// <summary>
        /// Ids already warned about, so each integration logs at most once until Reset.
        /// </summary>
        private static readonly HashSet<string> Warnings = new HashSet<string>();
        private static IReadOnlyList<ExtraInventory> lastRead = Array.Empty<ExtraInventory>();
        private static Player lastPlayer;
        private static long lastRevision = -1;
        private static float refreshAt;
        /// <summary>
        /// Count of items in the player's main inventory at the last Read; a different count forces
        /// a rescan.
        /// </summary>
        private static int parentCount;

        /// <summary>
        /// Clears earlier bindings first, so repeated calls never duplicate them; plugins that are
        /// not loaded are skipped silently.
        /// </summary>
        internal static void Install() {
            Bindings.Clear();
            Bind("org.bepinex.plugins.backpacks", "Backpacks", false);
            Bind("org.bepinex.plugins.jewelcrafting", "Jewelcrafting", false);
            Bind("Renberex.BowsBeforeHoes", "BowsBeforeHoes", true);
        }

        /// <summary>
        /// When quiver is true, the static API shape is used, reading and saving by item. Otherwise
        /// the item-data container shape is used, with either the inventory field and removal hooks
        /// or the sockets bag members. A missing member throws and is logged by Warn, and the
        /// binding is not added.
        /// </summary>
        private static void Bind(string id, string name, bool quiver) {
            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue(id, out info)) return;
            try {
                Assembly assembly = info.Instance.GetType().Assembly;
                var b = new Binding { Id = id, Quiver = quiver };
                if (quiver) {
                    Type api = assembly.GetType(name + ".API", true);
                    b.Read = Required(api, "GetQuiverInventory", typeof(ItemDrop.ItemData));
                    b.Save = Required(api, "SaveQuiver", typeof(ItemDrop.ItemData));
                } else {
                    Type container = assembly.GetType(name + ".ItemContainer", true);
                    b.Data = Required(assembly.GetType("ItemDataManager.ItemExtensions", true), "Data", typeof(ItemDrop.ItemData));
                    // Picks the single generic one-parameter Get on the data type and closes it
                    // over the container type; Single throws if there are none or several.
                    b.Get = b.Data.ReturnType.GetMethods().Single(m => m.Name == "Get" && m.IsGenericMethodDefinition && m.GetParameters().Length == 1).MakeGenericMethod(container);
                    b.Key = container.GetProperty("CustomDataKey") ?? throw new MissingMemberException("CustomDataKey");
                    if (name == "Backpacks") {
                        b.InventoryField = AccessTools.Field(container, "Inventory");
                        b.Save = Required(container, "Save");
                        b.CanRemove = Required(container, "CanRemoveItem", typeof(ItemDrop.ItemData));
                        b.Removing = Required(container, "RemoveItem", typeof(ItemDrop.ItemData));
                    } else {
                        b.Bag = assembly.GetType("Jewelcrafting.ItemBag", true);
                        b.Forbidden = assembly.GetType("Jewelcrafting.DropChest", true);
                        Type fake = assembly.GetType("Jewelcrafting.GemStones+AddFakeSocketsContainer", true);
                        b.Sealed = AccessTools.Field(container, "boxSealed");
                        // String indexer on the data object, which Allowed reads for lock and
                        // mirror markers.
                        b.InfoIndexer = b.Data.ReturnType.GetProperty("Item", new[] { typeof(string) });
                        b.OpenInfo = AccessTools.Field(fake, "openEquipment");
                        b.OpenInventory = AccessTools.Field(fake, "openInventory");
                        b.Read = Required(container, "ReadInventory");
                        b.SaveItems = Required(container, "SaveSocketsInventory", typeof(Inventory));
                        b.SaveInfo = Required(b.Data.ReturnType, "Save");
                    }
                }
                Bindings.Add(b);
            } catch (Exception e) { Warn(id, e); }
        }

        /// <summary>
        /// Turns a missing method into an exception so Bind rejects the whole integration.
        /// </summary>
        internal static MethodInfo Required(Type type, string name, params Type[] args) {
            return AccessTools.Method(type, name, args) ?? throw new MissingMethodException(type.FullName, name);
        }

        /// <summary>
        /// The previous list is returned while the player, catalog revision and main-inventory item
        /// count are unchanged, the refresh window is open, and every cached entry is mutating or
        /// still Ready. Example: a Read at 5.0 s is reused until 5.2 s, unless an item is added or
        /// removed first.
        /// </summary>
        internal static IReadOnlyList<ExtraInventory> Read(Player player) {
            if (!player || player != Player.m_localPlayer || Bindings.Count == 0) return Array.Empty<ExtraInventory>();
            if (player == lastPlayer && lastRevision == ChestCatalog.Revision && Time.unscaledTime < refreshAt && parentCount == player.GetInventory().GetAllItems().Count && Cached.Values.All(c => c.Mutating || c.Ready())) return lastRead;
            var inventories = new List<ExtraInventory>();
            var seen = new HashSet<ItemDrop.ItemData>();
            foreach (var item in player.GetInventory().GetAllItemsInGridOrder()) {
                // Bindings are tried in Install order and the first that yields an inventory wins
                // (break); an exception only skips that binding for this item.
                foreach (var b in Bindings) {
                    try {
                        object data = b.Quiver ? null : b.Data.Invoke(null, new object[] { item });
                        // Quiver bindings have no data, so container stays null and their static
                        // Read decides instead.
                        object container = data == null ? null : b.Get.Invoke(data, new object[] { "" });
                        if (!b.Quiver && container == null) continue;
                        if (!Allowed(b, data, container)) continue;
                        Carried entry;
                        // An entry is reused only if it came from the same binding, container and
                        // data object and is still mutating or Ready.
                        bool current = Cached.TryGetValue(item, out entry) && entry.Binding == b && entry.Container == container && entry.Data == data && (entry.Mutating || entry.Ready());
                        Inventory source;
                        // Source preference runs in this order. First comes the quiver API. For
                        // socket bags, next is the inventory currently open for this same item, so
                        // edits go to the view on screen. Then comes the cached inventory, and
                        // last a fresh read from the field or ReadInventory.
                        if (b.Quiver) source = (Inventory)b.Read.Invoke(null, new object[] { item });
                        else if (b.OpenInfo != null && b.OpenInfo.GetValue(null) == data) source = (Inventory)b.OpenInventory.GetValue(null);
                        else if (current) source = entry.Inventory;
                        else source = b.InventoryField != null ? (Inventory)b.InventoryField.GetValue(container) : (Inventory)b.Read.Invoke(container, Array.Empty<object>());
                        // A null inventory means this item carries nothing for this binding, so
                        // the next binding is tried.
                        if (source == null) continue;
                        // A new or replaced inventory object gets a fresh entry. The old entry is
                        // retired first so its change handler is removed, the item's custom data
                        // is snapshotted for Ready, and the catalog is invalidated.
                        if (!current || entry.Inventory != source) {
                            Retire(entry);
                            entry = new Carried { Binding = b, Player = player, Item = item, Data = data, Container = container, Inventory = source };
                            entry.Remember();
                            source.m_onChanged += entry.Changed;
                            Cached[item] = entry;
                            MaterialSources.Register(entry);
                            ChestCatalog.Invalidate();
                        }
                        seen.Add(item); inventories.Add(entry); break;
                    } catch (Exception e) { Warn(b.Id, e); }
                }
            }
            // Entries whose item did not appear in this pass are retired and removed; ToArray lets
            // the dictionary change during the loop.
            foreach (var item in Cached.Keys.Where(i => !seen.Contains(i)).ToArray()) {
                Retire(Cached[item]); Cached.Remove(item); ChestCatalog.Invalidate();
            }
            lastPlayer = player;
            // Recorded after any invalidations made in this pass.
            lastRevision = ChestCatalog.Revision;
            refreshAt = Time.unscaledTime + ReadSeconds;
            parentCount = player.GetInventory().GetAllItems().Count;
            return lastRead = inventories;
        }

        /// <summary>
        /// Only bindings with a Bag type are restricted. The container must be a bag, not a drop
        /// chest and not sealed, and the item data must have no SocketsLock or Mirrored Item entry.
        /// Because &amp;&amp; binds tighter than ||, a null Bag alone returns true.
        /// </summary>
        private static bool Allowed(Binding binding, object data, object container) {
            return binding.Bag == null || binding.Bag.IsInstanceOfType(container) && !binding.Forbidden.IsInstanceOfType(container)
                && !(bool)binding.Sealed.GetValue(container)
                && binding.InfoIndexer.GetValue(data, new object[] { "SocketsLock" }) == null
                && binding.InfoIndexer.GetValue(data, new object[] { "Mirrored Item" }) == null;
        }

        /// <summary>
        /// Retired makes Bound false, so the entry's Ready, Allows and Save fail even where another
        /// reference still holds it.
        /// </summary>
        private static void Retire(Carried source) {
            if (source == null) return;
            source.Retired = true;
            source.Inventory.m_onChanged -= source.Changed;
        }

        private static void Warn(string id, Exception error) {
            if (Warnings.Add(id)) Plugin.Log.LogWarning("Carried container integration " + id + " is unavailable. " + error.GetBaseException().Message);
        }

        /// <summary>
        /// Clearing lastPlayer is enough to make the next Read rebuild; the bindings are kept.
        /// </summary>
        internal static void Reset() {
            foreach (var source in Cached.Values) Retire(source);
            Cached.Clear();
            Warnings.Clear();
            lastRead = Array.Empty<ExtraInventory>();
            lastPlayer = null;
            lastRevision = -1;
        }

        private sealed class Binding {
            internal string Id;
            internal MethodInfo Data, Get, Read, Save, CanRemove, Removing, SaveItems, SaveInfo;
            internal FieldInfo InventoryField, OpenInfo, OpenInventory, Sealed;
            internal PropertyInfo Key, InfoIndexer;
            internal Type Bag, Forbidden;
            internal bool Quiver;
        }

        private sealed class Carried : ExtraInventory {
            internal Binding Binding;
            internal Player Player;
            internal ItemDrop.ItemData Item;
            internal object Data, Container;
            private Dictionary<string, string> savedData;
            internal bool Retired;
            internal override ItemDrop.ItemData Parent { get { return Item; } }
            /// <summary>
            /// Snapshot of the item's custom data, compared by Ready; it is taken on creation and
            /// again after each Save.
            /// </summary>
            internal void Remember() { savedData = new Dictionary<string, string>(Item.m_customData); }
            /// <summary>
            /// Usable only while the entry is not retired, the player is the live local player
            /// holding the item, and the player is neither dead nor teleporting.
            /// </summary>
            internal bool Bound() {
                return !Retired && Player && Player == Player.m_localPlayer && Player.GetInventory().ContainsItem(Item) && !Player.IsDead() && !Player.IsTeleporting();
            }
            /// <summary>
            /// Custom data must match the snapshot key for key, so any outside write disables the
            /// entry; adding one key makes the counts differ and the next Read builds a new entry.
            /// If this item's sockets view is open, the open inventory must be this entry's
            /// inventory.
            /// </summary>
            internal override bool Ready() {
                return Bound() && Allowed(Binding, Data, Container) && Item.m_customData.Count == savedData.Count
                    && savedData.All(p => Item.m_customData.TryGetValue(p.Key, out string value) && value == p.Value)
                    && (Binding.OpenInfo == null || Binding.OpenInfo.GetValue(null) != Data || Binding.OpenInventory.GetValue(null) == Inventory);
            }
            /// <summary>
            /// Bindings without a removal check allow any item once Ready.
            /// </summary>
            internal override bool Allows(ItemDrop.ItemData item) { return Ready() && (Binding.CanRemove == null || (bool)Binding.CanRemove.Invoke(Container, new object[] { item })); }
            /// <summary>
            /// Calls the plugin's RemoveItem hook only after Allows passes, and returns its result.
            /// </summary>
            internal override bool BeforeRemove(ItemDrop.ItemData item) { return Allows(item) && (Binding.Removing == null || (bool)Binding.Removing.Invoke(Container, new object[] { item })); }
            /// <summary>
            /// Writes back according to binding kind. The quiver API saves by item, socket bags
            /// save their inventory and then the item data, and other containers save themselves.
            /// Re-snapshotting afterwards keeps this entry's own write from failing Ready.
            /// </summary>
            internal override void Save() {
                if (!Bound()) throw new InvalidOperationException("The carried container moved before saving.");
                if (Binding.Quiver) Binding.Save.Invoke(null, new object[] { Item });
                else if (Binding.SaveItems != null) { Binding.SaveItems.Invoke(Container, new object[] { Inventory }); Binding.SaveInfo.Invoke(Data, Array.Empty<object>()); }
                else Binding.Save.Invoke(Container, Array.Empty<object>());
                Remember();
                ChestCatalog.Invalidate();
            }
            /// <summary>
            /// Handler subscribed in Read, so any change to the carried inventory invalidates the
            /// catalog.
            /// </summary>
            internal void Changed() { ChestCatalog.Invalidate(); }
        }
    }

    /// <summary>
    /// Lets other code supply carried inventories through four callbacks instead of a reflection
    /// binding.
    /// </summary>
    internal static class CarriedMaterialProviders {
        private static Registration[] registered = Array.Empty<Registration>();

        /// <summary>
        /// Rejects blank ids, null callbacks and duplicate ids. The registration is returned as
        /// IDisposable, and disposing it retires its view and removes it.
        /// </summary>
        internal static IDisposable Register(string id, Func<Player, ItemDrop.ItemData> select, Func<Player, ItemDrop.ItemData, Inventory> read, Func<Player, ItemDrop.ItemData, Inventory, bool> isCurrent, Action<Player, ItemDrop.ItemData, Inventory> save) {
            if (string.IsNullOrWhiteSpace(id) || select == null || read == null || isCurrent == null || save == null) throw new ArgumentException("A carried material source needs an identifier and all four callbacks.");
            if (registered.Any(r => r.Id == id)) throw new InvalidOperationException("Duplicate carried material provider: " + id);
            var result = new Registration { Id = id, SelectItem = select, Read = read, IsCurrent = isCurrent, Save = save };
            // Copy-on-write replacement, so a foreach already running over the old array is not
            // disturbed.
            registered = registered.Append(result).ToArray();
            ChestCatalog.Invalidate();
            return result;
        }

        /// <summary>
        /// Retires each current view but keeps the registrations.
        /// </summary>
        internal static void Reset() { foreach (var r in registered) r.Retire(r.Current); }

        internal static void Refresh(Player player) { foreach (var r in registered) r.Refresh(player); }

        /// <summary>
        /// Lazy: each registration is refreshed only as the sequence is enumerated.
        /// </summary>
        internal static IEnumerable<Inventory> Read(Player player) {
            foreach (var r in registered) {
                View view = r.Refresh(player);
                if (view != null) yield return view.Inventory;
            }
        }

        private sealed class View : ExtraInventory {
            internal Registration Owner;
            internal Player Player;
            internal ItemDrop.ItemData Item;
            internal override ItemDrop.ItemData Parent { get { return Item; } }
            internal override bool PersistsParentData { get { return true; } }
            /// <summary>
            /// Valid while this is still the owner's current view, the selected item is unchanged,
            /// and the IsCurrent callback accepts this inventory.
            /// </summary>
            internal override bool Ready() { return Owner.Current == this && Owner.Select(Player) == Item && Owner.IsCurrent(Player, Item, Inventory); }
            internal override void Save() {
                if (!Ready()) throw new InvalidOperationException("Carried material source changed before saving.");
                Owner.Save(Player, Item, Inventory); ChestCatalog.Invalidate();
            }
            /// <summary>
            /// A stale view is retired before the throw, so a later Refresh builds a new one.
            /// </summary>
            internal override void SaveRestored() {
                if (Ready()) Save();
                else { Owner.Retire(this); throw new InvalidOperationException("The carried inventory changed externally during rollback."); }
            }
        }

        private sealed class Registration : IDisposable {
            internal string Id;
            internal Func<Player, ItemDrop.ItemData> SelectItem;
            internal Func<Player, ItemDrop.ItemData, Inventory> Read;
            internal Func<Player, ItemDrop.ItemData, Inventory, bool> IsCurrent;
            internal Action<Player, ItemDrop.ItemData, Inventory> Save;
            internal View Current;
            private bool reading, warned;
            internal ItemDrop.ItemData Select(Player player) {
                // Returns null unless the local player is alive, not teleporting and actually
                // holds the selected item.
                if (!player || player != Player.m_localPlayer || player.IsDead() || player.IsTeleporting()) return null;
                ItemDrop.ItemData item = SelectItem(player);
                return item != null && player.GetInventory().ContainsItem(item) ? item : null;
            }
            internal View Refresh(Player player) {
                // The reading flag blocks reentry if a callback calls back into Refresh; a current
                // view under mutation is withheld rather than replaced.
                if (reading || Current?.Mutating == true) return null;
                reading = true;
                try {
                    ItemDrop.ItemData item = Select(player);
                    // Reuses the current view when player and item match and the callback still
                    // accepts its inventory.
                    if (Current != null && Current.Player == player && Current.Item == item && IsCurrent(player, item, Current.Inventory)) return Current;
                    Retire(Current);
                    if (item == null) return null;
                    Inventory source = Read(player, item);
                    // Rejects the player's main inventory and any inventory already registered as
                    // a material source, so one inventory is never counted twice.
                    if (source == null || source == player.GetInventory() || MaterialSources.Find(source) != null || !IsCurrent(player, item, source)) return null;
                    Current = new View { Owner = this, Player = player, Item = item, Inventory = source };
                    MaterialSources.Register(Current); ChestCatalog.Invalidate();
                    return Current;
                } catch (Exception e) { Retire(Current); if (!warned) Plugin.Log.LogWarning("Carried material source " + Id + " unavailable. " + e.GetBaseException().Message); warned = true; return null; }
                finally { reading = false; }
            }
            /// <summary>
            /// Clears only when view is the current one, so retiring a superseded view does
            /// nothing.
            /// </summary>
            internal void Retire(View view) { if (view != null && Current == view) { Current = null; ChestCatalog.Invalidate(); } }
            public void Dispose() { Retire(Current); registered = registered.Where(r => r != this).ToArray(); }
        }
    }
}
