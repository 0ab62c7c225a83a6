/*
 * Lets a player's insertions into smelters, cooking stations, fireplaces, fermenters, shield
 * generators and turrets draw items from nearby chests as well as from the player's own inventory.
 * Harmony prefixes on each station's entry points call Start, which plans the debits, waits for
 * chest authority through a callback, replans and then feeds items one at a time through RunOne.
 * RunOne invokes the station's own add method by reflection while the static active record is set.
 * Transpilers have rewritten that method's inventory calls into Pay, PayOne, PayFuel and HaveFuel,
 * which debit the planned source and mark the insertion paid. RunOne then checks the station's
 * synced state for the expected change and rolls back station, runtime and inventories if it is
 * missing. Available confirms for each station type, with a one-second cache, that these hooks and
 * rewritten calls are installed exactly once.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace CraftFrom
{
  [HarmonyPatch]
  internal static class ProductionExecution
  {
    /// <summary>
    /// Reflected station methods. PaymentCalls, RunOne and the transpilers compare against these
    /// fields by reference, so each payment target must be one of these exact instances.
    /// </summary>
    internal static readonly MethodInfo Cook = AccessTools.DeclaredMethod(typeof(CookingStation), "CookItem");
    internal static readonly MethodInfo Ore = AccessTools.DeclaredMethod(typeof(Smelter), "OnAddOre");
    internal static readonly MethodInfo SmelterFuel = AccessTools.DeclaredMethod(typeof(Smelter), "OnAddFuel");
    internal static readonly MethodInfo CookingFuel = AccessTools.DeclaredMethod(typeof(CookingStation), "OnAddFuelSwitch");
    internal static readonly MethodInfo FireplaceUse = AccessTools.DeclaredMethod(typeof(Fireplace), nameof(Fireplace.UseItem));
    internal static readonly MethodInfo FermenterAdd = AccessTools.DeclaredMethod(typeof(Fermenter), "AddItem");
    internal static readonly MethodInfo ShieldFuel = AccessTools.DeclaredMethod(typeof(ShieldGenerator), "OnAddFuel");
    internal static readonly MethodInfo TurretUse = AccessTools.DeclaredMethod(typeof(Turret), nameof(Turret.UseItem));
    /// <summary>
    /// Reads Fireplace's private last-use time so that FireplaceInteractPrefix can apply the
    /// hold-repeat interval itself.
    /// </summary>
    static readonly AccessTools.FieldRef<Fireplace, float> FireplaceLastUse = AccessTools.FieldRefAccess<Fireplace, float>("m_lastUseTime");
    /// <summary>
    /// Station types whose failure has already been logged. An entry is removed on the next
    /// success, so a later failure logs again.
    /// </summary>
    static readonly HashSet<Type> warned = new HashSet<Type>();
    /// <summary>
    /// Result of Available for each station runtime type, valid until expiry (unscaled time plus
    /// one second). All stations of one type share the cached verdict.
    /// </summary>
    static readonly Dictionary<Type, (float expiry, bool ready)> contracts = new Dictionary<Type, (float, bool)>();
    /// <summary>
    /// Maps a payment target to the PatchGraph fingerprint it had when its IL last passed
    /// verification. An unchanged fingerprint lets PaymentBoundary skip reading the IL again.
    /// </summary>
    static readonly Dictionary<MethodInfo, string> verifiedPayments = new Dictionary<MethodInfo, string>();
    /// <summary>
    /// Each pair is a native Inventory call and the static wrapper that replaces it. This one
    /// covers RemoveItem(ItemData, int), used by ore, fireplace and turret insertion.
    /// </summary>
    static readonly (MethodInfo native, MethodInfo wrapper)[] RemoveStack = new[] { InventoryCall(nameof(Inventory.RemoveItem), nameof(Pay), typeof(ItemDrop.ItemData), typeof(int)) };
    static readonly (MethodInfo native, MethodInfo wrapper)[] RemoveOne = new[] { InventoryCall(nameof(Inventory.RemoveOneItem), nameof(PayOne), typeof(ItemDrop.ItemData)) };
    /// <summary>
    /// One shared tuple, so RemoveFuel and CheckAndRemoveFuel resolve to the same methods. Shield
    /// fuel only needs the removal.
    /// </summary>
    static readonly (MethodInfo, MethodInfo) FuelDebit = InventoryCall(nameof(Inventory.RemoveItem), nameof(PayFuel), typeof(string), typeof(int), typeof(int), typeof(bool));
    static readonly (MethodInfo, MethodInfo)[] RemoveFuel = new[] { FuelDebit };
    /// <summary>
    /// Cooking and smelter fuel methods both test HaveItem(string, bool) and remove by name. Both
    /// calls must be rewritten exactly once, otherwise the fuel check would read the player's real
    /// inventory.
    /// </summary>
    static readonly (MethodInfo native, MethodInfo wrapper)[] CheckAndRemoveFuel = new[]
    {
      InventoryCall(nameof(Inventory.HaveItem), nameof(HaveFuel), typeof(string), typeof(bool)),
      FuelDebit
    };

    /// <summary>
    /// Clearing pending makes any outstanding Acquire callback return early, because its ticket no
    /// longer matches. It does not touch an insertion already running in RunOne.
    /// </summary>
    internal static void Cancel()
    {
      pending = null;
      CookingCollection.Cancel();
    }

    /// <summary>
    /// True while a chest-authority request is outstanding, while an insertion is inside RunOne, or
    /// while cooking collection is busy.
    /// </summary>
    internal static bool IsBusy => pending != null || active != null || CookingCollection.IsBusy;
    static object pending;

    internal static bool FillAllRequested() => ProductionInput.FillAllRequested();

    /// <summary>
    /// A destroyed station, an unsupported station or patches that are not ready give false without
    /// touching the cache. Passing recheck skips the cache and re-verifies the hooks.
    /// </summary>
    internal static bool Available(Component station, bool recheck = false)
    {
      if (!station || !ProductionPlanner.Supported(station) || !Plugin.PatchesReady) return false;
      var type = station.GetType();
      if (!recheck && contracts.TryGetValue(type, out var cached) && cached.expiry > Time.unscaledTime) return cached.ready;
      try
      {
        // Each branch requires this plugin's prefixes on the entry points it intercepts and its
        // transpiler on each method whose IL pays for items. Any missing or duplicated hook throws
        // and disables the type.
        if (station is Smelter)
        {
          OwnHook(Ore, nameof(OrePrefix), true);
          OwnHook(SmelterFuel, nameof(SmelterFuelPrefix), true);
          PaymentBoundary(Ore, nameof(OrePayment));
          PaymentBoundary(SmelterFuel, nameof(SmelterFuelPayment));
        }
        else if (station is Fireplace)
        {
          OwnHook(AccessTools.DeclaredMethod(typeof(Fireplace), nameof(Fireplace.Interact)), nameof(FireplaceInteractPrefix), true);
          OwnHook(FireplaceUse, nameof(FireplaceUsePrefix), true);
          PaymentBoundary(FireplaceUse, nameof(FireplacePayment));
        }
        else if (station is Fermenter)
        {
          OwnHook(AccessTools.DeclaredMethod(typeof(Fermenter), nameof(Fermenter.Interact)), nameof(FermenterInteractPrefix), true);
          OwnHook(AccessTools.DeclaredMethod(typeof(Fermenter), nameof(Fermenter.UseItem)), nameof(FermenterUsePrefix), true);
          PaymentBoundary(FermenterAdd, nameof(FermenterPayment));
        }
        else if (station is ShieldGenerator)
        {
          OwnHook(ShieldFuel, nameof(ShieldFuelPrefix), true);
          PaymentBoundary(ShieldFuel, nameof(ShieldPayment));
        }
        else if (station is Turret)
        {
          OwnHook(TurretUse, nameof(TurretUsePrefix), true);
          PaymentBoundary(TurretUse, nameof(TurretPayment));
        }
        else
        {
          // When the plugin with this ID is loaded, cooking stations also need its planned-add and
          // experience adapter (see FineDiningContract). Otherwise the type is disabled instead of
          // running alongside that plugin's patches.
          if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("zenritor.FineDining") && !FineDiningContract())
            throw new NotSupportedException("FineDining's required planned-add/experience adapter is unavailable");
          OwnHook(CookingFuel, nameof(CookingFuelPrefix), true);
          OwnHook(AccessTools.DeclaredMethod(typeof(CookingStation), "OnUseItem"), nameof(CookingUsePrefix), true);
          OwnHook(AccessTools.DeclaredMethod(typeof(CookingStation), "OnInteract"), nameof(CookingInteractPrefix), true);
          OwnHook(AccessTools.DeclaredMethod(typeof(CookingStation), "RPC_AddItem"), nameof(CookingAddProof), true);
          OwnHook(AccessTools.DeclaredMethod(typeof(CookingStation), "RPC_RemoveDoneItem"), nameof(CookingRemoveProof), true);
          PaymentBoundary(Cook, nameof(CookingPayment));
          PaymentBoundary(CookingFuel, nameof(CookingFuelPayment));
        }
        // On success, forget any earlier warning so that a later failure is reported again.
        warned.Remove(type);
        contracts[type] = (Time.unscaledTime + 1f, true);
        return true;
      }
      catch (Exception ex)
      {
        // Logs once per type until that type succeeds again. The false verdict is still cached for
        // one second.
        if (warned.Add(type))
          Plugin.Log.LogWarning($"Shared production disabled for {type.Name}: {ex.GetBaseException().Message}. Inventory interaction remains available.");
        contracts[type] = (Time.unscaledTime + 1f, false);
        return false;
      }
    }

    /// <summary>
    /// Finds the named patch method on this class and requires exactly one prefix (or transpiler)
    /// on the target that is owned by Plugin.Id and uses that method. A null target, zero matches
    /// or duplicates all throw. The patch info is returned so PaymentBoundary can fingerprint it.
    /// </summary>
    static HarmonyLib.Patches OwnHook(MethodInfo target, string name, bool prefix)
    {
      var method = AccessTools.DeclaredMethod(typeof(ProductionExecution), name);
      var info = target == null ? null : Harmony.GetPatchInfo(target);
      var own = prefix ? info?.Prefixes : info?.Transpilers;
      if (method == null || own == null || own.Count(p => p.owner == Plugin.Id && p.PatchMethod == method) != 1)
        throw new NotSupportedException("Required CraftFrom production hook is missing: " + name);
      return info;
    }

    /// <summary>
    /// Either element is null when its method is not found. PaymentBoundary rejects null pairs
    /// before any IL is trusted.
    /// </summary>
    static (MethodInfo native, MethodInfo wrapper) InventoryCall(string native, string wrapper, params Type[] parameters)
      => (AccessTools.DeclaredMethod(typeof(Inventory), native, parameters), AccessTools.DeclaredMethod(typeof(ProductionExecution), wrapper));

    /// <summary>
    /// Lists the rewrites each payment target's IL must contain. Replace and PaymentBoundary both
    /// use it, so adding a target means adding a branch here, or it throws.
    /// </summary>
    static (MethodInfo native, MethodInfo wrapper)[] PaymentCalls(MethodInfo target)
    {
      if (target == Ore || target == FireplaceUse || target == TurretUse) return RemoveStack;
      if (target == Cook || target == FermenterAdd) return RemoveOne;
      if (target == CookingFuel || target == SmelterFuel) return CheckAndRemoveFuel;
      if (target == ShieldFuel) return RemoveFuel;
      throw new NotSupportedException("Unknown production payment target: " + target);
    }

    /// <summary>
    /// Fingerprint of every patch of every owner on a method: owner, index, priority, module
    /// version, metadata token and ordering constraints. A patch added, removed or reordered by any
    /// plugin changes the string and forces PaymentBoundary to re-verify.
    /// </summary>
    internal static string PatchGraph(HarmonyLib.Patches patches)
      => string.Join(";", patches.Prefixes.Concat(patches.Postfixes).Concat(patches.Transpilers).Concat(patches.Finalizers).Concat(patches.ILManipulators)
        .Select(p => $"{p.owner}:{p.index}:{p.priority}:{p.PatchMethod.Module.ModuleVersionId}:{p.PatchMethod.MetadataToken}:{string.Join(",", p.before ?? Array.Empty<string>())}:{string.Join(",", p.after ?? Array.Empty<string>())}"));

    /// <summary>
    /// Requires this plugin's transpiler, then reads the final IL after all transpilers. Each
    /// wrapper must be called exactly once and its native call not at all. For example, the cooking
    /// fuel method must call HaveFuel once and PayFuel once, with no HaveItem(string, bool) left.
    /// The graph is cached only after every pair passes.
    /// </summary>
    static void PaymentBoundary(MethodInfo target, string name)
    {
      var patches = OwnHook(target, name, false);
      var graph = PatchGraph(patches);
      if (verifiedPayments.TryGetValue(target, out var verified) && verified == graph) return;
      var instructions = PatchProcessor.GetCurrentInstructions(target);
      var replacements = PaymentCalls(target);
      for (var replacement = 0; replacement < replacements.Length; replacement++)
      {
        var call = replacements[replacement];
        if (call.native == null || call.wrapper == null ||
          instructions.Count(i => i.Calls(call.wrapper)) != 1 || instructions.Any(i => i.Calls(call.native)))
          throw new NotSupportedException("The active CraftFrom production payment boundary changed: " + target.Name + "/" + call.wrapper?.Name);
      }
      verifiedPayments[target] = graph;
    }

    /// <summary>
    /// The plugin must report that it handles cooking experience, and it must have its planned-add
    /// transpiler, slot-plan prefix and experience transpiler in place. FineDiningExperience runs
    /// first because it sets the assembly that HasFineDiningPatch compares against.
    /// </summary>
    static bool FineDiningContract()
    {
      if (!FineDiningExperience()) return false;
      return HasFineDiningPatch("CookItem", "CookingStationPlannedAddPatch", "Transpiler", true, typeof(IEnumerable<CodeInstruction>), typeof(IEnumerable<CodeInstruction>))
        && HasFineDiningPatch("RPC_AddItem", "CookingStationSlotPlanPatch", "Prefix", false, typeof(void), typeof(CookingStation), typeof(long), typeof(string))
        && HasFineDiningPatch("OnInteract", "CookingStationPlannedExperiencePatch", "Transpiler", true, typeof(IEnumerable<CodeInstruction>), typeof(IEnumerable<CodeInstruction>));
    }

    /// <summary>
    /// Matches on owner ID, method name, declaring type name in that plugin's namespace, the cached
    /// assembly, static and non-generic form, return type and exact parameter types in order. A
    /// same-named patch from another assembly does not count.
    /// </summary>
    internal static bool HasFineDiningPatch(string target, string type, string method, bool transpiler, Type result, params Type[] arguments)
    {
      var info = Harmony.GetPatchInfo(AccessTools.DeclaredMethod(typeof(CookingStation), target));
      var patches = transpiler ? info?.Transpilers : info?.Prefixes;
      return patches != null && patches.Any(p => p.owner == "zenritor.FineDining" && p.PatchMethod.Name == method &&
        p.PatchMethod.DeclaringType?.FullName == "FineDining." + type && p.PatchMethod.DeclaringType.Assembly == fineDiningAssembly &&
        p.PatchMethod.IsStatic && !p.PatchMethod.IsGenericMethod && p.PatchMethod.ReturnType == result &&
        p.PatchMethod.GetParameters().Select(parameter => parameter.ParameterType).SequenceEqual(arguments));
    }

    /// <summary>
    /// Cached from the plugin instance's assembly. Both are rebuilt whenever that assembly differs
    /// from the cached one.
    /// </summary>
    static Assembly fineDiningAssembly;
    static Func<bool> fineDiningExperience;

    /// <summary>
    /// Returns false when the plugin is absent or has no instance. The delegate is built only from
    /// a public static, non-generic, parameterless bool getter, and it is invoked on every call, so
    /// the answer is live rather than cached.
    /// </summary>
    static bool FineDiningExperience()
    {
      if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("zenritor.FineDining", out var info) ||
        !(info.Instance?.GetType().Assembly is Assembly current)) return false;
      if (current != fineDiningAssembly)
      {
        fineDiningAssembly = current;
        var property = current.GetType("FineDining.ProductionIntegration")?.GetProperty("HandlesCookingExperience",
          BindingFlags.Public | BindingFlags.Static);
        var getter = property?.GetGetMethod();
        fineDiningExperience = getter != null && getter.IsStatic && !getter.IsGenericMethod &&
          getter.ReturnType == typeof(bool) && getter.GetParameters().Length == 0
            ? (Func<bool>)getter.CreateDelegate(typeof(Func<bool>))
            : null;
      }
      return fineDiningExperience?.Invoke() == true;
    }

    /// <summary>
    /// State of one insertion, shared between RunOne, the payment wrappers and TurretStat. Pay sets
    /// Paid at most once. The Stat fields collect the turret ammo stat, which is raised only after
    /// acceptance.
    /// </summary>
    sealed class ActiveInsertion { internal Component Station; internal Player Player; internal ProductionDebit Debit; internal bool Paid; internal bool Fuel; internal bool Automatic; internal Game StatGame; internal float StatAmount; internal bool StatRequested, StatCheated; }
    /// <summary>
    /// Non-null only while RunOne is invoking a station method. It is reset in RunOne's inner
    /// finally.
    /// </summary>
    static ActiveInsertion active;
    /// <summary>
    /// Set by RunOne when the reflected method carries one of this class's Start prefixes (fuel,
    /// smelter ore, turret), so that prefix re-enters Start. Start lets exactly that one re-entry
    /// through and clears the flag.
    /// </summary>
    static bool entering;

    /// <summary>
    /// One snapshot per debit (inventory, chest, item, amount, input object name), in plan order.
    /// </summary>
    internal static SourceChoice[] CaptureChoice(IReadOnlyList<ProductionDebit> plan)
      => plan.Select(d => SourceChoice.Capture(d.Inventory, d.Chest, d.Item, d.Amount, d.Input.gameObject.name)).ToArray();
    /// <summary>
    /// Order-sensitive comparison. The replanned list must match item by item, so any change in
    /// source or amount fails.
    /// </summary>
    internal static bool SameChoice(IReadOnlyList<SourceChoice> before, IReadOnlyList<ProductionDebit> after)
    {
      if (before.Count != after.Count) return false;
      for (var i = 0; i < before.Count; i++)
      {
        var d = after[i];
        if (!before[i].Matches(SourceChoice.Capture(d.Inventory, d.Chest, d.Item, d.Amount, d.Input.gameObject.name))) return false;
      }
      return true;
    }

    /// <summary>
    /// True only while RunOne is inserting into this exact component.
    /// </summary>
    internal static bool Inserting(Component c) => active != null && active.Station == c;
    /// <summary>
    /// Also requires the fermenter to be alive by Unity's object truthiness.
    /// </summary>
    internal static bool Queuing(Fermenter f) => active?.Station == f && f;

    /// <summary>
    /// The return value is Harmony's run-original flag. True hands the call to the game's own
    /// method. False skips it and leaves result as set here. For example, a call from a non-local
    /// player returns true and is untouched.
    /// </summary>
    static bool Start(Component station, Humanoid user, ItemDrop.ItemData selected, bool fuel, bool automatic, ref bool result)
    {
      // During an insertion, only the expected re-entry from RunOne's reflected call may run the
      // original method. Any other call is blocked, and entering is cleared either way.
      if (active != null)
      {
        var expected = entering && station == active.Station && user == active.Player;
        entering = false;
        return expected;
      }
      if (!(user is Player player) || player != Player.m_localPlayer) return true;
      if (CookingCollection.IsBusy) { result = false; return false; }
      if (ChestAuthority.RequiresProof(station)) { result = false; Message(player, "$msg_missingrequirement"); return false; }
      // Unsupported or unverified stations, or chests that cannot be queried, fall back to the
      // game's own behaviour.
      if (!ProductionPlanner.Supports(station, fuel) || !Available(station, true)) return true;
      if (!ChestAuthority.CanQuery(station)) return true;
      // From here on the original method is always skipped. Every outcome is handled or reported
      // here.
      result = false;
      // Only one authority request can be outstanding. A second attempt, or one made by a dead or
      // teleporting player, is swallowed without a message.
      if (pending != null || player.IsDead() || player.IsTeleporting()) return false;
      if (!fuel && station is CookingStation cooking && cooking.m_requireFire && !ProductionPlanner.FireLit(cooking))
      { Message(player, "$msg_needfire"); return false; }
      var fill = FillAllRequested();
      var autoBatch = PovStations.BatchCook(station, fuel);
      var limit = ProductionPlanner.Limit(station, fuel, fill || autoBatch);
      // A limit of 0 means no room. Cooking stations get a cooking-specific message, and
      // everything else gets "full".
      if (limit == 0) { Message(player, station is CookingStation && !fuel ? "$msg_nocookroom" : "$msg_itsfull"); return false; }
      var nearby = ChestCatalog.Nearby(player, station).ToArray();
      var plan = ProductionPlanner.PlanStation(player, station, fuel, nearby, limit, selected, autoBatch);
      if (plan.Count == 0) { Message(player, selected == null ? "$msg_noprocessableitems" : "$msg_wontwork"); return false; }
      // Only chests that the plan actually debits are locked, kept in the order returned by
      // ChestCatalog.Nearby.
      var debited = new HashSet<Container>(plan.Where(d => d.Chest).Select(d => d.Chest));
      var chests = nearby.Where(debited.Contains).ToArray();
      var choice = CaptureChoice(plan);
      // For fermenters, the content and start time are recorded so that a batch started by someone
      // else during the wait aborts the insertion silently.
      var batchState = station is Fermenter ? ProductionFacilities.View(station).GetZDO() : null;
      var previousContent = batchState?.GetInt(ZDOVars.s_content, 0) ?? 0;
      var previousStart = batchState?.GetLong(ZDOVars.s_startTime, 0L) ?? 0L;
      // A fresh identity token. The callback proceeds only if pending still holds this ticket, so
      // Cancel invalidates it.
      var ticket = new object();
      pending = ticket;
      try
      {
        ChestAuthority.Acquire(player, chests, granted =>
        {
          if (pending != ticket) return;
          pending = null;
          // Time has passed since planning, so player, station, hooks and every chest's authority
          // are checked again before anything is debited.
          if (!granted || !station || !player || player != Player.m_localPlayer || player.IsDead() || player.IsTeleporting() ||
            !Available(station, true) || !ChestAuthority.Ready(station) || chests.Any(c => !c || !ChestAuthority.Ready(c)))
          { if (player) Message(player, "$msg_missingrequirement"); return; }
          if (automatic && station is Fermenter fermenter) ProductionFacilities.RefreshFermenterCover(fermenter);
          if (batchState != null && (batchState.GetInt(ZDOVars.s_content, 0) != previousContent ||
            (previousContent != 0 && batchState.GetLong(ZDOVars.s_startTime, 0L) != previousStart))) return;
          if (!ContextValid(station, automatic)) return;
          // Replans against the locked chests only. The result must match the original choice
          // exactly and must fit the current capacity. For example, a plan of 3 units with
          // capacity now 2 is refused.
          var replacement = ProductionPlanner.PlanStation(player, station, fuel, chests, limit, selected, autoBatch);
          if (!SameChoice(choice, replacement) ||
            ProductionPlanner.Capacity(station, fuel) < replacement.Sum(d => d.Amount) ||
            (automatic && !fuel && station is CookingStation doneStation && ProductionPlanner.HaveDone(doneStation)))
          { Message(player, "$msg_missingrequirement"); return; }
          var inserted = 0;
          // Items go in one at a time. The first refusal stops the loop, and items already
          // accepted stay in the station.
          foreach (var debit in replacement)
            for (var i = 0; i < debit.Amount; i++)
            {
              // After the first item in auto-batch mode, the loop stops when the station no longer
              // wants a batch. Fill-all with no selected item keeps going regardless, and so does
              // fill-all while the debit is the selected item.
              if (inserted > 0 && autoBatch && (!fill || (selected != null && debit.Item != selected)) &&
                !PovStations.BatchCook(station, fuel)) return;
              if (!RunOne(station, player, debit, fuel, automatic)) return;
              inserted++;
            }
        }, station, false, plan.Select(d => d.Inventory));
      }
      catch (Exception ex)
      {
        // Pending is released and authority cancelled only if the request is still this call's, so
        // a newer state is not disturbed.
        if (pending == ticket) { pending = null; ChestAuthority.Cancel(); }
        Plugin.Log.LogWarning("Could not start production: " + ex.GetBaseException().Message);
      }
      return false;
    }

    /// <summary>
    /// Every precondition is re-checked just before paying, because earlier insertions in the same
    /// loop change capacity and stock.
    /// </summary>
    static bool RunOne(Component station, Player player, ProductionDebit debit, bool fuel, bool automatic)
    {
      if (!ChestAuthority.Ready(station) || !MaterialSources.Ready(debit.Inventory, debit.Chest) ||
        ProductionPlanner.Capacity(station, fuel) < 1 || !ProductionPlanner.Eligible(debit.Item) ||
        !debit.Inventory.ContainsItem(debit.Item) || !ProductionPlanner.Accepts(station, fuel, debit.Item, automatic) ||
        !ContextValid(station, automatic)) return false;
      var view = ProductionFacilities.View(station);
      // Snapshots taken before the call let a refused insertion undo inventory, synced station
      // state and runtime fields.
      var sources = MaterialSources.Snapshots(new[] { debit.Inventory }, player);
      var before = new StationSnapshot(view.GetZDO());
      var restoreRuntime = ProductionFacilities.CaptureRuntime(station);
      var fuelBefore = ProductionFacilities.Fuel(station);
      // Baseline used to verify acceptance. It holds the smelter queue count, the cooking
      // station's free slot index or the turret ammo count, and -1 otherwise. For example, a
      // smelter with 2 queued must end with 3, and key "item2" must hold the ore's prefab name.
      var queueBefore = fuel ? -1 : station is Smelter ? view.GetZDO().GetInt(ZDOVars.s_queued, 0) :
        station is CookingStation cooking ? ProductionPlanner.FreeSlot(cooking) : station is Turret ? view.GetZDO().GetInt(ZDOVars.s_ammo, 0) : -1;
      var insertion = new ActiveInsertion { Station = station, Player = player, Debit = debit, Fuel = fuel, Automatic = automatic };
      active = insertion;
      entering = fuel || station is Smelter || station is Turret;
      // In the fermenter's second mode the item is queued through PovStations instead of calling
      // AddItem.
      var waitBefore = station is Fermenter waitingFermenter && PovStations.Second(waitingFermenter, !automatic);
      var accepted = false;
      try
      {
        var method = station is Fermenter ? FermenterAdd :
          station is ShieldGenerator ? ShieldFuel : station is Turret ? TurretUse :
          station is Fireplace ? FireplaceUse :
          fuel ? (station is Smelter ? SmelterFuel : CookingFuel) : (station is Smelter ? Ore : Cook);
        // The cook, fireplace, fermenter and turret methods take (user, item). The fuel and ore
        // methods take a leading switch argument, which is passed as null.
        var args = method == Cook || method == FireplaceUse || method == FermenterAdd || method == TurretUse
          ? new object[] { player, debit.Item } : new object[] { null, player, debit.Item };
        if (waitBefore) PovStations.Queue((Fermenter)station, player, debit.Item);
        else method.Invoke(station, args);
      }
      catch (Exception ex) { Plugin.Log.LogWarning("Production insertion interrupted: " + ex.GetBaseException().Message); }
      finally
      {
        try
        {
          var fuelAfter = ProductionPlanner.FuelAfterOne(station, fuelBefore);
          // Acceptance needs both payment through the wrappers and the expected state change: fuel
          // rose by one unit's worth, the fermenter holds this item's hash with a start time,
          // turret ammo rose by one of this type, or the queue or slot holds this prefab.
          accepted = insertion.Paid && (fuel ? fuelAfter > fuelBefore && ProductionFacilities.Fuel(station) == fuelAfter :
            waitBefore ? PovStations.Queued(view.GetZDO(), player, debit.Item) :
            station is Fermenter ? view.GetZDO().GetInt(ZDOVars.s_content, 0) ==
              debit.Item.m_dropPrefab.name.GetStableHashCode() &&
              view.GetZDO().GetLong(ZDOVars.s_startTime, 0L) > 0L &&
              view.GetZDO().GetBool(ZDOVars.s_cheatedQueued, false) == debit.Item.m_cheated :
            station is Turret ? view.GetZDO().GetInt(ZDOVars.s_ammo, 0) == queueBefore + 1 &&
              view.GetZDO().GetString(ZDOVars.s_ammoType, "") == debit.Item.m_dropPrefab.name :
            station is Smelter ? view.GetZDO().GetInt(ZDOVars.s_queued, 0) == queueBefore + 1 &&
              view.GetZDO().GetString("item" + queueBefore, "") == debit.Item.m_dropPrefab.name :
            view.GetZDO().GetString("slot" + queueBefore, "") == debit.Item.m_dropPrefab.name);
          if (accepted && waitBefore) PovStations.TagQueue(view.GetZDO(), debit.Item);
          // The nested finally blocks make each restore step run even if an earlier one throws:
          // station state, then runtime, then inventories.
          if (!accepted) { try { before.Restore(); } finally { try { restoreRuntime(); } finally { InventorySnapshot.RestoreAll(sources); } } }
        }
        finally
        {
          // Cleared even when a restore throws, so no stray payment or re-entry can match a
          // finished insertion.
          active = null;
          entering = false;
        }
      }
      // The turret stat collected during payment is raised only once the ammo is confirmed in the
      // turret. A failure there is logged and does not undo the insertion.
      if (accepted && insertion.StatRequested && insertion.StatGame)
      {
        try { insertion.StatGame.IncrementPlayerStat(PlayerStatType.TurretAmmoAdded, insertion.StatAmount, insertion.StatCheated); }
        catch (Exception ex) { Plugin.Log.LogWarning($"Accepted turret ammunition stat callback failed: {ex.GetBaseException().Message}"); }
      }
      // Automatic cooking skips the station's own interaction path, so skill is raised here by
      // 0.4, unless the plugin checked by FineDiningExperience handles cooking experience.
      if (accepted && automatic && !fuel && station is CookingStation directCook &&
        directCook.m_skill != Skills.SkillType.None && !FineDiningExperience())
        player.RaiseSkill(directCook.m_skill, 0.4f);
      if (!accepted) Message(player, "$msg_missingrequirement");
      return accepted;
    }

    static void Message(Player player, string message) => player.Message(MessageHud.MessageType.Center, message);

    /// <summary>
    /// Only automatic fermenter insertions are checked. They pass in the second mode, or when the
    /// fermenter has a roof and is not exposed.
    /// </summary>
    static bool ContextValid(Component station, bool automatic)
      => !automatic || !(station is Fermenter fermenter) || PovStations.Second(fermenter, false) ||
        (ProductionFacilities.FermenterHasRoof(fermenter) && !ProductionFacilities.FermenterExposed(fermenter));

    // For turret ammo the stat is raised once, after the insertion is accepted, not at payment.
    static void TurretStat(Game game, PlayerStatType stat, float amount, bool cheated)
    {
      // During a turret insertion the stat is only recorded. Amounts add up and the cheated flags
      // are OR-ed. Outside one it is forwarded unchanged.
      if (active?.Station is Turret && stat == PlayerStatType.TurretAmmoAdded)
      {
        active.StatRequested = true; active.StatGame = game; active.StatAmount += amount; active.StatCheated |= cheated;
      }
      else game.IncrementPlayerStat(stat, amount, cheated);
    }

    /// <summary>
    /// Outside an insertion this behaves as the native removal. Inside one, the inventory argument
    /// is ignored and exactly one unit of the planned item is taken from the planned source. Any
    /// mismatch or later change throws. RunOne then sees Paid still false and restores the
    /// snapshots.
    /// </summary>
    static bool Pay(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
      if (active == null) return inventory.RemoveItem(item, amount);
      var d = active.Debit;
      if (active.Paid || amount != 1 || item != d.Item || !ChestAuthority.Ready(active.Station) || !MaterialSources.Ready(d.Inventory, d.Chest) ||
        !d.Inventory.ContainsItem(item) || item.m_stack < 1) throw new InvalidOperationException("Production payment changed before commit.");
      if (!MaterialSources.Remove(d.Inventory, item, 1)) throw new InvalidOperationException("Production ingredient disappeared.");
      // Chest-backed debits are persisted immediately, so the chest's stored contents match before
      // the station continues.
      if (d.Chest) MaterialSources.Persist(d.Inventory, d.Chest);
      if (!ChestAuthority.Ready(active.Station) || !MaterialSources.Ready(d.Inventory, d.Chest) ||
        ProductionPlanner.Capacity(active.Station, active.Fuel) < 1 ||
        !ProductionPlanner.Accepts(active.Station, active.Fuel, item, active.Automatic) ||
        !ContextValid(active.Station, active.Automatic))
        throw new InvalidOperationException("Production authority or capacity changed during payment notification.");
      // A second payment in the same insertion throws because Paid is checked first. This keeps
      // each RunOne to one unit.
      active.Paid = true;
      return true;
    }
    static bool PayOne(Inventory inventory, ItemDrop.ItemData item) => active != null ? Pay(inventory, item, 1) : inventory.RemoveOneItem(item);
    /// <summary>
    /// The fuel name must match the planned item. The amount goes on to Pay, which rejects anything
    /// other than 1.
    /// </summary>
    static void PayFuel(Inventory inventory, string name, int amount, int quality, bool worldLevel)
    {
      if (active == null) { inventory.RemoveItem(name, amount, quality, worldLevel); return; }
      if (name != active.Debit.Item.m_shared.m_name) throw new InvalidOperationException("Unexpected production fuel.");
      Pay(inventory, active.Debit.Item, amount);
    }
    /// <summary>
    /// During an insertion, answers from the planned debit's inventory rather than the one the
    /// station passed. This keeps the fuel check consistent with where PayFuel will take from.
    /// </summary>
    static bool HaveFuel(Inventory inventory, string name, bool worldLevel)
      => active != null
        ? name == active.Debit.Item.m_shared.m_name && ProductionPlanner.Eligible(active.Debit.Item) && active.Debit.Inventory.ContainsItem(active.Debit.Item)
        : inventory.HaveItem(name, worldLevel);

    /// <summary>
    /// Each prefix runs first among prefixes. A null item means the player interacted without
    /// choosing one, which is treated as automatic.
    /// </summary>
    [HarmonyPatch(typeof(Smelter), "OnAddOre"), HarmonyPrefix, HarmonyPriority(Priority.First)]
    static bool OrePrefix(Smelter __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
      => Start(__instance, user, item, false, item == null, ref __result);
    [HarmonyPatch(typeof(Smelter), "OnAddFuel"), HarmonyPrefix, HarmonyPriority(Priority.First)]
    static bool SmelterFuelPrefix(Smelter __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
      => Start(__instance, user, item, true, item == null, ref __result);
    [HarmonyPatch(typeof(CookingStation), "OnAddFuelSwitch"), HarmonyPrefix, HarmonyPriority(Priority.First)]
    static bool CookingFuelPrefix(CookingStation __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
      => Start(__instance, user, item, true, item == null, ref __result);
    [HarmonyPatch(typeof(CookingStation), "OnUseItem"), HarmonyPrefix, HarmonyPriority(Priority.First)]
    static bool CookingUsePrefix(CookingStation __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
    {
      // While cooking collection blocks this station, the insertion is refused before any
      // planning.
      if (CookingCollection.BlocksInsertion(__instance)) { __result = false; return false; }
      return Start(__instance, user, item, false, false, ref __result);
    }
    [HarmonyPatch(typeof(CookingStation), "OnInteract"), HarmonyPrefix, HarmonyPriority(Priority.First)]
    static bool CookingInteractPrefix(CookingStation __instance, Humanoid user, ref bool __result)
    {
      // Collection may take over the interaction. When it does, its handled flag decides whether
      // the original runs.
      if (CookingCollection.Route(__instance, user, ref __result, out var handled)) return handled;
      if (user == Player.m_localPlayer && ChestAuthority.RequiresProof(__instance)) { __result = false; Message(Player.m_localPlayer, "$msg_missingrequirement"); return false; }
      // If done items are waiting, the game's own interaction runs to collect them. Otherwise this
      // starts an automatic insertion.
      return ProductionPlanner.HaveDone(__instance) || Start(__instance, user, null, false, true, ref __result);
    }
    [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Interact)), HarmonyPrefix, HarmonyPriority(Priority.First)]
    static bool FireplaceInteractPrefix(Fireplace __instance, Humanoid user, bool hold, bool alt, ref bool __result)
    {
      if (user != Player.m_localPlayer || !ProductionPlanner.Supports(__instance, true)) return true;
      if (ChestAuthority.RequiresProof(__instance)) { __result = false; return false; }
      if (!Available(__instance, true) || !ChestAuthority.CanQuery(__instance)) return true;
      var fill = FillAllRequested();
      // Held interactions are swallowed when fill-all is requested, when there is no repeat
      // interval, or when the interval has not elapsed. For example, with a 0.2 s interval and a
      // last use 0.1 s ago, the call is swallowed.
      if (hold && (fill || __instance.m_holdRepeatInterval <= 0f || Time.time - FireplaceLastUse(__instance) < __instance.m_holdRepeatInterval)) { __result = false; return false; }
      var zdo = __instance.GetComponent<ZNetView>().GetZDO();
      // A lit fireplace that can be turned off keeps the game's toggle on a plain press.
      if (__instance.m_canTurnOff && !hold && !alt && !fill && zdo.GetFloat(ZDOVars.s_fuel, 0f) > 0f) return true;
      return Start(__instance, user, null, true, true, ref __result);
    }
    /// <summary>
    /// Only fuel matching the fireplace's fuel item is routed through Start. Other items reach the
    /// game's own method.
    /// </summary>
    [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.UseItem)), HarmonyPrefix, HarmonyPriority(Priority.First)]
    static bool FireplaceUsePrefix(Fireplace __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
    { if (!ProductionPlanner.Supports(__instance, true) || !ProductionPlanner.Matches(item, __instance.m_fuelItem)) return true; return Start(__instance, user, item, true, false, ref __result); }

    [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.Interact)), HarmonyPrefix, HarmonyPriority(Priority.First)]
    static bool FermenterInteractPrefix(Fermenter __instance, Humanoid user, bool hold, ref bool __result)
    {
      if (user != Player.m_localPlayer || hold) return true;
      if (ChestAuthority.RequiresProof(__instance)) { __result = false; return false; }
      if (!Available(__instance, true) || !ChestAuthority.CanQuery(__instance)) return true;
      ProductionFacilities.RefreshFermenterCover(__instance);
      // Reads as (not empty and not in the second mode) or invalid context. Either case leaves the
      // interaction to the game.
      if (!ProductionFacilities.FermenterEmpty(__instance) && !PovStations.Second(__instance, false) ||
        !ContextValid(__instance, true)) return true;
      return Start(__instance, user, null, false, true, ref __result);
    }
    /// <summary>
    /// Items this fermenter would not accept go to the game's own method, which handles its own
    /// refusal.
    /// </summary>
    [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.UseItem)), HarmonyPrefix, HarmonyPriority(Priority.First)]
    static bool FermenterUsePrefix(Fermenter __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
    { if (user == Player.m_localPlayer && ChestAuthority.RequiresProof(__instance)) { __result = false; return false; } if (!ProductionPlanner.Accepts(__instance, false, item, false)) return true; return Start(__instance, user, item, false, false, ref __result); }
    [HarmonyPatch(typeof(ShieldGenerator), "OnAddFuel"), HarmonyPrefix, HarmonyPriority(Priority.First)]
    static bool ShieldFuelPrefix(ShieldGenerator __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
      => Start(__instance, user, item, true, item == null, ref __result);
    /// <summary>
    /// Trophies, unsupported turrets and ammo the turret does not allow go to the game's own
    /// method. A null item starts an automatic insertion.
    /// </summary>
    [HarmonyPatch(typeof(Turret), nameof(Turret.UseItem)), HarmonyPrefix, HarmonyPriority(Priority.First)]
    static bool TurretUsePrefix(Turret __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
    { if (user == Player.m_localPlayer && ChestAuthority.RequiresProof(__instance)) { __result = false; return false; } if (ProductionFacilities.TurretTrophy(__instance, item) || !ProductionPlanner.Supports(__instance, false) || (item != null && !ProductionFacilities.TurretAmmoAllowed(__instance, item))) return true; return Start(__instance, user, item, false, item == null, ref __result); }

    /// <summary>
    /// Both RPC handlers are skipped while the station requires proof. Removal must also pass
    /// CookingCollection.AllowRemove for the sender.
    /// </summary>
    [HarmonyPatch(typeof(CookingStation), "RPC_AddItem"), HarmonyPrefix, HarmonyPriority(Priority.First)]
    static bool CookingAddProof(CookingStation __instance) => !ChestAuthority.RequiresProof(__instance);
    [HarmonyPatch(typeof(CookingStation), "RPC_RemoveDoneItem"), HarmonyPrefix, HarmonyPriority(Priority.First)]
    static bool CookingRemoveProof(CookingStation __instance, long sender) => !ChestAuthority.RequiresProof(__instance) && CookingCollection.AllowRemove(__instance, sender);

    /// <summary>
    /// Each transpiler swaps the station's inventory calls for the wrappers through Replace.
    /// PaymentBoundary later confirms the swap in the final IL.
    /// </summary>
    [HarmonyPatch(typeof(CookingStation), "CookItem"), HarmonyTranspiler]
    static IEnumerable<CodeInstruction> CookingPayment(IEnumerable<CodeInstruction> source) => Replace(source, Cook);
    [HarmonyPatch(typeof(Smelter), "OnAddOre"), HarmonyTranspiler]
    static IEnumerable<CodeInstruction> OrePayment(IEnumerable<CodeInstruction> source) => Replace(source, Ore);
    [HarmonyPatch(typeof(Smelter), "OnAddFuel"), HarmonyTranspiler]
    static IEnumerable<CodeInstruction> SmelterFuelPayment(IEnumerable<CodeInstruction> source) => Replace(source, SmelterFuel);
    [HarmonyPatch(typeof(CookingStation), "OnAddFuelSwitch"), HarmonyTranspiler]
    static IEnumerable<CodeInstruction> CookingFuelPayment(IEnumerable<CodeInstruction> source) => Replace(source, CookingFuel);
    [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.UseItem)), HarmonyTranspiler]
    static IEnumerable<CodeInstruction> FireplacePayment(IEnumerable<CodeInstruction> source) => Replace(source, FireplaceUse);
    [HarmonyPatch(typeof(Fermenter), "AddItem"), HarmonyTranspiler]
    static IEnumerable<CodeInstruction> FermenterPayment(IEnumerable<CodeInstruction> source) => Replace(source, FermenterAdd);
    [HarmonyPatch(typeof(ShieldGenerator), "OnAddFuel"), HarmonyTranspiler]
    static IEnumerable<CodeInstruction> ShieldPayment(IEnumerable<CodeInstruction> source) => Replace(source, ShieldFuel);
    /// <summary>
    /// Besides the payment rewrite, routes the ammo stat call to TurretStat. The Game receiver
    /// becomes TurretStat's first argument, so the stack layout is unchanged.
    /// </summary>
    [HarmonyPatch(typeof(Turret), nameof(Turret.UseItem)), HarmonyTranspiler]
    static IEnumerable<CodeInstruction> TurretPayment(IEnumerable<CodeInstruction> source)
    {
      var stat = AccessTools.DeclaredMethod(typeof(Game), nameof(Game.IncrementPlayerStat), new[] { typeof(PlayerStatType), typeof(float), typeof(bool) });
      foreach (var instruction in Replace(source, TurretUse))
      {
        if (instruction.Calls(stat)) { instruction.opcode = OpCodes.Call; instruction.operand = AccessTools.DeclaredMethod(typeof(ProductionExecution), nameof(TurretStat)); }
        yield return instruction;
      }
    }
    /// <summary>
    /// The counts are checked only after the whole sequence has been enumerated. If any native call
    /// appears zero times or more than once, the exception aborts this transpiler.
    /// </summary>
    static IEnumerable<CodeInstruction> Replace(IEnumerable<CodeInstruction> source, MethodInfo target)
    {
      var replacements = PaymentCalls(target);
      var counts = new int[replacements.Length];
      foreach (var instruction in source)
      {
        for (var replacement = 0; replacement < replacements.Length; replacement++)
        {
          if (instruction.Calls(replacements[replacement].native))
          {
            counts[replacement]++;
            // The instance call becomes a static call. The receiver on the stack becomes the
            // wrapper's first parameter, which is why every wrapper takes the Inventory first.
            instruction.opcode = OpCodes.Call;
            instruction.operand = replacements[replacement].wrapper;
            break;
          }
        }
        yield return instruction;
      }
      if (counts.Any(n => n != 1)) throw new InvalidOperationException("Production payment call contract changed.");
    }
  }
}
