// The example host's crosshair: what the player looks at, its hover text and the station panel.
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

namespace CraftFrom.Example;

public sealed partial class Host
{
    /// <summary>
    /// hover NAME [SWITCH]: looks at a placed object (or one of its station switches) for a frame,
    /// then prints the hover text, one `hover` line each, and the panel's shown cells.
    /// </summary>
    [Command("hover")]
    private void Hover(string[] args)
    {
        Localization.instance.AddWord("KEY_Use", "E");
        Player.m_hovering = args.Length > 1 ? StationSwitch(Find(args[0]), args[1]).gameObject : Find(args[0]);
        Frames(1);
        foreach (string line in Hud.instance.m_hoverName.text.Split('\n'))
            Print("hover " + Regex.Replace(line, "<[^>]*>", ""));
        Transform panel = Hud.instance.transform.Find("CraftFrom_StationHints");
        if (!panel || !panel.gameObject.activeInHierarchy) return;
        foreach (string grid in new[] { "CraftFrom_CookingProgress", "CraftFrom_Inputs" })
        {
            Transform cells = panel.Find(grid);
            for (int i = 0; cells && cells.gameObject.activeSelf && i < cells.childCount; i++)
                if (cells.GetChild(i) is { gameObject.activeSelf: true } cell) Print(Cell(cell));
        }
    }

    /// <summary>One panel cell as "cell ITEM TEXT [next]": the item named by the cell's label.</summary>
    private static string Cell(Transform cell)
    {
        TMP_Text name = cell.Find("amount").GetComponent<TMP_Text>();
        TMP_Text detail = cell.GetComponentsInChildren<TMP_Text>(true).First(t => t != name);
        GameObject item = ObjectDB.instance.m_items.FirstOrDefault(i =>
            Localization.instance.Localize(i.GetComponent<ItemDrop>().m_itemData.m_shared.m_name) == name.text);
        Color32 color = name.color;
        bool next = color.r == 255 && color.g == 215 && color.b == 90;
        return $"cell {(item ? item.name : name.text)} {detail.text}{(next ? " next" : "")}";
    }
}
