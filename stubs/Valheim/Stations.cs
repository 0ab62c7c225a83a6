// Stand-in for Valheim's production stations (Switch, Smelter, CookingStation, Fireplace, Fermenter, ShieldGenerator, Turret); game code is not available here; written from CraftFrom's callers.
// State lives in each station's ZDO; inputs arrive through the station's own RPC on the ZDO owner.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

internal static class StationStandIn
{
    internal static void Say(Humanoid user, string text)
    {
        if (user is Player player) player.Message(MessageHud.MessageType.Center, text);
    }

    internal static string Text(string text) => Localization.instance.Localize(text);

    internal static string Name(ItemDrop drop) => drop ? drop.gameObject.name : "";

    internal static double Now() => ZNet.instance ? ZNet.instance.GetTimeSeconds() : Time.time;
}

public partial class Switch : MonoBehaviour, Hoverable, Interactable
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);
    public delegate string TooltipCallback();

    public Callback m_onUse;
    public TooltipCallback m_onHover;
    public string m_name = "";
    public string m_hoverText = "";
    public float m_holdRepeatInterval = 0.2f;
    private float m_lastUseTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold && (m_holdRepeatInterval <= 0f || Time.time - m_lastUseTime < m_holdRepeatInterval)) return false;
        m_lastUseTime = Time.time;
        return m_onUse != null && m_onUse(this, user, null);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => m_onUse != null && m_onUse(this, user, item);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_onHover != null ? m_onHover() : StationStandIn.Text(m_hoverText);

    public string GetHoverName() => m_name;
}

// Ore queue: ZDO s_queued and "item"+i (prefab names); fuel: ZDO s_fuel. The owner turns each
// queued ore into its m_to item every m_secPerProduct seconds, using m_fuelPerProduct fuel.
public partial class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "";
    public Switch m_addOreSwitch;
    public Switch m_addWoodSwitch;
    public Transform m_outputPoint;
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public int m_fuelPerProduct = 1;
    public float m_secPerProduct = 10f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid()) return;
        if (m_addOreSwitch) { m_addOreSwitch.m_onUse = OnAddOre; m_addOreSwitch.m_onHover = OnHoverAddOre; }
        if (m_addWoodSwitch) { m_addWoodSwitch.m_onUse = OnAddFuel; m_addWoodSwitch.m_onHover = OnHoverAddFuel; }
        m_nview.Register<string, bool>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    private void Update() => UpdateSmelter();

    private bool IsItemAllowed(string itemName) => GetItemConversion(itemName) != null;

    private ItemConversion GetItemConversion(string itemName) =>
        m_conversion.Find(c => c != null && c.m_from && c.m_from.gameObject.name == itemName);

    private int GetQueueSize() => m_nview.GetZDO().GetInt(ZDOVars.s_queued, 0);

    private float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null)
        {
            foreach (ItemDrop.ItemData candidate in user.GetInventory().GetAllItems())
                if (candidate.m_dropPrefab && IsItemAllowed(candidate.m_dropPrefab.name)) { item = candidate; break; }
            if (item == null) { StationStandIn.Say(user, "$msg_noprocessableitems"); return false; }
        }
        if (!item.m_dropPrefab || !IsItemAllowed(item.m_dropPrefab.name)) { StationStandIn.Say(user, "$msg_wontwork"); return false; }
        if (GetQueueSize() >= m_maxOre) { StationStandIn.Say(user, "$msg_itsfull"); return false; }
        StationStandIn.Say(user, "$msg_added " + item.m_shared.m_name);
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddOre", item.m_dropPrefab.name, item.m_cheated);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_fuelItem) return false;
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (item != null && item.m_shared.m_name != fuel) { StationStandIn.Say(user, "$msg_wrongitem"); return false; }
        if (GetFuel() > m_maxFuel - 1) { StationStandIn.Say(user, "$msg_itsfull"); return false; }
        if (!user.GetInventory().HaveItem(fuel, true)) { StationStandIn.Say(user, "$msg_donthaveany " + fuel); return false; }
        StationStandIn.Say(user, "$msg_added " + fuel);
        user.GetInventory().RemoveItem(fuel, 1, -1, true);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    private void RPC_AddOre(long sender, string name, bool cheated)
    {
        if (!m_nview.IsOwner() || !IsItemAllowed(name)) return;
        int queued = GetQueueSize();
        if (queued >= m_maxOre) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("item" + queued, name);
        zdo.Set(ZDOVars.s_queued, queued + 1);
    }

    private void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_fuel, GetFuel() + 1f);
    }

    // Called every frame; the progress of the ore in work is kept in ZDO s_bakeTimer.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSmelter()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        int queued = GetQueueSize();
        bool fueled = !m_fuelItem || m_maxFuel <= 0 || GetFuel() >= m_fuelPerProduct;
        if (queued == 0 || !fueled) { zdo.Set(ZDOVars.s_bakeTimer, 0f); return; }
        // Progress grows by the frame's Time.deltaTime, so ore is smelted only while the owner
        // runs Update. Valheim's Smelter adds the world time elapsed since its last update, so it
        // also catches up on time spent unloaded.
        float acc = zdo.GetFloat(ZDOVars.s_bakeTimer, 0f) + Time.deltaTime;
        if (acc < m_secPerProduct) { zdo.Set(ZDOVars.s_bakeTimer, acc); return; }
        zdo.Set(ZDOVars.s_bakeTimer, acc - m_secPerProduct);
        ItemConversion conversion = GetItemConversion(zdo.GetString("item0", ""));
        for (int i = 0; i + 1 < queued; i++) zdo.Set("item" + i, zdo.GetString("item" + (i + 1), ""));
        zdo.Set("item" + (queued - 1), "");
        zdo.Set(ZDOVars.s_queued, queued - 1);
        if (m_fuelItem && m_maxFuel > 0) zdo.Set(ZDOVars.s_fuel, GetFuel() - m_fuelPerProduct);
        if (conversion != null && conversion.m_to)
        {
            Transform at = m_outputPoint ? m_outputPoint : transform;
            Object.Instantiate(conversion.m_to.gameObject, at.position, at.rotation);
        }
    }

    private string OnHoverAddOre() =>
        StationStandIn.Text($"{m_name} ({GetQueueSize()}/{m_maxOre})\n[<color=yellow><b>$KEY_Use</b></color>] $piece_smelter_add");

    private string OnHoverAddFuel() =>
        StationStandIn.Text($"{m_name} ({m_fuelItem?.m_itemData.m_shared.m_name} {Mathf.CeilToInt(GetFuel())}/{m_maxFuel})\n[<color=yellow><b>$KEY_Use</b></color>] $piece_smelter_add");
}

