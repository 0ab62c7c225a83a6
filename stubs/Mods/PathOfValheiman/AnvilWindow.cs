// Stand-in for Path of Valheiman's runic anvil window (the mod is not available here); written from CraftFrom's
// callers (src/PovRunes.cs, src/PovRepair.cs).
namespace PassiveTree.UI;

public static class RunicAnvilWindow
{
    /// <summary>The anvil whose window is open here (none in the example host).</summary>
    public static Container Current;

    /// <summary>The window's repair button: repairs the unique item on the anvil for dust.</summary>
    public static void RepairNow(Container anvil)
    {
        ItemDrop.ItemData item = Loot.UniqueRepair.AtAnvil(anvil);
        if (item == null) return;
        string message = null;
        bool repaired = Loot.UniqueRepair.RepairAtAnvil(anvil, item, ref message);
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, repaired ? "$msg_repaired " + item.m_shared.m_name : message);
    }
}
