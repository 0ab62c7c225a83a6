/*
 * Lets EpicLoot's enchanting-table panels count and spend crafting materials from nearby chests as
 * well as the player's inventory, as long as EpicLoot's own stash and inventory-provider paths are
 * idle. Install reflects into EpicLoot and patches its count, remove and give calls, each panel's
 * DoMainAction, and a set of UI read methods. During those read methods a depth counter is raised,
 * so the count postfixes add the chest totals. A main action computes what the player lacks, locks
 * the contributing chests through ChestAuthority and then runs the original action inside a
 * Transaction. While that Transaction is active, removals are taken from the sources and rewards
 * are queued, then inserted or rolled back.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CraftFrom
{
    internal static class EpicLootMaterials
    {
        private static Harmony patches;
        private static Type panelBase;
        private static FieldInfo stash, available, uiRoot, providers;
        private static PropertyInfo uiInstance, sourceTable;
        private static MethodInfo stashItems, getSelectedItems, cancel, magicGet, magicLoad,
            getItem, getElement, getListElement;
        private static FieldInfo listContainer;
        /// <summary>
        /// Only panels whose runtime type name is in this set get shared counting and the action
        /// prefix; ReadPrefix looks each owner up here.
        /// </summary>
        private static readonly HashSet<string> Panels = new HashSet<string>(StringComparer.Ordinal)
        { "EnchantUI", "AugmentUI", "DisenchantUI", "ConvertUI", "SacrificeUI", "RuneUI" };
        /// <summary>
        /// Per panel type, the subset of the listed private option fields that actually exist;
        /// Selection reads them to detect a changed choice.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo[]> Options =
            new Dictionary<Type, FieldInfo[]>();
        private static readonly Dictionary<Type, FieldInfo> Costs =
            new Dictionary<Type, FieldInfo>();
        private static ConditionalWeakTable<ItemDrop.ItemData, ItemDrop.ItemData.SharedData>
            originalShared;
        /// <summary>
        /// Identity token of the single chest-lock request in flight; a callback whose ticket no
        /// longer equals this is ignored, and Reset clears it.
        /// </summary>
        private static object pending;
        /// <summary>
        /// Non-null only while Execute runs; it switches the Remove, RemoveExact and Give prefixes
        /// from pass-through to redirection.
        /// </summary>
        private static Transaction active;
        /// <summary>
        /// Nesting count of scoped UI reads; Extra adds chest stock only while this is above zero
        /// or a Transaction is active.
        /// </summary>
        private static int readDepth;
        /// <summary>
        /// Set just before the original DoMainAction is invoked from the chest callback, so the
        /// re-entered ActionPrefix lets exactly that one call through.
        /// </summary>
        private static bool enterOriginal;
        internal static bool Installed { get; private set; }

        internal static void Install()
        {
            // Without EpicLoot loaded nothing is patched and Installed stays false.
            if (!Chainloader.PluginInfos.TryGetValue("randyknapp.mods.epicloot", out var info))
                return;
            try
            {
                var assembly = info.Instance.GetType().Assembly;
                Type Type(string name) => assembly.GetType(name, true);
                var inventoryManagement = Type("EpicLoot_UnityLib.InventoryManagement");
                providers = AccessTools.Field(Type("EpicLoot.API"), "AnyInventoryProviders")
                    ?? throw new MissingMemberException("AnyInventoryProviders");
                stash = AccessTools.Field(inventoryManagement, "ActiveStash");
                stashItems = CarriedContainers.Required(stash.FieldType, "GetSnapshotItems");
                panelBase = Type("EpicLoot_UnityLib.EnchantingTableUIPanelBase");
                available = AccessTools.Field(panelBase, "AvailableItems");
                // Closed over object so the selected-items enumeration can be read as
                // Tuple<object, int> without knowing EpicLoot's element type.
                getSelectedItems = available.FieldType.GetMethod("GetSelectedItems")
                    .MakeGenericMethod(typeof(object));
                getElement = CarriedContainers.Required(available.FieldType, "GetElement", typeof(int));
                listContainer = AccessTools.Field(available.FieldType, "ListContainer");
                getListElement = CarriedContainers.Required(
                    Type("EpicLoot_UnityLib.MultiSelectItemListElement"), "GetListElement");
                getItem = CarriedContainers.Required(
                    Type("EpicLoot_UnityLib.IListElement"), "GetItem");
                cancel = CarriedContainers.Required(panelBase, "Cancel");
                var ui = Type("EpicLoot_UnityLib.EnchantingTableUI");
                uiInstance = ui.GetProperty("instance") ?? throw new MissingMemberException("EnchantingTableUI.instance");
                uiRoot = AccessTools.Field(ui, "Root");
                sourceTable = ui.GetProperty("SourceTable");
                originalShared = (ConditionalWeakTable<ItemDrop.ItemData, ItemDrop.ItemData.SharedData>)
                    AccessTools.Field(Type("EpicLoot.MagicItemEffects.Indestructible"), "originalShared")
                        .GetValue(null);
                magicGet = CarriedContainers.Required(Type("EpicLoot.MagicItemData"), "GetOrCreate",
                    typeof(ItemDrop.ItemData));
                magicLoad = CarriedContainers.Required(magicGet.ReturnType, "Load");

                patches = new Harmony("zenritor.CraftFrom.EpicLoot");
                // Postfixes add chest stock to EpicLoot's own counts; the remove and give calls
                // get first-priority prefixes that redirect them during a Transaction.
                Patch(CarriedContainers.Required(inventoryManagement, "CountItem", typeof(string)),
                    null, nameof(CountName));
                Patch(CarriedContainers.Required(inventoryManagement, "CountProviderItem", typeof(ItemDrop.ItemData)),
                    null, nameof(CountItem));
                Patch(CarriedContainers.Required(inventoryManagement, "RemoveItem", typeof(string), typeof(int)),
                    nameof(Remove));
                Patch(CarriedContainers.Required(inventoryManagement, "RemoveExactItem", typeof(ItemDrop.ItemData), typeof(int)),
                    nameof(RemoveExact));
                Patch(CarriedContainers.Required(inventoryManagement, "GiveItem", typeof(ItemDrop.ItemData), typeof(bool)),
                    nameof(Give));
                // Every listed panel must expose DoMainAction and CostList, otherwise the
                // exception aborts the whole install.
                foreach (var name in Panels)
                {
                    var panel = Type("EpicLoot_UnityLib." + name);
                    Patch(CarriedContainers.Required(panel, "DoMainAction"), nameof(ActionPrefix));
                    Costs[panel] = panel.GetField("CostList") ?? throw new MissingFieldException(name, "CostList");
                    Options[panel] = new[] { "_rarity", "_augmentIndex", "_sacrificeMode",
                            "_mode", "_runeAction", "_selectedRarity",
                            "_selectedEnchantmentIndex", "_selectedItem" }
                        .Select(n => panel.GetField(n, BindingFlags.Instance | BindingFlags.NonPublic))
                        .Where(f => f != null)
                        .ToArray();
                }
                // Wrapping these methods in ReadPrefix and ReadFinally makes the counts they take
                // include nearby chest materials.
                foreach (var scoped in new[]
                {
                    ("EnchantUI", "OnRarityChanged"),
                    ("AugmentUI", "OnAugmentIndexChanged"),
                    ("DisenchantUI", "OnSelectedItemsChanged"),
                    ("ConvertUI", "OnSelectedItemsChanged"),
                    ("SacrificeUI", "LocalPlayerCanAffordIdentifyCost"),
                    ("RuneUI", "LocalPlayerCanAffordRuneCost"),
                    ("MultiSelectItemListElement", "SetItem"),
                    ("MultiSelectItemListElement", "Refresh")
                })
                    Scope(AccessTools.DeclaredMethod(
                        Type("EpicLoot_UnityLib." + scoped.Item1), scoped.Item2)
                        ?? throw new MissingMethodException(scoped.Item2));
                Scope(AccessTools.DeclaredMethod(
                    Type("EpicLoot.CraftingV2.EnchantingUIController"), "GetConversionRecipes"));

                Installed = true;
                Plugin.Log.LogInfo("EpicLoot table material compatibility installed (native equipment and stash/provider paths retained).");
            }
            catch (Exception e)
            {
                // Undoes whatever patches were already applied before the failure, leaving
                // EpicLoot fully native.
                patches?.UnpatchSelf();
                Plugin.Log.LogWarning($"EpicLoot material compatibility is unavailable. {e.GetBaseException().Message}");
            }
        }
        /// <summary>
        /// Sums the stacks shown in the panel's active cost rows by shared item name, for example
        /// rows of 5 and 3 of one name give 8; the checked addition throws on overflow instead of
        /// wrapping.
        /// </summary>
        private static Dictionary<string, int> DisplayedCosts(Component panel)
        {
            var totals = new Dictionary<string, int>(StringComparer.Ordinal);
            object costList = Costs[panel.GetType()].GetValue(panel);
            var container = (Transform)listContainer.GetValue(costList);
            for (int i = 0; i < container.childCount; i++)
            {
                if (!container.GetChild(i).gameObject.activeSelf) continue;
                object element = getElement.Invoke(costList, new object[] { i });
                object listElement = getListElement.Invoke(element, null);
                var item = (ItemDrop.ItemData)getItem.Invoke(listElement, null);
                if (item == null || item.m_stack <= 0) continue;
                totals.TryGetValue(item.m_shared.m_name, out int current);
                totals[item.m_shared.m_name] = checked(current + item.m_stack);
            }
            return totals;
        }
        /// <summary>
        /// Prefixes get Priority.First so they decide before other prefixes on the same EpicLoot
        /// method.
        /// </summary>
        private static void Patch(MethodInfo method, string prefix = null, string postfix = null)
        {
            patches.Patch(method,
                prefix == null ? null : new HarmonyMethod(typeof(EpicLootMaterials), prefix) { priority = Priority.First },
                postfix == null ? null : new HarmonyMethod(typeof(EpicLootMaterials), postfix));
        }
        /// <summary>
        /// The finalizer runs even when the wrapped method throws, so readDepth stays balanced.
        /// </summary>
        private static void Scope(MethodInfo method)
        {
            patches.Patch(method,
                new HarmonyMethod(typeof(EpicLootMaterials), nameof(ReadPrefix)),
                null,
                null,
                new HarmonyMethod(typeof(EpicLootMaterials), nameof(ReadFinally)),
                null);
        }
        /// <summary>
        /// Sharing is refused when the player is missing, dead or teleporting, when EpicLoot's
        /// provider flag is set, or when its active stash holds any non-empty stack, so those
        /// native paths keep their behaviour.
        /// </summary>
        private static bool CanShare()
        {
            if (!Installed || !Plugin.PatchesReady || !Player.m_localPlayer ||
                Player.m_localPlayer.IsDead() || Player.m_localPlayer.IsTeleporting()) return false;
            if ((bool)providers.GetValue(null)) return false;
            var activeStash = stash.GetValue(null);
            if (activeStash != null && ((IEnumerable)stashItems.Invoke(activeStash, null)).Cast<ItemDrop.ItemData>()
                .Any(i => i != null && i.m_stack > 0))
                return false;
            return true;
        }
        private static void ReadPrefix(object __instance, out bool __state)
        {
            __state = false;
            // Components are mapped to the owning panel, either themselves or a parent; a
            // non-Component or static call skips this check and only needs CanShare.
            if (__instance is Component candidate)
            {
                var owner = panelBase.IsInstanceOfType(candidate)
                    ? candidate
                    : candidate.GetComponentInParent(panelBase);
                if (!owner || !Panels.Contains(owner.GetType().Name) || !SupportsSelection(owner)) return;
            }
            if (!CanShare()) return;
            // Raised only when __state is true, so ReadFinally lowers it only for calls that
            // raised it.
            readDepth++;
            __state = true;
        }
        private static void ReadFinally(bool __state)
        {
            if (__state) readDepth--;
        }
        /// <summary>
        /// False when the panel has no AvailableItems list, or when any selected inventory row
        /// holds an item the local player has equipped; those cases stay on EpicLoot's native path.
        /// </summary>
        private static bool SupportsSelection(Component panel)
        {
            object available = AvailableItems(panel);
            if (available == null) return false;
            foreach (Tuple<object, int> value in (IEnumerable)getSelectedItems.Invoke(available, null))
            {
                if (value.Item1.GetType().Name != "InventoryItemListElement") continue;
                var item = (ItemDrop.ItemData)getItem.Invoke(value.Item1, null);
                if (item != null && Player.m_localPlayer && Player.m_localPlayer.IsItemEquiped(item))
                    return false;
            }
            return true;
        }
        private static object AvailableItems(Component panel)
        {
            return available.GetValue(panel);
        }
        private static (Inventory inventory, Container chest)[] Sources(Player player)
        {
            return MaterialSources.Read(player, ChestCatalog.Nearby(player), player.transform.position,
                true, true).ToArray();
        }
        /// <summary>
        /// A stack counts only if it is non-empty, at least the current world level and allowed by
        /// MaterialSources; from a world source it must also be a material the player already
        /// knows.
        /// </summary>
        private static bool Eligible((Inventory inventory, Container chest) source, ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null && item.m_stack > 0 &&
                item.m_worldLevel >= Game.m_worldLevel && MaterialSources.Allows(source.inventory, item) &&
                (!MaterialSources.IsWorld(source.inventory, source.chest) ||
                    Player.m_localPlayer.IsKnownMaterial(item.m_shared.m_name));
        }
        /// <summary>
        /// Uses the Transaction's fixed sources while one is active, otherwise a fresh nearby read;
        /// the player's own inventory is skipped because EpicLoot already counts it, and the long
        /// total is clamped to int.MaxValue.
        /// </summary>
        private static int Extra(string name)
        {
            var transaction = active;
            if (transaction == null && (readDepth == 0 || !CanShare())) return 0;
            var player = Player.m_localPlayer;
            long total = 0;
            foreach (var source in transaction?.Sources ?? Sources(player))
            {
                if (source.inventory == player.GetInventory()) continue;
                foreach (var item in source.inventory.GetAllItems())
                    if (Eligible(source, item) && item.m_shared.m_name == name)
                        total += item.m_stack;
            }
            return (int)Math.Min(int.MaxValue, total);
        }
        private static void CountName(string item, ref int __result)
        {
            // The sum is done in long and clamped, so a native 2,000,000,000 plus 500,000,000
            // extra yields int.MaxValue rather than a negative count.
            __result = (int)Math.Min(int.MaxValue, (long)__result + Extra(item));
        }
        private static void CountItem(ItemDrop.ItemData item, ref int __result)
        {
            CountName(item.m_shared.m_name, ref __result);
        }
        private static bool ActionPrefix(Component __instance, MethodBase __originalMethod)
        {
            // A re-entered call during a Transaction runs the original only once, when
            // enterOriginal was set by the callback; any other call is skipped.
            if (active != null) return Consume();
            if (!CanShare() || !SupportsSelection(__instance)) return true;
            // Returning false swallows the click while an earlier lock request is pending or
            // ChestAuthority is busy.
            if (pending != null || ChestAuthority.IsBusy) return false;
            var player = Player.m_localPlayer;
            var panel = __instance;
            // The no-cost cheat and a SacrificeUI whose _sacrificeMode is 0 go straight to the
            // native action.
            if (player.NoCostCheat() || panel.GetType().Name == "SacrificeUI" &&
                Convert.ToInt32(Options[panel.GetType()].Single(f => f.Name == "_sacrificeMode").GetValue(panel)) == 0)
                return true;
            var need = DisplayedCosts(panel);
            // The shortfall per name is the displayed cost minus the player's own count, floored
            // at 0; if nothing is short the native action runs unchanged.
            var missing = need.ToDictionary(p => p.Key,
                p => Math.Max(0, p.Value - player.GetInventory().CountItems(p.Key)));
            if (missing.Values.All(n => n == 0)) return true;
            // The player's inventory is always kept, and a chest is kept only if it reduces some
            // remaining shortfall. With 8 needed, 2 carried, and chests holding 4 and 5, the first
            // chest lowers 6 to 2 and the second lowers it to 0, so both are kept.
            var sources = Sources(player).Where(s =>
            {
                if (s.inventory == player.GetInventory()) return true;
                bool selected = false;
                foreach (var item in s.inventory.GetAllItems())
                {
                    if (!Eligible(s, item) || !missing.TryGetValue(item.m_shared.m_name, out int left) || left <= 0) continue;
                    missing[item.m_shared.m_name] = Math.Max(0, left - item.m_stack);
                    selected = true;
                }
                return selected;
            }).ToArray();
            // Chests cannot cover the cost, so the panel is cancelled and the original is skipped.
            if (missing.Values.Any(n => n > 0))
            {
                cancel.Invoke(panel, null);
                return false;
            }
            // The UI instance, table and Selection are captured now so the asynchronous callback
            // can reject a run if any of them changed while the locks were pending.
            var ui = uiInstance.GetValue(null);
            var preparationTable = sourceTable.GetValue(ui) as Component;
            var selection = new Selection(panel);
            var ticket = pending = new object();
            ChestAuthority.Acquire(player, sources.Where(s => (bool)s.chest)
                .Select(s => s.chest).Distinct().ToArray(), granted =>
            {
                if (pending != ticket) return;
                pending = null;
                // Any lost lock, closed or replaced UI, different table, or changed option or
                // selection cancels the panel instead of running the action.
                if (!granted || !CanShare() || !panel || !SupportsSelection(panel) ||
                    !(panel is Behaviour behaviour) || !behaviour.isActiveAndEnabled ||
                    uiInstance.GetValue(null) != ui || !(uiRoot.GetValue(ui) as GameObject).activeInHierarchy ||
                    sourceTable.GetValue(ui) as Component != preparationTable ||
                    !selection.Matches(panel))
                {
                    if (panel) cancel.Invoke(panel, null);
                    return;
                }
                // The source list is re-read after locking and narrowed to the inventories or
                // chests chosen earlier, so payment uses current contents.
                var current = Sources(player).Where(s =>
                    sources.Any(old => old.inventory == s.inventory || (old.chest && old.chest == s.chest)))
                    .ToArray();
                // Dialog GameObject fields are recorded so that any dialog the original opens
                // during a failed run can be destroyed afterwards.
                var before = panel.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                    .Where(f => f.FieldType == typeof(GameObject) && f.Name.EndsWith("Dialog", StringComparison.Ordinal))
                    .ToDictionary(f => f, f => f.GetValue(panel));
                bool executed = false;
                // enterOriginal is set right before the reflective call so the ActionPrefix
                // re-entry lets the original body run.
                try { executed = Execute(player, current, () =>
                {
                    enterOriginal = true;
                    __originalMethod.Invoke(panel, null);
                });
                }
                finally
                {
                    // When execution fails or throws, only dialog fields whose value changed are
                    // cleared and their objects deactivated and destroyed, then the panel is
                    // cancelled.
                    if (!executed)
                    {
                        foreach (var old in before)
                        {
                            if (old.Key.GetValue(panel) == old.Value) continue;
                            if (old.Key.GetValue(panel) is GameObject dialog && dialog)
                            {
                                dialog.SetActive(false);
                                UnityEngine.Object.Destroy(dialog);
                            }
                            old.Key.SetValue(panel, null);
                        }
                    }
                    if (!executed)
                        cancel.Invoke(panel, null);
                }
            }, null, false, sources.Select(s => s.inventory));
            // The click itself never runs the original; it runs later, from the lock callback,
            // when locks are granted.
            return false;
        }
        /// <summary>
        /// Runs the action with Remove and Give redirected to the given sources. After that it
        /// checks the sources are still ready and inserts the queued rewards. On any exception it
        /// restores the inventory snapshots and item shared-data state, tells the player, and
        /// returns false.
        /// </summary>
        internal static bool Execute(Player player, (Inventory inventory, Container chest)[] sources,
            Action action)
        {
            if (active != null) throw new InvalidOperationException("Nested EpicLoot transaction.");
            var snapshots = MaterialSources.Snapshots(sources.Select(s => s.inventory), player);
            var original = player.GetInventory().GetAllItems().ToArray();
            // Records each carried item's entry in EpicLoot's originalShared table so a rollback
            // can put it back as it was.
            var oldShared = original.ToDictionary(i => i,
                i => originalShared.TryGetValue(i, out var value) ? value : null);
            active = new Transaction { Sources = sources };
            try
            {
                action();
                foreach (var source in sources)
                    if (!MaterialSources.Ready(source.inventory, source.chest))
                        throw new InvalidOperationException("EpicLoot material access changed.");
                var real = player.GetInventory();
                // Rewards are first placed in a copy of the player's inventory; if any does not
                // fit, the exception fires before the real inventory is touched.
                var rewards = new Inventory("CraftFrom EpicLoot rewards", null,
                    real.GetWidth(), real.GetHeight());
                foreach (var item in real.GetAllItems()) rewards.GetAllItems().Add(item.Clone());
                foreach (var output in active.Outputs)
                    if (!rewards.AddItem(output.Clone()))
                        throw new InvalidOperationException("Make room in the inventory for the EpicLoot rewards.");
                foreach (var output in active.Outputs)
                    if (!real.AddItem(output.Clone()))
                        throw new InvalidOperationException("EpicLoot reward insertion failed.");
                return true;
            }
            catch (Exception e)
            {
                // Restoring the snapshots undoes partial payments, and affected chests are
                // persisted again with their restored contents.
                InventorySnapshot.RestoreAll(snapshots);
                foreach (var chest in sources.Where(s => s.chest)) ChestAuthority.Persist(chest.chest);
                foreach (var item in original)
                {
                    originalShared.Remove(item);
                    if (oldShared[item] != null) originalShared.Add(item, oldShared[item]);
                    // Each restored item's EpicLoot magic data is reloaded through GetOrCreate and
                    // Load after its shared-data entry has been reset.
                    magicLoad.Invoke(magicGet.Invoke(null, new object[] { item }), null);
                }
                Plugin.Log.LogWarning($"EpicLoot material action restored: {e.GetBaseException().Message}");
                player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                return false;
            }
            finally
            {
                // Cleared on every exit, so a failed run cannot leave later EpicLoot calls
                // redirected or re-enterable.
                active = null;
                enterOriginal = false;
                ChestCatalog.Invalidate();
            }
        }
        private static bool Consume()
        {
            bool value = enterOriginal;
            enterOriginal = false;
            return value;
        }
        /// <summary>
        /// Takes the amount from sources in array order and from stacks in grid order, persisting
        /// each touched chest. A negative amount, a source that is no longer ready, or an unpaid
        /// remainder throws, which makes Execute roll back.
        /// </summary>
        private static bool Remove(string item, int amount, ref int __result)
        {
            if (active == null) return true;
            int remaining = amount;
            foreach (var source in active.Sources)
            {
                foreach (var stack in source.inventory.GetAllItemsInGridOrder())
                {
                    if (remaining <= 0) break;
                    if (!Eligible(source, stack) || stack.m_shared.m_name != item) continue;
                    int take = Math.Min(remaining, stack.m_stack);
                    if (!MaterialSources.Ready(source.inventory, source.chest) ||
                        !MaterialSources.Remove(source.inventory, stack, take))
                        throw new InvalidOperationException("EpicLoot material payment changed.");
                    if (source.chest) ChestAuthority.Persist(source.chest);
                    remaining -= take;
                }
                if (remaining <= 0) break;
            }
            if (amount < 0 || remaining != 0)
                throw new InvalidOperationException("EpicLoot material payment was incomplete.");
            __result = amount;
            return false;
        }
        private static bool RemoveExact(ItemDrop.ItemData item, int amount, ref int __result)
        {
            if (active == null) return true;
            // Exact removals, such as the selected target item, come only from the player's
            // inventory and fail loudly if that item has gone.
            if (!Player.m_localPlayer.GetInventory().ContainsItem(item) ||
                !MaterialSources.Remove(Player.m_localPlayer.GetInventory(), item, amount))
                throw new InvalidOperationException("The selected EpicLoot item is no longer in the inventory.");
            __result = amount;
            return false;
        }
        /// <summary>
        /// Rewards are not inserted here; they are split into stacks of at most the max stack size
        /// and queued for Execute. For example, 250 with a max of 100 queues 100, 100 and 50, and
        /// the source item is emptied.
        /// </summary>
        private static bool Give(ItemDrop.ItemData item, bool announce, ref bool __result)
        {
            if (active == null) return true;
            if (item == null || item.m_stack <= 0 || item.m_shared.m_maxStackSize <= 0)
                throw new InvalidOperationException("Invalid EpicLoot reward.");
            int left = item.m_stack;
            while (left > 0)
            {
                var stack = item.Clone();
                stack.m_stack = Math.Min(left, stack.m_shared.m_maxStackSize);
                active.Outputs.Add(stack);
                left -= stack.m_stack;
            }
            item.m_stack = 0;
            __result = true;
            return false;
        }
        /// <summary>
        /// Dropping the ticket makes any outstanding lock callback return without acting.
        /// </summary>
        internal static void Reset()
        {
            pending = null;
        }
        internal static void Uninstall()
        {
            Reset();
            patches?.UnpatchSelf();
            Installed = false;
        }
        /// <summary>
        /// Snapshot of a panel's option fields, selected rows with their counts, each selected item
        /// with its stack and sorted custom data, and the IdentifyStyle value.
        /// </summary>
        private sealed class Selection
        {
            internal readonly List<object> Values = new List<object>();
            internal Selection(Component panel)
            {
                foreach (var field in Options[panel.GetType()]) Values.Add(field.GetValue(panel));
                foreach (var name in new[] { "AvailableItems", "AvailableRunes" })
                {
                    var available = panel.GetType().GetField(name)?.GetValue(panel);
                    if (available == null) continue;
                    foreach (Tuple<object, int> value in (IEnumerable)getSelectedItems.Invoke(available, null))
                    {
                        Values.Add(value.Item1); Values.Add(value.Item2);
                        var item = value.Item1.GetType().GetMethod("GetItem")?.Invoke(value.Item1, null)
                            as ItemDrop.ItemData;
                        if (item != null)
                        {
                            Values.Add(item); Values.Add(item.m_stack);
                            Values.Add(string.Join(";", item.m_customData
                                .OrderBy(p => p.Key).Select(p => p.Key + "=" + p.Value)));
                        }
                    }
                }
                var identify = panel.GetType().GetField("IdentifyStyle")?.GetValue(panel);
                if (identify != null) Values.Add(identify.GetType().GetProperty("value")?.GetValue(identify));
            }
            /// <summary>
            /// Values are compared by position with object.Equals, so boxed numbers match by value
            /// and items and rows match by reference.
            /// </summary>
            internal bool Matches(Component panel) =>
                Values.SequenceEqual(new Selection(panel).Values);
        }
        /// <summary>
        /// State of one Execute run: the inventories it pays from and the reward stacks queued by
        /// Give.
        /// </summary>
        private sealed class Transaction
        {
            internal (Inventory inventory, Container chest)[] Sources;
            internal readonly List<ItemDrop.ItemData> Outputs = new List<ItemDrop.ItemData>();
        }
    }
}
