// The example host's world data for building: the cultivator and a planting (a piece that grows).
using UnityEngine;

namespace CraftFrom.Example;

internal static partial class World
{
    /// <summary>Seeds, the cultivator and its carrot sapling (1 seed); made once per world.</summary>
    internal static void Plantings()
    {
        if (ObjectDB.instance.GetItemPrefab("Cultivator")) return;
        Item("CarrotSeeds", "$item_carrotseeds", 100);
        var table = Prefab("_CultivatorPieceTable", typeof(PieceTable)).GetComponent<PieceTable>();
        Item("Cultivator", "$item_cultivator", 1, ItemDrop.ItemData.ItemType.Tool).m_itemData.m_shared.m_buildPieces = table;
        GameObject sapling = Piece("sapling_carrot", "$piece_sapling_carrot", typeof(Plant));
        sapling.GetComponent<Piece>().m_resources = Costs(("CarrotSeeds", 1));
        table.m_pieces.Add(sapling);
    }
}
