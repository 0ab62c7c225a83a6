// The example host's player actions for building: the build menu, selecting a piece and placing it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

namespace CraftFrom.Example;

public sealed partial class Host
{
    /// <summary>
    /// Equips the build tool whose pieces hold PIECE (or the held tool, else the hammer), given when
    /// the player has none, and selects the piece.
    /// </summary>
    private void SelectPiece(string prefab)
    {
        PieceTable held = Player.GetRightItem()?.m_shared.m_buildPieces;
        ItemDrop tool = ObjectDB.instance.m_items.Select(i => i.GetComponent<ItemDrop>()).First(d => d.m_itemData.m_shared.m_buildPieces is { } table &&
            (prefab != null ? table.m_pieces.Any(p => p.name == prefab) : held ? table == held : d.name == "Hammer"));
        Inventory inventory = Player.GetInventory();
        if (!inventory.HaveItem(tool.m_itemData.m_shared.m_name)) Fill(inventory, tool.name, 1);
        ItemDrop.ItemData item = inventory.GetAllItems().First(i => i.m_shared.m_name == tool.m_itemData.m_shared.m_name);
        if (!Player.IsItemEquiped(item)) Player.EquipItem(item);
        Frames(1);
        if (prefab == null) return;
        int index = Player.GetBuildPieces().FindIndex(p => p.name == prefab);
        if (index < 0) throw new ArgumentException("no piece " + prefab);
        Player.SetSelectedPiece(index);
        Frames(1);
    }

    /// <summary>buildmenu: each piece and whether it can be built, then the selected piece's rows.</summary>
    [Command("buildmenu")]
    private void BuildMenu(string[] args)
    {
        SelectPiece(null);
        Hud.instance.m_pieceSelectionVisible = true;
        Frames(2);
        Hud.instance.m_pieceSelectionVisible = false;
        foreach (BuildUiPieceButton button in Hud.instance.m_buildUi.m_pieceButtons)
            Print($"piece {button.m_piece.name}: {(button.m_canBuild ? "can build" : "cannot build")}");
        Print("selected " + (Player.GetSelectedPiece() is { } piece ? piece.name : "(none)"));
        foreach (GameObject row in Hud.instance.m_requirementItems.Where(r => r.activeSelf))
        {
            TMP_Text amount = row.transform.Find("res_amount").GetComponent<TMP_Text>();
            Print($"  {row.transform.Find("res_name").GetComponent<TMP_Text>().text} {amount.text}{(amount.color == Color.red ? " red" : "")}");
        }
    }

    [Command("select")]
    private void Select(string[] args)
    {
        SelectPiece(args[0]);
        Print("selected " + args[0]);
    }

    /// <summary>build PIECE X Z: selects the piece, aims the ghost at x, z and presses place.</summary>
    [Command("build")]
    private void Build(string[] args)
    {
        if (Player.GetSelectedPiece() is not { } current || current.name != args[0]) SelectPiece(args[0]);
        Aim(Float(args[1]), Float(args[2]));
        var before = new HashSet<GameObject>(StubRuntime.All);
        PressPlace();
        GameObject placed = null;
        // A claim on another peer's chest places the piece a few frames later.
        for (int frame = 0; frame < 40 && !placed; frame++)
        {
            Frames(1);
            placed = StubRuntime.All.FirstOrDefault(g => g && !before.Contains(g) && g != Player.m_placementGhost &&
                g.GetComponent<Piece>() && g.GetComponent<ZNetView>() is { } view && view.IsValid());
        }
        if (placed)
        {
            string name = args.Length > 3 ? args[3] : args[0];
            Named[name] = placed;
            Print($"placed {args[0]} as {name}");
        }
        else Print($"not placed {args[0]}");
        Inv([]);
        foreach (var chest in Named.Where(n => n.Value && n.Value.GetComponent<Container>()))
            Print($"chest {chest.Key}: {Contents(chest.Value.GetComponent<Container>().GetInventory())}");
        if (mods.Contains("WorldEditCommands")) Print("undo depth " + UndoDepth());
    }

    /// <summary>hammer-select PREFAB [single|zoop]: an Infinity Hammer selection of that piece's prefab.</summary>
    [Command("hammer-select")]
    private void HammerSelect(string[] args)
    {
        SelectPiece(args[0]);
        GameObject prefab = ZNetScene.instance.GetPrefab(args[0]);
        var selection = new InfinityHammer.ObjectSelection { SelectedPrefab = prefab, SingleUse = args.Contains("single") };
        selection.Objects.Add(new InfinityHammer.SelectedObject { Prefab = args[0].GetStableHashCode() });
        if (args.Contains("zoop"))
        {
            selection.ZoopsX = 1;
            selection.Zoops[new Vector3Int(1, 0, 0)] = prefab;
        }
        InfinityHammer.Selection.Set(selection);
        Print($"hammer selection {string.Join(" ", args)}");
    }

    /// <summary>The open World Edit Commands undo sub-actions (only called with the mod loaded).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int UndoDepth() => WorldEditCommands.UndoHelper.SubStack;

    /// <summary>For look: a placed piece's creator, and whether it is marked cheated.</summary>
    [Describer]
    private string DescribePiece(GameObject target) =>
        target.GetComponent<Piece>() is { } piece && target.GetComponent<ZNetView>() is { } view && view.IsValid()
            ? $"piece {piece.m_name} by {piece.GetCreator()}{(CheatUtils.IsCheated(view.GetZDO()) ? ", cheated" : "")}"
            : null;

    /// <summary>aim X Z: moves the placement ghost; press: presses place.</summary>
    [Command("aim")]
    private void AimCommand(string[] args) => Aim(Float(args[0]), Float(args[1]));

    [Command("press")]
    private void PressCommand(string[] args) => PressPlace();

    private void Aim(float x, float z)
    {
        Player.m_aimPoint = new Vector3(x, 0f, z);
        Frames(1);
    }

    private void PressPlace() => Player.m_placePressedTime = Time.time;
}
