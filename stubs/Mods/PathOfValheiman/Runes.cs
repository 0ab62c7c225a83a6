// Stand-in for Path of Valheiman's rune vaults and rune ledgers (the mod is not available here); written from
// CraftFrom's callers (src/PovRunes.cs).
// A ledger is a ZDO string of "prefab=amount" rows; a store reads it, hands out a copy and commits a
// changed copy only while the string is still the one the caller read.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

namespace PassiveTree;

/// <summary>The rows of a ledger string; null when the string does not parse (a damaged store).</summary>
internal static class Ledger
{
    internal static Dictionary<string, BigInteger> Parse(string raw)
    {
        var rows = new Dictionary<string, BigInteger>();
        foreach (string row in raw.Split(';', System.StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = row.Split('=');
            if (parts.Length != 2 || !BigInteger.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out BigInteger amount)) return null;
            rows[parts[0]] = amount;
        }
        return rows;
    }

    internal static string Format(IEnumerable<KeyValuePair<string, BigInteger>> rows) =>
        string.Join(";", rows.OrderBy(r => r.Key, System.StringComparer.Ordinal)
            .Select(r => r.Key + "=" + r.Value.ToString(CultureInfo.InvariantCulture)));

    internal static List<Container> Near<T>(Vector3 position) where T : Component =>
        Conveniences.Containers().Where(c => c.GetComponent<T>() && (c.transform.position - position).sqrMagnitude <= 100f).ToList();
}

public static class RuneChest
{
    public static bool Is(Container chest) => chest && chest.GetComponent<Store>();
    public static bool IsRecovery(Container chest) => Utils.GetPrefabName(chest.gameObject) == "PT_RuneVaultRecovery";

    /// <summary>A vault row: how many, and the item kept as its sample.</summary>
    public class Balance
    {
        public BigInteger Count;
        public ItemDrop.ItemData Sample;
    }

    public class Store : MonoBehaviour
    {
        public const string Key = "pt.runevault.v1";
        public bool Busy;
        private ZNetView nview;

        private void Awake() => nview = GetComponent<ZNetView>();

        private string Raw => nview.GetZDO().GetString(Key, "");
        public bool Damaged => Ledger.Parse(Raw) == null;
        public IDictionary Read() => Copy();

        public Dictionary<string, Balance> Copy() => (Ledger.Parse(Raw) ?? new()).ToDictionary(r => r.Key, r => new Balance
        {
            Count = r.Value, Sample = ObjectDB.instance.GetItemPrefab(r.Key)?.GetComponent<ItemDrop>().m_itemData.Clone()
        });

        /// <summary>Writes the rows when the ledger is still expectedRaw; prune drops emptied rows.</summary>
        public bool Commit(Dictionary<string, Balance> rows, string expectedRaw, bool prune)
        {
            if (!nview.IsOwner() || Raw != expectedRaw || rows.Values.Any(b => b.Count < 0)) return false;
            nview.GetZDO().Set(Key, Ledger.Format(rows.Where(r => !prune || r.Value.Count > 0)
                .Select(r => new KeyValuePair<string, BigInteger>(r.Key, r.Value.Count))));
            return true;
        }
    }
}
