// Stand-in for Valheim's Container, PrivateArea, Ship, Vagon and TombStone (game code is not available here); written from CraftFrom's callers.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "$piece_chest";
    public int m_width = 5;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone = true;
    public ZNetView m_rootObjectOverride;
    public Vagon m_wagon;
    private ZNetView m_nview;
    private Piece m_piece;
    private Inventory m_inventory;
    private uint m_lastRevision = uint.MaxValue;
    private bool m_loading;
    private bool m_inUse;

    // Needs the ZNetView (and the Piece, for privacy) on the object before the Container is added.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = m_rootObjectOverride ? m_rootObjectOverride : GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("OpenRespons", RPC_OpenRespons);
        Load();
    }

    private void Update() => CheckForChanges();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckForChanges()
    {
        if (m_nview && m_nview.IsValid()) Load();
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsInUse() => m_inUse;

    // Reads s_items when the ZDO changed since the last load or save.
    public bool Load()
    {
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision) return false;
        m_lastRevision = zdo.DataRevision;
        byte[] data = zdo.GetByteArray(ZDOVars.s_items);
        if (data == null) return true;
        m_loading = true;
        m_inventory.Load(new ZPackage(data));
        m_loading = false;
        return true;
    }

    public void Save()
    {
        ZPackage package = new ZPackage();
        m_inventory.Save(package);
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_items, package.GetArray());
        m_lastRevision = zdo.DataRevision;
    }

    private void OnContainerChanged()
    {
        if (!m_loading && m_nview && m_nview.IsValid() && m_nview.IsOwner()) Save();
    }

    // Private (and Group: there are no groups here) chests open only for their creator.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckAccess(long playerID)
    {
        if (m_privacy == PrivacySetting.Public) return true;
        return m_piece && m_piece.GetCreator() == playerID;
    }

    public string GetHoverText() =>
        Localization.instance.Localize(m_name + (m_inUse ? " ($piece_container_inuse)" : "") + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");

    public string GetHoverName() => m_name;

    // Asks the owner to open the chest; the owner hands the ZDO to the opener when it is free.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player player) || !m_nview || !m_nview.IsValid()) return false;
        if (!CheckAccess(player.GetPlayerID()))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
        m_nview.InvokeRPC("RequestOpen", player.GetPlayerID());
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private void RPC_RequestOpen(long sender, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        bool granted = zdo.GetInt(ZDOVars.s_inUse, 0) == 0 && CheckAccess(playerID);
        if (granted)
        {
            zdo.Set(ZDOVars.s_inUse, 1);
            if (sender != ZNet.GetUID())
            {
                zdo.SetOwner(sender);
                ZDOMan.instance.ForceSendZDO(sender, zdo.m_uid);
            }
        }
        m_nview.InvokeRPC(sender, "OpenRespons", granted);
    }

    private void RPC_OpenRespons(long sender, bool granted)
    {
        // A granted answer only marks the chest in use here, whereas Valheim opens the inventory
        // panel on this chest.
        if (granted) m_inUse = true;
        else if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
    }

    // Closing the chest: frees it for others.
    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }
}

// A ward: enabled wards deny building and chest use inside m_radius to players who are neither the
// creator nor on the permitted list (ZDO s_permitted count, "pu_id"+i / "pu_name"+i).
public partial class PrivateArea : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_guardstone";
    public float m_radius = 32f;
    private static List<PrivateArea> m_allAreas = new List<PrivateArea>();
    private ZNetView m_nview;
    private Piece m_piece;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_allAreas.Add(this);
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.Register<bool>("SetEnabled", (sender, on) => { if (m_nview.IsOwner()) m_nview.GetZDO().Set("enabled", on); });
        m_nview.Register<long, string>("TogglePermitted", RPC_TogglePermitted);
    }

    private void OnDestroy() => m_allAreas.Remove(this);

    public bool IsEnabled() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool("enabled", false);

    public void SetEnabled(bool enabled) => m_nview.InvokeRPC("SetEnabled", enabled);

    public bool IsInside(Vector3 point, float radius)
    {
        float dx = point.x - transform.position.x, dz = point.z - transform.position.z;
        return dx * dx + dz * dz < (m_radius + radius) * (m_radius + radius);
    }

    public bool IsPermitted(long playerID)
    {
        ZDO zdo = m_nview.GetZDO();
        int count = zdo.GetInt(ZDOVars.s_permitted, 0);
        for (int i = 0; i < count; i++)
            if (zdo.GetLong("pu_id" + i, 0L) == playerID) return true;
        return false;
    }

    private void RPC_TogglePermitted(long sender, long playerID, string playerName)
    {
        if (!m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        List<(long id, string name)> list = new List<(long, string)>();
        int count = zdo.GetInt(ZDOVars.s_permitted, 0);
        for (int i = 0; i < count; i++) list.Add((zdo.GetLong("pu_id" + i, 0L), zdo.GetString("pu_name" + i, "")));
        if (list.RemoveAll(p => p.id == playerID) == 0) list.Add((playerID, playerName));
        for (int i = 0; i < list.Count; i++) { zdo.Set("pu_id" + i, list[i].id); zdo.Set("pu_name" + i, list[i].name); }
        zdo.Set(ZDOVars.s_permitted, list.Count);
    }

    private bool HaveLocalAccess()
    {
        Player player = Player.m_localPlayer;
        return player && (m_piece && m_piece.IsCreator() || IsPermitted(player.GetPlayerID()));
    }

    // The local player's right at a point: allowed when no enabled ward covers it, or when one of
    // the covering wards grants access.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        // wardCheck is ignored here, so one covering ward that grants access always suffices; in
        // Valheim, wardCheck true denies access when any enabled covering ward denies it.
        bool covered = false;
        foreach (PrivateArea area in m_allAreas)
        {
            if (!area || !area.IsEnabled() || !area.IsInside(point, radius)) continue;
            if (area.HaveLocalAccess()) return true;
            covered = true;
        }
        if (covered && flash && Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_privatezone");
        return !covered;
    }

    public string GetHoverText() =>
        Localization.instance.Localize(m_name + (IsEnabled() ? " ($piece_guardstone_active)" : " ($piece_guardstone_inactive)") + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_guardstone_activate");

    public string GetHoverName() => m_name;

    // The creator switches the ward on and off; another player adds or removes themself while it is off.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player player) || !m_nview || !m_nview.IsValid()) return false;
        if (m_piece && m_piece.IsCreator()) SetEnabled(!IsEnabled());
        else if (!IsEnabled()) m_nview.InvokeRPC("TogglePermitted", player.GetPlayerID(), player.GetPlayerName());
        else return false;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public partial class Ship : MonoBehaviour { }

public partial class Vagon : MonoBehaviour { }

public partial class TombStone : MonoBehaviour { }
