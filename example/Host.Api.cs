// The example host as another mod calling CraftFrom.API: `api …` commands, one per call, pass what
// the line names and print what comes back, completion statuses included.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Component = UnityEngine.Component;

namespace CraftFrom.Example;

public sealed partial class Host
{
    /// <summary>
    /// ApiProvider is the provider id given to RegisterContainerPolicy and
    /// RegisterCarriedMaterialSource. Each field keeps one live handle: the latest use or deposit
    /// request, the policy registration, and the carried-source registration.
    /// </summary>
    private const string ApiProvider = "example.host";
    /// <summary>
    /// A new use or deposit overwrites apiRequest, so `api cancel` reaches only the request made
    /// last. The policy and carry commands dispose their old handle before they store a new one.
    /// </summary>
    private IDisposable apiRequest, apiPolicy, apiCarried;

    /// <summary>PREFAB N pairs from the words at start on.</summary>
    private static (string[] Prefabs, int[] Amounts) Pairs(string[] args, int start)
    {
        // Flags are dropped wherever they stand, and the words left alternate name and amount. For
        // example, ["3","Wood","2","--fail","Stone","1"] from start 1 gives prefabs [Wood, Stone]
        // and amounts [2, 1].
        string[] words = args.Skip(start).Where(w => !w.StartsWith("--")).ToArray();
        // With an odd number of words, the last name has no amount, so Prefabs is one longer than
        // Amounts.
        return (words.Where((_, i) => i % 2 == 0).ToArray(), words.Where((_, i) => i % 2 == 1).Select(Int).ToArray());
    }

