/*
 * Lets runic anvils and rune vaults from PoV act as material sources. Each store's serialized
 * balance is shown as an inventory with one item per row. Install binds PoV delegates, fields and
 * store members through reflection; if any is missing or typed differently, it unpatches and
 * leaves payment to PoV. Nearby filters candidate containers through Access and yields a Ledger
 * per container, cached in a weak table and registered with MaterialSources when first made. A
 * Ledger rebuilds its items whenever the ZDO string changes, and Save commits only the per-item
 * differences while the store's Busy flag is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

namespace CraftFrom;
/// <summary>Runic anvil and vault payment without removing their PoV authority.</summary>
internal static class PovRunes {
  /// <summary>
  /// Resolves the Read, Copy and Commit methods, the Damaged getter and the Busy field on one PoV
  /// store type, then checks their shapes. For the anvil key, Commit must take (dictionary,
  /// string); for other keys it takes a trailing bool as well. Any mismatch throws, and Install
  /// catches it.
  /// </summary>
  sealed class StoreType {
    internal readonly Type Type;
    internal readonly MethodInfo Read, Copy, Commit, Damaged;
    internal readonly FieldInfo Busy;
    internal readonly string Key;
    internal StoreType(string name, string key) {
      Type = PathOfValheiman.Type(name);
      Read = AccessTools.DeclaredMethod(Type, "Read", Type.EmptyTypes);
      Copy = AccessTools.DeclaredMethod(Type, "Copy", Type.EmptyTypes);
      Key = key;
      Commit = AccessTools.DeclaredMethod(Type, "Commit");
      Damaged = AccessTools.PropertyGetter(Type, "Damaged");
      Busy = AccessTools.DeclaredField(Type, "Busy");
      if (Read == null || Copy == null ||
          Commit?.ReturnType != typeof(bool) || Damaged?.ReturnType != typeof(bool) ||
          Busy?.FieldType != typeof(bool) || !typeof(IDictionary).IsAssignableFrom(Copy.ReturnType) ||
          !Commit.GetParameters().Select(p => p.ParameterType).SequenceEqual(key == "pt.anvil.stock.v1" ? [Copy.ReturnType, typeof(string)] : [Copy.ReturnType, typeof(string), typeof(bool)]))
        throw new NotSupportedException("Runic ledger contract changed: " + name);
    }
  }
  const string Anvil = "RunicCraft.Anvil";
  static readonly AccessTools.FieldRef<InventoryGui, Inventory>
    DragInventory = AccessTools.FieldRefAccess<InventoryGui, Inventory>("m_dragInventory");
  /// <summary>
  /// These stay null until BindStores runs, which is why DeferredTable uses ?. and falls back to
  /// the prefab name.
  /// </summary>
  static Func<Player, bool> atTable;
  static Func<Container, bool> isAnvil, isVault, cache, recovery, open;
  static Func<string, bool> dust, vaultItem;
  static Func<Player, List<Container>> anvils, vaults;
  static Func<Player, Container, List<Container>> around;
  static StoreType anvilStore, vaultStore;
  static FieldInfo count, sample, lease, pending, holdUntil;
  /// <summary>
  /// Keyed weakly on the container, so a destroyed chest does not keep its ledger alive; Reset
  /// swaps in a new table.
  /// </summary>
  static ConditionalWeakTable<Container, Ledger> ledgers = [];
  static Harmony patches;
  internal static bool Installed { get; private set; }
  /// <summary>Detects a table before its state initializes.</summary>
  internal static bool DeferredTable(Player p) =>
    !Installed && p && p.GetCurrentCraftingStation() is { } station &&
    (atTable?.Invoke(p) ?? Utils.GetPrefabName(station.gameObject) == "PT_RuneCarverTable");
  /// <summary>
  /// If BindStores throws partway, UnpatchSelf undoes any patch it already applied (the claim
  /// prefix or PovRepair's), and Installed stays false.
  /// </summary>
  internal static void Install() {
    patches = new("zenritor.CraftFrom.PoVRunes");
    try {
      BindStores();
      Installed = true;
    } catch (Exception e) {
      patches.UnpatchSelf();
      Plugin.Log.LogWarning("Runic workstations retain PoV payment: " + e.GetBaseException().Message);
    }
  }
  internal static void Uninstall() {
    Installed = false;
    patches?.UnpatchSelf();
    Reset();
  }
  static void BindStores() {
    atTable = PathOfValheiman.Bind<Func<Player, bool>>(Anvil, "AtTable");
    isAnvil = PathOfValheiman.Bind<Func<Container, bool>>(Anvil, "Is");
    cache = PathOfValheiman.Bind<Func<Container, bool>>(Anvil, "IsCache");
    open = PathOfValheiman.Bind<Func<Container, bool>>(Anvil, "Open");
    isVault = PathOfValheiman.Bind<Func<Container, bool>>("RuneChest", "Is");
    recovery = PathOfValheiman.Bind<Func<Container, bool>>("RuneChest", "IsRecovery");
    dust = PathOfValheiman.Bind<Func<string, bool>>(Anvil, "IsDust");
    vaultItem = PathOfValheiman.Bind<Func<string, bool>>(Anvil, "InRuneChest");
    anvils = PathOfValheiman.Bind<Func<Player, List<Container>>>(Anvil, "AnvilsNear");
    vaults = PathOfValheiman.Bind<Func<Player, List<Container>>>(Anvil, "RuneChestsNear");
    around = PathOfValheiman.Bind<Func<Player, Container, List<Container>>>(Anvil, "AnvilsAround");
    lease = AccessTools.DeclaredField(PathOfValheiman.Type(Anvil), "leaseFor");
    pending = AccessTools.DeclaredField(PathOfValheiman.Type(Anvil), "pending");
    holdUntil = AccessTools.DeclaredField(PathOfValheiman.Type(Anvil), "holdUntil");
    if (lease?.FieldType != typeof(Container) || pending == null || holdUntil?.FieldType != typeof(float))
      throw new NotSupportedException("PoV anvil lease changed.");
    anvilStore = new("RunicCraft.Anvil+Store", "pt.anvil.stock.v1");
    vaultStore = new("RuneChest+Store", "pt.runevault.v1");
    var balance = PathOfValheiman.Type("RuneChest+Balance");
    count = AccessTools.DeclaredField(balance, "Count");
    sample = AccessTools.DeclaredField(balance, "Sample");
    if (count?.FieldType != typeof(BigInteger) || sample?.FieldType != typeof(ItemDrop.ItemData))
      throw new NotSupportedException("Rune vault balance changed.");
    patches.Patch(PathOfValheiman.Method("RunicCraft.Anvil+Store", "RPC_Claim", [typeof(long)]),
      new HarmonyMethod(typeof(PovRunes), nameof(AllowClaim)));
    PovRepair.Install(patches);
  }
  /// <summary>
  /// Harmony prefix: returning false skips PoV's RPC_Claim. Claims proceed only when PoV is
  /// inactive, or when this side has no transaction authority and no proof requirement.
  /// </summary>
  static bool AllowClaim(Component __instance) =>
    !PathOfValheiman.Active ||
    (!ChestAuthority.HasTransactionAuthority(__instance.GetComponent<Container>()) &&
    !ChestAuthority.RequiresProof(__instance.GetComponent<Container>()));
  /// <summary>
  /// Once installed, only the bound delegates decide; the prefab-name list is used only before
  /// install.
  /// </summary>
  internal static bool Special(Container chest) =>
    PathOfValheiman.Present && chest && (isAnvil?.Invoke(chest) == true ||
    isVault?.Invoke(chest) == true || !Installed &&
    Utils.GetPrefabName(chest.gameObject) is "PT_RunicAnvil" or "PT_RunicAnvilCache" or
      "PT_RuneVault" or "PT_RuneVaultRecovery");
  internal static bool AtTable(Player p) =>
    Installed && PathOfValheiman.Active && p && atTable(p);
  internal static bool IsAnvil(Container c) => Installed && c && isAnvil(c);
  internal static bool Open(Container c) => c && open(c);
  /// <summary>Checks PoV's local state, owner, nearby players and ward access.</summary>
  internal static bool Access(Container c, Vector3 position, long actor, float range) {
    // Compares squared distances, so a range of 10 accepts containers up to 10 units away
    // (sqrMagnitude 100).
    if (!Installed || !PathOfValheiman.Active || !c.isActiveAndEnabled || actor == 0 ||
        range <= 0f || (c.transform.position - position).sqrMagnitude > range * range) return false;
    bool anvil = isAnvil(c);
    // Anvil caches and vault recovery containers are never offered.
    if (anvil ? cache(c) : recovery(c)) return false;
    var view = c.GetComponent<ZNetView>();
    if (!view || !view.IsValid()) return false;
    var type = anvil ? anvilStore : vaultStore;
    var store = c.GetComponent(type.Type);
    // Skips a store that is mid-commit or reports damage.
    if ((bool)type.Busy.GetValue(store) || (bool)type.Damaged.Invoke(store, null)) return false;
    bool local = Player.m_localPlayer && Player.m_localPlayer.GetPlayerID() == actor;
    // For a non-local actor, an anvil is refused while any of these hold: PoV has it open, PoV's
    // static hold time has not passed, PoV's pending lease is on this anvil, or the local drag
    // inventory is this anvil's.
    if (!local && anvil && (Open(c) || Time.unscaledTime < (float)holdUntil.GetValue(null) ||
        (Container)lease.GetValue(null) == c && pending.GetValue(null) != null ||
        InventoryGui.instance && DragInventory(InventoryGui.instance) == c.GetInventory())) return false;
    // Unless the actor is local and this peer owns the ZDO, any other player within the auto-close
    // distance blocks access. The distance defaults to 4 without a GUI, so a player 3 units away
    // blocks.
    if (!local || !view.IsOwner()) {
      float distance = InventoryGui.instance ? InventoryGui.instance.m_autoCloseDistance : 4f;
      if (Player.GetAllPlayers().Any(other => other && other.GetPlayerID() != actor &&
        (other.transform.position - c.transform.position).sqrMagnitude <= distance * distance))
        return false;
    }
    // Lets the local actor who has the anvil open pass even when the container or its ZDO reports
    // in use.
    bool authoritative = anvil && Player.m_localPlayer && Player.m_localPlayer.GetPlayerID() == actor && Open(c);
    return (!c.IsInUse() && view.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 0 || authoritative) &&
      ChestCatalog.AccessFor(c, actor) && ChestCatalog.HasWardAccess(c.transform.position, actor, c, true);
  }
  /// <summary>
  /// With a container given, candidates are the anvils around it; otherwise they are the anvils and
  /// vaults near the player, deduplicated. A ledger whose Refresh returns false is skipped.
  /// </summary>
  internal static IEnumerable<ExtraInventory> Nearby(Player p, Container at = null) {
    if (!Installed || !PathOfValheiman.Active || !p || ChestCatalog.Range <= 0f ||
      !at && !AtTable(p)) yield break;
    var chests = at ? around(p, at).ToArray()
      : anvils(p).Concat(vaults(p)).Distinct().ToArray();
    foreach (var c in chests)
      if (c && ChestAuthority.CanQuery(c) &&
          Access(c, p.transform.position, p.GetPlayerID(), ChestCatalog.Range) &&
          ledgers.GetValue(c, Make) is { } ledger && ledger.Refresh()) yield return ledger;
  }
  /// <summary>
  /// The store type is fixed by isAnvil when the container is first looked up, and registration
  /// happens once per container for each table.
  /// </summary>
  static Ledger Make(Container c) {
    var type = isAnvil(c) ? anvilStore : vaultStore;
    var ledger = new Ledger(c, type);
    MaterialSources.Register(ledger);
    return ledger;
  }
  /// <summary>
  /// Dropping the table discards every cached ledger, so the next Nearby creates and registers
  /// fresh ones.
  /// </summary>
  internal static void Reset() {
    ledgers = [];
    PovRepair.Reset();
  }
  /// <summary>
  /// The inventory is one by one, but Refresh writes items straight into its item list, one column
  /// per item.
  /// </summary>
  sealed class Ledger : ExtraInventory {
    readonly Container chest;
    readonly StoreType type;
    readonly Component store;
    string raw;
    bool repack;
    /// <summary>
    /// Stack shown per item id at the last refresh or commit; Save measures changes against it.
    /// </summary>
    Dictionary<string, int> projected = [];
    internal Ledger(Container c, StoreType t) {
      chest = c;
      type = t;
      store = c.GetComponent(t.Type);
      Inventory = new Inventory("PoV ledger", null, 1, 1);
    }
    internal override Component Target => chest;
    ZDO State => chest.GetComponent<ZNetView>().GetZDO();
    /// <summary>
    /// Anvil rows hold a long; vault rows hold a balance object whose Count is a BigInteger.
    /// </summary>
    BigInteger Amount(object value) => type == anvilStore ? (long)value : (BigInteger)count.GetValue(value);
    internal bool Refresh() {
      var current = State.GetString(type.Key, "");
      // With an unchanged string, the current items are reused and the result is false only while
      // mutating. A pending repack forces a re-read only without transaction authority.
      if (current == raw && (!repack || ChestAuthority.HasTransactionAuthority(chest))) return !Mutating;
      // Once loaded, a ledger with transaction authority does not re-read a changed string; it is
      // left out instead.
      if (Mutating || raw != null && ChestAuthority.HasTransactionAuthority(chest)) return false;
      repack = false;
      var stored = (IDictionary)type.Read.Invoke(store, null);
      // A damaged read leaves raw untouched, so the next call tries again.
      if ((bool)type.Damaged.Invoke(store, null)) return false;
      var items = Inventory.GetAllItems();
      items.Clear();
      projected.Clear();
      foreach (DictionaryEntry row in stored) { var id = (string)row.Key;
        // Only ids accepted by PoV's filter, known to ObjectDB and with a positive balance become
        // items.
        if ((type == anvilStore ? PovRunes.dust(id) : PovRunes.vaultItem(id)) &&
            ObjectDB.instance?.GetItemPrefab(id) is { } prefab &&
            Amount(row.Value) > 0) {
          // Vault items clone the stored sample to keep its data; anvil items clone the prefab
          // default and take the current world level.
          var item = (type == vaultStore ? PovRunes.sample.GetValue(row.Value) as ItemDrop.ItemData : null)?.Clone()
            ?? prefab.GetComponent<ItemDrop>().m_itemData.Clone();
          item.m_dropPrefab = prefab;
          if (type == anvilStore) item.m_worldLevel = (byte)Game.m_worldLevel;
          // Stacks are capped: a balance of 5,000,000,000 shows as 2,147,483,647.
          item.m_stack = (int)BigInteger.Min(int.MaxValue, Amount(row.Value));
          item.m_gridPos = new Vector2i(items.Count, 0);
          items.Add(item);
          projected[id] = item.m_stack;
        } }
      raw = current;
      return true;
    }
    internal override bool Ready() => chest && ChestAuthority.Ready(chest) &&
      raw == State.GetString(type.Key, "");
    /// <summary>
    /// Refuses to commit unless this side has authority, the string is still the one loaded, and
    /// the store is neither busy nor damaged.
    /// </summary>
    internal override void Save() {
      if (!ChestAuthority.HasTransactionAuthority(chest) ||
          State.GetString(type.Key, "") != raw || (bool)type.Busy.GetValue(store) ||
          (bool)type.Damaged.Invoke(store, null)) throw new InvalidOperationException("Runic ledger changed before commit.");
      var after = Inventory.GetAllItems()
        .ToDictionary(i => i.m_dropPrefab.name, i => i.m_stack);
      // Busy makes Access skip this store during the commit; the finally block clears it even when
      // Commit throws.
      type.Busy.SetValue(store, true);
      try { var stored = (IDictionary)type.Copy.Invoke(store, null);
        // The union covers ids used up entirely (final 0) as well as new ones (before 0).
        foreach (var id in projected.Keys.Union(after.Keys)) {
          projected.TryGetValue(id, out int before);
          after.TryGetValue(id, out int final);
          if (before == final) continue;
          var value = stored[id];
          // Applies the difference to the real balance, so a capped row keeps its excess:
          // 5,000,000,000 shown as 2,147,483,647, minus 10 used, becomes 4,999,999,990. Repack
          // then makes Refresh re-read.
          var next = (value == null ? 0 : Amount(value)) + final - before;
          if (next >= int.MaxValue || before == int.MaxValue) repack = true;
          // A vault commit only updates existing balance objects, so an id absent from the copy
          // fails; anvil rows may be created.
          if (next < 0 || type == vaultStore && value == null)
            throw new InvalidOperationException("Invalid runic balance.");
          if (type == anvilStore) stored[id] = (long)next;
          else { count.SetValue(value, next); }
        }
        // The loaded string is passed as the expected prior state; a false result throws.
        object[] arguments = type == anvilStore ? [stored, raw] : [stored, raw, true];
        if (!(bool)type.Commit.Invoke(store, arguments))
          throw new InvalidOperationException("PoV rejected the runic ledger update.");
        // After success, the committed stacks and the new ZDO string become the baseline, and
        // cached catalog data is invalidated.
        projected = after;
        raw = State.GetString(type.Key, "");
        ChestCatalog.Invalidate();
      } finally { type.Busy.SetValue(store, false); }
    }
  }
}
