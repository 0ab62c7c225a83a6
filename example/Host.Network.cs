// The example host's network side (two hosts over loopback): the peers, object names the other
// host can look up, and frames kept at real time so both peers' clocks agree.
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using HarmonyLib;
using UnityEngine;

namespace CraftFrom.Example;

public sealed partial class Host
{
    /// <summary>The ZDO string under which an object's name travels to the other host.</summary>
    private static readonly int SharedName = "example_name".GetStableHashCode();
    private readonly Stopwatch clock = new();
    private bool networked;
    private float clockStart;

    /// <summary>Uids the plug-in counts as running CraftFrom (its participant registry).</summary>
    private static HashSet<long> Participants =>
        (HashSet<long>)AccessTools.Field(AccessTools.TypeByName("CraftFrom.ChestAuthority"), "Participants").GetValue(null);

    /// <summary>From here on a networked host's frames follow real time, so both peers' clocks agree.</summary>
    private void StartNetwork(bool on)
    {
        networked = on;
        clockStart = Time.time;
        clock.Restart();
    }

    /// <summary>Names go into the objects' ZDOs; a networked host does not run ahead of real time.</summary>
    private void Pace()
    {
        if (!networked) return;
        foreach ((string name, GameObject go) in Named)
            if (go && go.GetComponentInParent<ZNetView>() is { } view && view.IsValid() && view.IsOwner() && view.GetZDO().GetString(SharedName) != name)
                view.GetZDO().Set(SharedName, name);
        foreach (GameObject go in StubRuntime.All) Radius(go);
        double ahead = Time.time - clockStart - clock.Elapsed.TotalSeconds;
        if (ahead > 0) Thread.Sleep((int)(ahead * 1000));
    }

    /// <summary>While no command waits, a networked host runs frames to keep up with real time.</summary>
    public void Idle()
    {
        if (networked && Time.time - clockStart < clock.Elapsed.TotalSeconds) Frames(1);
        else Thread.Sleep(5);
    }

    /// <summary>
    /// An object another host named, found by the name in its ZDO; a cart's name stands for its
    /// container, a child of the cart.
    /// </summary>
    private static GameObject FindShared(string name) =>
        StubRuntime.All.FirstOrDefault(go => go && go.GetComponent<ZNetView>() is { } view && view.IsValid()
                                             && view.GetZDO().GetString(SharedName) == name) is { } found
            ? found.GetComponentInChildren<Container>() is { } box ? box.gameObject : found
            : null;

    /// <summary>peers: this peer and the connected ones, and which run CraftFrom.</summary>
    [Command("peers")]
    private void Peers(string[] args)
    {
        HashSet<long> participants = Participants;
        Print($"me {ZNet.GetUID()} {(ZNet.instance.IsServer() ? "server" : "client")}, {ZNet.instance.GetPeers().Count} peers");
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            Print($"peer {peer.m_uid} {(peer.m_server ? "server" : "client")} " +
                  (participants.Contains(peer.m_uid) ? "runs CraftFrom" : "without CraftFrom"));
    }

    /// <summary>lag on|off: this host's object changes (its player's position too) wait until off.</summary>
    [Command("lag")]
    private void Lag(string[] args) => ZDOMan.instance.m_holdChanges = args[0] == "on";

    /// <summary>look NAME on a networked host also tells which peer owns the object.</summary>
    [Describer]
    private string Owner(GameObject target) =>
        networked && target.GetComponent<ZNetView>() is { } view && view.IsValid()
            ? view.IsOwner() ? "owned here" : "owned by " + view.GetZDO().GetOwner()
            : null;
}