// Slots: ZDO "slot"+i string (item name) and float (cooked time), "slotstatus"+i int. A raw item
// becomes its m_to after m_cookTime and burns to m_overCookedItem after twice that.
public partial class CookingStation : MonoBehaviour, Hoverable, Interactable
{
    public enum Status { NotDone, Done, Burnt }

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public string m_name = "";
    public Switch m_addFoodSwitch;
    public Switch m_addFuelSwitch;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_overCookedItem;
    public Transform[] m_slots = new Transform[0];
    public Transform m_spawnPoint;
    public bool m_requireFire = true;
    public Transform[] m_fireCheckPoints;
    public float m_fireCheckRadius = 1f;
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public float m_secPerFuel = 5000f;
    public Skills.SkillType m_skill = Skills.SkillType.None;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid()) return;
        if (m_addFoodSwitch) { m_addFoodSwitch.m_onUse = OnAddFoodSwitch; m_addFoodSwitch.m_onHover = HoverText; }
        if (m_addFuelSwitch) { m_addFuelSwitch.m_onUse = OnAddFuelSwitch; m_addFuelSwitch.m_onHover = HoverText; }
        m_nview.Register<string>("RPC_AddItem", RPC_AddItem);
        m_nview.Register<Vector3>("RPC_RemoveDoneItem", RPC_RemoveDoneItem);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    private void Update() => UpdateCooking();

    private ZDO State => m_nview.GetZDO();

    private ItemConversion GetItemConversion(string itemName) =>
        m_conversion.Find(c => c != null && (StationStandIn.Name(c.m_from) == itemName || StationStandIn.Name(c.m_to) == itemName));

    private float GetFuel() => State.GetFloat(ZDOVars.s_fuel, 0f);

    public bool IsFireLit()
    {
        // In this stub, fire means any burning Fireplace registered within m_fireCheckRadius.
        // Valheim instead checks each point for a burning effect area, which other sources of fire
        // can provide.
        Transform[] points = m_fireCheckPoints != null && m_fireCheckPoints.Length > 0 ? m_fireCheckPoints : new[] { transform };
        foreach (Transform point in points)
            if (point && Fireplace.BurningNear(point.position, m_fireCheckRadius)) return true;
        return false;
    }

    public int GetFreeSlot()
    {
        for (int i = 0; i < m_slots.Length; i++)
            if (State.GetString("slot" + i, "") == "") return i;
        return -1;
    }

    public bool IsItemDone(string itemName) =>
        itemName == StationStandIn.Name(m_overCookedItem) && itemName != "" ||
        m_conversion.Exists(c => c != null && c.m_to && StationStandIn.Name(c.m_to) == itemName);

    public bool HaveDoneItem()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            string name = State.GetString("slot" + i, "");
            if (name != "" && IsItemDone(name)) return true;
        }
        return false;
    }

    public void GetSlot(int slot, out string itemName, out float cookedTime, out Status status)
    {
        itemName = State.GetString("slot" + slot, "");
        cookedTime = State.GetFloat("slot" + slot, 0f);
        status = (Status)State.GetInt("slotstatus" + slot, 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSlot(int slot, string itemName, float cookedTime, Status status)
    {
        State.Set("slot" + slot, itemName);
        State.Set("slot" + slot, cookedTime);
        State.Set("slotstatus" + slot, (int)status);
    }

    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && !m_addFoodSwitch && OnInteract(user);

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => !m_addFoodSwitch && OnUseItem(user, item);

    private bool OnAddFoodSwitch(Switch caller, Humanoid user, ItemDrop.ItemData item) =>
        item == null ? OnInteract(user) : OnUseItem(user, item);

    // Takes out the first done item; otherwise puts the first cookable item of the inventory on.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnInteract(Humanoid user)
    {
        if (HaveDoneItem())
        {
            m_nview.InvokeRPC("RPC_RemoveDoneItem", user.transform.position);
            return true;
        }
        foreach (ItemDrop.ItemData item in user.GetInventory().GetAllItems())
        {
            if (!item.m_dropPrefab) continue;
            ItemConversion conversion = GetItemConversion(item.m_dropPrefab.name);
            if (conversion != null && StationStandIn.Name(conversion.m_from) == item.m_dropPrefab.name) return CookItem(user, item);
        }
        StationStandIn.Say(user, "$msg_nocookitems");
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnUseItem(Humanoid user, ItemDrop.ItemData item)
    {
        ItemConversion conversion = item?.m_dropPrefab ? GetItemConversion(item.m_dropPrefab.name) : null;
        if (conversion == null || StationStandIn.Name(conversion.m_from) != item.m_dropPrefab.name)
        {
            StationStandIn.Say(user, "$msg_cantcookthis");
            return false;
        }
        if (!CookItem(user, item)) return false;
        if (user is Player player && m_skill != Skills.SkillType.None) player.RaiseSkill(m_skill, 0.4f);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CookItem(Humanoid user, ItemDrop.ItemData item)
    {
        string name = item.m_dropPrefab.name;
        if (m_requireFire && !IsFireLit()) { StationStandIn.Say(user, "$msg_needfire"); return false; }
        if (GetFreeSlot() < 0) { StationStandIn.Say(user, "$msg_nocookroom"); return false; }
        user.GetInventory().RemoveOneItem(item);
        m_nview.InvokeRPC("RPC_AddItem", name);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_AddItem(long sender, string itemName)
    {
        if (!m_nview.IsOwner() || GetItemConversion(itemName) == null) return;
        int slot = GetFreeSlot();
        if (slot >= 0) SetSlot(slot, itemName, 0f, Status.NotDone);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RemoveDoneItem(long sender, Vector3 userPoint)
    {
        if (!m_nview.IsOwner()) return;
        for (int i = 0; i < m_slots.Length; i++)
        {
            string name = State.GetString("slot" + i, "");
            if (name == "" || !IsItemDone(name)) continue;
            SpawnItem(name, i, userPoint);
            SetSlot(i, "", 0f, Status.NotDone);
            return;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnItem(string name, int slot, Vector3 userPoint)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        if (!prefab) return;
        Vector3 position = m_spawnPoint ? m_spawnPoint.position : m_slots[slot] ? m_slots[slot].position : transform.position;
        Object.Instantiate(prefab, position, Quaternion.identity);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddFuelSwitch(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_fuelItem) return false;
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (item != null && item.m_shared.m_name != fuel) { StationStandIn.Say(user, "$msg_wrongitem"); return false; }
        if (GetFuel() > m_maxFuel - 1) { StationStandIn.Say(user, "$msg_itsfull"); return false; }
        if (!user.GetInventory().HaveItem(fuel, true)) { StationStandIn.Say(user, "$msg_donthaveany " + fuel); return false; }
        StationStandIn.Say(user, "$msg_added " + fuel);
        user.GetInventory().RemoveItem(fuel, 1, -1, true);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    private void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner()) State.Set(ZDOVars.s_fuel, GetFuel() + 1f);
    }

    private void UpdateCooking()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (m_requireFire && !IsFireLit() || m_useFuel && GetFuel() <= 0f) return;
        bool cooking = false;
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string name, out float time, out Status status);
            ItemConversion conversion = name == "" ? null : GetItemConversion(name);
            if (conversion == null) continue;
            cooking = true;
            // Cooking time grows only by frame time while the owner is running. Valheim's
            // CookingStation adds the world time elapsed since its last update, so food also cooks
            // (and burns) across time spent unloaded.
            time += Time.deltaTime;
            if (status == Status.NotDone && time >= conversion.m_cookTime) SetSlot(i, StationStandIn.Name(conversion.m_to), time, Status.Done);
            else if (status == Status.Done && m_overCookedItem && time >= conversion.m_cookTime * 2f) SetSlot(i, StationStandIn.Name(m_overCookedItem), time, Status.Burnt);
            else State.Set("slot" + i, time);
        }
        if (cooking && m_useFuel) State.Set(ZDOVars.s_fuel, Mathf.Max(0f, GetFuel() - Time.deltaTime / m_secPerFuel));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => HoverText();

    // The station's text, also shown on its switches.
    private string HoverText()
    {
        string text = m_name;
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string name, out _, out Status status);
            if (name != "") text += "\n" + (ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name ?? name) + (status == Status.Done ? " ($piece_cooking_done)" : "");
        }
        if (m_useFuel) text += $"\n$piece_fire_fuel {Mathf.CeilToInt(GetFuel())}/{m_maxFuel}";
        return StationStandIn.Text(text + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_cstand_cook");
    }

    public string GetHoverName() => m_name;
}

// Fuel in ZDO s_fuel, burnt at one unit per m_secPerFuel while lit; ZDO "off" when turned off.
public partial class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    private static readonly List<Fireplace> s_all = new List<Fireplace>();
    public string m_name = "$piece_fire";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    public bool m_canRefill = true;
    public bool m_canTurnOff;
    public ItemDrop m_fuelItem;
    public float m_holdRepeatInterval = 0.2f;
    private float m_lastUseTime;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_all.Add(this);
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register("RPC_ToggleOn", sender => { if (m_nview.IsOwner()) State.Set("off", !State.GetBool("off", false)); });
        if (m_nview.IsOwner() && State.GetFloat(ZDOVars.s_fuel, -1f) < 0f) State.Set(ZDOVars.s_fuel, m_startFuel);
    }

    private void OnDestroy() => s_all.Remove(this);

    private ZDO State => m_nview.GetZDO();

    public bool IsBurning() =>
        m_nview && m_nview.IsValid() && !State.GetBool("off", false) && (m_infiniteFuel || State.GetFloat(ZDOVars.s_fuel, 0f) > 0f);

    internal static bool BurningNear(Vector3 point, float radius)
    {
        foreach (Fireplace fire in s_all)
            if (fire && fire.IsBurning() && (fire.transform.position - point).sqrMagnitude <= radius * radius) return true;
        return false;
    }

    private void Update()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || m_infiniteFuel || !IsBurning()) return;
        // Fuel burns only by frame time here. Valheim's Fireplace subtracts fuel for the world
        // time elapsed since its last update, so a fire also burns down while unloaded.
        State.Set(ZDOVars.s_fuel, Mathf.Max(0f, State.GetFloat(ZDOVars.s_fuel, 0f) - Time.deltaTime / m_secPerFuel));
    }

    // A press toggles a lit fire that can be turned off; otherwise it adds one fuel item from the inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold && (m_holdRepeatInterval <= 0f || Time.time - m_lastUseTime < m_holdRepeatInterval)) return false;
        m_lastUseTime = Time.time;
        if (m_canTurnOff && !hold && !alt && State.GetFloat(ZDOVars.s_fuel, 0f) > 0f)
        {
            m_nview.InvokeRPC("RPC_ToggleOn");
            return true;
        }
        if (!m_canRefill || !m_fuelItem) return false;
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        ItemDrop.ItemData item = user.GetInventory().GetAllItems().Find(i => i.m_shared.m_name == fuel);
        if (item == null) { StationStandIn.Say(user, "$msg_outof " + fuel); return false; }
        return UseItem(user, item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_canRefill || !m_fuelItem || item == null || item.m_shared.m_name != m_fuelItem.m_itemData.m_shared.m_name) return false;
        if (Mathf.CeilToInt(State.GetFloat(ZDOVars.s_fuel, 0f)) >= m_maxFuel) { StationStandIn.Say(user, "$msg_cantaddmore " + item.m_shared.m_name); return true; }
        StationStandIn.Say(user, "$msg_fireadding " + item.m_shared.m_name);
        m_lastUseTime = Time.time;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    private void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner()) State.Set(ZDOVars.s_fuel, Mathf.Clamp(State.GetFloat(ZDOVars.s_fuel, 0f) + 1f, 0f, m_maxFuel));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() =>
        StationStandIn.Text($"{m_name} ({(m_infiniteFuel ? "∞" : Mathf.CeilToInt(State.GetFloat(ZDOVars.s_fuel, 0f)) + "/" + m_maxFuel)})\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");

    public string GetHoverName() => m_name;
}

