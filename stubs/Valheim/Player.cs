// Stand-in for Valheim's Character, Humanoid and Player (game code is not available here); written from CraftFrom's callers.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    protected ZNetView m_nview;
    public bool m_dead;

    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();

    public ZDOID GetZDOID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public bool IsDead() => m_dead;
    public virtual bool IsTeleporting() => false;
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }
}

/// A character with an inventory and one equipped (right hand) item.
public partial class Humanoid : Character
{
    protected Inventory m_inventory;
    protected ItemDrop.ItemData m_rightItem;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && m_rightItem == item;

    /// <summary>
    /// This stub has only a right-hand slot, so equipping any item replaces whatever is held.
    /// Valheim's Humanoid keeps separate slots (left hand, armour, utility and others) and picks
    /// one by the item's type.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        if (m_rightItem != null) UnequipItem(m_rightItem, false);
        m_rightItem = item;
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || m_rightItem != item) return;
        m_rightItem = null;
        item.m_equipped = false;
    }
}

/// The player: crafting requirements and payment, and placing pieces with a build tool held in the
/// right hand. The host presses "place" by setting m_placePressedTime = Time.time.
public partial class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new();
    public long m_playerID;
    public string m_playerName = "Player";
    public bool m_noPlacementCost;
    public bool m_teleporting;
    public GameObject m_hovering;
    public float m_placePressedTime = -1000f;
    public GameObject m_placementGhost;
    /// Where the player aims: the placement ghost stands there.
    public Vector3 m_aimPoint;
    /// MoreSpace while another piece stands at the ghost (within 0.5 units).
    public enum PlacementStatus { Valid, MoreSpace }
    /// <summary>
    /// This stub has only two statuses. Valheim's placement status has many more, such as invalid
    /// ground, no build zone and wrong biome, and any of them stops placement.
    /// </summary>
    private PlacementStatus m_placementStatus;
    public readonly Skills m_skills = new();
    private CraftingStation m_currentStation;
    private PieceTable m_buildPieces;
    private readonly HashSet<string> m_knownMaterial = new();

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        if (m_playerID == 0L) m_playerID = ZNet.GetUID();
        m_inventory.m_onChanged += OnInventoryChanged;
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;
    /// Another peer's player reads its id from its ZDO.
    public long GetPlayerID() => m_nview && m_nview.IsValid() && !m_nview.IsOwner() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID, 0L) : m_playerID;
    public string GetPlayerName() => m_playerName;
    public bool NoCostCheat() => m_noPlacementCost;
    public override bool IsTeleporting() => m_teleporting;
    /// <summary>
    /// This stub always returns false. In Valheim the answer depends on the player's current state.
    /// </summary>
    public bool InCutscene() => false;
    public GameObject GetHoverObject() => m_hovering;
    public bool IsKnownMaterial(string name) => m_knownMaterial.Contains(name);
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    private void Update()
    {
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetLong(ZDOVars.s_playerID, 0L) != m_playerID)
            m_nview.GetZDO().Set(ZDOVars.s_playerID, m_playerID);
        if (this != m_localPlayer) return;
        if (m_currentStation && !m_currentStation.CheckUsable(this, false)) m_currentStation = null;
        PieceTable tools = m_rightItem?.m_shared.m_buildPieces;
        if (tools != m_buildPieces)
        {
            m_buildPieces = tools;
            if (m_buildPieces) UpdateAvailablePiecesList();
            else if (m_placementGhost) { Destroy(m_placementGhost); m_placementGhost = null; }
        }
        bool takeInput = !InventoryGui.IsVisible() && !Menu.IsVisible() && !Console.IsVisible() && !TextInput.IsVisible() && !Minimap.IsOpen();
        UpdatePlacement(takeInput, Time.deltaTime);
        AutoPickup();
    }

    // Materials become known once they have been in the inventory.
    private void OnInventoryChanged()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) m_knownMaterial.Add(item.m_shared.m_name);
        if (InPlaceMode()) UpdateAvailablePiecesList();
    }

    /// The enabled recipes the current station (or no station) can make.
    public void GetAvailableRecipes(List<Recipe> available)
    {
        if (!ObjectDB.instance) return;
        available.AddRange(ObjectDB.instance.m_recipes.Where(r => r && r.m_enabled && r.m_item &&
            (!r.m_craftingStation || m_currentStation && r.m_craftingStation.m_name == m_currentStation.m_name)));
    }

    public bool HaveRequirements(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        if (!discover)
        {
            if (piece.m_craftingStation)
            {
                CraftingStation station = GetCurrentCraftingStation();
                if (!station || station.m_name != piece.m_craftingStation.m_name ||
                    station.GetLevel() < piece.GetRequiredStationLevel(qualityLevel)) return false;
            }
            if (NoCostCheat() || ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost)) return true;
        }
        return HaveRequirementItems(piece, discover, qualityLevel, amount);
    }

    /// Whether the inventory holds every row (or, for alternatives, one row); discover asks only
    /// whether the materials are known.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount)
    {
        CraftingStation station = GetCurrentCraftingStation();
        bool upgrader = station && station.m_upgrader;
        bool alternatives = piece.m_requireOnlyOneIngredient;
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req == null || !req.m_resItem || req.m_upgraderResource != upgrader) continue;
            int need = req.GetAmount(qualityLevel) * amount;
            if (need <= 0) continue;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            bool have = discover ? IsKnownMaterial(name) : m_inventory.CountItems(name) >= need;
            if (alternatives && have) return true;
            if (!alternatives && !have) return false;
        }
        return !alternatives;
    }

    /// For a single-ingredient recipe: the first row the inventory can pay, at its lowest quality.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData GetFirstRequiredItem(Inventory inventory, Recipe recipe, int qualityLevel, out int amount, out int extraAmount, int craftMultiplier)
    {
        CraftingStation station = GetCurrentCraftingStation();
        bool upgrader = station && station.m_upgrader;
        foreach (Piece.Requirement req in recipe.m_resources)
        {
            if (req == null || !req.m_resItem || req.m_upgraderResource != upgrader) continue;
            int need = req.GetAmount(qualityLevel) * craftMultiplier;
            if (need <= 0) continue;
            var shared = req.m_resItem.m_itemData.m_shared;
            for (int quality = 1; quality <= shared.m_maxQuality; quality++)
            {
                if (inventory.CountItems(shared.m_name, quality) < need) continue;
                amount = need;
                extraAmount = req.m_extraAmountOnlyOneIngredient;
                return inventory.GetAllItems().First(i => i.m_shared.m_name == shared.m_name && i.m_quality == quality);
            }
        }
        amount = 0;
        extraAmount = 0;
        return null;
    }

    /// Pays the rows (matching the current station's upgrader kind) from the inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        CraftingStation station = GetCurrentCraftingStation();
        bool upgrader = station && station.m_upgrader;
        foreach (Piece.Requirement req in requirements)
        {
            if (req == null || !req.m_resItem || req.m_upgraderResource != upgrader) continue;
            int amount = req.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality, true);
        }
    }

    public bool InPlaceMode() => m_buildPieces;
    public Piece GetSelectedPiece() => m_buildPieces ? m_buildPieces.GetSelectedPiece() : null;
    public List<Piece> GetBuildPieces() => m_buildPieces ? m_buildPieces.m_availablePieces : new List<Piece>();

    public void SetSelectedPiece(int index)
    {
        if (!m_buildPieces) return;
        m_buildPieces.m_selectedPiece = index;
        SetupPlacementGhost();
    }

    /// Whether the piece's station is in range and (CanBuild) the inventory holds every row,
    /// (IsKnown) the materials are known, (CanAlmostBuild) some of each is held.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece.m_craftingStation && mode != RequirementMode.IsKnown &&
            !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position)) return false;
        if (mode == RequirementMode.CanBuild && (NoCostCheat() || ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())))
            return true;
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req == null || !req.m_resItem || req.m_amount <= 0) continue;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            if (mode == RequirementMode.IsKnown ? !IsKnownMaterial(name)
                : mode == RequirementMode.CanAlmostBuild ? !m_inventory.HaveItem(name)
                : m_inventory.CountItems(name, -1, true) < req.m_amount) return false;
        }
        return true;
    }

    /// A press of "place" (m_placePressedTime within the last 0.2 s) places the selected piece
    /// at its ghost and pays for it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode()) return;
        try
        {
            if (!takeInput || Time.time - m_placePressedTime > 0.2f) return;
            m_placePressedTime = -1000f;
            Piece piece = GetSelectedPiece();
            if (!piece) return;
            if (HaveRequirements(piece, RequirementMode.CanBuild) && TryPlacePiece(piece) && !NoCostCheat())
                ConsumeResources(piece.m_resources, 0, -1, 1);
        }
        finally
        {
            UpdatePlacementGhost(false);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        UpdatePlacementGhost(false);
        if (!m_placementGhost || !m_placementGhost.activeSelf || m_placementStatus != PlacementStatus.Valid)
        {
            Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
            return false;
        }
        bool cheated = m_inventory.ItemCheated(piece.m_resources, 0, true);
        PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation, cheated);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool cheated)
    {
        // This stub only spawns the piece and marks its creator and cheated flag. Valheim's
        // placement also plays the piece's placement effects and wears down the build tool.
        GameObject created = Instantiate(piece.gameObject, pos, rot);
        if (!created.activeSelf) created.SetActive(true);
        Piece placed = created.GetComponent<Piece>();
        if (placed) placed.SetCreator(GetPlayerID());
        ZNetView nview = created.GetComponent<ZNetView>();
        if (cheated && !PlayerProfile.s_bypassCheatChecks && nview && nview.GetZDO() != null)
            CheatUtils.SetCheated(nview.GetZDO(), true);
    }

    /// The ghost stands where the player aims (m_aimPoint, set by the host), turned like the player.
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (!m_placementGhost) return;
        // This stub uses no ray cast or snapping. Valheim aims the ghost with a ray from the
        // camera and can snap it to nearby pieces.
        m_placementGhost.transform.position = m_aimPoint;
        m_placementGhost.transform.rotation = transform.rotation;
        bool blocked = StubRuntime.All.Any(g => g && g != m_placementGhost && g.activeInHierarchy && g.GetComponent<Piece>() &&
            (g.transform.position - m_aimPoint).sqrMagnitude < 0.25f);
        m_placementStatus = blocked ? PlacementStatus.MoreSpace : PlacementStatus.Valid;
    }

    /// Rebuilds the ghost of the selected piece (a copy without a network object).
    private void SetupPlacementGhost()
    {
        if (m_placementGhost) Destroy(m_placementGhost);
        m_placementGhost = null;
        Piece piece = GetSelectedPiece();
        if (!piece) return;
        bool init = ZNetView.m_forceDisableInit, terrain = TerrainOp.m_forceDisableTerrainOps;
        ZNetView.m_forceDisableInit = true;
        TerrainOp.m_forceDisableTerrainOps = true;
        try
        {
            m_placementGhost = Instantiate(piece.gameObject);
            m_placementGhost.name = piece.gameObject.name;
            m_placementGhost.SetActive(true);
        }
        finally
        {
            ZNetView.m_forceDisableInit = init;
            TerrainOp.m_forceDisableTerrainOps = terrain;
        }
        UpdatePlacementGhost(false);
    }

    /// After inventory or tool changes: the available pieces and the ghost are refreshed.
    private void UpdateAvailablePiecesList()
    {
        if (m_buildPieces) m_buildPieces.UpdateAvailable(this);
        SetupPlacementGhost();
    }
}
