// Stand-in for Path of Valheiman's runic anvil (the mod is not available here); written from CraftFrom's callers
// (src/PovRunes.cs, src/PovRepair.cs). Its store keeps the anvil's dust ledger in ZDO string "pt.anvil.stock.v1".
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using UnityEngine;

namespace PassiveTree.RunicCraft;

public static class Anvil
{
    /// <summary>The anvil a remote claim is leased to, the claim still pending, and a hold after the window opens.</summary>
    public static Container leaseFor;
    public static object pending;
    public static float holdUntil;

    public static bool AtTable(Player player) =>
        player.GetCurrentCraftingStation() is { } station && Utils.GetPrefabName(station.gameObject) == "PT_RuneCarverTable";

    public static bool Is(Container chest) => chest && chest.GetComponent<Store>();
    public static bool IsCache(Container chest) => Utils.GetPrefabName(chest.gameObject) == "PT_RunicAnvilCache";
    public static bool Open(Container chest) => UI.RunicAnvilWindow.Current == chest;
    public static bool IsDust(string prefab) => prefab.StartsWith("PT_") && prefab.EndsWith("Dust");
    public static bool InRuneChest(string prefab) => prefab.StartsWith("PT_Rune");
    public static List<Container> AnvilsNear(Player player) => Ledger.Near<Store>(player.transform.position);
    public static List<Container> RuneChestsNear(Player player) => Ledger.Near<RuneChest.Store>(player.transform.position);
    public static List<Container> AnvilsAround(Player player, Container chest) => Ledger.Near<Store>(chest.transform.position);

    /// <summary>The unique item lying on the anvil.</summary>
    public static ItemDrop.ItemData Target(Container anvil) =>
        anvil ? anvil.GetInventory().GetAllItems().FirstOrDefault(Loot.UniqueRepair.IsUnique) : null;

    /// <summary>The dust of that prefab in the anvils near the player.</summary>
    internal static long Dust(Player player, string prefab) =>
        AnvilsNear(player).Sum(c => c.GetComponent<Store>().Copy().TryGetValue(prefab, out long n) ? n : 0L);

    /// <summary>Takes up to amount of the prefab from the anvil's ledger; returns how many were taken.</summary>
    internal static long Take(Container anvil, string prefab, long amount)
    {
        var store = anvil.GetComponent<Store>();
        string raw = anvil.GetComponent<ZNetView>().GetZDO().GetString(Store.Key, "");
        Dictionary<string, long> rows = store.Copy();
        long taken = System.Math.Min(amount, rows.TryGetValue(prefab, out long n) ? n : 0L);
        rows[prefab] = n - taken;
        return taken > 0 && store.Commit(rows, raw) ? taken : 0L;
    }

    public class Store : MonoBehaviour
    {
        public const string Key = "pt.anvil.stock.v1";
        public bool Busy;
        private ZNetView nview;

        private void Awake()
        {
            nview = GetComponent<ZNetView>();
            if (nview && nview.IsValid()) nview.Register("RPC_Claim", RPC_Claim);
        }

        private string Raw => nview.GetZDO().GetString(Key, "");
        public bool Damaged => Ledger.Parse(Raw) == null;
        public IDictionary Read() => Copy();
        public Dictionary<string, long> Copy() => (Ledger.Parse(Raw) ?? new()).ToDictionary(r => r.Key, r => (long)r.Value);

        public bool Commit(Dictionary<string, long> rows, string expectedRaw)
        {
            if (!nview.IsOwner() || Raw != expectedRaw || rows.Values.Any(n => n < 0)) return false;
            nview.GetZDO().Set(Key, Ledger.Format(rows.Where(r => r.Value > 0).Select(r => new KeyValuePair<string, BigInteger>(r.Key, r.Value))));
            return true;
        }

        /// <summary>The owner hands the anvil to the player claiming it, unless a commit is running.</summary>
        public void RPC_Claim(long sender)
        {
            if (!nview.IsOwner() || Busy) return;
            nview.GetZDO().SetOwner(sender);
            if (leaseFor == GetComponent<Container>()) pending = null;
        }
    }
}