// Content in ZDO s_content (prefab name hash, 0 = empty), start in s_startTime (ticks of ZNet time),
// s_cheatedQueued. Cover (roof, exposure) comes from m_sheltered: there are no ray casts here.
public partial class Fermenter : MonoBehaviour, Hoverable, Interactable
{
    public enum Status { Empty, Fermenting, Exposed, Ready }

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    public string m_name = "$piece_fermenter";
    public float m_fermentationDuration = 2400f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform m_outputPoint;
    public bool m_sheltered = true;
    private ZNetView m_nview;
    private bool m_hasRoof;
    private bool m_exposed = true;
    private float m_updateCoverTimer;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.Register<string, bool>("RPC_AddItem", RPC_AddItem);
        // This stub taps at once. Valheim's Fermenter plays its tap effects and drops the product
        // only after a short delay.
        m_nview.Register("RPC_Tap", sender => { if (m_nview.IsOwner() && GetStatus() == Status.Ready) DelayedTap(); });
        UpdateCover(0f, true);
    }

    private void Update() => UpdateCover(Time.deltaTime, false);

    private ZDO State => m_nview.GetZDO();

    private ItemConversion GetConversion(int contentHash) =>
        m_conversion.Find(c => c != null && c.m_from && c.m_from.gameObject.name.GetStableHashCode() == contentHash);

    private bool IsItemAllowed(string itemName) => itemName != null && GetConversion(itemName.GetStableHashCode()) != null;

    public void UpdateCover(float dt, bool forceUpdate)
    {
        m_updateCoverTimer += dt;
        if (m_updateCoverTimer < 10f && !forceUpdate) return;
        m_updateCoverTimer = 0f;
        m_hasRoof = m_sheltered;
        m_exposed = !m_sheltered;
    }

    public double GetFermentationTime()
    {
        long start = State.GetLong(ZDOVars.s_startTime, 0L);
        return start == 0L ? -1.0 : StationStandIn.Now() - (double)start / TimeSpan.TicksPerSecond;
    }

    public Status GetStatus()
    {
        if (State.GetInt(ZDOVars.s_content, 0) == 0) return Status.Empty;
        if (GetFermentationTime() > m_fermentationDuration) return Status.Ready;
        return m_exposed ? Status.Exposed : Status.Fermenting;
    }

    // Fills an empty fermenter with the first fermentable item of the inventory, or taps a ready one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        Status status = GetStatus();
        if (status == Status.Ready) { m_nview.InvokeRPC("RPC_Tap"); return true; }
        if (status != Status.Empty) return false;
        ItemDrop.ItemData item = user.GetInventory().GetAllItems().Find(i => i.m_dropPrefab && IsItemAllowed(i.m_dropPrefab.name));
        if (item == null) { StationStandIn.Say(user, "$msg_noprocessableitems"); return false; }
        return AddItem(user, item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => AddItem(user, item);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (GetStatus() != Status.Empty || item?.m_dropPrefab == null || !IsItemAllowed(item.m_dropPrefab.name)) return false;
        StationStandIn.Say(user, "$msg_added " + item.m_shared.m_name);
        user.GetInventory().RemoveOneItem(item);
        m_nview.InvokeRPC("RPC_AddItem", item.m_dropPrefab.name, item.m_cheated);
        return true;
    }

    private void RPC_AddItem(long sender, string name, bool cheated)
    {
        if (!m_nview.IsOwner() || GetStatus() != Status.Empty || !IsItemAllowed(name)) return;
        State.Set(ZDOVars.s_content, name.GetStableHashCode());
        State.Set(ZDOVars.s_startTime, Math.Max(1L, (long)(StationStandIn.Now() * TimeSpan.TicksPerSecond)));
        State.Set(ZDOVars.s_cheatedQueued, cheated);
    }

    // Owner side of a tap: drops the produced items and empties the fermenter.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DelayedTap()
    {
        ItemConversion conversion = GetConversion(State.GetInt(ZDOVars.s_content, 0));
        bool cheated = State.GetBool(ZDOVars.s_cheatedQueued, false);
        Clear();
        if (conversion != null && conversion.m_to) drop(conversion.m_to.gameObject, conversion.m_producedItems, cheated);
    }

    // Gives the unfermented input back (e.g. when the fermenter is removed).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropAllItems()
    {
        ItemConversion conversion = GetConversion(State.GetInt(ZDOVars.s_content, 0));
        bool cheated = State.GetBool(ZDOVars.s_cheatedQueued, false);
        Clear();
        if (conversion != null) drop(conversion.m_from.gameObject, 1, cheated);
    }

    private void Clear()
    {
        State.Set(ZDOVars.s_content, 0);
        State.Set(ZDOVars.s_startTime, 0L);
        State.Set(ZDOVars.s_cheatedQueued, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void drop(GameObject prefab, int amount, bool cheated)
    {
        Transform at = m_outputPoint ? m_outputPoint : transform;
        for (int i = 0; i < amount; i++)
            ItemDrop.OnCreateNew(Object.Instantiate(prefab, at.position, Quaternion.identity), cheated);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string status = GetStatus() switch
        {
            Status.Empty => "$piece_fermenter_empty",
            Status.Fermenting => "$piece_fermenter_fermenting",
            Status.Exposed => "$piece_fermenter_exposed",
            _ => "$piece_fermenter_ready"
        };
        return StationStandIn.Text($"{m_name} ( {status} )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_fermenter_add");
    }

    public string GetHoverName() => m_name;
}

// Fuel in ZDO s_fuel (unset reads as m_defaultFuel); the ZNetView may sit on a parent.
public partial class ShieldGenerator : MonoBehaviour
{
    public string m_name = "$piece_shieldgenerator";
    public Switch m_addFuelSwitch;
    public List<ItemDrop> m_fuelItems = new List<ItemDrop>();
    public int m_maxFuel = 10;
    public float m_defaultFuel;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        if (!m_nview || !m_nview.IsValid()) return;
        if (m_addFuelSwitch) { m_addFuelSwitch.m_onUse = OnAddFuel; m_addFuelSwitch.m_onHover = OnHoverAddFuel; }
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    /// <summary>
    /// Nothing in this stub ever lowers the fuel. Valheim's shield generator spends fuel on its
    /// shield.
    /// </summary>
    private float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, m_defaultFuel);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        string fuel = null;
        foreach (ItemDrop candidate in m_fuelItems)
        {
            string name = candidate.m_itemData.m_shared.m_name;
            if (item != null ? item.m_shared.m_name == name : user.GetInventory().CountItems(name) > 0) { fuel = name; break; }
        }
        if (fuel == null) { StationStandIn.Say(user, item != null ? "$msg_wrongitem" : "$msg_donthaveany"); return false; }
        if (GetFuel() > m_maxFuel - 1) { StationStandIn.Say(user, "$msg_itsfull"); return false; }
        StationStandIn.Say(user, "$msg_added " + fuel);
        user.GetInventory().RemoveItem(fuel, 1, -1, true);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    private void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_fuel, GetFuel() + 1f);
    }

    private string OnHoverAddFuel() =>
        StationStandIn.Text($"{m_name} ({Mathf.CeilToInt(GetFuel())}/{m_maxFuel})\n[<color=yellow><b>$KEY_Use</b></color>] $piece_shieldgenerator_add");
}

