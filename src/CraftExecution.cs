/*
 * Routes a local player's crafting through a plan that may draw materials from nearby chests. The
 * DoCrafting prefix plans the order and asks ChestAuthority to claim the debited chests. Its
 * callback revalidates the GUI and player, replans, and Run re-invokes DoCrafting with the plan
 * held in static fields. The transpiler sends vanilla's three payment calls to PaySingle,
 * PayRecipe and ItemCheated, which pay from the plan's debits once and set paid. If the replay
 * ends unpaid, Run restores inventory snapshots, and the static state is cleared in every case.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;

namespace CraftFrom;

// Planning and chest claiming run before the vanilla method. The prefix then
// either replays it with the finite plan or follows its unchanged
// missing-material path. Once replay reaches selected-item consumption, any
// later mismatch fails fast instead of replaying after visible mutation.
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
static class CraftExecution {
  /// <summary>
  /// Cached handle so Run can re-enter the patched method through reflection; that call passes
  /// through Prefix again, where enterOriginal lets vanilla run.
  /// </summary>
  static readonly System.Reflection.MethodInfo DoCraft =
    AccessTools.DeclaredMethod(typeof(InventoryGui), nameof(InventoryGui.DoCrafting));
  /// <summary>
  /// Field refs into InventoryGui's private craft selection; the chest callback rereads them to
  /// detect that the selection changed while chests were being claimed.
  /// </summary>
  static readonly AccessTools.FieldRef<InventoryGui, Recipe> RecipeField =
    AccessTools.FieldRefAccess<InventoryGui, Recipe>("m_craftRecipe");
  static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> Upgrade =
    AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");
  static readonly AccessTools.FieldRef<InventoryGui, bool> Multi =
    AccessTools.FieldRefAccess<InventoryGui, bool>("m_multiCrafting");
  static readonly AccessTools.FieldRef<InventoryGui, int> Variant =
    AccessTools.FieldRefAccess<InventoryGui, int>("m_craftVariant");
  /// <summary>
  /// Identity token of the chest request in flight. Each Begin makes a fresh object, so a stale
  /// callback sees pending != its ticket and does nothing after Cancel.
  /// </summary>
  static object pending;
  /// <summary>
  /// Plan being replayed inside Run; it is non-null only while the re-entered DoCrafting call runs.
  /// </summary>
  static CraftPlan executing;
  /// <summary>
  /// enterOriginal is a one-shot pass that lets the next Prefix call run vanilla; paid records that
  /// the plan's materials were committed.
  /// </summary>
  static bool enterOriginal, paid;

  internal static bool InCraft => executing != null;
  internal static bool AwaitingCraft => pending != null || InCraft;
  /// <summary>
  /// Once paid, Active returns null, so ItemCheated and the display stop treating the spent plan as
  /// current, while InCraft stays true until Run's finally.
  /// </summary>
  internal static CraftPlan Active => paid ? null : executing;

  // A new button press or the panel closing invalidates an in-flight chest
  // handshake before Do Crafting can be entered later.
  internal static void Cancel() {
    pending = null;
    ChestAuthority.Cancel();
  }

  static bool Prefix(InventoryGui __instance, Player player) {
    // A replay must still reach Begin to consume enterOriginal, which is why an active
    // PathOfValheiman only bypasses when nothing is executing.
    if (!PathOfValheiman.CanManage || (PathOfValheiman.Active && executing == null))
      return true;
    return Begin(__instance, player);
  }

  internal static bool Begin(InventoryGui gui, Player player) {
    // Re-entry from Run: the first call consumes enterOriginal and runs vanilla; any nested call
    // during the same replay sees false and is skipped.
    if (executing != null) {
      bool original = enterOriginal;
      enterOriginal = false;
      return original;
    }
    // Non-local players, no selected recipe, or the no-cost cheat or global key leave vanilla
    // untouched.
    if (!player || player != Player.m_localPlayer ||
        !RecipeField.Invoke(gui) || Free(player))
      return true;
    // A chest request is already outstanding, so this press is swallowed rather than starting a
    // second one.
    if (pending != null)
      return false;

    var recipe = RecipeField.Invoke(gui);
    var upgrade = Upgrade.Invoke(gui);
    if (!PathOfValheiman.NormalCraft(recipe, upgrade)) return true;
    // Upgrading targets the next quality, e.g. an item at quality 2 crafts quality 3; new crafts
    // use quality 1.
    int quality = upgrade == null ? 1 : upgrade.m_quality + 1;
    int count = Multiplier(gui);
    int variant = Variant.Invoke(gui);
    var station = player.GetCurrentCraftingStation();
    var nearby = ChestCatalog.Nearby(player, station).ToArray();
    var plan = PlanOrder(player, recipe, quality, count, nearby, upgrade);
    if (plan == null) { Missing(player); return false; }

    // Only chests the plan actually debits are claimed; player-inventory debits have no chest and
    // drop out. Filtering nearby keeps the catalog's order.
    var claim = new HashSet<Container>(plan.Debits.Where(d => d.Chest).Select(d => d.Chest));
    var chests = nearby.Where(claim.Contains).ToArray();
    // Captured now so a replan that picks different sources after the claim can be rejected.
    var choices = plan.CaptureChoices();
    var ticket = new object();
    pending = ticket;
    try {
      // The callback may run later, so everything it relies on is rechecked: the player may have
      // moved, changed selection, died or closed the panel meanwhile.
      ChestAuthority.Acquire(player, chests, granted => {
      if (pending != ticket) return;
      pending = null;
      // Drift in the GUI or player state drops the request silently, with no message.
      if (!gui || !player || player != Player.m_localPlayer ||
          !InventoryGui.IsVisible() || player.IsDead() ||
          player.IsTeleporting() ||
          station != player.GetCurrentCraftingStation() ||
          RecipeField.Invoke(gui) != recipe || Upgrade.Invoke(gui) != upgrade ||
          Multiplier(gui) != count || Variant.Invoke(gui) != variant ||
          (upgrade != null && (upgrade.m_quality + 1 != quality ||
            !player.GetInventory().ContainsItem(upgrade))) ||
          Free(player)) return;
      // A denied claim, a chest that is no longer ready, or an unusable station reports missing
      // requirements.
      if (!granted || chests.Any(c => !ChestAuthority.Ready(c)) ||
          (station && !station.CheckUsable(player, false))) {
        Missing(player); return;
      }
      // Chest contents may have changed while waiting, so the plan is rebuilt from only the
      // claimed chests and must keep the same multiplier and choices.
      var current = PlanOrder(player, recipe, quality, count, chests, upgrade);
      if (!PathOfValheiman.NormalCraft(recipe, upgrade) || current == null ||
          current.Multiplier != plan.Multiplier ||
          !current.MatchesChoices(choices)) { Missing(player); return; }
      Run(gui, player, current, upgrade);
    }, null, false, plan.Debits.Select(d => d.Inventory));
    } catch {
      // If Acquire throws synchronously, the ticket is released so later presses are not blocked
      // by pending.
      if (pending == ticket) pending = null;
      throw;
    }
    // Vanilla is skipped here; any craft happens later in the callback via Run.
    return false;
  }

  static CraftPlan PlanOrder(Player p, Recipe recipe, int quality, int count,
    Container[] chests, ItemDrop.ItemData upgrade) {
    // When DoublePot applies, twice the count is tried first, falling back to the plain count;
    // e.g. count 3 tries 6, then 3. The int.MaxValue / 2 bound keeps count * 2 from overflowing.
    if (PathOfValheiman.DoublePot(p, upgrade) &&
        count > 0 && count <= int.MaxValue / 2) {
      var doubled = RecipePlanner.Plan(p, recipe, quality, count * 2,
        chests, upgrade);
      if (doubled != null) return doubled;
    }
    return RecipePlanner.Plan(p, recipe, quality, count, chests, upgrade);
  }

  static int Multiplier(InventoryGui gui) {
    // Without multi-crafting the amount field is ignored and one batch is made.
    if (!Multi.Invoke(gui)) return 1;
    return gui.m_multiCraftAmount;
  }

  static bool Free(Player p) => p.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost);
  static void Missing(Player player) => player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");

  static void Run(InventoryGui gui, Player player, CraftPlan plan,
    ItemDrop.ItemData upgrade) {
    // Taken before the replay so an unpaid failure can roll back every debited inventory and the
    // player's.
    var snapshots = MaterialSources.Snapshots(plan.Debits.Select(d => d.Inventory), player);
    // Remembered so an upgrade item that ends up unequipped can be re-equipped after a rollback.
    bool putBack = upgrade != null && player.IsItemEquiped(upgrade);
    paid = false;
    executing = plan;
    // Set last so the Prefix triggered by the Invoke below lets vanilla run once.
    enterOriginal = true;
    try {
      DoCraft.Invoke(gui, new object[] { player });
    } catch (Exception e) {
      // The exception is logged, not rethrown; reflection wraps it, hence GetBaseException. No
      // missing message is shown once materials were committed.
      Plugin.Log.LogError($"Craft failed (materials committed: {paid}). {e.GetBaseException()}");
      if (!paid) Missing(player);
    } finally {
      try {
        // Rollback happens only when nothing was committed; after payment, inventory changes are
        // kept.
        if (!paid) {
          InventorySnapshot.RestoreAll(snapshots);
          if (putBack && !player.IsItemEquiped(upgrade))
            player.EquipItem(upgrade, triggerEquipEffects: false);
        }
      } finally { executing = null; enterOriginal = false; paid = false; }
    }
  }

  /// <summary>
  /// Rewrites DoCrafting so each of three payment calls goes to a static replacement whose first
  /// parameter takes the former receiver; Call replaces Callvirt because the targets are static.
  /// </summary>
  internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
    var remove = AccessTools.DeclaredMethod(typeof(Inventory), nameof(Inventory.RemoveItem),
      new[] { typeof(string), typeof(int), typeof(int), typeof(bool) });
    var consume = AccessTools.DeclaredMethod(typeof(Player), nameof(Player.ConsumeResources));
    var cheated = AccessTools.DeclaredMethod(typeof(Inventory), nameof(Inventory.ItemCheated),
      new[] { typeof(Piece.Requirement[]), typeof(int), typeof(bool) });
    var replacements = new Dictionary<System.Reflection.MethodInfo, System.Reflection.MethodInfo> {
      [remove] = AccessTools.DeclaredMethod(typeof(CraftExecution), nameof(PaySingle)),
      [consume] = AccessTools.DeclaredMethod(typeof(CraftExecution), nameof(PayRecipe)),
      [cheated] = AccessTools.DeclaredMethod(typeof(CraftExecution), nameof(ItemCheated))
    };
    var found = new HashSet<System.Reflection.MethodInfo>();
    foreach (var code in instructions) {
      if (code.operand is System.Reflection.MethodInfo called &&
          replacements.TryGetValue(called, out var replacement)) {
        // Each target must appear exactly once; a repeat or an absent call throws, failing the
        // patch instead of replaying with an unknown payment layout.
        if (!found.Add(called))
          throw new InvalidOperationException($"Ambiguous vanilla crafting call: {called}");
        code.opcode = OpCodes.Call;
        code.operand = replacement;
      }
      yield return code;
    }
    if (found.Count != replacements.Count)
      throw new InvalidOperationException("Vanilla crafting payment calls changed.");
  }

  /// <summary>
  /// Adds a cheated flag from any planned debit, so chest-sourced items count; after payment Active
  /// is null and only vanilla's answer applies.
  /// </summary>
  static bool ItemCheated(Inventory inventory, Piece.Requirement[] costs,
    int quality, bool worldLevel) => inventory.ItemCheated(costs, quality, worldLevel) ||
    (Active?.Debits.Any(d => d.Item.m_cheated) ?? false);

  static void PaySingle(Inventory inventory, string name, int count,
    int quality, bool worldLevel) {
    if (executing == null) { inventory.RemoveItem(name, count, quality, worldLevel); return; }
    // The selected single ingredient must match the plan by name, quality and amount, or the
    // replay aborts before anything is spent.
    if (executing.Selected?.m_shared.m_name != name ||
        executing.Selected.m_quality != quality ||
        executing.SelectedAmount != count)
      throw new InvalidOperationException("Selected crafting ingredient changed.");
    // When SpendSingle accepts this inventory, the whole plan is paid here through Pay.
    if (PathOfValheiman.SpendSingle(inventory)) { Pay(); return; }
    // Otherwise this call removes nothing and sets paid only if every debit is still in its
    // inventory with a stack of at least its amount.
    if (!paid && executing.Debits.All(d => MaterialSources.Ready(d.Inventory, d.Chest) &&
        d.Inventory.ContainsItem(d.Item) && d.Item.m_stack >= d.Amount))
      { paid = true; return; }
    // Reached when already paid or when any debit has gone, aborting the replay.
    throw new InvalidOperationException("Saved ingredient changed before crafting.");
  }

  static void PayRecipe(Player player, Piece.Requirement[] requirements,
    int quality, int itemQuality, int multiplier) {
    if (executing == null) {
      player.ConsumeResources(requirements, quality, itemQuality, multiplier);
      return;
    }
    // The resource array is compared by reference, with quality and multiplier, so the call must
    // be for exactly the planned craft.
    if (requirements != executing.Recipe.m_resources ||
        quality != executing.Quality || multiplier != executing.Multiplier)
      throw new InvalidOperationException("The recipe or quantity changed during crafting.");
    Pay();
    PathOfValheiman.AfterCraft(player, requirements, quality, multiplier);
  }

  static void Pay() {
    // Each distinct debited chest must still exist and be ready; null chests mark player-inventory
    // debits and are skipped.
    foreach (var chest in executing.Debits.Select(d => d.Chest).Where(c => c is not null).Distinct())
      if (!chest || !ChestAuthority.Ready(chest))
        throw new InvalidOperationException("Chest ownership or access changed during crafting.");
    CommitPayment(executing, ref paid);
  }

  // Paid before vanilla item creation. Any later failure is fatal; the
  // committed flag makes accidental duplicate payment impossible.
  internal static void CommitPayment(CraftPlan plan, ref bool committed) {
    if (committed) throw new InvalidOperationException("Craft payment was invoked twice.");
    // Checks and removals run debit by debit inside one Any; if a later debit fails, committed
    // stays false, so in Run the snapshots are restored. Chest debits also need a positive
    // ChestCatalog.Range.
    if (plan.Debits.Any(d => (d.Chest && !(ChestCatalog.Range > 0f)) || d.Amount <= 0 ||
        d.Item.m_stack < d.Amount || !d.Inventory.ContainsItem(d.Item) ||
        !MaterialSources.Remove(d.Inventory, d.Item, d.Amount)))
      throw new InvalidOperationException("The reserved ingredient is no longer available.");
    committed = true;
  }
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
static class CloseCraftingPatch {
  static void Prefix() => CraftExecution.Cancel();
}

/// <summary>
/// Cancel runs before vanilla handles the press, so the new press starts without the old ticket.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnCraftPressed))]
static class NewCraftPatch {
  static void Prefix() => CraftExecution.Cancel();
}
