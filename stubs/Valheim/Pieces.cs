// Stand-in for Valheim's Piece, PieceTable, CraftingStation and StationExtension (game code is not available here); written from CraftFrom's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// A buildable piece; placed pieces keep their creator in their ZDO.
public partial class Piece : MonoBehaviour
{
    [Serializable]
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public int m_extraAmountOnlyOneIngredient;
        /// The row applies only at a station whose m_upgrader equals this.
        public bool m_upgraderResource;

        /// Quality 0 (building) and 1 take m_amount; each upgrade level takes m_amountPerLevel.
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public string m_name = "";
    public Sprite m_icon;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = Array.Empty<Requirement>();
    public bool m_repairPiece;
    public bool m_removePiece;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public long GetCreator() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L) : 0L;

    public void SetCreator(long uid)
    {
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsCreator()
    {
        long creator = GetCreator();
        return creator != 0L && Player.m_localPlayer && creator == Player.m_localPlayer.GetPlayerID();
    }

    /// The world key under which this piece costs nothing to build.
    public GlobalKeys FreeBuildKey() => GlobalKeys.NoBuildCost;
}

/// The pieces a build tool offers; the host fills m_pieces with piece prefabs.
public partial class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new();
    public int m_selectedPiece;
    public readonly List<Piece> m_availablePieces = new();

    public void UpdateAvailable(Player player)
    {
        m_availablePieces.Clear();
        foreach (GameObject prefab in m_pieces)
            if (prefab && prefab.GetComponent<Piece>() is { } piece) m_availablePieces.Add(piece);
    }

    public Piece GetSelectedPiece() =>
        m_selectedPiece >= 0 && m_selectedPiece < m_availablePieces.Count ? m_availablePieces[m_selectedPiece] : null;
}

/// A crafting station: Interact opens the crafting panel at it. Its level is 1 plus the
/// extensions of the same station kind within their range.
public partial class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    private static readonly List<CraftingStation> s_allStations = new();
    public string m_name = "";
    public bool m_upgrader;
    public float m_useDistance = 2f;
    public float m_rangeBuild = 20f;

    private void Awake() => s_allStations.Add(this);
    private void OnDestroy() => s_allStations.Remove(this);

    public static bool HaveBuildStationInRange(string name, Vector3 point) =>
        s_allStations.Any(s => s && s.isActiveAndEnabled && s.m_name == name &&
            Vector3.Distance(s.transform.position, point) <= s.m_rangeBuild);

    public int GetLevel() => 1 + StationExtension.s_all.Count(e => e && e.isActiveAndEnabled && e.m_craftingStation &&
        e.m_craftingStation.m_name == m_name && Vector3.Distance(e.transform.position, transform.position) <= e.m_maxStationDistance);

    public bool CheckUsable(Player player, bool showMessage)
    {
        if (isActiveAndEnabled && Vector3.Distance(player.transform.position, transform.position) <= m_useDistance + 2f) return true;
        if (showMessage) player.Message(MessageHud.MessageType.Center, "$msg_outofrange");
        return false;
    }

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[$KEY_Use] $piece_use");
    public string GetHoverName() => m_name;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player player) || !CheckUsable(player, true)) return false;
        player.SetCraftingStation(this);
        if (InventoryGui.instance) InventoryGui.instance.Show();
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// Raises the level of nearby stations named like m_craftingStation.
public partial class StationExtension : MonoBehaviour
{
    internal static readonly List<StationExtension> s_all = new();
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;

    private void Awake() => s_all.Add(this);
    private void OnDestroy() => s_all.Remove(this);
}
