// The example host's world data: the managers a running game has, a few items, recipes and
// pieces, and the local player. Prefabs live under an inactive root, so only their clones wake.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CraftFrom.Example;

internal static partial class World
{
    private static GameObject prefabs;

    /// <summary>The production stations' prefabs (World.Stations.cs).</summary>
    static partial void Stations();

    /// <summary>The managers, the prefabs and recipes; ZNet runs as server or as client.</summary>
    internal static void Build(bool server)
    {
        prefabs = new GameObject("_Prefabs");
        prefabs.SetActive(false);
        ZNet.m_openServer = server;
        new GameObject("_ZNet").AddComponent<ZNet>();
        new GameObject("_ZNetScene").AddComponent<ZNetScene>();
        new GameObject("_Game", typeof(Game), typeof(ZoneSystem), typeof(ObjectDB), typeof(MessageHud), typeof(Hud),
            typeof(InventoryGui));
        ItemDrops();
        Pieces();
        Stations();
        Game.instance.m_playerPrefab = Prefab("Player", typeof(ZNetView), typeof(Player));
    }

    internal static Player SpawnPlayer(long id)
    {
        var player = Object.Instantiate(Game.instance.m_playerPrefab, Vector3.zero, Quaternion.identity).GetComponent<Player>();
        player.name = "Player";
        if (id != 0L) player.m_playerID = id;
        Player.m_localPlayer = player;
        return player;
    }

    internal static GameObject Prefab(string name, params System.Type[] components)
    {
        // Under the inactive root before its components are added, so none of them wakes.
        var prefab = new GameObject(name);
        prefab.transform.SetParent(prefabs.transform);
        foreach (System.Type component in components) prefab.AddComponent(component);
        ZNetScene.instance.m_prefabs.Add(prefab);
        return prefab;
    }

    internal static ItemDrop Item(string prefab, string token, int stack, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material,
        int maxQuality = 1)
    {
        var drop = Prefab(prefab, typeof(ItemDrop)).GetComponent<ItemDrop>();
        var shared = drop.m_itemData.m_shared;
        shared.m_name = token;
        shared.m_maxStackSize = stack;
        shared.m_itemType = type;
        shared.m_maxQuality = maxQuality;
        drop.m_itemData.m_dropPrefab = drop.gameObject;
        ObjectDB.instance.m_items.Add(drop.gameObject);
        return drop;
    }

    internal static ItemDrop ItemPrefab(string name) => ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>();

    internal static Piece.Requirement[] Costs(params (string Item, int Amount)[] costs) =>
        costs.Select(c => new Piece.Requirement { m_resItem = ItemPrefab(c.Item), m_amount = c.Amount, m_amountPerLevel = c.Amount / 2 }).ToArray();

    internal static Recipe Recipe(string item, int amount, CraftingStation station, params (string Item, int Amount)[] costs)
    {
        var recipe = new Recipe { name = "Recipe_" + item, m_item = ItemPrefab(item), m_amount = amount, m_craftingStation = station,
            m_resources = Costs(costs) };
        ObjectDB.instance.m_recipes.Add(recipe);
        return recipe;
    }

    private static void ItemDrops()
    {
        Item("Wood", "$item_wood", 50);
        Item("Stone", "$item_stone", 50);
        Item("Resin", "$item_resin", 50);
        Item("Coal", "$item_coal", 50);
        Item("CopperOre", "$item_copperore", 30);
        Item("Copper", "$item_copper", 30);
        Item("Club", "$item_club", 1, ItemDrop.ItemData.ItemType.OneHandedWeapon, 3);
        Item("Hammer", "$item_hammer", 1, ItemDrop.ItemData.ItemType.Tool);
    }

    private static readonly List<PieceTable> Tables = new();

    private static void Pieces()
    {
        var workbench = Piece("piece_workbench", "$piece_workbench", typeof(CraftingStation)).GetComponent<CraftingStation>();
        workbench.m_name = "$piece_workbench";
        var chest = Piece("piece_chest_wood", "$piece_chest_wood", typeof(Container)).GetComponent<Container>();
        chest.m_name = "$piece_chest_wood";
        // A private chest is a piece of its own, so every peer knows it is private.
        var privateChest = Piece("piece_chest_private", "$piece_chest_private", typeof(Container)).GetComponent<Container>();
        privateChest.m_name = "$piece_chest_private";
        privateChest.m_privacy = Container.PrivacySetting.Private;
        // A workbench extension raises a nearby workbench's level, so upgrades (level 2+) can be made.
        Piece("piece_workbench_ext1", "$piece_workbench_ext1", typeof(StationExtension)).GetComponent<StationExtension>()
            .m_craftingStation = workbench;
        // A storage box another mod owns: API callers guard it with a container policy.
        Piece("piece_mod_storage", "$piece_mod_storage", typeof(Container)).GetComponent<Container>().m_name = "$piece_mod_storage";
        var table = Prefab("_HammerPieceTable", typeof(PieceTable)).GetComponent<PieceTable>();
        Tables.Clear();
        Tables.Add(table);
        ItemPrefab("Hammer").m_itemData.m_shared.m_buildPieces = table;
        Buildable(workbench.gameObject, ("Wood", 10));
        Buildable(chest.gameObject, ("Wood", 10));
        Buildable(Piece("wood_wall", "$piece_woodwall"), ("Wood", 10));
        Buildable(Piece("stone_floor", "$piece_stonefloor"), ("Stone", 6));
        Recipe("Club", 1, workbench, ("Wood", 10));
        Recipe("Hammer", 1, null, ("Wood", 3), ("Stone", 2));
        Recipe("Coal", 2, workbench, ("Wood", 5), ("Resin", 3)).m_requireOnlyOneIngredient = true;
    }

    /// <summary>A piece prefab: a ZNetView first, so the components behind it find their ZDO.</summary>
    internal static GameObject Piece(string prefab, string token, params System.Type[] components)
    {
        var piece = Prefab(prefab, new[] { typeof(ZNetView), typeof(Piece) }.Concat(components).ToArray());
        piece.GetComponent<Piece>().m_name = token;
        return piece;
    }

    internal static void Buildable(GameObject piece, params (string Item, int Amount)[] costs)
    {
        piece.GetComponent<Piece>().m_resources = Costs(costs);
        Tables[0].m_pieces.Add(piece);
    }

    /// <summary>Places a copy of a prefab at x, z with the local player as its creator.</summary>
    internal static GameObject Place(string prefab, float x, float z, long creator)
    {
        GameObject original = ZNetScene.instance.GetPrefab(prefab) ?? throw new System.ArgumentException("no prefab " + prefab);
        GameObject placed = Object.Instantiate(original, new Vector3(x, 0f, z), Quaternion.identity);
        if (placed.GetComponent<Piece>() is { } piece) piece.SetCreator(creator);
        return placed;
    }
}
