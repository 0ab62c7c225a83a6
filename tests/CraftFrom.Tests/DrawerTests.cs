/*
 * Tests for paying crafts from item drawers and for the drawer's deposit rules when the
 * ItemDrawers integration is loaded. Each test starts a session with that integration, builds a
 * drawer with a preset stack, then checks the stacks after crafts, refused deposits and a repeated
 * routed deposit.
 */
using Xunit;

namespace CraftFrom.Tests;

public class DrawerTests
{
    [Fact]
    public void CraftPaysFromADrawer()
    {
        using var session = new Session("--with", "ItemDrawers");
        // The drawer starts at 14 and the deposit brings it to 15. The look check then shows 10,
        // so the Whetstone took 5 Stone from the drawer and none from the player.
        session.Run("drawer d1 2 0 Stone 14", "give Stone 1", "deposit d1 Stone 1", "place piece_workbench wb 1 0", "open wb", "craft Whetstone");
        Assert.Equal(1, session.Count("player", "Whetstone"));
        Assert.Contains("drawer Stone x10, icon Stone x10", session.Run("look d1"));
    }

    [Fact]
    public void DepositOfAnotherPrefabIsSentBack()
    {
        using var session = new Session("--with", "ItemDrawers");
        string output = session.Run("drawer d1 2 0 Stone 15", "give Wood 5", "deposit d1 Wood 5");
        // A drawer holding Stone refuses Wood. The refusal prints the unchanged drawer, and the
        // player keeps all 5 Wood.
        Assert.Contains("deposit refused; d1: drawer Stone x15", output);
        Assert.Equal(5, session.Count("player", "Wood"));
    }

    [Fact]
    public void ADepositThatWouldOverflowOrOfAnotherQualityIsSentBackAndARepeatIsDropped()
    {
        using var session = new Session("--with", "ItemDrawers");
        session.Run("drawer d1 2 0 Stone 2147483600", "give Stone 50");
        // 2147483600 + 50 = 2147483650, which is more than int.MaxValue (2147483647). The deposit
        // is refused rather than wrapping the count.
        Assert.Contains("deposit refused; d1: drawer Stone x2147483600", session.Run("deposit d1 Stone 50"));
        // The player's Stone is raised to quality 2, so the next deposit differs from the drawer's
        // quality even though it is small enough to fit.
        Player.m_localPlayer.GetInventory().GetAllItems()[0].m_quality = 2;
        Assert.Contains("deposit refused; d1: drawer Stone x2147483600", session.Run("deposit d1 Stone 5"));
        Assert.Equal(50, session.Count("player", "Stone"));
        // The same routed deposit delivered twice is added once.
        var data = new ZRoutedRpc.RoutedRPCData
        {
            m_msgID = 1L << 40, m_senderPeerID = ZNet.GetUID(), m_targetPeerID = ZNet.GetUID(),
            m_targetZDO = session.Host.Named["d1"].GetComponent<ZNetView>().GetZDO().m_uid, m_methodHash = "AddItem_Request".GetStableHashCode()
        };
        // The parameters are written in the order the handler reads them: prefab, amount, then the
        // value 1.
        data.m_parameters.Write("Stone");
        data.m_parameters.Write(3);
        data.m_parameters.Write(1);
        for (int i = 0; i < 2; i++)
        {
            // Rewinds the package so the second delivery reads the same parameters under the same
            // message ID.
            data.m_parameters.SetPos(0);
            ZRoutedRpc.instance.HandleRoutedRPC(data);
        }
        // 2147483600 + 3 = 2147483603 proves that the second delivery added nothing.
        Assert.Contains("drawer Stone x2147483603", session.Run("look d1"));
    }
}
