// Stand-in for Valheim's Player item pickup and known materials (game code is not available here); written from CraftFrom's callers.
using System.Linq;
using UnityEngine;

public partial class Player
{
    public float m_autoPickupRange = 2f;

    /// A material becomes known to the player (as once it has been carried).
    public void AddKnownItem(ItemDrop.ItemData item) => m_knownMaterial.Add(item.m_shared.m_name);

    /// Items lying within m_autoPickupRange go into the inventory when they fit (station output,
    /// cooked food). Only drops this peer owns, or plain ones, are taken.
    private void AutoPickup()
    {
        foreach (GameObject go in StubRuntime.All.ToArray())
        {
            ItemDrop drop = go && go.activeInHierarchy ? go.GetComponent<ItemDrop>() : null;
            if (!drop || (go.transform.position - transform.position).sqrMagnitude > m_autoPickupRange * m_autoPickupRange) continue;
            ZNetView view = go.GetComponent<ZNetView>();
            if (view && !view.IsOwner() || !m_inventory.AddItem(drop.m_itemData)) continue;
            if (view) ZNetScene.instance.Destroy(go);
            else Destroy(go);
        }
    }
}
