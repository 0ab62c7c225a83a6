// Stand-in for Valheim's UI (crafting panel, build HUD, messages, overlay visibility checks; game code is not available here); written from CraftFrom's callers.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// The inventory and crafting panel. Rows are plain objects holding their text; the host reads
/// m_availableRecipes and m_recipeRequirementList.
public partial class InventoryGui : MonoBehaviour
{
    /// One entry of the recipe list: a new craft (ItemData null) or an upgrade of ItemData.
    public readonly struct RecipeEntry
    {
        public RecipeEntry(Recipe recipe, ItemDrop.ItemData item, bool canCraft) { Recipe = recipe; ItemData = item; CanCraft = canCraft; }
        public Recipe Recipe { get; }
        public ItemDrop.ItemData ItemData { get; }
        public bool CanCraft { get; }
    }

    public static InventoryGui instance;
    public int m_multiCraftAmount = 1;
    public float m_autoCloseDistance = 4f;
    public float m_craftDuration = 0f;
    public GameObject[] m_recipeRequirementList;
    public InventoryGrid m_playerGrid;
    public readonly List<RecipeEntry> m_availableRecipes = new();
    /// Whether the selected recipe can be crafted now (the Craft button's state).
    public bool m_canCraft;
    public bool m_multiCrafting;
    public Container m_currentContainer;
    private bool m_visible;
    private RecipeEntry m_selectedRecipe;
    private int m_selectedVariant;
    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;
    private int m_craftVariant;
    private float m_craftTimer = -1f;
    private Inventory m_dragInventory;
    private readonly List<Piece.Requirement> m_reqList = new();

