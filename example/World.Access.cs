// The example host's world data for chest access: a guard stone, a cart with a container, and the
// wards of the ward mods (added to the scene the first time a command needs them).
using UnityEngine;

namespace CraftFrom.Example;

internal static partial class World
{
    internal static GameObject AccessPrefab(string name)
    {
        if (ZNetScene.instance.GetPrefab(name) is { } found) return found;
        return name switch
        {
            "guard_stone" => Piece(name, "$piece_guardstone", typeof(PrivateArea)),
            "guard_stone_stu" => Piece(name, "$piece_guardstone", typeof(PrivateArea), typeof(STUWard.ManagedWard)),
            "wil_ward" => Piece(name, "$piece_ward", typeof(WardIsLove.Util.WardMonoscript)),
            "Cart" => Cart(),
            _ => throw new System.ArgumentException("no prefab " + name),
        };
    }

    /// A cart whose container lives on a child and keeps its items in the cart's ZDO.
    private static GameObject Cart()
    {
        GameObject cart = Piece("Cart", "$piece_cart", typeof(Vagon));
        var box = new GameObject("Container");
        box.transform.SetParent(cart.transform);
        Container container = box.AddComponent<Container>();
        container.m_name = "$piece_cart";
        container.m_rootObjectOverride = cart.GetComponent<ZNetView>();
        container.m_wagon = cart.GetComponent<Vagon>();
        return cart;
    }
}
