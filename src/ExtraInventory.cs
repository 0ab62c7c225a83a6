using HarmonyLib;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

namespace CraftFrom;

// Base for an additional inventory that can serve as a material source.

internal abstract class ExtraInventory
{
    internal Inventory Inventory;
    internal bool Mutating;

    /// <summary>
    /// Ready and Save have no default, so each concrete inventory must decide when it is usable and
    /// how it is stored.
    /// </summary>
    internal abstract bool Ready();
    internal abstract void Save();
    internal virtual Component Target => null;
    internal virtual ItemData Parent => null;
    internal virtual bool PersistsParentData => false;
    internal virtual bool Allows(ItemData item) => true;

    // Checked before an item is removed as material; by default it defers to

    // Allows.

    internal virtual bool BeforeRemove(ItemData item) => Allows(item);
    internal virtual void SaveRestored() => Save();
}
