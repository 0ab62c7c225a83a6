/*
 * Makes the crafting panel's affordability, single-ingredient choice, output amount and
 * requirement rows reflect plans that may draw from nearby chests. PanelScope records in the
 * static panel field which vanilla method is drawing, and the Harmony prefixes consult it through
 * TryPlan and OwnsRecipe, deferring to vanilla outside a scope. Selection mirrors vanilla's
 * private selected recipe and upgrade item, which planning receives only during selected-panel
 * draws. QueueOutput switches briefly to a queue scope for one recipe and restores the previous
 * scope after. While a craft replays, the active plan answers for its own recipe.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using TMPro;

namespace CraftFrom;

internal static class CraftingDisplay {
  /// <summary>
  /// Which vanilla method is currently drawing; None means no managed scope, so most hooks fall
  /// through to vanilla.
  /// </summary>
  enum Panel { None, List, Selected, Queue }
  static Panel panel = Panel.None;
  static Recipe selectedRecipe;
  static ItemDrop.ItemData selectedUpgrade;
  /// <summary>
  /// The upgrade item reaches planning only while the selected panel is drawn; list and queue
  /// scopes pass null.
  /// </summary>
  static ItemDrop.ItemData Excluded => panel == Panel.Selected ? selectedUpgrade : null;
  /// <summary>
  /// Catalog revision seen at the last list draw; -1 makes the first selected-panel draw refresh.
  /// </summary>
  static long listedRevision = -1L;
  /// <summary>
  /// Earliest unscaled time at which another fallback refresh may run.
  /// </summary>
  static float nextRefresh = 0f;

  static bool Free(Player player) =>
    player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost);

  /// <summary>
  /// Returns every display scope to idle and resets RecipePlanner as well.
  /// </summary>
  internal static void Reset() {
    panel = Panel.None;
    selectedRecipe = null;
    selectedUpgrade = null;
    listedRevision = -1L;
    nextRefresh = 0f;
    RecipePlanner.Reset();
  }

  internal static bool SharedPanel => OwnsRecipe(selectedRecipe);

  /// <summary>
  /// True only when PathOfValheiman is active, the queue scope (if any) is for this recipe, and
  /// either the active execution crafts it or a scope is open for a local player who pays costs;
  /// NormalCraft gets the excluded upgrade only for the selected recipe.
  /// </summary>
  internal static bool OwnsRecipe(Recipe recipe) => PathOfValheiman.Active && recipe &&
    (panel != Panel.Queue || selectedRecipe == recipe) &&
    (CraftExecution.Active?.Recipe == recipe ||
     panel != Panel.None && Player.m_localPlayer && !Free(Player.m_localPlayer)) &&
    PathOfValheiman.NormalCraft(recipe, recipe == selectedRecipe ? Excluded : null);

  static bool TryPlan(Player player, Recipe recipe, int quality, int multiplier,
      out CraftPlan plan) {
    // The queue scope answers only for the local player's queued recipe; other queries go to
    // vanilla.
    if (panel == Panel.Queue && (player != Player.m_localPlayer || recipe != selectedRecipe))
      { plan = null; return false; }
    if (!PathOfValheiman.CanManage ||
        !PathOfValheiman.NormalCraft(recipe, recipe == selectedRecipe ? Excluded : null))
      { plan = null; return false; }
    // A vanilla quantity passes a count, not a upgrade item. The executing plan
    // is authoritative then; while idle the tooltip uses its completion upgrade.
    plan = CraftExecution.Active;
    // During a replay with a matching plan, that plan is the answer: affordable and, for
    // single-ingredient recipes, its selected item.
    if (panel != Panel.List && plan != null && ReferenceEquals(plan.Player, player) &&
        ReferenceEquals(plan.Recipe, recipe) && plan.Quality == quality &&
        plan.Multiplier == multiplier)
      return true;
    // Same player and recipe but a different quality or multiplier: reported as unaffordable
    // rather than previewed.
    if (plan != null && plan.Player == player &&
        plan.Recipe == recipe && panel != Panel.List)
      { plan = null; return true; }
    plan = null;
    // Outside a scope, for other players or for no-cost play, vanilla decides.
    if (panel == Panel.None || !player || player != Player.m_localPlayer || Free(player))
      return false;
    // A null preview still returns true, which callers read as unaffordable.
    plan = RecipePlanner.Preview(player, recipe, quality, multiplier,
      recipe == selectedRecipe ? Excluded : null);
    return true;
  }

  /// <summary>
  /// Mirrors PlanOrder's doubling so the panel shows what will be crafted: e.g. amount 4 shows 8
  /// when a doubled preview succeeds, else 4.
  /// </summary>
  static int EffectiveMultiplier(Player player, Recipe recipe,
      ItemDrop.ItemData upgrade, int quality, int amount) =>
    PathOfValheiman.DoublePot(player, upgrade) && amount > 0 &&
    amount <= int.MaxValue / 2 &&
    RecipePlanner.Preview(player, recipe, quality, amount * 2, upgrade) != null
      ? amount * 2 : amount;

  // Shared by the local and side-panel/queue renderers to keep every visible
  // requirement row aligned with its actual source quantity.
  internal static RecipePlanner.RowAvailability[] DisplayRows(Player player,
      Recipe recipe, ItemDrop.ItemData upgrade, int quality, ref int amount) {
    // amount is updated by reference so the caller multiplies per-row requirements by the same
    // effective count.
    amount = EffectiveMultiplier(player, recipe, upgrade, quality, amount);
    return RecipePlanner.Rows(player, recipe, quality, amount, upgrade);
  }

  internal static bool QueueOutput(Player player, Recipe recipe, out int output,
      out bool waiting) {
    // Returns false when no queue preview applies; while a craft is pending or replaying it
    // returns true with waiting set and output 0.
    output = 0; waiting = false;
    // Cheat/no-cost keys never need ingredients.
    if (!MaterialOperations.Usable(player) || !recipe || !recipe.m_item ||
        recipe.m_resources == null || !ZoneSystem.instance ||
        Free(player) || !PathOfValheiman.CanManage ||
        !PathOfValheiman.NormalCraft(recipe, null)) return false;
    if ((waiting = CraftExecution.AwaitingCraft)) return true;
    // The scope is saved and restored in finally, so a queue query made during another panel draw
    // leaves that draw's scope intact.
    var previous = (panel, selectedRecipe, selectedUpgrade);
    try {
      panel = Panel.Queue; selectedRecipe = recipe; selectedUpgrade = null;
      // Display/enqueue must never open a chest's first-open animation/audio.
      using (ChestAuthority.ReadOnlyQuery()) {
        int multiplier = EffectiveMultiplier(player, recipe, null, 1, 1);
        // HaveRequirements goes through the Requirements prefix and so the queue-scoped plan;
        // output then uses the same effective multiplier, e.g. doubled.
        if (player.HaveRequirements(recipe, false, 1, multiplier))
          output = recipe.GetAmount(1, out _, out _, multiplier);
      }
      return true;
    } finally { (panel, selectedRecipe, selectedUpgrade) = previous; }
  }

  // Ordinary button/tooltip crafting. A displayed upgrade keeps ownership of
  // its own recipe panel with its exact completion item.
  [HarmonyPatch]
  static class PanelScope {
    /// <summary>
    /// One prefix and finalizer pair covers all three methods.
    /// </summary>
    static IEnumerable<System.Reflection.MethodBase> TargetMethods() {
      yield return AccessTools.DeclaredMethod(
        typeof(InventoryGui), nameof(InventoryGui.UpdateRecipeList));
      yield return AccessTools.DeclaredMethod(
        typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe));
      yield return AccessTools.DeclaredMethod(
        typeof(InventoryGui), nameof(InventoryGui.OnCraftPressed));
    }

    static void Prefix(InventoryGui __instance,
        System.Reflection.MethodBase __originalMethod, out Panel __state) {
      // The previous scope is kept in __state and put back by the finalizer even if vanilla
      // throws, so nested draws unwind correctly.
      __state = panel; bool list = __originalMethod.Name == nameof(InventoryGui.UpdateRecipeList);
      panel = list ? Panel.List : Panel.Selected;
      // The craft press only needs the Selected scope; no chest scan is made for it.
      if (__originalMethod.Name == nameof(InventoryGui.OnCraftPressed) ||
          !Player.m_localPlayer) return;
      // Refreshes the nearby-chest catalog for the local player; the returned chests are
      // discarded.
      using (ChestAuthority.ReadOnlyQuery()) ChestCatalog.Nearby(Player.m_localPlayer);
      if (list) { listedRevision = ChestCatalog.Revision; return; }
      // Scanning chests shows/hides vanilla rows, so revisit only that static
      // condition. Rate-limit even that fallback against repaint loops.
      if (listedRevision != ChestCatalog.Revision && Time.unscaledTime >= nextRefresh) {
        // Unscaled time keeps this limit independent of the game's time scale.
        nextRefresh = Time.unscaledTime + 0.25f;
        // listedRevision is not changed here; it is updated only when a list draw runs.
        RefreshPanel(__instance, false);
      }
    }

    static void Finalizer(Panel __state) => panel = __state;
  }

  /// <summary>
  /// Open delegate over the instance method, called as RefreshPanel(gui, false).
  /// </summary>
  static readonly Action<InventoryGui, bool> RefreshPanel =
    (Action<InventoryGui, bool>)AccessTools.DeclaredMethod(
      typeof(InventoryGui), nameof(InventoryGui.UpdateCraftingPanel))
    .CreateDelegate(typeof(Action<InventoryGui, bool>));

  // Track the vanilla display selection: an upgrade/quality changes which item
  // may be consumed, and the private selection structure is not public.
  [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetRecipe))]
  static class Selection {
    static readonly System.Reflection.FieldInfo SelectedField =
      AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
    static readonly System.Reflection.MethodInfo ItemGetter =
      AccessTools.PropertyGetter(SelectedField.FieldType, "ItemData");
    static readonly System.Reflection.MethodInfo RecipeGetter =
      AccessTools.PropertyGetter(SelectedField.FieldType, "Recipe");
    /// <summary>
    /// Reads the private selected entry's Recipe and ItemData through reflection after every
    /// SetRecipe, since that entry's type is not public.
    /// </summary>
    static void Postfix(InventoryGui __instance) {
      object selected = SelectedField.GetValue(__instance);
      selectedRecipe = (Recipe)RecipeGetter.Invoke(selected, null);
      selectedUpgrade = (ItemDrop.ItemData)ItemGetter.Invoke(selected, null);
    }
  }

  // One pure decision answers affordability for vanilla status, sorting and
  // execute.
  [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirementItems))]
  static class Requirements {
    static bool Prefix(Player __instance, Recipe piece, bool discover,
        int qualityLevel, int amount, ref bool __result) {
      // Discovery queries and anything TryPlan declines run vanilla; otherwise affordability is
      // simply whether a plan exists.
      if (discover || !TryPlan(__instance, piece, qualityLevel, amount, out var plan))
        return true;
      __result = plan != null;
      return false;
    }
  }

  // Candidate standard upgrades stay selectable from different containers.
  [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.AddRecipeToList))]
  static class UpgradeListEntry {
    static void Prefix(Player player, Recipe recipe, ItemDrop.ItemData item,
        ref bool canCraft) {
      // Only upgrade entries vanilla already marks craftable are rechecked, previewing the next
      // quality at a count of one.
      if (!PathOfValheiman.CanManage || !PathOfValheiman.NormalCraft(recipe, item) ||
          panel != Panel.List || item == null || !canCraft || Free(player)) return;
      canCraft = RecipePlanner.Preview(player, recipe, item.m_quality + 1, 1, item) != null;
    }
  }

  // Single-ingredient displayed quality and per-item amount must describe the
  // actual source, including the displayed queue.
  [HarmonyPatch(typeof(Player), nameof(Player.GetFirstRequiredItem))]
  static class SelectedIngredient {
    static bool Prefix(Player __instance, Inventory inventory, Recipe recipe,
        int qualityLevel, ref int amount, ref int extraAmount, int craftMultiplier,
        ref ItemDrop.ItemData __result) {
      // Only single-ingredient recipes queried against the player's own inventory are redirected.
      if (!recipe.m_requireOnlyOneIngredient ||
          !ReferenceEquals(inventory, __instance.GetInventory()) ||
          !TryPlan(__instance, recipe, qualityLevel, craftMultiplier, out var plan))
        return true;
      // With no plan the result is null with zero amounts, so the recipe reads as unaffordable.
      __result = plan?.Selected; amount = plan?.SelectedAmount ?? 0;
      extraAmount = plan?.ExtraAmount ?? 0; return false;
    }
  }

  [HarmonyPatch(typeof(Recipe), nameof(Recipe.GetAmount))]
  static class OutputQuantity {
    static bool Prefix(Recipe __instance, int quality, ref int need,
        ref ItemDrop.ItemData singleReqItem, int craftMultiplier, ref int __result) {
      var player = Player.m_localPlayer;
      // Reads outside a managed panel and the active execution keep their
      // vanilla behavior.
      if (!PathOfValheiman.CanManage || (panel == Panel.Queue &&
          selectedRecipe != __instance) ||
          (PathOfValheiman.Active && !OwnsRecipe(__instance)) ||
          !__instance.m_requireOnlyOneIngredient ||
          !player || (panel == Panel.None && CraftExecution.Active == null)) return true;
      // Goes through GetFirstRequiredItem, so the SelectedIngredient prefix supplies the planned
      // item and amounts.
      singleReqItem = player.GetFirstRequiredItem(player.GetInventory(), __instance,
        quality, out need, out int singleAmount, craftMultiplier);
      // No selectable ingredient means no output.
      if (singleReqItem == null) { __result = 0; return false; }

      // Each quality above 1 adds m_amount times the multiplier, rounded up: amount 2, multiplier
      // 0.5, item quality 3 gives ceil(2*2*0.5) = 2, so the result is (2 + 2 + singleAmount) *
      // craftMultiplier.
      int qualityExtra = Mathf.CeilToInt((singleReqItem.m_quality - 1) *
        __instance.m_amount * __instance.m_qualityResultAmountMultiplier);
      __result = (__instance.m_amount + qualityExtra + singleAmount) * craftMultiplier;
      return false;
    }
  }

  [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirementList))]
  static class RequirementRows {
    // Cache each row's amount label instead of resolving it through
    // GetComponent per row.
    static readonly ConditionalWeakTable<Transform, TMP_Text> AmountTexts = new();
    /// <summary>
    /// Resolved once per row transform; cached entries go away with their transforms.
    /// </summary>
    static readonly ConditionalWeakTable<Transform, TMP_Text>.CreateValueCallback FindText =
      root => root.Find("res_amount").GetComponent<TMP_Text>();
    static void Postfix(InventoryGui __instance, List<Piece.Requirement> ___m_reqList,
        Player player, bool allowedQuality, int quality, int amount) {
      if (!PathOfValheiman.CanManage ||
          !PathOfValheiman.NormalCraft(selectedRecipe, Excluded) || !allowedQuality ||
          !selectedRecipe ||
          player != Player.m_localPlayer || Free(player)) return;
      var rows = __instance.m_recipeRequirementList;
      if (rows.Length == 0 || ___m_reqList.Count == 0) return;
      var requirements = selectedRecipe.m_resources;
      // amount comes back as the effective multiplier, so each required amount below matches the
      // availability rows.
      var availability = CraftingDisplay.DisplayRows(player, selectedRecipe, Excluded,
        quality, ref amount);
      // With more than four entries the list is paged by fixedTime: 6 entries over 4 rows make
      // (6+4-1)/4 = 2 pages, so at fixedTime 5 the page starts at entry 1*4 = 4.
      int firstShown = ___m_reqList.Count <= 4 ? 0 :
        (int)Time.fixedTime % ((___m_reqList.Count + rows.Length - 1) / rows.Length) * rows.Length;
      // Keep vanilla's compacted range, but its every-4-second alternating
      // visual entry must not change the absolute canonical recipe row.
      for (int index = 0, resource = 0; index < ___m_reqList.Count &&
          index < firstShown + rows.Length; index++) {
        var entry = ___m_reqList[index];
        while (resource < requirements.Length && requirements[resource] != entry) resource++;
        // An entry not found among the remaining resources ends the loop.
        if (resource >= requirements.Length) break;
        var source = availability[resource++];
        // Entries on earlier pages still advance resource before being skipped.
        if (index < firstShown) continue;
        var amountText = AmountTexts.GetValue(rows[index - firstShown].transform, FindText);
        // The per-craft amount at this quality times the effective multiplier.
        int required = entry.GetAmount(quality) * amount;
        amountText.SetText("{0}/{1}", source.Available, required);
        // Gray marks an alternative the single-ingredient plan did not pick; short rows flash red
        // while sin(time*10) is positive, white otherwise.
        if (source.UnselectedAlternative)
          amountText.color = Color.gray;
        else amountText.color = source.Available < required && Mathf.Sin(Time.time * 10f) > 0f
          ? Color.red : Color.white;
      }
    }
  }
}