    /// <summary>
    /// Items whose m_dropPrefab is missing or destroyed fail Unity's bool test and are skipped. The
    /// first match wins, and no match throws ArgumentException.
    /// </summary>
    private ItemDrop.ItemData Held(string prefab) =>
        Player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == prefab)
        ?? throw new ArgumentException("the player holds no " + prefab);

    /// <summary>
    /// If several recipes make the same item, the first one in ObjectDB.m_recipes is used.
    /// </summary>
    private static Recipe RecipeOf(string item) =>
        ObjectDB.instance.m_recipes.FirstOrDefault(r => r.m_item && r.m_item.name == item) ?? throw new ArgumentException("no recipe " + item);

    /// <summary>
    /// Returns the first component on the object that is one of the six station types. An object
    /// holding none of them throws.
    /// </summary>
    private Component Station(string name) =>
        Find(name).GetComponents<Component>().FirstOrDefault(c => c is Smelter or CookingStation or Fireplace or Fermenter
            or ShieldGenerator or Turret) ?? throw new ArgumentException(name + " is no station");

    private void Completed(string call, int count, string status) => Print($"api {call} completed: {status} ({count} units)");

    [Command("api")]
    private void Api(string[] args)
    {
        string[] rest = args.Skip(1).ToArray();
        // The first word picks the call and the rest go on as arguments. An empty args array
        // throws IndexOutOfRangeException here.
        switch (args[0])
        {
            case "available": Print("api available: " + API.IsMaterialServiceAvailable(Player)); break;
            case "count": Print($"api count {rest[0]}: {API.GetAvailableMaterialCount(Player, rest[0], null)}"); break;
            case "units":
                (string[] prefabs, int[] amounts) = Pairs(rest, 1);
                // For `api units MAX PREFAB N…`, the first word is read with Int and the pairs are
                // read from the second word on.
                Print("api units: " + API.GetAvailableMaterialUnits(Player, prefabs, amounts, Int(rest[0]), null));
                break;
            case "use": Use(rest); break;
            // Dispose leaves apiRequest set, so a second cancel disposes the same handle again.
            case "cancel": apiRequest?.Dispose(); Frames(2); break;
            case "cheated": Print("api cheated: " + API.GetCurrentMaterialCheated()); break;
            case "plain": Print($"api plain {rest[0]}: {API.IsPlainDepositItem(Held(rest[0]))}"); break;
            case "policy":
                apiPolicy?.Dispose();
                // The policy names are all the words after `policy`. The predicate ignores the
                // chest and accepts only the local player's id.
                apiPolicy = API.RegisterContainerPolicy(ApiProvider, rest, (chest, id) => id == Player.GetPlayerID());
                Print("api policy: " + string.Join(", ", rest));
                break;
            case "deposit": Deposit(rest); break;
            case "blocked": Print($"api blocked {rest[0]}: {API.IsMaterialTargetBlocked(Find(rest[0]).GetComponent<Container>())}"); break;
            case "handoff": Handoff(rest); break;
            case "carry": Carry(rest); break;
            case "uncarry": apiCarried?.Dispose(); apiCarried = null; Print("api uncarry"); break;
            case "buildreq":
                bool known = API.TryGetBuildingRequirement(Player, ZNetScene.instance.GetPrefab(rest[0]).GetComponent<Piece>(), Int(rest[1]),
                    out int have, out int need, out bool affordable);
                Print($"api buildreq {rest[0]} {rest[1]}: {known} {have}/{need} affordable={affordable}");
                break;
            case "recipereq":
                // The form is `recipereq RECIPE N [QUALITY [X]]`. For example, "SwordIron 2 3"
                // gives quality 3 and passes the held SwordIron, while quality 1 passes null
                // instead of a held item. The fourth word defaults to 1, and N is passed as the
                // sixth argument.
                int quality = rest.Length > 2 ? Int(rest[2]) : 1;
                Recipe recipe = RecipeOf(rest[0]);
                bool shown = API.TryGetRecipeRequirement(Player, recipe, quality > 1 ? Held(rest[0]) : null, quality,
                    rest.Length > 3 ? Int(rest[3]) : 1, Int(rest[1]), out int available, out int needed, out bool unselected);
                Print($"api recipereq {rest[0]} {rest[1]}: {shown} {available}/{needed} unselected={unselected}");
                break;
            case "queued":
                bool queued = API.TryGetQueuedCraftOutput(Player, RecipeOf(rest[0]), out int output, out bool awaiting);
                Print($"api queued {rest[0]}: {queued} output={output} awaiting={awaiting}");
                break;
            case "inputs":
                ItemDrop[] inputs = API.GetStationInputs(Station(rest[0]));
                // A null result prints "unavailable", which keeps it apart from an empty list that
                // prints nothing after the colon.
                Print($"api inputs {rest[0]}: " + (inputs == null ? "unavailable" : string.Join(", ", inputs.Select(i => i.name))));
                break;
            case "fuel": Print($"api fuel {rest[0]}: {API.CountStationFuel(Station(rest[0]))}"); break;
            case "fillall": Print("api fillall: " + API.IsStationFillAllRequested()); break;
            case "preview":
                // The flags are true if "fuel" or "all" appears anywhere among the words, rest[0]
                // included. Items, Available, Planned and Backpack are read in parallel by index.
                StationHoverPreview preview = API.GetStationHoverPreview(Station(rest[0]), rest.Contains("fuel"), rest.Contains("all"));
                Print($"api preview {rest[0]}: {preview.Status}, next {preview.NextIndex}, collect {preview.CompletedSlots}" +
                      string.Concat(preview.Items.Select((item, i) =>
                          $", {item.name} {preview.Available[i]} available {preview.Planned[i]} planned {preview.Backpack[i]} carried")));
                break;
            case "povnodes": Print("api povnodes: " + API.RequirePoVChestNodes); break;
            case "povrepair":
                // The immediate result is printed first. The completion line appears only when the
                // callback runs.
                bool started = API.TryRequestPovUniqueRepair(Player, Held(rest[0]), () => true,
                    success => Print($"api povrepair completed: {success}"));
                Print($"api povrepair {rest[0]}: {started}");
                Frames(2);
                break;
            default: throw new ArgumentException("unknown api call " + args[0]);
        }
    }

    /// <summary>
    /// use MAX MAKE PREFAB N… [--fail] [--cancel]: each unit pays PREFAB N… and makes one MAKE; --fail throws
    /// before the receipt; --cancel disposes the request as soon as it is returned.
    /// </summary>
    private void Use(string[] args)
    {
        bool fail = args.Contains("--fail");
        (string[] prefabs, int[] amounts) = Pairs(args, 2);
        string make = args[1];
        var made = new Dictionary<int, ItemDrop.ItemData>();
        // The use request gets an apply callback, a rollback callback and a completion callback.
        apiRequest = API.RequestMaterialUse(Player, prefabs, amounts, Int(args[0]), null, () => true,
            (unit, receipt) =>
            {
                // Each applied unit adds one MAKE and records it under the unit number, so
                // rollback removes that exact item rather than any MAKE.
                made[unit] = Player.GetInventory().AddItem(make, 1, 1, 0, Player.GetPlayerID(), Player.GetPlayerName());
                Print($"api use apply {unit}: made {make}, cheated={API.GetCurrentMaterialCheated()}");
                // With --fail, the item is already added and recorded when the throw happens, and
                // receipt() is never reached for that unit.
                if (fail) throw new InvalidOperationException("apply failed");
                receipt();
            },
            unit =>
            {
                // If apply never ran for a unit, made has no entry for it and this lookup throws
                // KeyNotFoundException.
                Player.GetInventory().RemoveItem(made[unit], 1);
                Print($"api use rollback {unit}: removed {make}");
            },
            (count, status) => Completed("use", count, status));
        // With --cancel, the request is disposed right after RequestMaterialUse returns, before
        // Frames(2) runs.
        if (args.Contains("--cancel")) apiRequest.Dispose();
        Frames(2);
    }

    /// <summary>deposit NAME PREFAB N…: moves the amounts into the container NAME.</summary>
    private void Deposit(string[] args)
    {
        Container destination = Find(args[0]).GetComponent<Container>();
        (string[] prefabs, int[] amounts) = Pairs(args, 1);
        // The wanted list is rebuilt on every call. For example, `deposit box Wood 5 Stone 2`
        // yields [(Wood,5),(Stone,2)].
        apiRequest = API.RequestMaterialDeposit(Player, destination,
            () => prefabs.Select((p, i) => new KeyValuePair<string, int>(p, amounts[i])).ToArray(), null, () => true,
            found =>
            {
                // Fill puts whatever the service found into the destination. The callback returns
                // false when nothing was found.
                foreach (KeyValuePair<string, int> item in found) Fill(destination.GetInventory(), item.Key, item.Value);
                Print("api deposit put " + string.Join(", ", found.Select(f => $"{f.Key} x{f.Value}")));
                return found.Length > 0;
            },
            () => Print("api deposit rollback"),
            (count, status) => Completed("deposit", count, status));
        Frames(2);
    }

    /// <summary>handoff PROVIDER NAME: the server takes NAME back from the first peer, as a mod relaying its payload would.</summary>
    private void Handoff(string[] args)
    {
        ZDO state = Find(args[1]).GetComponent<ZNetView>().GetZDO();
        var payload = new ZPackage();
        state.Serialize(payload);
        // The unchecked ushort cast wraps the previous revision, so OwnerRevision 5 gives 4 and 0
        // gives 65535. With no peers, FirstOrDefault passes null.
        bool accepted = API.AcceptMaterialDestinationHandoff(args[0], state, ZNet.instance.GetPeers().FirstOrDefault(),
            unchecked((ushort)(state.OwnerRevision - 1)), payload.GetArray());
        Print($"api handoff {args[1]}: {accepted}");
    }

    /// <summary>carry ITEM PREFAB N…: the held ITEM carries a bag of those materials.</summary>
    private void Carry(string[] args)
    {
        ItemDrop.ItemData bag = Held(args[0]);
        // The bag has 4×2 = 8 slots, so Fill throws "no room" once the pairs need more stacks than
        // that.
        var contents = new Inventory("bag", null, 4, 2);
        (string[] prefabs, int[] amounts) = Pairs(args, 1);
        for (int i = 0; i < prefabs.Length; i++) Fill(contents, prefabs[i], amounts[i]);
        apiCarried?.Dispose();
        // The source offers the bag only while the player's inventory still contains it. The same
        // contents inventory is always returned, and only that inventory is accepted.
        apiCarried = API.RegisterCarriedMaterialSource(ApiProvider, player => player.GetInventory().ContainsItem(bag) ? bag : null,
            (player, item) => contents, (player, item, inventory) => inventory == contents,
            (player, item, inventory) => Print("api carry saved: " + Contents(inventory)));
        Print($"api carry {args[0]}: {Contents(contents)}");
    }
}
