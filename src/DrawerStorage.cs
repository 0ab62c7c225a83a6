/*
 * Bridges an external drawer plugin into the crafting-material system through reflection and
 * Harmony patches. Install resolves the drawer component type, its static drawer list and its
 * item-valid property, then patches the drawer RPCs, interaction, routed-RPC dispatch and
 * destruction. RefreshNearby walks that list, filters drawers by range, wards and query rights,
 * and lazily wraps each one in a Drawer that mirrors its ZDO prefab, amount and quality as a
 * one-slot Inventory. Save writes an edited amount back only after checking that authority is
 * still held and the ZDO is unchanged. Reset or Uninstall drops the cached wrappers and the
 * deposit ids already seen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace CraftFrom
{
    internal static class DrawerStorage
    {
        /// <summary>
        /// Keys of routed deposit messages already handled, by sender peer, message id and drawer
        /// ZDO, so a repeated AddItem request is not applied twice; entries stay until Reset.
        /// </summary>
        static readonly HashSet<(long Peer, long Message, ZDOID Drawer)> Deposits = new HashSet<(long, long, ZDOID)>();
        /// <summary>
        /// Wrapper per live drawer component, created by Refresh and removed when the component's
        /// OnDestroy runs.
        /// </summary>
        static readonly Dictionary<Component, Drawer> Sources = new Dictionary<Component, Drawer>();
        static Type drawerType;
        static FieldInfo allDrawers;
        static PropertyInfo itemValid;
        static Harmony patches;
        /// <summary>
        /// Routed RPC being dispatched on this thread, set by Envelope and restored by EndEnvelope;
        /// Deposit reads it to learn the message behind an AddItem call.
        /// </summary>
        [ThreadStatic] static ZRoutedRpc.RoutedRPCData envelope;
        /// <summary>
        /// Mirrors one drawer's single stack as a 1x1 Inventory, so crafting code can read and take
        /// from it like a chest.
        /// </summary>
        internal sealed class Drawer : ExtraInventory
        {
            internal Component Component;
            internal ZDOID Id;
            internal string Prefab;
            internal int Amount;
            internal int Quality;
            internal override Component Target => Component;
            internal override bool Ready() => Component && ChestAuthority.Ready(Component);
            internal override void Save()
            {
                // Save refuses to write unless this peer still holds transaction authority and the
                // ZDO still shows the prefab, quality and amount the projection was built from;
                // otherwise a concurrent change would be overwritten.
                if (!Component || !ChestAuthority.HasTransactionAuthority(Component)) throw new InvalidOperationException("Drawer ownership changed before saving.");
                ZNetView view = View(Component); ZDO zdo = view.GetZDO();
                if (zdo.GetString("Prefab", "") != Prefab || zdo.GetInt("Quality", 1) != Quality || zdo.GetInt("Amount", 0) != Amount) throw new InvalidOperationException("Drawer contents changed before saving.");
                List<ItemDrop.ItemData> items = Inventory.GetAllItems();
                // Only the amount is written back, so the inventory may hold at most one stack of
                // the same prefab and quality; an empty inventory stores 0.
                if (items.Count > 1 || items.Any(item => !item.m_dropPrefab || item.m_dropPrefab.name != Prefab || item.m_quality != Quality || item.m_stack < 0)) throw new InvalidOperationException("Drawer projection contains an unsupported item.");
                int stored = items.Count == 0 ? 0 : items[0].m_stack; zdo.Set("Amount", stored); Amount = stored;
                // The value is read again after writing to confirm that authority was not lost and
                // the amount stuck, before other peers are told to redraw the icon.
                if (!ChestAuthority.HasTransactionAuthority(Component) || zdo.GetInt("Amount", 0) != stored) throw new InvalidOperationException("Drawer did not persist its exact quantity.");
                view.InvokeRPC(ZNetView.Everybody, "UpdateIcon", Prefab, stored, Quality); ChestCatalog.Invalidate();
            }
            internal bool Refresh()
            {
                // A different ZDO id means the component now shows another object, so the cached
                // projection is unusable.
                ZNetView view = View(Component); if (!view || !view.IsValid() || view.GetZDO().m_uid != Id) return false;
                ZDO zdo = view.GetZDO(); string prefab = zdo.GetString("Prefab", ""); int amount = zdo.GetInt("Amount", 0), quality = zdo.GetInt("Quality", 1);
                if (amount < 0 || quality < 1) return false;
                // Unchanged contents keep the current inventory; the wrapper starts with Amount
                // -1, so its first call never takes this branch.
                if (Prefab == prefab && Amount == amount && Quality == quality) return true;
                // While a transaction is editing this projection, or this peer holds the authority
                // to save it, a rebuild would discard pending changes, so the drawer reports not
                // ready.
                if (Mutating || ChestAuthority.HasTransactionAuthority(Component)) return false;
                GameObject itemPrefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
                // An empty drawer needs no prefab, but a non-empty one whose prefab is unknown
                // cannot be projected.
                if (amount > 0 && (!itemPrefab || !itemPrefab.GetComponent<ItemDrop>())) return false;
                Inventory.GetAllItems().Clear();
                if (amount > 0)
                {
                    // Cloning leaves the prefab's own item data untouched; the stack goes into the
                    // only slot.
                    ItemDrop.ItemData item = itemPrefab.GetComponent<ItemDrop>().m_itemData.Clone(); item.m_dropPrefab = itemPrefab; item.m_stack = amount; item.m_quality = quality;
                    item.m_worldLevel = (byte)Game.m_worldLevel; item.m_gridPos = new Vector2i(0, 0); Inventory.GetAllItems().Add(item);
                }
                Prefab = prefab; Amount = amount; Quality = quality; ChestCatalog.Invalidate(); return true;
            }
        }
        /// <summary>
        /// This is an exact type match; drawerType is null when the plugin is absent or setup
        /// failed, so these helpers then return false or null.
        /// </summary>
        internal static bool IsDrawer(Component component) => component && drawerType != null && component.GetType() == drawerType;
        internal static Component Find(GameObject instance) => instance && drawerType != null ? instance.GetComponent(drawerType) : null;
        internal static ZNetView View(Component component) => IsDrawer(component) ? component.GetComponent<ZNetView>() : null;

        internal static void Install()
        {
            // Without the drawer plugin, nothing is patched and drawerType stays null.
            if (!Chainloader.PluginInfos.TryGetValue("kg.ItemDrawers", out var plugin)) return;
            try
            {
                drawerType = plugin.Instance.GetType().Assembly.GetType("kg_ItemDrawers.DrawerComponent", true);
                allDrawers = AccessTools.Field(drawerType, "AllDrawers") ?? throw new MissingFieldException("AllDrawers");
                itemValid = AccessTools.Property(drawerType, "ItemValid") ?? throw new MissingMemberException("ItemValid");
                patches = new Harmony("zenritor.CraftFrom.Drawers");
                // These drawer writes run only when MayWrite allows them, and First priority
                // places the check ahead of other prefixes.
                foreach (string name in new[] { "RPC_ForceRemove", "RPC_WithdrawItem_Request", "RPC_ApplyOptions", "Repeat" })
                    patches.Patch(AccessTools.DeclaredMethod(drawerType, name) ?? throw new MissingMethodException(drawerType.FullName, name),
                        prefix: new HarmonyMethod(typeof(DrawerStorage), nameof(MayWrite)) { priority = Priority.First });
                patches.Patch(CarriedContainers.Required(drawerType, "RPC_AddItem", typeof(long), typeof(string), typeof(int), typeof(int)),
                    prefix: new HarmonyMethod(typeof(DrawerStorage), nameof(Deposit)) { priority = Priority.First });
                foreach (string name in new[] { "Interact", "UseItem" })
                    patches.Patch(AccessTools.DeclaredMethod(drawerType, name), new HarmonyMethod(typeof(DrawerStorage), nameof(Interact)) { priority = Priority.First });
                // The prefix and finalizer bracket every routed RPC so Deposit can see its
                // envelope; the finalizer restores it even if the handler throws.
                patches.Patch(CarriedContainers.Required(typeof(ZNetView), "HandleRoutedRPC", typeof(ZRoutedRpc.RoutedRPCData)),
                    new HarmonyMethod(typeof(DrawerStorage), nameof(Envelope)), finalizer: new HarmonyMethod(typeof(DrawerStorage), nameof(EndEnvelope)));
                patches.Patch(AccessTools.DeclaredMethod(drawerType, "OnDestroy"), prefix: new HarmonyMethod(typeof(DrawerStorage), nameof(Destroyed)));
            }
            catch (Exception exception)
            {
                // Any setup failure removes every patch and clears drawerType, so the other methods
                // report no drawers.
                patches?.UnpatchSelf(); drawerType = null; Plugin.Log.LogWarning("ItemDrawers integration is unavailable. " + exception.GetBaseException().Message);
            }
        }
        /// <summary>
        /// The previous envelope is kept in __state, so a nested dispatch restores the outer one
        /// when it ends.
        /// </summary>
        static void Envelope(ZRoutedRpc.RoutedRPCData rpcData, out ZRoutedRpc.RoutedRPCData __state) { __state = envelope; envelope = rpcData; }
        static void EndEnvelope(ZRoutedRpc.RoutedRPCData __state) => envelope = __state;
        /// <summary>
        /// Opening or using a drawer is blocked, with a false result, while it requires proof or
        /// this peer holds transaction authority.
        /// </summary>
        static bool Interact(Component __instance, ref bool __result)
        {
            if (!ChestAuthority.RequiresProof(__instance) && !ChestAuthority.HasTransactionAuthority(__instance)) return true;
            __result = false; return false;
        }
        static bool Deposit(Component __instance, long sender, string prefab, int amount, int quality)
        {
            ZNetView view = View(__instance); if (!view || !view.IsValid()) return false; ZDO zdo = view.GetZDO();
            // A match means the call came from an AddItem_Request routed from sender to this peer
            // for this drawer's ZDO; only matched messages are deduplicated and refunded.
            bool matching = envelope != null && envelope.m_methodHash == "AddItem_Request".GetStableHashCode() && envelope.m_senderPeerID == sender &&
                envelope.m_targetPeerID == ZNet.GetUID() && envelope.m_targetZDO == zdo.m_uid;
            // A message id already seen is dropped without a refund, since its first delivery was
            // already handled.
            if (matching && !Deposits.Add((sender, envelope.m_msgID, zdo.m_uid))) return false;
            // An empty drawer accepts any item; otherwise prefab and quality must match, with a
            // quality below 1 counted as 1.
            bool compatible = !(bool)itemValid.GetValue(__instance) || zdo.GetString("Prefab", "") == prefab && zdo.GetInt("Quality", 1) == Math.Max(1, quality);
            // The sum is taken as a long, so 2,147,483,000 stored plus 1,000 exceeds 2,147,483,647
            // and is rejected instead of wrapping.
            if (MayWrite(__instance) && compatible && amount > 0 && (long)zdo.GetInt("Amount", 0) + amount <= int.MaxValue) return true;
            // A rejected matched deposit sends the items back to the sender, if the prefab exists,
            // so they are not lost.
            if (matching && amount > 0 && quality > 0 && ObjectDB.instance && ObjectDB.instance.GetItemPrefab(prefab))
                view.InvokeRPC(sender, "AddItem_Player", prefab, amount, quality);
            return false;
        }
        static bool MayWrite(Component __instance)
        {
            ZNetView view = View(__instance);
            // A write needs a valid ZDO owned here, and the drawer must have no pending proof and
            // no transaction authority.
            return view && view.IsValid() && view.GetZDO().IsOwner() && !ChestAuthority.RequiresProof(__instance) && !ChestAuthority.HasTransactionAuthority(__instance);
        }
        static void Destroyed(Component __instance)
        {
            // Dropping the wrapper keeps Sources from holding destroyed components.
            Sources.Remove(__instance);
            ChestCatalog.Invalidate();
        }
        internal static bool CanUse(Component component, Vector3 position, long actor, float range)
        {
            ZNetView view = View(component);
            // The drawer must be an active component placed by a player, with a nonzero actor and
            // range and a squared-distance check before the ward test; a range of 20 allows a
            // squared distance of up to 400.
            if (component is Behaviour behaviour && behaviour.isActiveAndEnabled && view && view.IsValid() && actor != 0 &&
                range > 0 && view.GetZDO().GetLong(ZDOVars.s_creator) != 0 && (component.transform.position - position).sqrMagnitude <= range * range)
                return ChestCatalog.HasWardAccess(component.transform.position, actor, component, true);
            return false;
        }
        internal static bool Refresh(Component component)
        {
            if (!IsDrawer(component)) return false;
            if (!Sources.TryGetValue(component, out Drawer source))
            {
                ZNetView view = View(component); if (!view || !view.IsValid()) return false;
                // Amount -1 forces the first Refresh to build the inventory from the ZDO.
                source = new Drawer { Component = component, Id = view.GetZDO().m_uid, Inventory = new Inventory("CraftFrom drawer", null, 1, 1), Amount = -1 };
                Sources.Add(component, source); MaterialSources.Register(source);
            }
            return source.Refresh();
        }
        internal static IReadOnlyList<ExtraInventory> RefreshNearby(Player player, bool collectSources)
        {
            if (drawerType == null || !player) return Array.Empty<ExtraInventory>();
            List<ExtraInventory> sources = null;
            // Every usable drawer is refreshed even when collectSources is false; the list is
            // allocated only once a source is added.
            foreach (Component component in (IEnumerable)allDrawers.GetValue(null))
                if (CanUse(component, player.transform.position, player.GetPlayerID(), ChestCatalog.Range) && ChestAuthority.CanQuery(component) && Refresh(component) && collectSources)
                    (sources ??= new List<ExtraInventory>()).Add(Sources[component]);
            // Never returns null; an empty array means no sources.
            return sources ?? (IReadOnlyList<ExtraInventory>)Array.Empty<ExtraInventory>();
        }
        internal static void Reset() { Sources.Clear(); Deposits.Clear(); }
        internal static void Uninstall()
        {
            // Removes every patch made under this Harmony id before the cached wrappers and
            // deposit ids are cleared.
            patches?.UnpatchSelf(); Reset();
        }
    }
}
