// The example host's commands for which nearby chests may be used: wards (the game's, or a ward
// mod's when it is loaded), a cart, chests in use, destroying, and the chests CraftFrom offers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace CraftFrom.Example;

public sealed partial class Host
{
    /// <summary>A player id word: a number, or `me` for the local player.</summary>
    private long Id(string word) => word == "me" ? Player.GetPlayerID() : long.Parse(word);

    /// <summary>ward NAME X Z RADIUS [mode N] [flag KIND on|off] [permit ID]… [--by ID]: an enabled
    /// ward (WardIsLove's or STUWard's when loaded, else the game's), built by the player or by ID.</summary>
    [Command("ward")]
    private void Ward(string[] args)
    {
        long creator = Player.GetPlayerID();
        int? mode = null;
        var flags = new List<(string Kind, bool On)>();
        var permits = new List<long>();
        for (int i = 4; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--by": creator = Id(args[++i]); break;
                case "mode": mode = Int(args[++i]); break;
                case "flag": flags.Add((args[i + 1], args[i + 2] == "on")); i += 2; break;
                case "permit": permits.Add(Id(args[++i])); break;
                default: throw new ArgumentException("unknown ward option " + args[i]);
            }
        }
        string prefab = mods.Contains("WardIsLove") ? "wil_ward" : mods.Contains("STUWard") ? "guard_stone_stu" : "guard_stone";
        if ((mode != null && prefab != "wil_ward") || (flags.Count > 0 && prefab == "guard_stone"))
            throw new ArgumentException(prefab == "guard_stone" ? "the game's ward has no mode or flags" : "STUWard's ward has no mode");
        GameObject ward = World.Place(prefab, Float(args[1]), Float(args[2]), creator);
        // The radius travels in the ward's ZDO, so the other host's copy covers the same ground.
        ward.GetComponent<ZNetView>().GetZDO().Set(SharedRadius, Float(args[3]));
        Radius(ward);
        if (ward.GetComponent<WardIsLove.Util.WardMonoscript>() is { } monoscript)
        {
            monoscript.SetEnabled(true);
            monoscript.SetAccessMode(mode ?? 0);
            foreach ((string kind, bool on) in flags) monoscript.SetInteractOn(kind, on);
        }
        else
        {
            ward.GetComponent<ZNetView>().InvokeRPC("SetEnabled", true);
            foreach ((string kind, bool on) in flags)
                ward.GetComponent<STUWard.ManagedWard>().SetOpen(Enum.Parse<STUWard.RestrictionOption>(kind, true), on);
        }
        foreach (long id in permits) Permit(ward, id);
        Named[args[0]] = ward;
        Frames(1);
        Print($"ward {args[0]}: radius {args[3]}" + (prefab == "guard_stone" ? "" : $" ({(prefab == "wil_ward" ? "WardIsLove" : "STUWard")})"));
    }

    private static readonly int SharedRadius = "example_radius".GetStableHashCode();

    /// <summary>Gives a ward the radius in its ZDO and returns it; 0 for anything else.</summary>
    private static float Radius(GameObject ward)
    {
        float radius = ward && ward.GetComponent<ZNetView>() is { } view && view.IsValid() ? view.GetZDO().GetFloat(SharedRadius) : 0f;
        if (radius <= 0f) return 0f;
        if (ward.GetComponent<PrivateArea>() is { } area) area.m_radius = radius;
        if (ward.GetComponent<WardIsLove.Util.WardMonoscript>() is { } monoscript) monoscript.m_radius = radius;
        return radius;
    }

    /// <summary>look NAME for a ward: its radius.</summary>
    [Describer]
    private string WardRadius(GameObject target) =>
        Radius(target) is > 0f and var radius ? "ward radius " + radius.ToString(CultureInfo.InvariantCulture) : null;

    /// <summary>permit NAME ID: adds a player to a ward's permitted list.</summary>
    [Command("permit")]
    private void PermitCommand(string[] args)
    {
        Permit(Find(args[0]), Id(args[1]));
        Frames(1);
        Print($"permitted {args[1]} at {args[0]}");
    }

    private static void Permit(GameObject ward, long id)
    {
        if (ward.GetComponent<PrivateArea>() is { } area)
        {
            if (!area.IsPermitted(id)) ward.GetComponent<ZNetView>().InvokeRPC("TogglePermitted", id, "");
        }
        else ward.GetComponent<WardIsLove.Util.WardMonoscript>().AddPermitted(id);
    }

    /// <summary>cart NAME X Z [PREFAB N]…: a cart whose container holds those items.</summary>
    [Command("cart")]
    private void Cart(string[] args)
    {
        Container container = World.Place("Cart", Float(args[1]), Float(args[2]), Player.GetPlayerID()).GetComponentInChildren<Container>();
        for (int i = 3; i + 1 < args.Length; i += 2) Fill(container.GetInventory(), args[i], Int(args[i + 1]));
        Named[args[0]] = container.gameObject;
        Frames(1);
        Print($"cart {args[0]}: {Contents(container.GetInventory())}");
    }

    /// <summary>open-chest NAME: the player opens the chest, so it is in use.</summary>
    [Command("open-chest")]
    private void OpenChest(string[] args)
    {
        Container chest = Find(args[0]).GetComponent<Container>();
        chest.Interact(Player, false, false);
        Frames(1);
        Print($"{args[0]}: {(chest.IsInUse() ? "in use" : "not opened")}");
    }

    [Command("close-chest")]
    private void CloseChest(string[] args)
    {
        Find(args[0]).GetComponent<Container>().SetInUse(false);
        Frames(1);
        Print($"{args[0]}: closed");
    }

    /// <summary>destroy NAME: removes a placed object and its ZDO.</summary>
    [Command("destroy")]
    private void DestroyCommand(string[] args)
    {
        ZNetScene.instance.Destroy(Find(args[0]).GetComponentInParent<ZNetView>().gameObject);
        Named.Remove(args[0]);
        Frames(1);
        Print("destroyed " + args[0]);
    }

    /// <summary>chests: the named chests CraftFrom's chest catalogue offers the player now.</summary>
    [Command("chests")]
    private void Chests(string[] args)
    {
        Frames(5); // past the catalogue's rescan interval
        var nearby = (IReadOnlyList<Container>)typeof(API).Assembly.GetType("CraftFrom.ChestCatalog", true)
            .GetMethod("Nearby", BindingFlags.Static | BindingFlags.NonPublic, [typeof(Player)])!.Invoke(null, [Player]);
        IEnumerable<string> offered = Named.Where(n => n.Value && nearby.Contains(n.Value.GetComponent<Container>())).Select(n => n.Key);
        Print("chests: " + (string.Join(", ", offered) is { Length: > 0 } list ? list : "(none)"));
    }
}
