// The example host's world data for chest access: a guard stone, a cart with a container, and the
// wards of the loaded ward mods, on every host, so each knows what the other places.
using UnityEngine;

namespace CraftFrom.Example;

internal static partial class World
{
    internal static void Access(bool wardIsLove, bool stuWard)
    {
        Piece("guard_stone", "$piece_guardstone", typeof(PrivateArea));
        if (stuWard) Piece("guard_stone_stu", "$piece_guardstone", typeof(PrivateArea), typeof(STUWard.ManagedWard));
        if (wardIsLove) Piece("wil_ward", "$piece_ward", typeof(WardIsLove.Util.WardMonoscript));
        Cart();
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
