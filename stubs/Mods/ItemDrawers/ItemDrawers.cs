// Stand-in for the ItemDrawers mod (the mod is not available here); written from CraftFrom's callers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace kg_ItemDrawers;

[BepInPlugin("kg.ItemDrawers", "ItemDrawers", "1.0.0")]
public class ItemDrawersPlugin : BaseUnityPlugin;

/// <summary>
/// A placed drawer holding one stack of one prefab, kept in its ZDO as Prefab, Amount and Quality.
/// The ZDO's owner answers the requests; the others only show the icon.
/// </summary>
public class DrawerComponent : MonoBehaviour, Interactable
{
    public static readonly List<DrawerComponent> AllDrawers = new();
    /// <summary>What the icon shows, as UpdateIcon last set it.</summary>
    public string m_icon = "";
    private ZNetView m_nview;
    private float m_repeatAt;

    private string Prefab => m_nview.GetZDO().GetString("Prefab", "");
    private int Amount => m_nview.GetZDO().GetInt("Amount", 0);
    private int Quality => m_nview.GetZDO().GetInt("Quality", 1);

    /// <summary>Holds at least one item of a known prefab.</summary>
    public bool ItemValid => Amount > 0 && ObjectDB.instance && ObjectDB.instance.GetItemPrefab(Prefab);

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid()) return;
        AllDrawers.Add(this);
        m_nview.Register<string, int, int>("AddItem_Request", RPC_AddItem);
        m_nview.Register<string, int, int>("AddItem_Player", RPC_AddItem_Player);
        m_nview.Register<string, int, int>("UpdateIcon", RPC_UpdateIcon);
        m_nview.Register<int>("WithdrawItem_Request", RPC_WithdrawItem_Request);
        m_nview.Register("ForceRemove", RPC_ForceRemove);
        m_nview.Register<string>("ApplyOptions", RPC_ApplyOptions);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() => AllDrawers.Remove(this);

    private void Update()
    {
        if (Time.time < m_repeatAt) return;
        m_repeatAt = Time.time + 1f;
        Repeat();
    }

    /// <summary>The owner's pass once a second: every peer's icon follows the stored stack.</summary>
    private void Repeat()
    {
        if (m_nview.IsValid() && m_nview.IsOwner()) m_nview.InvokeRPC(ZNetView.Everybody, "UpdateIcon", Prefab, Amount, Quality);
    }

    /// <summary>Takes a stack (all of it with alt).</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !ItemValid) return false;
        int stack = ObjectDB.instance.GetItemPrefab(Prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize;
        m_nview.InvokeRPC("WithdrawItem_Request", alt ? Amount : Math.Min(stack, Amount));
        return true;
    }

    /// <summary>Puts item.m_stack of that item from the user's inventory into the drawer.</summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        Inventory inventory = user.GetInventory();
        if (!item.m_dropPrefab || item.m_stack <= 0 || inventory.CountItems(item.m_shared.m_name, item.m_quality) < item.m_stack) return false;
        inventory.RemoveItem(item.m_shared.m_name, item.m_stack, item.m_quality);
        m_nview.InvokeRPC("AddItem_Request", item.m_dropPrefab.name, item.m_stack, item.m_quality);
        return true;
    }

    /// <summary>Adds the sent stack; an empty drawer takes its prefab and quality from it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_AddItem(long sender, string prefab, int amount, int quality)
    {
        if (!m_nview.IsOwner() || amount <= 0) return;
        ZDO zdo = m_nview.GetZDO();
        if (!ItemValid)
        {
            zdo.Set("Prefab", prefab);
            zdo.Set("Quality", Math.Max(1, quality));
            zdo.Set("Amount", 0);
        }
        zdo.Set("Amount", Amount + amount);
        m_nview.InvokeRPC(ZNetView.Everybody, "UpdateIcon", Prefab, Amount, Quality);
    }

    /// <summary>Items the drawer hands (or sends back) to this peer's player.</summary>
    private void RPC_AddItem_Player(long sender, string prefab, int amount, int quality)
    {
        if (Player.m_localPlayer) Player.m_localPlayer.GetInventory().AddItem(prefab, amount, quality, 0, 0L, "");
    }

    private void RPC_UpdateIcon(long sender, string prefab, int amount, int quality) =>
        m_icon = amount > 0 ? $"{prefab} x{amount}" : "";

    private void RPC_WithdrawItem_Request(long sender, int amount)
    {
        int taken = Math.Min(amount, Amount);
        if (!m_nview.IsOwner() || taken <= 0) return;
        m_nview.GetZDO().Set("Amount", Amount - taken);
        m_nview.InvokeRPC(ZNetView.Everybody, "UpdateIcon", Prefab, Amount, Quality);
        m_nview.InvokeRPC(sender, "AddItem_Player", Prefab, taken, Quality);
    }

    /// <summary>Empties the drawer into the sender's inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_ForceRemove(long sender) => RPC_WithdrawItem_Request(sender, Amount);

    /// <summary>Points an empty drawer at a prefab.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_ApplyOptions(long sender, string prefab)
    {
        if (m_nview.IsOwner() && Amount == 0) m_nview.GetZDO().Set("Prefab", prefab);
    }
}
