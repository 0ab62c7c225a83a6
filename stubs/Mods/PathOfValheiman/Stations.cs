// Stand-in for Path of Valheiman's station nodes (the mod is not available here); written from CraftFrom's
// callers (src/PovStations.cs, src/PovRepair.cs).
// A station built with a node keeps it as ZDO float "pt.b.<key>": a smelter with "chestfeed" pulls its
// ore and fuel from its builder's nearest chest, a fermenter with "double" queues a second batch
// ("pt.q…" keys) that follows the first; the batch-cook node fills a cooking station's free slots.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree;

/// <summary>PoV's settings.</summary>
public static class Tunables
{
    private static readonly Dictionary<string, float> Values = new() { ["feed.every"] = 1f, ["feed.radius"] = 10f, ["repair.dust"] = 10f };

    public static float Of(string key) => Values.TryGetValue(key, out float value) ? value : 0f;
}

/// <summary>The nodes a station was built with.</summary>
public static class Built
{
    public static bool Has(ZNetView view, string key) => view && view.IsValid() && view.GetZDO().GetFloat("pt.b." + key, 0f) > 0f;

    public static void Mark(ZNetView view, string key) => view.GetZDO().Set("pt.b." + key, 1f);

    /// <summary>Carries the older loom-chain mark over to the chest feed.</summary>
    public static void Sync(ZNetView view)
    {
        ZDO zdo = view.GetZDO();
        if (zdo.GetFloat("pt.b.loomchain", 0f) > 0f && zdo.GetFloat("pt.b.chestfeed", 0f) <= 0f) zdo.Set("pt.b.chestfeed", 1f);
    }
}

public static class CraftSmith
{
    public static string KeyFor(Smelter smelter) => "chestfeed";
    public static float Radius(Smelter smelter) => Tunables.Of("feed.radius");

    /// <summary>The nearest chest within the radius built by the smelter's builder.</summary>
    public static Container Target(Smelter smelter)
    {
        long creator = smelter.GetComponent<Piece>().GetCreator();
        Container best = null;
        float reach = Radius(smelter) * Radius(smelter);
        foreach (Container chest in Conveniences.Containers())
        {
            float distance = (chest.transform.position - smelter.transform.position).sqrMagnitude;
            if (distance <= reach && chest.GetComponent<ZNetView>().GetZDO().GetLong(ZDOVars.s_creator, 0L) == creator)
            {
                best = chest;
                reach = distance;
            }
        }
        return best;
    }

    /// <summary>Every feed interval a chest-fed smelter takes one ore or fuel from its chest.</summary>
    public static class Smelter_Feed
    {
        public static void Postfix(Smelter __instance)
        {
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !view.IsOwner()) return;
            Built.Sync(view);
            ZDO zdo = view.GetZDO();
            if (!Built.Has(view, KeyFor(__instance)) || Time.time < zdo.GetFloat("pt.feed.next", 0f)) return;
            zdo.Set("pt.feed.next", Time.time + Tunables.Of("feed.every"));
            Container chest = Target(__instance);
            if (!chest) return;
            foreach (ItemDrop.ItemData item in chest.GetInventory().GetAllItems())
            {
                string name = item.m_dropPrefab ? item.m_dropPrefab.name : "";
                bool ore = __instance.m_conversion.Any(c => c.m_from && c.m_from.name == name) && zdo.GetInt(ZDOVars.s_queued, 0) < __instance.m_maxOre;
                bool fuel = __instance.m_fuelItem && __instance.m_fuelItem.name == name && zdo.GetFloat(ZDOVars.s_fuel, 0f) < __instance.m_maxFuel - 1;
                if (!ore && !fuel) continue;
                chest.GetInventory().RemoveOneItem(item);
                if (ore) view.InvokeRPC("RPC_AddOre", name, item.m_cheated);
                else view.InvokeRPC("RPC_AddFuel");
                return;
            }
        }
    }
}