    private void Awake()
    {
        instance = this;
        m_recipeRequirementList = new GameObject[4];
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
            m_recipeRequirementList[i] = NewRequirementRow("req" + i, transform);
        m_playerGrid = new GameObject("PlayerGrid", typeof(InventoryGrid)).GetComponent<InventoryGrid>();
        m_playerGrid.transform.SetParent(transform);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    /// A requirement row: children res_icon (Image), res_name and res_amount (TMP_Text).
    public static GameObject NewRequirementRow(string name, Transform parent)
    {
        var row = new GameObject(name);
        row.transform.SetParent(parent);
        new GameObject("res_icon", typeof(Image)).transform.SetParent(row.transform);
        new GameObject("res_name", typeof(TextMeshProUGUI)).transform.SetParent(row.transform);
        new GameObject("res_amount", typeof(TextMeshProUGUI)).transform.SetParent(row.transform);
        return row;
    }

    public static bool IsVisible() => instance && instance.m_visible;

    public void Show(Container container = null)
    {
        m_visible = true;
        m_currentContainer = container;
        UpdateCraftingPanel(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_visible = false;
        // Clears the container reference without calling its SetInUse(false), which Valheim's Hide
        // does when it closes a chest.
        m_currentContainer = null;
        m_craftTimer = -1f;
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!m_visible || !player) return;
        // m_autoCloseDistance is never read here, whereas Valheim's panel hides itself once the
        // player is farther than that from the open container.
        if (player.IsDead()) { Hide(); return; }
        UpdateRecipe(player, Time.deltaTime);
    }

    public void UpdateCraftingPanel(bool focusView = false)
    {
        Player player = Player.m_localPlayer;
        var recipes = new List<Recipe>();
        if (player) player.GetAvailableRecipes(recipes);
        UpdateRecipeList(recipes);
    }

    /// Lists each recipe as a new craft, plus one upgrade entry per owned item below its max quality.
    public void UpdateRecipeList(List<Recipe> recipes)
    {
        Player player = Player.m_localPlayer;
        Recipe selected = m_selectedRecipe.Recipe;
        ItemDrop.ItemData selectedItem = m_selectedRecipe.ItemData;
        m_availableRecipes.Clear();
        // Craft and upgrade entries share one list here, whereas Valheim shows them under separate
        // Craft and Upgrade tabs and lists only the active tab's entries.
        foreach (Recipe recipe in recipes)
        {
            AddRecipeToList(player, recipe, null, player.HaveRequirements(recipe, false, 1, 1));
            var shared = recipe.m_item.m_itemData.m_shared;
            if (shared.m_maxQuality <= 1) continue;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (item.m_shared.m_name == shared.m_name && item.m_quality < shared.m_maxQuality)
                    AddRecipeToList(player, recipe, item, player.HaveRequirements(recipe, false, item.m_quality + 1, 1));
        }
        int index = m_availableRecipes.FindIndex(e => e.Recipe == selected && e.ItemData == selectedItem);
        SetRecipe(index, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft) =>
        m_availableRecipes.Add(new RecipeEntry(recipe, item, canCraft));

    public void SetRecipe(int index, bool center)
    {
        m_selectedRecipe = index >= 0 && index < m_availableRecipes.Count ? m_availableRecipes[index] : default;
        m_selectedVariant = 0;
    }

    /// Per frame: shows the selected recipe's rows and finishes a started craft when its timer ends.
    public void UpdateRecipe(Player player, float dt)
    {
        Recipe recipe = m_selectedRecipe.Recipe;
        if (!recipe)
        {
            foreach (GameObject row in m_recipeRequirementList) row.SetActive(false);
            m_canCraft = false;
            m_craftTimer = -1f;
            return;
        }
        int quality = m_selectedRecipe.ItemData != null ? m_selectedRecipe.ItemData.m_quality + 1 : 1;
        bool allowedQuality = quality <= recipe.m_item.m_itemData.m_shared.m_maxQuality;
        int amount = m_multiCrafting ? m_multiCraftAmount : 1;
        SetupRequirementList(quality, player, allowedQuality, amount);
        m_canCraft = allowedQuality && player.HaveRequirements(recipe, false, quality, amount);
        if (m_craftTimer < 0f) return;
        m_craftTimer += dt;
        if (m_craftTimer < m_craftDuration) return;
        m_craftTimer = -1f;
        DoCrafting(player);
        UpdateCraftingPanel(false);
    }

    /// Starts crafting the selected recipe; UpdateRecipe completes it.
    public void OnCraftPressed()
    {
        Player player = Player.m_localPlayer;
        Recipe recipe = m_selectedRecipe.Recipe;
        if (!player || !recipe) return;
        m_craftRecipe = recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        m_craftVariant = m_selectedVariant;
        m_craftTimer = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        Recipe recipe = m_craftRecipe;
        if (!recipe) return;
        ItemDrop.ItemData upgrade = m_craftUpgradeItem;
        Inventory inventory = player.GetInventory();
        int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
        if (quality > recipe.m_item.m_itemData.m_shared.m_maxQuality) return;
        int multiplier = m_multiCrafting ? m_multiCraftAmount : 1;
        bool free = player.NoCostCheat() || ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost);
        if (!free && !player.HaveRequirements(recipe, false, quality, multiplier))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        if (upgrade != null && !inventory.ContainsItem(upgrade))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_itemneeded");
            return;
        }
        int amount = recipe.GetAmount(quality, out int need, out ItemDrop.ItemData single, multiplier);
        if (upgrade == null && !inventory.CanAddItem(recipe.m_item.gameObject, amount))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_inventoryfull");
            return;
        }
        // The provenance of the materials is read before they are paid.
        bool cheated = inventory.ItemCheated(recipe.m_resources, quality, true);
        if (upgrade != null && player.IsItemEquiped(upgrade)) player.UnequipItem(upgrade, false);
        if (!free)
        {
            if (recipe.m_requireOnlyOneIngredient)
            {
                if (single == null) { player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement"); return; }
                inventory.RemoveItem(single.m_shared.m_name, need, single.m_quality, true);
            }
            else player.ConsumeResources(recipe.m_resources, quality, -1, multiplier);
        }
        if (upgrade != null)
        {
            upgrade.m_quality = quality;
            upgrade.m_variant = m_craftVariant;
            upgrade.m_durability = upgrade.GetMaxDurability();
            upgrade.m_cheated |= cheated;
            inventory.Changed(false, false);
        }
        else
        {
            ItemDrop.ItemData made = inventory.AddItem(recipe.m_item.gameObject.name, amount, quality, m_craftVariant,
                player.GetPlayerID(), player.GetPlayerName());
            if (made != null && cheated) made.m_cheated = true;
        }
        player.Message(MessageHud.MessageType.TopLeft, "$msg_crafted " + recipe.m_item.m_itemData.m_shared.m_name, amount);
    }

    /// Fills the requirement rows for the selected recipe; more than four entries page every second.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupRequirementList(int quality, Player player, bool allowedQuality, int amount)
    {
        Recipe recipe = m_selectedRecipe.Recipe;
        CraftingStation station = player.GetCurrentCraftingStation();
        bool upgrader = station && station.m_upgrader;
        m_reqList.Clear();
        if (allowedQuality)
            foreach (Piece.Requirement req in recipe.m_resources)
                if (req != null && req.m_resItem && req.m_upgraderResource == upgrader && req.GetAmount(quality) > 0)
                    m_reqList.Add(req);
        GameObject[] rows = m_recipeRequirementList;
        int start = m_reqList.Count <= rows.Length ? 0
            : (int)Time.fixedTime % ((m_reqList.Count + rows.Length - 1) / rows.Length) * rows.Length;
        for (int i = 0; i < rows.Length; i++)
        {
            if (start + i < m_reqList.Count) SetupRequirement(rows[i].transform, m_reqList[start + i], player, true, quality, amount);
            else rows[i].SetActive(false);
        }
    }

