// The example host's world data for Epic Loot's enchanting table (with --with EpicLoot): the
// table piece and the materials its panels take and give.
namespace CraftFrom.Example;

internal static partial class World
{
    internal static void EpicLoot()
    {
        Item("MagicEssence", "$item_magicessence", 100);
        Item("RareEssence", "$item_rareessence", 100);
        Item("Runestone", "$item_runestone", 50);
        Item("Rune", "$item_rune", 1);
        Piece("piece_enchantingtable", "$piece_enchantingtable");
    }
}
