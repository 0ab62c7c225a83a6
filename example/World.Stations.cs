// The example host's production stations: a smelter, a charcoal kiln, a cooking station, an oven,
// a fire pit, a fermenter, a shield generator and a turret, with the items they take and make.
using UnityEngine;

namespace CraftFrom.Example;

internal static partial class World
{
    /// <summary>
    /// The items are created first because the stations below look them up through ItemPrefab. bolt
    /// is kept so the turret can use it as ammo.
    /// </summary>
    static partial void Stations()
    {
        Item("RawMeat", "$item_meat_raw", 20);
        Food("CookedMeat", "$item_meat_cooked");
        Food("BurntMeat", "$item_meat_burnt");
        Item("MeadBaseTasty", "$item_mead_tasty_base", 10);
        Item("MeadTasty", "$item_mead_tasty", 10, ItemDrop.ItemData.ItemType.Consumable);
        Item("Bones", "$item_bonefragments", 50);
        ItemDrop bolt = Item("TurretBolt", "$item_turretbolt", 100, ItemDrop.ItemData.ItemType.Ammo);
        // The bolt's ammo type is the value the turret copies into m_ammoType below.
        bolt.m_itemData.m_shared.m_ammoType = "$ammo_turretbolt";

        // The "ore" and "fuel" children already hold a Switch from Station. "output" was not
        // listed, so Child creates it as a plain object.
        Smelter smelter = Station<Smelter>("smelter", "$piece_smelter", "ore", "fuel");
        smelter.m_name = "$piece_smelter";
        smelter.m_addOreSwitch = Child(smelter, "ore").GetComponent<Switch>();
        smelter.m_addWoodSwitch = Child(smelter, "fuel").GetComponent<Switch>();
        smelter.m_outputPoint = Child(smelter, "output").transform;
        smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = ItemPrefab("CopperOre"), m_to = ItemPrefab("Copper") });
        // With 10 ore at 2 coal per product, a full load needs all 20 fuel, and each product takes
        // 30 seconds.
        smelter.m_fuelItem = ItemPrefab("Coal");
        (smelter.m_maxOre, smelter.m_maxFuel, smelter.m_fuelPerProduct, smelter.m_secPerProduct) = (10, 20, 2, 30f);

        // The kiln has only an ore switch and m_maxFuel 0. Its output point is its own transform,
        // and m_addWoodSwitch is left unset.
        Smelter kiln = Station<Smelter>("charcoal_kiln", "$piece_charcoalkiln", "ore");
        kiln.m_name = "$piece_charcoalkiln";
        kiln.m_addOreSwitch = Child(kiln, "ore").GetComponent<Switch>();
        kiln.m_outputPoint = kiln.transform;
        kiln.m_conversion.Add(new Smelter.ItemConversion { m_from = ItemPrefab("Wood"), m_to = ItemPrefab("Coal") });
        (kiln.m_maxOre, kiln.m_maxFuel, kiln.m_secPerProduct) = (25, 0, 15f);

        // It has no switches, and it cooks only with a fire within 1.5 units.
        CookingStation cooking = Station<CookingStation>("piece_cookingstation", "$piece_cookingstation");
        Cooking(cooking, "$piece_cookingstation", 3);
        cooking.m_requireFire = true;
        cooking.m_fireCheckRadius = 1.5f;

        // The oven burns its own wood instead of needing a fire. With 10 wood at 60 seconds each,
        // a full load lasts 600 seconds.
        CookingStation oven = Station<CookingStation>("piece_oven", "$piece_oven", "food", "fuel");
        Cooking(oven, "$piece_oven", 2);
        oven.m_addFoodSwitch = Child(oven, "food").GetComponent<Switch>();
        oven.m_addFuelSwitch = Child(oven, "fuel").GetComponent<Switch>();
        (oven.m_requireFire, oven.m_useFuel, oven.m_fuelItem, oven.m_maxFuel, oven.m_secPerFuel) = (false, true, ItemPrefab("Wood"), 10, 60f);

        // It starts with 3 of its 10 fuel, which lasts 180 seconds at 60 seconds per fuel. It can
        // be refilled but not turned off.
        Fireplace fire = Station<Fireplace>("fire_pit", "$piece_firepit");
        fire.m_name = "$piece_firepit";
        (fire.m_fuelItem, fire.m_maxFuel, fire.m_startFuel, fire.m_secPerFuel, fire.m_canRefill, fire.m_canTurnOff) =
            (ItemPrefab("Wood"), 10f, 3f, 60f, true, false);

        Fermenter fermenter = Station<Fermenter>("fermenter", "$piece_fermenter");
        // One tasty mead base becomes 6 tasty meads after 60 seconds.
        fermenter.m_conversion.Add(new Fermenter.ItemConversion { m_from = ItemPrefab("MeadBaseTasty"), m_to = ItemPrefab("MeadTasty"), m_producedItems = 6 });
        fermenter.m_fermentationDuration = 60f;

        ShieldGenerator shield = Station<ShieldGenerator>("shield_generator", "$piece_shieldgenerator", "fuel");
        shield.m_addFuelSwitch = Child(shield, "fuel").GetComponent<Switch>();
        // The shield generator accepts either bones or resin as fuel, up to 10.
        shield.m_fuelItems.AddRange([ItemPrefab("Bones"), ItemPrefab("Resin")]);
        shield.m_maxFuel = 10;

        Turret turret = Station<Turret>("piece_turret", "$piece_turret");
        turret.m_allowedAmmo.Add(new Turret.AmmoType { m_ammo = bolt });
        turret.m_defaultAmmo = bolt;
        turret.m_ammoType = bolt.m_itemData.m_shared.m_ammoType;
        turret.m_maxAmmo = 40;
    }

    /// <summary>A cooked item: it drops from a cooking station as a networked body.</summary>
    private static void Food(string prefab, string token)
    {
        // The Rigidbody and ZNetView are added to the item's own object, so the cooked drop is
        // both physical and networked.
        GameObject drop = Item(prefab, token, 20, ItemDrop.ItemData.ItemType.Consumable).gameObject;
        drop.AddComponent<Rigidbody>();
        drop.AddComponent<ZNetView>();
    }

    /// <summary>A station piece with its child objects (switches and points) named as given.</summary>
    private static T Station<T>(string prefab, string token, params string[] switches) where T : Component
    {
        GameObject piece = Piece(prefab, token, typeof(T));
        // One child is made per name, each holding a Switch, before T is fetched from the piece.
        foreach (string name in switches) new GameObject(name, typeof(Switch)).transform.SetParent(piece.transform);
        return piece.GetComponent<T>();
    }

    /// <summary>
    /// An existing child of that name is returned, so switches made by Station are reused. Any
    /// other name gets a new empty child.
    /// </summary>
    private static GameObject Child(Component station, string name)
    {
        Transform found = station.transform.Find(name);
        if (found) return found.gameObject;
        var child = new GameObject(name);
        child.transform.SetParent(station.transform);
        return child;
    }

    private static void Cooking(CookingStation station, string token, int slots)
    {
        station.m_name = token;
        // The slots are children named slot0 to slotN-1. Raw meat cooks in 10 seconds, and
        // BurntMeat is the overcooked result.
        station.m_slots = new Transform[slots];
        for (int i = 0; i < slots; i++) station.m_slots[i] = Child(station, "slot" + i).transform;
        station.m_spawnPoint = Child(station, "spawn").transform;
        station.m_conversion.Add(new CookingStation.ItemConversion { m_from = ItemPrefab("RawMeat"), m_to = ItemPrefab("CookedMeat"), m_cookTime = 10f });
        station.m_overCookedItem = ItemPrefab("BurntMeat");
        station.m_skill = Skills.SkillType.Cooking;
    }
}