    /// Fills one requirement row with icon, name and "needed" amount, red when the player has too few.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier)
    {
        var icon = elementRoot.Find("res_icon").GetComponent<Image>();
        var name = elementRoot.Find("res_name").GetComponent<TMP_Text>();
        var amountText = elementRoot.Find("res_amount").GetComponent<TMP_Text>();
        int needed = req != null && req.m_resItem ? req.GetAmount(quality) * craftMultiplier : 0;
        if (needed <= 0)
        {
            elementRoot.gameObject.SetActive(false);
            return false;
        }
        elementRoot.gameObject.SetActive(true);
        var shared = req.m_resItem.m_itemData.m_shared;
        icon.sprite = shared.m_icons.Length > 0 ? shared.m_icons[0] : null;
        name.text = Localization.instance.Localize(shared.m_name);
        amountText.text = needed.ToString();
        int have = player.GetInventory().CountItems(shared.m_name, -1, true);
        // A shortfall is shown as a steady red here, whereas Valheim blinks the amount between red
        // and its normal colour.
        amountText.color = have < needed ? Color.red : Color.white;
        return true;
    }

    public bool CanRepair(ItemDrop.ItemData item)
    {
        Player player = Player.m_localPlayer;
        CraftingStation station = player ? player.GetCurrentCraftingStation() : null;
        Recipe recipe = ObjectDB.instance ? ObjectDB.instance.GetRecipe(item) : null;
        // Unlike Valheim, this skips the item's repairable flag and compares the station level
        // with the recipe's minimum station level, where Valheim compares it with the item's
        // quality.
        if (!station || !recipe) return false;
        CraftingStation needed = recipe.m_repairStation ? recipe.m_repairStation : recipe.m_craftingStation;
        return needed && needed.m_name == station.m_name && station.GetLevel() >= recipe.m_minStationLevel;
    }

    /// Repairs the first worn item the current station can repair.
    public void RepairOneItem()
    {
        Player player = Player.m_localPlayer;
        if (!player || !player.GetCurrentCraftingStation()) return;
        var worn = new List<ItemDrop.ItemData>();
        player.GetInventory().GetWornItems(worn);
        foreach (ItemDrop.ItemData item in worn)
        {
            if (!CanRepair(item)) continue;
            item.m_durability = item.GetMaxDurability();
            player.Message(MessageHud.MessageType.Center, "$msg_repaired " + item.m_shared.m_name);
            return;
        }
        player.Message(MessageHud.MessageType.Center, "$msg_doesnotneedrepair");
    }
}

public partial class InventoryGrid : MonoBehaviour
{
    /// The template of one inventory cell: children "icon" (Image) and "amount" (TMP_Text).
    public GameObject m_elementPrefab;

    private void Awake()
    {
        m_elementPrefab = new GameObject("element");
        m_elementPrefab.SetActive(false);
        m_elementPrefab.transform.SetParent(transform);
        new GameObject("icon", typeof(Image)).transform.SetParent(m_elementPrefab.transform);
        new GameObject("amount", typeof(TextMeshProUGUI)).transform.SetParent(m_elementPrefab.transform);
    }
}

/// The build HUD: the piece grid (BuildUi), each piece's affordability and the selected piece's rows.
public partial class Hud : MonoBehaviour
{
    public static Hud instance;
    public TMP_Text m_hoverName;
    public Image m_crosshair;
    public TMP_Text m_pieceName;
    public GameObject[] m_requirementItems;
    public BuildUi m_buildUi;
    public bool m_visible = true;
    /// Whether the piece selection menu is open (the host opens and closes it).
    public bool m_pieceSelectionVisible;