// Ammo count in ZDO s_ammo, the loaded prefab name in s_ammoType.
public partial class Turret : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class AmmoType
    {
        public ItemDrop m_ammo;
        public GameObject m_visual;
    }

    [Serializable]
    public class TrophyTarget
    {
        public ItemDrop m_item;
    }

    public string m_name = "$piece_turret";
    public int m_maxAmmo = 40;
    public string m_ammoType = "$ammo_turretbolt";
    public List<AmmoType> m_allowedAmmo = new List<AmmoType>();
    public ItemDrop m_defaultAmmo;
    public List<TrophyTarget> m_configTargets = new List<TrophyTarget>();
    public float m_holdRepeatInterval = 0.2f;
    private ZNetView m_nview;
    private ItemDrop.ItemData m_lastAmmo;
    private float m_lastUseTime;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.Register<string>("RPC_AddAmmo", RPC_AddAmmo);
    }

    /// <summary>
    /// This stub never aims or fires, so nothing lowers the ammo count. Valheim's turret spends one
    /// ammo per shot.
    /// </summary>
    public int GetAmmo() => m_nview.GetZDO().GetInt(ZDOVars.s_ammo, 0);

    public string GetAmmoType() => m_nview.GetZDO().GetString(ZDOVars.s_ammoType, "");

    private bool IsItemAllowed(string itemName) => m_allowedAmmo.Exists(a => a != null && a.m_ammo && a.m_ammo.gameObject.name == itemName);

    // A press (or a held repeat) loads ammo of the turret's type from the inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold && (m_holdRepeatInterval <= 0f || Time.time - m_lastUseTime < m_holdRepeatInterval)) return false;
        m_lastUseTime = Time.time;
        return UseItem(user, null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null)
        {
            string loaded = GetAmmo() > 0 ? GetAmmoType() : null;
            item = user.GetInventory().GetAllItems().Find(i => i.m_dropPrefab && i.m_shared.m_ammoType == m_ammoType &&
                IsItemAllowed(i.m_dropPrefab.name) && (loaded == null || loaded == i.m_dropPrefab.name));
            if (item == null) { StationStandIn.Say(user, "$msg_noturretammo"); return false; }
        }
        if (!item.m_dropPrefab || !IsItemAllowed(item.m_dropPrefab.name)) { StationStandIn.Say(user, "$msg_wontwork"); return false; }
        if (GetAmmo() > 0 && GetAmmoType() != item.m_dropPrefab.name) { StationStandIn.Say(user, "$msg_turretotherammo"); return false; }
        if (GetAmmo() >= m_maxAmmo) { StationStandIn.Say(user, "$msg_itsfull"); return false; }
        StationStandIn.Say(user, "$msg_turretloaded " + item.m_shared.m_name);
        user.GetInventory().RemoveItem(item, 1);
        if (Game.instance) Game.instance.IncrementPlayerStat(PlayerStatType.TurretAmmoAdded, 1f, item.m_cheated);
        m_nview.InvokeRPC("RPC_AddAmmo", item.m_dropPrefab.name);
        return true;
    }

    private void RPC_AddAmmo(long sender, string name)
    {
        if (!m_nview.IsOwner() || !IsItemAllowed(name)) return;
        int ammo = GetAmmo();
        if (ammo > 0 && GetAmmoType() != name || ammo >= m_maxAmmo) return;
        m_nview.GetZDO().Set(ZDOVars.s_ammoType, name);
        m_nview.GetZDO().Set(ZDOVars.s_ammo, ammo + 1);
        foreach (AmmoType type in m_allowedAmmo)
        {
            bool current = type.m_ammo && type.m_ammo.gameObject.name == name;
            if (current) m_lastAmmo = type.m_ammo.m_itemData;
            if (type.m_visual) type.m_visual.SetActive(current);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() =>
        StationStandIn.Text($"{m_name} ({GetAmmo()}/{m_maxAmmo} {GetAmmoType()})\n[<color=yellow><b>$KEY_Use</b></color>] $piece_turret_addammo");

    public string GetHoverName() => m_name;
}
