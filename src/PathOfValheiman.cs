/*
 * Connects CraftFrom to the PoV plugin when that plugin is loaded. Install first binds PoV methods
 * and stat checks by name and confirms that each PoV Harmony hook it relies on is installed
 * exactly once. It then patches those hooks with guard prefixes that make them step aside for
 * recipes and pieces CraftFrom owns, and reroutes the recipe button's DoCrafting call through
 * Begin. Any failure during that sequence removes every patch made so far and leaves Active false.
 * The other members either pass through to the bound PoV delegates or return neutral defaults when
 * inactive, and Uninstall clears the shared state.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Linq.Expressions;
using UnityEngine;

namespace CraftFrom;

internal static class PathOfValheiman
{
    internal const string Guid = "treextr.pathofvalheiman";

    private static Assembly assembly;
    private static Harmony patches;
    // Methods that gained a guard depend on an explicit refresh.
    private static readonly HashSet<MethodBase> Guarded = [];
    private static readonly MethodInfo DoCraft = AccessTools.DeclaredMethod(typeof(InventoryGui), nameof(InventoryGui.DoCrafting));
    /// <summary>
    /// Begin calls the game's DoCrafting through this delegate once CraftExecution lets the craft
    /// go ahead.
    /// </summary>
    private static readonly Action<InventoryGui, Player> NativeCraft = (Action<InventoryGui, Player>)DoCraft.CreateDelegate(typeof(Action<InventoryGui, Player>));

    /// <summary>
    /// Mirror the PoV cost hooks: the prefix reports a flag through the out parameter, and the
    /// finalizer takes it back with the costs.
    /// </summary>
    private delegate void StartCost(Player player, out bool saved);
    private delegate void EndCost(Player player, Piece.Requirement[] costs, int quality, int multiplier, bool saved);

    private static Func<Recipe, bool> recipeRights;
    private static Func<bool> generalChests, equipmentChests, supplyChests, buildingChests;
    /// <summary>
    /// Unscaled time before which RefreshRights skips work; together with lastRights and
    /// lastReduction it detects changes in rights.
    /// </summary>
    private static float nextRightsCheck;
    private static float lastReduction;
    private static int lastRights;
    private static Func<bool> salvaging, doublePot;
    private static Func<Recipe, ItemDrop.ItemData, bool> pairs;
    private static Func<ItemDrop.ItemData, bool> locked;
    private static Func<Player, Piece, bool> packed;
    private static Func<Piece, bool> pieceRights;
    private static Func<Player, float> reduction;
    private static Func<Piece.Requirement[], float, Piece.Requirement[]> requirements;
    private static Func<Inventory, bool> spendSingle;
    private static StartCost craftStart, buildStart, placementStart;
    private static EndCost craftEnd, buildEnd, placementEnd;
    private static Action<Player> craftPaid;

    internal static bool Present => assembly != null;
    // PoV may expose valid metadata and methods while shutting itself down
    // before patching.
    internal static bool Active { get; private set; }
    /// <summary>
    /// False only when the PoV plugin is loaded but Install did not finish, so PoV keeps handling
    /// crafting and construction itself.
    /// </summary>
    internal static bool CanManage => assembly == null || Active;

    internal static Type Type(string name)
        => assembly.GetType("PassiveTree." + name, true);

    internal static MethodInfo Method(string type, string name, params Type[] args)
        => AccessTools.DeclaredMethod(Type(type), name, args)
           ?? throw new MissingMethodException(type, name);

    internal static T Bind<T>(string type, string name) where T : Delegate
    {
        // The parameter types come from the delegate's Invoke method, so an out bool in StartCost
        // looks up a bool& parameter and only an exact overload binds.
        Type[] args = [.. typeof(T).GetMethod("Invoke").GetParameters()
                       .Select(p => p.ParameterType)];
        return (T)Method(type, name, args).CreateDelegate(typeof(T));
    }

    internal static void Install()
    {
        // Without the PoV plugin nothing is patched, and the station installs at the end are
        // skipped as well.
        if (!Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo plugin)) return;
        assembly = plugin.Instance.GetType().Assembly;
        patches = new Harmony("zenritor.CraftFrom.PathOfValheiman");

        try
        {
            // Everything needed is resolved before the first graph patch:
            // if any upstream name has changed, CraftFrom keeps PoV intact.
            recipeRights = Bind<Func<Recipe, bool>>(
                "CraftAttributes", nameof(ChestsFor));
            pieceRights = Bind<Func<Piece, bool>>(
                "CraftAttributes", nameof(ChestsFor));
            salvaging = Bind<Func<bool>>(
                "CraftSalvage", "get_Salvaging");
            pairs = Bind<Func<Recipe, ItemDrop.ItemData, bool>>(
                "Loot.ItemAscension", "Pairs");
            packed = Bind<Func<Player, Piece, bool>>(
                "ShipCrate", nameof(Packed));
            locked = Bind<Func<ItemDrop.ItemData, bool>>(
                "ThrownSlots", nameof(Locked));
            doublePot = CookNode("DoublePot");
            generalChests = StatNode("CraftAttributes", "CraftFromChests");
            buildingChests = StatNode("CraftAttributes", "ChestsBuilding");
            equipmentChests = Bind<Func<bool>>(
                "CraftAttributes", "get_EquipmentChests");
            supplyChests = Bind<Func<bool>>(
                "CraftAttributes", "get_SupplyChests");
            reduction = Bind<Func<Player, float>>(
                "BuildingEconomy", "Reduction");
            requirements = Bind<Func<Piece.Requirement[], float, Piece.Requirement[]>>(
                "BuildingEconomy", "Requirements");
            spendSingle = Bind<Func<Inventory, bool>>(
                "Crafting+Inventory_RemoveItem_Crafting", "Prefix");
            craftStart = Bind<StartCost>("Crafting+Player_ConsumeResources", "Prefix");
            craftEnd = Bind<EndCost>("Crafting+Player_ConsumeResources", "Finalizer");
            craftPaid = Bind<Action<Player>>(
                "CraftWorkCrafting+Player_ConsumeResources_Craft", "Postfix");
            buildStart = Bind<StartCost>(
                "CraftAttributes+Player_ConsumeResources_Place", "Prefix");
            buildEnd = Bind<EndCost>(
                "CraftAttributes+Player_ConsumeResources_Place", "Finalizer");
            placementStart = Bind<StartCost>(
                "Effects+Player_ConsumeResources", "Prefix");
            placementEnd = Bind<EndCost>(
                "Effects+Player_ConsumeResources", "Finalizer");

            MethodInfo consume = AccessTools.DeclaredMethod(
                typeof(Player), nameof(Player.ConsumeResources));
            // Each replayed cost hook must be a live PoV patch on ConsumeResources, or replaying
            // it would charge twice or not at all.
            foreach (Delegate hook in new Delegate[]
            {
                craftStart, craftEnd, craftPaid,
                buildStart, buildEnd, placementStart, placementEnd
            })
                RequireLive(consume, hook.Method);

            MethodInfo spendItem = AccessTools.DeclaredMethod(typeof(Inventory),
                nameof(Inventory.RemoveItem),
                [typeof(string), typeof(int), typeof(int), typeof(bool)]);
            RequireLive(spendItem, spendSingle.Method);

            MethodInfo build = AccessTools.DeclaredMethod(typeof(Player), nameof(Player.HaveRequirements),
                [typeof(Piece), typeof(Player.RequirementMode)]);
            Gate(build, "Conveniences+Player_HaveRequirements_Piece", "Prefix", nameof(BuildQuery));
            Gate(build, "BuildingEconomy+Have", "Postfix", nameof(BuildFallback));

            MethodInfo recipe = AccessTools.DeclaredMethod(typeof(Player), nameof(Player.HaveRequirementItems));
            Gate(recipe, "Conveniences+Player_HaveRequirementItems", "Prefix",
                nameof(RecipeQuery));
            Gate(recipe, "Conveniences+Player_HaveRequirementItems_Anvil", "Postfix",
                nameof(RecipeFallback));

            Gate(DoCraft, "Conveniences+InventoryGui_DoCrafting_OneIngredient",
                "Prefix", nameof(AllowTransfer));

            Gate(AccessTools.DeclaredMethod(typeof(Recipe), nameof(Recipe.GetAmount)),
                "Conveniences+Recipe_GetAmount_OneIngredient", "Prefix",
                nameof(RecipeAmount));
            Gate(AccessTools.DeclaredMethod(typeof(InventoryGui), "SetupRequirement"),
                "Conveniences+InventoryGui_SetupRequirement_Chests", "Postfix", nameof(RequirementRow));

            // A Recompose failure also lands in the catch below.
            foreach (MethodBase guarded in Guarded) Recompose(patches, guarded);

            PovRunes.Install();

            // Only the paired crafting state exists inside DoCrafting; this
            // brackets the native handler before PoV's source bridge can
            // charge CraftFrom's exclusive spends.
            patches.Patch(AccessTools.DeclaredMethod(typeof(InventoryGui), "UpdateRecipe"),
                transpiler: new HarmonyMethod(
                    typeof(PathOfValheiman), nameof(DispatchCraft)));
            Active = true;
            Plugin.Log.LogInfo("PathOfValheiman crafting and construction active. Runic ledger support: " + PovRunes.Installed);
        }
        catch (Exception error)
        {
            // Removes the guards and Recompose postfixes already applied, so PoV's own hooks run
            // unguarded.
            patches.UnpatchSelf();
            Plugin.Log.LogWarning("Deferring crafting and construction to PathOfValheiman: " + error.GetBaseException().Message);
        }

        // Station support installs whether or not crafting integration succeeded.
        PovStations.Install();
        PovStations.InstallBatchCook();
    }

    internal static void RequireLive(MethodBase original, MethodInfo hook)
    {
        Patches info = Harmony.GetPatchInfo(original);
        // The hook name selects which patch list to search; any other name, or a method with no
        // patches, leaves an empty list and causes the throw below.
        IEnumerable<Patch> installed = info == null ? [] : hook.Name switch {
            "Prefix" => info.Prefixes,
            "Postfix" => info.Postfixes,
            "Finalizer" => info.Finalizers,
            _ => []
        };
        // Only a patch owned by the PoV Guid with this exact method counts, and exactly one must
        // be present.
        if (installed.Count(p => p.owner == Guid && p.PatchMethod == hook) != 1)
            throw new NotSupportedException(
                $"Expected active PoV hook {hook.DeclaringType.FullName}.{hook.Name}");
    }

    internal static void Recompose(Harmony h, MethodBase caller)
        => h.Patch(caller, prefix: null, postfix: new HarmonyMethod(
            typeof(PathOfValheiman), nameof(RefreshWrapper)));

    /// <summary>
    /// Intentionally empty; it exists only so Recompose has something to add.
    /// </summary>
    private static void RefreshWrapper() { }

    /// <summary>
    /// Guard on PoV's SetupRequirement postfix. Returning true lets that postfix run; returning
    /// false skips it for rows CraftFrom displays itself.
    /// </summary>
    private static bool RequirementRow(Piece.Requirement __1,
                                       Player __2, bool __3)
    {
        if (!Active) return true;
        return __3 ? !CraftingDisplay.SharedPanel
                   : !BuildingDisplay.OwnsRow(__2, __1);
    }

    private static void Gate(MethodBase original, string type,
                             string name, string guard)
    {
        // The guard is attached to PoV's hook method, not to the game method, so a false return
        // skips only that PoV hook.
        MethodInfo hook = AccessTools.DeclaredMethod(Type(type), name);
        RequireLive(original, hook);
        Guarded.Add(original);
        patches.Patch(hook,
            prefix: new HarmonyMethod(typeof(PathOfValheiman), guard));
    }

    // No construction work is bypassed. Its fallback preserves PoV and base
    // results outside CraftFrom.
    private static bool BuildQuery(Player __0, Piece __1,
        Player.RequirementMode __2, ref bool __result)
    {
        // Skipping PoV's prefix and setting its result to true tells Harmony to keep running the
        // original HaveRequirements.
        if (!Active || !BuildingDisplay.UsesShared(__0, __1, __2)) return true;
        __result = true; return false;
    }

    private static bool BuildFallback(
        Player __0, Piece __1, Player.RequirementMode __2)
    {
        return !Active || !BuildingDisplay.UsesShared(__0, __1, __2);
    }

    private static bool RecipeQuery(Player __0,
        Recipe __1, bool __2, ref bool __result)
    {
        // The PoV prefix still runs when the flag argument is set, for a null or destroyed recipe,
        // for players other than the local one, and for recipes CraftFrom does not own.
        if (__2 || !__1 || __0 != Player.m_localPlayer
            || !CraftingDisplay.OwnsRecipe(__1)) return true;
        __result = true; return false;
    }

    private static bool RecipeFallback(
        Player __0, Recipe __1, bool __2)
    {
        return __2 || !__1 || __0 != Player.m_localPlayer
            || !CraftingDisplay.OwnsRecipe(__1);
    }

    /// <summary>
    /// Unlike the other guards this one does not check Active, so it follows CraftingDisplay alone.
    /// </summary>
    private static bool RecipeAmount(Recipe __0, ref bool __result)
    {
        if (!CraftingDisplay.OwnsRecipe(__0)) return true;
        __result = true; return false;
    }

    // A withdrawal or transfer cannot remain open across an atomic craft.
    private static bool AllowTransfer()
        => !Active || !CraftExecution.InCraft;

    /// <summary>
    /// Replaces exactly one call. Begin is static and takes the InventoryGui followed by the
    /// Player, which matches the stack the instance call left, so the operand can be swapped in
    /// place.
    /// </summary>
    private static IEnumerable<CodeInstruction> DispatchCraft(
        IEnumerable<CodeInstruction> instructions)
    {
        int found = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.Calls(DoCraft))
            {
                found++;
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.DeclaredMethod(
                    typeof(PathOfValheiman), nameof(Begin));
            }
            yield return instruction;
        }
        // Harmony enumerates the whole sequence, so this check runs after every instruction has
        // been seen.
        if (found != 1)
            throw new NotSupportedException(
                "Recipe completion call changed.");
    }

    private static void Begin(InventoryGui gui, Player player)
    {
        // When active, CraftExecution.Begin decides whether the native craft runs at all.
        if (!Active || CraftExecution.Begin(gui, player))
            NativeCraft(gui, player);
    }

    internal static Func<bool> CookNode(string name) => StatNode("CraftCook", name);

    /// <summary>
    /// Compiles a call to provider.Has with a fixed Stat value. Enum.Parse throws on an unknown
    /// name, which makes Install fail before patching.
    /// </summary>
    private static Func<bool> StatNode(string provider, string name)
    {
        Type stat = Type("Stat");
        MethodInfo has = Method(provider, "Has", stat);
        ConstantExpression node = Expression.Constant(
            Enum.Parse(stat, name), stat);
        return Expression.Lambda<Func<bool>>(
            Expression.Call(has, node)).Compile();
    }

    internal static void RefreshRights()
    {
        Player player = Player.m_localPlayer;
        if (!Active || !player || Time.unscaledTime < nextRightsCheck) return;
        // The deadline advances even when the menu is closed, so checks occur at most every 0.25
        // s.
        nextRightsCheck = Time.unscaledTime + 0.25f;

        // Reading all rights whenever the menu opens lets revoked nodes
        // retire pending containers.
        if (!InventoryGui.IsVisible() && !player.InPlaceMode()) return;

        // Bits are 1 general, 2 building, 4 equipment, 8 supply and 16 double pot. Without the
        // required-nodes setting all four chest bits are set. For example, general plus supply
        // with double pot gives 1|8|16 = 25.
        int rights = (Plugin.PoVChestNodesRequired
            ? (generalChests() ? 1 : 0) | (buildingChests() ? 2 : 0) |
              (equipmentChests() ? 4 : 0) | (supplyChests() ? 8 : 0) : 15)
            | (doublePot() ? 16 : 0);

        float reduced = reduction(player);
        // Both fields start at zero, so the first visible check with any rights, or with a nonzero
        // reduction, invalidates the catalog.
        if (rights == lastRights && reduced == lastReduction) return;

        lastRights = rights;
        lastReduction = reduced;
        ChestCatalog.Invalidate();
    }

    internal static bool DoublePot(Player player, ItemDrop.ItemData upgrade)
    {
        // Applies only to new crafts, never upgrades, at a station named "$piece_cauldron", and
        // only while the DoublePot stat is held.
        return Active && upgrade == null
            && player.GetCurrentCraftingStation()?.m_name == "$piece_cauldron"
            && doublePot();
    }

    internal static bool NormalCraft(Recipe r, ItemDrop.ItemData item)
    {
        if (!Active) return true;
        // A deferred rune table or an active salvage turns a craft abnormal; an upgrade item also
        // has to pair with the recipe.
        return !PovRunes.DeferredTable(Player.m_localPlayer)
            && !salvaging() && (item == null || pairs(r, item));
    }

    internal static bool Packed(Player p, Piece piece)
        => Active && packed(p, piece);

    internal static bool Locked(ItemDrop.ItemData item)
        => Active && locked(item);

    internal static bool ChestsFor(Recipe recipe)
        => !Active || !Plugin.PoVChestNodesRequired || recipeRights(recipe);

    internal static bool ChestsFor(Piece piece)
        => !Active || !Plugin.PoVChestNodesRequired || pieceRights(piece);

    internal static Piece.Requirement[] BuildCosts(Player player, Piece piece)
        => Active && piece
            ? requirements(piece.m_resources, reduction(player))
            : piece?.m_resources;

    internal static bool SpendSingle(Inventory inventory)
        => !Active || spendSingle(inventory);

    internal static void AfterCraft(Player player, Piece.Requirement[] costs,
                                    int quality, int multiplier)
    {
        if (!Active) return;
        bool saved = false;
        // Replays PoV's ConsumeResources prefix, postfix and finalizer in Harmony order. The
        // finally block passes the finalizer a false saved flag if the prefix throws.
        try { craftStart(player, out saved); craftPaid(player); }
        finally { craftEnd(player, costs, quality, multiplier, saved); }
    }

    internal static void AfterBuild(Player player, Piece.Requirement[] costs,
                                    int quality, int multiplier)
    {
        if (!Active) return;
        // Both prefixes run before either finalizer, and each finalizer receives the flag from its
        // own prefix.
        buildStart(player, out bool attributes);
        placementStart(player, out bool effects);
        buildEnd(player, costs, quality, multiplier, attributes);
        placementEnd(player, costs, quality, multiplier, effects);
    }

    internal static void Uninstall()
    {
        // Clearing Active first routes any call made during unpatching down the inactive paths.
        // Clearing the assembly afterwards makes Present false and CanManage true.
        Active = false;
        patches?.UnpatchSelf();
        PovStations.Uninstall();
        PovRunes.Uninstall();
        Guarded.Clear(); assembly = null;
    }
}