    private void Awake()
    {
        instance = this;
        m_hoverName = new GameObject("HoverName", typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        m_hoverName.transform.SetParent(transform);
        m_crosshair = new GameObject("Crosshair", typeof(Image)).GetComponent<Image>();
        m_crosshair.transform.SetParent(transform);
        m_pieceName = new GameObject("PieceName", typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        m_pieceName.transform.SetParent(transform);
        m_requirementItems = new GameObject[6];
        for (int i = 0; i < m_requirementItems.Length; i++)
            m_requirementItems[i] = InventoryGui.NewRequirementRow("piece_req" + i, transform);
        m_buildUi = new GameObject("BuildUi", typeof(BuildUi)).GetComponent<BuildUi>();
        m_buildUi.transform.SetParent(transform);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public bool IsVisible() => m_visible;
    public static bool IsPieceSelectionVisible() => instance && instance.m_pieceSelectionVisible;

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        UpdateCrosshair(player, 0f);
        if (player.InPlaceMode()) SetupPieceInfo(player.GetSelectedPiece());
    }

    /// Shows the name of what the player looks at.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        GameObject hovered = player.GetHoverObject();
        Hoverable hoverable = hovered ? hovered.GetComponentInParent<Hoverable>() : null;
        m_hoverName.text = hoverable != null ? Localization.instance.Localize(hoverable.GetHoverText()) : "";
    }

    /// Rebuilds the piece buttons when the player's pieces changed, then refreshes affordability.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePieceList(Player player, bool updateAllBuildStatuses)
    {
        List<Piece> pieces = player.GetBuildPieces();
        List<BuildUiPieceButton> buttons = m_buildUi.m_pieceButtons;
        bool changed = buttons.Count != pieces.Count;
        for (int i = 0; !changed && i < pieces.Count; i++) changed = buttons[i].m_piece != pieces[i];
        if (changed)
        {
            foreach (BuildUiPieceButton old in buttons) Destroy(old.gameObject);
            buttons.Clear();
            foreach (Piece piece in pieces)
            {
                var button = new GameObject("piece_" + piece.name, typeof(BuildUiPieceButton)).GetComponent<BuildUiPieceButton>();
                button.transform.SetParent(m_buildUi.transform);
                button.m_piece = piece;
                buttons.Add(button);
            }
            updateAllBuildStatuses = true;
        }
        if (updateAllBuildStatuses) UpdatePieceBuildStatusAll(buttons, player);
        else UpdatePieceBuildStatus(buttons, player);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePieceBuildStatusAll(List<BuildUiPieceButton> buttons, Player player)
    {
        foreach (BuildUiPieceButton button in buttons)
            button.m_canBuild = player.HaveRequirements(button.m_piece, Player.RequirementMode.CanBuild);
    }

    /// Refreshes only the selected piece's button.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePieceBuildStatus(List<BuildUiPieceButton> buttons, Player player)
    {
        Piece selected = player.GetSelectedPiece();
        foreach (BuildUiPieceButton button in buttons)
            if (button.m_piece == selected)
                button.m_canBuild = player.HaveRequirements(selected, Player.RequirementMode.CanBuild);
    }

    /// Shows the selected piece's name and one requirement row per resource (quality 0).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupPieceInfo(Piece piece)
    {
        Player player = Player.m_localPlayer;
        m_pieceName.text = piece ? Localization.instance.Localize(piece.m_name) : "";
        for (int i = 0; i < m_requirementItems.Length; i++)
        {
            if (piece && i < piece.m_resources.Length)
                InventoryGui.SetupRequirement(m_requirementItems[i].transform, piece.m_resources[i], player, false, 0, 1);
            else m_requirementItems[i].SetActive(false);
        }
    }
}

/// The piece grid of the build menu; while the menu is open it refreshes the Hud's piece list.
public partial class BuildUi : MonoBehaviour
{
    public List<BuildUiPieceButton> m_pieceButtons = new();

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!player || !player.InPlaceMode() || !Hud.instance || !Hud.IsPieceSelectionVisible()) return;
        Hud.instance.UpdatePieceList(player, false);
    }
}

public partial class BuildUiPieceButton : MonoBehaviour
{
    public Piece m_piece;
    /// Whether the local player can afford the piece (the button is dimmed otherwise).
    public bool m_canBuild;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRequirements()
    {
        Player player = Player.m_localPlayer;
        m_canBuild = player && m_piece && player.HaveRequirements(m_piece, Player.RequirementMode.CanBuild);
    }
}

/// Centre and corner messages, kept in a list until the host prints them.
public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public readonly List<string> m_messages = new();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        // Messages are only stored as text here and the icon is dropped, whereas Valheim shows
        // centre messages on screen and queues top-left messages with their icon.
        string shown = Localization.instance.Localize(text) + (amount > 1 ? " x" + amount : "");
        m_messages.Add(type + ": " + shown);
    }
}

// Overlays that block the hover panel; the host opens and closes them through these flags.
public partial class Menu { public static bool s_visible; public static bool IsVisible() => s_visible; }
public partial class Console { public static bool s_visible; public static bool IsVisible() => s_visible; }
public partial class StoreGui { public static bool s_visible; public static bool IsVisible() => s_visible; }
public partial class TextInput { public static bool s_visible; public static bool IsVisible() => s_visible; }
public partial class Minimap { public static bool s_open; public static bool IsOpen() => s_open; }
public partial class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    public bool m_visible;
    private void Awake() => instance = this;
    public bool IsVisible() => m_visible;
}
public partial class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focus;
    private void Awake() => instance = this;
    public bool HasFocus() => m_focus;
}
