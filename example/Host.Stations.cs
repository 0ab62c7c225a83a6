// The example host's player actions at production stations: using a station or one of its
// switches, holding keys, learning materials, skills, and what `look` shows of a station.
using System;
using System.Linq;
using UnityEngine;

namespace CraftFrom.Example;

public sealed partial class Host
{
    /// <summary>
    /// use NAME [SWITCH] [PREFAB]: interacts with a placed station, or its switch (a child named
    /// ore, fuel, food…), empty-handed or using the first stack of PREFAB from the inventory.
    /// </summary>
    [Command("use")]
    private void UseStation(string[] args)
    {
        GameObject target = Find(args[0]);
        Switch sw = args.Length > 1 && target.transform.Find(args[1]) ? StationSwitch(target, args[1]) : null;
        Interactable used = sw ? sw : target.GetComponent<Interactable>() ?? throw new ArgumentException(args[0] + " has nothing to use");
        string prefab = args.Length > (sw ? 2 : 1) ? args[^1] : null;
        if (prefab == null) used.Interact(Player, false, false);
        else
        {
            ItemDrop.ItemData item = Player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == prefab)
                ?? throw new ArgumentException("no " + prefab + " in the inventory");
            used.UseItem(Player, item);
        }
        Frames(1);
        PrintMessages();
        Print($"{args[0]}: {Station(target)}");
    }

    /// <summary>A station's switch: its child object of that name (ore, fuel, food…).</summary>
    internal static Switch StationSwitch(GameObject station, string name) =>
        station.transform.Find(name)?.GetComponent<Switch>() ?? throw new ArgumentException($"{station.name} has no switch {name}");

    /// <summary>key KEY down|up: holds or releases a key (e.g. LeftShift), then runs a frame.</summary>
    [Command("key")]
    private void Key(string[] args)
    {
        Input.SetKey(Enum.Parse<KeyCode>(args[0], true), args[1] == "down");
        Frames(1);
    }

    /// <summary>know PREFAB…: the player knows these materials, as after having carried them.</summary>
    [Command("know")]
    private void Know(string[] args)
    {
        foreach (string prefab in args) Player.AddKnownItem(World.ItemPrefab(prefab).m_itemData);
    }

    [Command("skills")]
    private void Skills(string[] args) =>
        Print("skills: " + string.Join(", ", Player.m_skills.m_skillData.Select(s => $"{s.Key} {s.Value:0.##}").DefaultIfEmpty("none")));

    [Describer]
    private string Station(GameObject target)
    {
        ZNetView view = target.GetComponent<ZNetView>();
        ZDO zdo = view && view.IsValid() ? view.GetZDO() : null;
        if (zdo == null) return null;
        string Fuel(float max) => $"fuel {zdo.GetFloat(ZDOVars.s_fuel, 0f):0.#}/{max}";
        if (target.GetComponent<Smelter>() is { } smelter)
        {
            int queued = zdo.GetInt(ZDOVars.s_queued, 0);
            string ore = string.Join(" ", Enumerable.Range(0, queued).Select(i => zdo.GetString("item" + i, "")).GroupBy(n => n).Select(g => $"{g.Key} x{g.Count()}"));
            return $"ore {queued}/{smelter.m_maxOre}" + (queued > 0 ? $" ({ore})" : "") + (smelter.m_fuelItem ? ", " + Fuel(smelter.m_maxFuel) : "");
        }
        if (target.GetComponent<CookingStation>() is { } cooking)
        {
            string slots = string.Join(", ", Enumerable.Range(0, cooking.m_slots.Length).Select(i =>
            {
                string name = zdo.GetString("slot" + i, "");
                if (name == "") return "empty";
                float time = zdo.GetFloat("slot" + i, 0f);
                CookingStation.ItemConversion from = cooking.m_conversion.FirstOrDefault(c => c.m_from && c.m_from.gameObject.name == name);
                return from != null ? $"{name} {time:0.#}/{from.m_cookTime:0.#}s" : $"{name} done";
            }));
            return "slots: " + slots + (cooking.m_useFuel ? ", " + Fuel(cooking.m_maxFuel) : "") +
                (cooking.m_requireFire ? (cooking.IsFireLit() ? ", fire lit" : ", no fire") : "");
        }
        if (target.GetComponent<Fireplace>() is { } fire)
            return Fuel(fire.m_maxFuel) + (fire.IsBurning() ? ", burning" : ", out");
        if (target.GetComponent<Fermenter>() is { } fermenter)
        {
            int content = zdo.GetInt(ZDOVars.s_content, 0);
            string name = fermenter.m_conversion.FirstOrDefault(c => c.m_from && c.m_from.gameObject.name.GetStableHashCode() == content)?.m_from.gameObject.name;
            return $"fermenter {fermenter.GetStatus()}" + (name != null ? $" {name} {Math.Max(0, fermenter.GetFermentationTime()):0.#}/{fermenter.m_fermentationDuration}s" : "");
        }
        if (target.GetComponent<ShieldGenerator>() is { } shield)
            return Fuel(shield.m_maxFuel);
        if (target.GetComponent<Turret>() is { } turret)
            return $"ammo {turret.GetAmmo()}/{turret.m_maxAmmo}" + (turret.GetAmmo() > 0 ? " " + turret.GetAmmoType() : "");
        return null;
    }
}
