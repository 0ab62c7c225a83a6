/*
 * Charges the unique-item repairs of the Path of Valheiman code in azurite dust taken from nearby
 * chests and rune sources, in place of that code's own stock count and payment. Install binds its
 * members by reflection and adds prefixes to the station repair, the anvil repair, the direct
 * anvil repair, and the Stock and Pay methods. A repair request goes through Begin. Begin plans
 * the dust debits, locks the chests through ChestAuthority, takes the payment and stores a Receipt
 * in active. It then calls the original repair again, and the prefixes let that nested call
 * through while Pay uses up the receipt. The static pending and active fields are shared by every
 * hook, and while either is set a new repair is refused.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;
namespace CraftFrom
{
    internal static class PovRepair
    {
        private const string Unique = "Loot.UniqueRepair", Dust = "PT_AzuriteDust";
        /// <summary>
        /// Delegate to InventoryGui's non-public CanRepair check, which First uses to pick the worn
        /// item the station button would repair.
        /// </summary>
        private static readonly Func<InventoryGui, ItemDrop.ItemData, bool> CanRepair = AccessTools.MethodDelegate<Func<InventoryGui, ItemDrop.ItemData, bool>>(AccessTools.DeclaredMethod(typeof(InventoryGui), "CanRepair"), null, true);
        private static Func<Container, ItemDrop.ItemData> atAnvil;
        private static Func<ItemDrop.ItemData, bool> worn;
        private static Func<bool> chestsForRepair;
        private static Func<int> price;
        private static Func<int, string> shortage;
        private static FieldInfo auto;
        private static MethodInfo stationRepair;
        private static MethodInfo anvilRepair;
        private static MethodInfo repairItem;
        private static Func<Container, ItemDrop.ItemData> onAnvil;
        private static Func<Player, bool> repairButtonOwner;
        /// <summary>
        /// Ticket of the chest acquisition waiting for its callback; the callback acts only if this
        /// still holds its own ticket, so a newer request or Reset turns an older callback into a
        /// no-op.
        /// </summary>
        private static object pending;
        /// <summary>
        /// Set only while Begin's callback runs the original repair, so Stock, Pay and the
        /// re-entrant prefixes can tell that nested call from a fresh request.
        /// </summary>
        private static Receipt active;
        internal static void Install(Harmony h)
        {
            // All hooks are prefixes at Priority.First. Returning false skips the hooked method, and
            // returning true lets it run unchanged.
            void Hook(MethodInfo target, string name) => h.Patch(target, new HarmonyMethod(typeof(PovRepair), name) { priority = Priority.First });
            // When the RepairRequiresMaterials plugin exposes a static bool
            // HandlesRepairButton(Player), Station hands the repair button to it whenever no
            // receipt is active.
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("zenritor.RepairRequiresMaterials", out var rrm) &&
                    rrm.Instance.GetType().Assembly.GetType("RepairRequiresMaterials.CraftFromRepairIntegration")
                        ?.GetMethod("HandlesRepairButton", new Type[] { typeof(Player) }) is MethodInfo handlesRepairButton &&
                    handlesRepairButton.IsStatic && handlesRepairButton.ReturnType == typeof(bool))
                repairButtonOwner = (Func<Player, bool>)Delegate.CreateDelegate(typeof(Func<Player, bool>), handlesRepairButton);
            atAnvil = PathOfValheiman.Bind<Func<Container, ItemDrop.ItemData>>(Unique, "AtAnvil");
            worn = PathOfValheiman.Bind<Func<ItemDrop.ItemData, bool>>(Unique, "Worn");
            chestsForRepair = PathOfValheiman.Bind<Func<bool>>("CraftAttributes", "get_ChestsForRepair");
            price = PathOfValheiman.Bind<Func<int>>(Unique, "get_Cost");
            shortage = PathOfValheiman.Bind<Func<int, string>>(Unique, "Short");
            auto = AccessTools.DeclaredField(CraftFrom.PathOfValheiman.Type(Unique), "Auto");
            // Begin, Selected, Direct, Stock and Pay read Auto as a bool through reflection, so a
            // missing field or a field of another type stops installation here.
            if (auto?.FieldType != typeof(bool)) throw new MissingFieldException(Unique, "Auto");
            stationRepair = AccessTools.DeclaredMethod(typeof(InventoryGui), "RepairOneItem");
            PathOfValheiman.RequireLive(stationRepair, AccessTools.DeclaredMethod(CraftFrom.PathOfValheiman.Type(Unique + "+One"), "Postfix"));
            anvilRepair = CraftFrom.PathOfValheiman.Method("UI.RunicAnvilWindow", "RepairNow", typeof(Container));
            Hook(stationRepair, "Station");
            Hook(anvilRepair, "Anvil");
            onAnvil = PathOfValheiman.Bind<Func<Container, ItemDrop.ItemData>>("RunicCraft.Anvil", "Target");
            repairItem = CraftFrom.PathOfValheiman.Method(Unique, "RepairAtAnvil",
                typeof(Container), typeof(ItemDrop.ItemData), typeof(string).MakeByRefType());
            Hook(repairItem, "Direct");
            Hook(CraftFrom.PathOfValheiman.Method(Unique, "Stock", typeof(Player), typeof(Container)), "Stock");
            Hook(CraftFrom.PathOfValheiman.Method(Unique, "Pay", typeof(Player), typeof(Container), typeof(string).MakeByRefType()), "Pay");
        }
        private static CraftPlan Plan(Player p, Container at, int cost, out int total)
        {
            // Chests are searched around the anvil when one is given, otherwise around the
            // player's current crafting station.
            var near = ChestCatalog.Nearby(p, at ? (Component)at : p.GetCurrentCraftingStation());
            var plan = new CraftPlan { Player = p };
            long available = 0; int remaining = cost;
            var station = p.GetCurrentCraftingStation();
            var origin = at ? at.transform.position : (station ? station.transform.position : p.transform.position);
            // Rune sources are appended with a null chest, so their debits are never persisted or
            // locked as chests.
            foreach (var (inv, chest) in MaterialSources.Read(p, near, origin, true,
                    !Plugin.PoVChestNodesRequired || chestsForRepair())
                .Concat(PovRunes.Nearby(p, at).Select(s => (s.Inventory, (Container)null))))
                foreach (var item in inv.GetAllItemsInGridOrder())
                    if (item.m_dropPrefab && item.m_dropPrefab.name == Dust && item.m_stack > 0
                            && MaterialSources.Allows(inv, item))
                    {
                        // available counts every usable dust stack, even after the cost is
                        // covered, because Stock reports the full total through the out parameter.
                        available += item.m_stack;
                        // Debits are taken in source order until the cost is met. For example, a
                        // cost of 5 with stacks of 3 and 4 gives debits of 3 and 2, a total of 7
                        // and a plan. With a cost of 0 no debit is added.
                        if (remaining <= 0) continue;
                        int take = Math.Min(remaining, item.m_stack);
                        plan.Debits.Add(new Debit(inv, chest, item, take));
                        remaining -= take;
                    }
            // The long sum is capped so a very large number of stacks cannot overflow the int
            // result.
            total = (int)Math.Min(available, int.MaxValue);
            // A null plan means the sources hold less dust than cost, though total is still filled
            // in.
            return remaining == 0 ? plan : null;
        }
        private static bool Stock(Player __0, Container __1, ref int __result)
        {
            // Returning true leaves the original Stock to run for other players, in auto mode, or
            // when the Path of Valheiman code is inactive.
            if (!PathOfValheiman.Active || !__0 || __0 != Player.m_localPlayer || (bool)auto.GetValue(null)) return true;
            using (ChestAuthority.ReadOnlyQuery())
                Plan(__0, __1, 0, out __result);
            // Dust already paid for the running repair is gone from the chests, so the receipt
            // amount is added back. For example, 3 dust left plus a receipt of 10 reports 13 to
            // the original repair.
            if (active?.Player == __0 && !active.Used && active.Anvil == __1)
                __result = (int)Math.Min(int.MaxValue, (long)__result + active.Amount);
            return false;
        }
        private static bool Pay(Player __0, Container __1, ref string __2, ref bool __result)
        {
            if (!PathOfValheiman.Active || __0 != Player.m_localPlayer || !__0 || __0.NoCostCheat() || price() == 0 || (bool)auto.GetValue(null)) return true;
            var r = active;
            // Payment succeeds only by using up an unused receipt for the same player and anvil
            // whose amount still equals the current price. Otherwise the original's error text is
            // a shortage message.
            __result = r != null && !r.Used && r.Player == __0 && r.Anvil == __1 && r.Amount == price();
            if (__result) r.Used = true;
            __2 = __result ? null : shortage(price());
            return false;
        }

        /// <summary>
        /// Record of dust already committed for one repair. Enter allows exactly one pass-through
        /// of the original station or anvil repair. Used marks that Pay has consumed it, and Target
        /// lets Direct recognise its own nested call.
        /// </summary>
        private sealed class Receipt
        {
            internal Player Player;
            internal Container Anvil;
            internal int Amount;
            internal bool Enter;
            internal bool Used;
            internal ItemDrop.ItemData Target;
        }

        private static ItemDrop.ItemData First(InventoryGui gui, Player p)
        {
            var wornItems = new List<ItemDrop.ItemData>();
            p.GetInventory().GetWornItems(wornItems);
            return wornItems.FirstOrDefault(item => CanRepair(gui, item));
        }
        /// <summary>
        /// With no active receipt and the other plugin claiming the button, returning true lets the
        /// original run unchanged; otherwise Begin decides.
        /// </summary>
        private static bool Station(InventoryGui __instance) => (active == null &&
            (repairButtonOwner?.Invoke(Player.m_localPlayer) ?? false)) || Begin(__instance, null);

        /// <summary>
        /// Returns false when this code does not handle the selected item. A true result means
        /// completed will be called exactly once, possibly later, with whether durability rose.
        /// </summary>
        internal static bool Selected(Player player, ItemDrop.ItemData item, Func<bool> validate, Action<bool> completed)
        {
            if (!PovRunes.Installed || !PathOfValheiman.Active || item == null || !worn(item)) return false;
            if (completed == null) throw new ArgumentNullException(nameof(completed));
            bool reported = false;
            var station = player ? player.GetCurrentCraftingStation() : null;
            void Report(bool success)
            {
                // Report runs at most once and logs observer exceptions, because it is reached
                // both from Begin's callback and from the failure paths below.
                if (reported) return;
                reported = true;
                try { completed(success); }
                catch (Exception e) { Plugin.Log.LogWarning("Selected repair observer failed. " + e.GetBaseException().Message); }
            }
            // Usable is checked now and again inside Begin's callback, so the station, table,
            // visibility, ownership and caller validation must all still hold at payment time.
            bool Usable()
            {
                return MaterialOperations.Usable(player) && station && station == player.GetCurrentCraftingStation() &&
                    PovRunes.AtTable(player) && station.CheckUsable(player, false) && InventoryGui.IsVisible() &&
                    player.GetInventory().ContainsItem(item) && worn(item) && !(bool)auto.GetValue(null) &&
                    (validate?.Invoke() ?? false);
            }
            float before = item.m_durability;
            try
            {
                if (!Usable() || pending != null || active != null || ChestAuthority.IsBusy)
                {
                    Report(false);
                }
                else if (player.NoCostCheat() || price() == 0)
                {
                    // Free repairs skip payment and call the anvil repair directly with no anvil,
                    // and success is judged by durability rising.
                    repairItem.Invoke(null, new object[] { null, item, null });
                    Report(item.m_durability > before);
                }
                else Begin(null, null, item, Usable, Report);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Selected runic repair failed. " + e.GetBaseException().Message);
                // After an exception the result still reflects whether durability actually rose.
                Report(item.m_durability > before);
            }
            return true;
        }
        private static bool Anvil(Container __0) => Begin(null, __0);
        private static bool Direct(Container __0, ItemDrop.ItemData __1, ref string __2, ref bool __result)
        {
            var p = Player.m_localPlayer;
            if (!PathOfValheiman.Active || !p || p.NoCostCheat() || price() == 0 || !worn(__1) || (bool)auto.GetValue(null)) return true;
            // This is the nested call made from Begin's callback, so the original runs and pays
            // through the active receipt.
            if (active != null && !active.Used && active.Anvil == __0 && active.Target == __1) return true;
            __result = false; __2 = shortage(price());
            // The shortage result set above stays when another repair is running, no anvil is
            // given, or the item is neither carried nor on the anvil.
            if (active != null || !__0 || !(p.GetInventory().ContainsItem(__1) || onAnvil(__0) == __1)) return false;
            float before = __1.m_durability;
            Begin(null, __0, __1);
            // Direct reads the result at once, so it is true only when the chest grant and repair
            // finished inside the Begin call.
            __result = __1.m_durability > before;
            if (__result) __2 = null;
            return false;
        }
        private static bool Begin(InventoryGui gui, Container at, ItemDrop.ItemData direct = null,
            Func<bool> selectedValid = null, Action<bool> completed = null)
        {
            var p = Player.m_localPlayer;
            if (!PathOfValheiman.Active || !p || p.NoCostCheat() || price() == 0 || (bool)auto.GetValue(null))
            {
                completed?.Invoke(false);
                return true;
            }
            if (active != null)
            {
                if (completed != null)
                {
                    completed(false);
                    return false;
                }
                // A nested original call gets through only once, and only for the same player and
                // anvil as the receipt; any other call during a repair is skipped.
                if (!active.Enter || active.Anvil != at || active.Player != p) return false;
                active.Enter = false; return true;
            }
            // Without an open anvil or a visible table, the original repair runs unchanged.
            if (direct == null && (at ? !PovRunes.Open(at) : !gui || !PovRunes.AtTable(p))) return true;
            ItemDrop.ItemData target = direct ?? (at ? atAnvil(at) : First(gui, p));
            if (target == null || !worn(target))
            {
                completed?.Invoke(false);
                return true;
            }
            // A pending acquisition or busy chest authority blocks the repair instead of letting
            // the original charge in its own way.
            if (pending != null || ChestAuthority.IsBusy)
            {
                completed?.Invoke(false);
                return false;
            }
            var station = p.GetCurrentCraftingStation();
            int cost = price();
            var plan = Plan(p, at, cost, out _);
            if (plan == null) { completed?.Invoke(false); p.Message(MessageHud.MessageType.Center, shortage(cost)); return false; }
            // The chosen sources are captured so the callback can refuse if the recomputed plan
            // would take dust from different stacks.
            var choices = plan.CaptureChoices();
            var chests = plan.Debits.Where(d => d.Chest).Select(d => d.Chest).Distinct().ToList();
            // The anvil container is locked together with the paying chests.
            if (at && !chests.Contains(at)) chests.Add(at);
            var ticket = pending = new object();
            float before = target.m_durability;
            bool inCall = true, repairedHere = false;
            // Acquire may call back at once or later; inCall tells the two apart, and the method
            // returns false either way because the repair happens inside the callback.
            try { ChestAuthority.Acquire(p, chests, granted =>
            {
                try
                {
                    if (pending != ticket) return; pending = null;
                    // A plain Direct call has already returned its result when a later grant
                    // arrives, so only a synchronous grant can repair for it.
                    if (direct != null && selectedValid == null && !inCall) return;
                    // Every condition is checked again at grant time, since the player, price,
                    // durability, chests, selection or target may have changed while waiting.
                    if (!granted || !p || p != Player.m_localPlayer || p.IsDead() || p.IsTeleporting() ||
                        (direct == null && !InventoryGui.IsVisible()) || cost != price() ||
                        p.NoCostCheat() || target.m_durability != before || chests.Any(c => !ChestAuthority.Ready(c)) ||
                        (selectedValid != null && !selectedValid.Invoke()) ||
                        (direct != null ? !p.GetInventory().ContainsItem(target) && onAnvil(at) != target
                            : at ? !PovRunes.Open(at) || atAnvil(at) != target
                            : (!gui || !station || p.GetCurrentCraftingStation() != station ||
                                !station.CheckUsable(p, false) || First(gui, p) != target))) return;
                    var now = PovRepair.Plan(p, at, cost, out _);
                    if (now == null || !now.MatchesChoices(choices)) return;
                    var snapshots = MaterialSources.Snapshots(now.Debits.Select(d => d.Inventory), p);
                    var receipt = new Receipt { Player = p, Anvil = at, Amount = cost, Target = target, Enter = direct == null };
                    // persist is passed by reference to CommitPayment.
                    bool persist = false;
                    try
                    {
                        CraftExecution.CommitPayment(now, ref persist);
                        foreach (var chest in now.Debits.Where(d => d.Chest).Select(d => d.Chest).Distinct())
                            ChestAuthority.Persist(chest);
                        // The receipt is set just before the original repair is invoked, so the
                        // re-entrant prefixes and Pay see it.
                        active = receipt;
                        if (direct != null)
                        {
                            repairedHere = true;
                            repairItem.Invoke(null, new object[] { at, direct, null });
                        }
                        else if (at) anvilRepair.Invoke(null, new object[] { at });
                        else stationRepair.Invoke(gui, null);
                    }
                    finally
                    {
                        active = null;
                        // When durability did not rise, the payment is undone by restoring the
                        // inventory snapshots and saving the chests again.
                        if (target.m_durability <= before)
                        {
                            InventorySnapshot.RestoreAll(snapshots);
                            foreach (var chest in now.Debits.Where(d => d.Chest).Select(d => d.Chest).Distinct())
                                ChestAuthority.Persist(chest);
                        }
                    }
                }
                catch (Exception e) when (completed != null)
                {
                    Plugin.Log.LogWarning("Selected runic repair interrupted. " + e.GetBaseException().Message);
                }
                finally { completed?.Invoke(target.m_durability > before && repairedHere); }
            }, null, false, plan.Debits.Select(d => d.Inventory), at); }
            catch { if (pending == ticket) pending = null; throw; }
            finally { inCall = false; }
            return false;
        }
        /// <summary>
        /// Clears the pending ticket and active receipt, so any callback still waiting finds a
        /// different ticket and does nothing.
        /// </summary>
        internal static void Reset() { pending = null; active = null; }
    }
}
