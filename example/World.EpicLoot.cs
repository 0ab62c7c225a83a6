// The example host's world data for Epic Loot's enchanting table (with --with EpicLoot): the
// table piece and the materials its panels take and give.
namespace CraftFrom.Example;

internal static partial class World
{
    internal static void EpicLoot()
    {
        ZNetScene.instance.m_prefabs.AddRange([
            Item("MagicEssence", "$item_magicessence", 100).gameObject,
            Item("RareEssence", "$item_rareessence", 100).gameObject,
            Item("Runestone", "$item_runestone", 50).gameObject,
            Item("Rune", "$item_rune", 1).gameObject,
            Piece("piece_enchantingtable", "$piece_enchantingtable")]);
    }
}