public static class Brewing
{
    /// <summary>A batch's strength follows the input's quality, its keeping time the world level.</summary>
    public static float Power(ItemDrop.ItemData item) => item.m_quality;
    public static float Keep(ItemDrop.ItemData item) => 1f + item.m_worldLevel;
}

public static class CraftBrewer
{
    /// <summary>Queues a second batch in a busy double fermenter, paid with one item of the user's.</summary>
    public static bool Queue(Fermenter fermenter, Humanoid user, ItemDrop.ItemData item)
    {
        ZNetView view = fermenter.GetComponent<ZNetView>();
        ZDO zdo = view.GetZDO();
        if (!Built.Has(view, "double") || item?.m_dropPrefab == null || zdo.GetInt("pt.q", 0) != 0 ||
            !fermenter.m_conversion.Any(c => c.m_from && c.m_from.name == item.m_dropPrefab.name)) return false;
        if (!user.GetInventory().RemoveOneItem(item)) return false;
        zdo.Set("pt.q", item.m_dropPrefab.name.GetStableHashCode());
        zdo.Set("pt.q.power", Brewing.Power(item));
        zdo.Set("pt.q.keep", Brewing.Keep(item));
        zdo.Set("pt.work.queued-brewer", user is Player player ? player.GetPlayerID() : 0L);
        if (ZNetScene.instance.GetPrefab("PT_FermQueue") is { } effect) Object.Instantiate(effect, fermenter.transform.position, Quaternion.identity);
        return true;
    }

    /// <summary>An item given to a busy double fermenter goes to the queue.</summary>
    public static class Fermenter_AddItem
    {
        public static bool Prefix(Fermenter __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            if (__instance.GetStatus() == Fermenter.Status.Empty || !Built.Has(__instance.GetComponent<ZNetView>(), "double")) return true;
            __result = Queue(__instance, user, item);
            return false;
        }
    }

    /// <summary>After a tap the queued batch starts fermenting.</summary>
    public static class Fermenter_Promote
    {
        public static void Postfix(Fermenter __instance)
        {
            ZNetView view = __instance.GetComponent<ZNetView>();
            ZDO zdo = view.GetZDO();
            int queued = zdo.GetInt("pt.q", 0);
            if (queued == 0 || !view.IsOwner() || __instance.GetStatus() != Fermenter.Status.Empty) return;
            zdo.Set("pt.q", 0);
            view.InvokeRPC("RPC_AddItem", ZNetScene.instance.GetPrefab(queued).name, false);
        }
    }

    /// <summary>When the fermenter is emptied, the queued batch drops too.</summary>
    public static class Fermenter_DropQueue
    {
        public static void Prefix(Fermenter __instance)
        {
            ZDO zdo = __instance.GetComponent<ZNetView>().GetZDO();
            int queued = zdo.GetInt("pt.q", 0);
            if (queued == 0) return;
            __instance.drop(ZNetScene.instance.GetPrefab(queued), 1, false);
            zdo.Set("pt.q", 0);
        }
    }
}

public static partial class CraftCook
{
    private static bool batching;

    /// <summary>With the batch-cook node, one item put on a cooking station fills its other free slots too.</summary>
    public static class Station_CookItem
    {
        public static void Postfix(CookingStation __instance, Humanoid user, ItemDrop.ItemData item, bool __result)
        {
            if (!__result || batching || user is not Player player || !Nodes.Has(player, Stat.BatchCook)) return;
            ZDO zdo = __instance.GetComponent<ZNetView>().GetZDO();
            int free = Enumerable.Range(0, __instance.m_slots.Length).Count(i => zdo.GetString("slot" + i, "") == "");
            batching = true;
            try
            {
                for (; free > 0 && user.GetInventory().ContainsItem(item) && __instance.CookItem(user, item); free--) { }
            }
            finally { batching = false; }
        }
    }
}
