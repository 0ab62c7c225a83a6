// Stand-in for the RepairRequiresMaterials mod (the mod is not available here); written from CraftFrom's
// callers (src/PovRepair.cs). The mod can take over the repair button; CraftFrom asks it whether it does.
using BepInEx;
using BepInEx.Configuration;

namespace RepairRequiresMaterials;

[BepInPlugin("zenritor.RepairRequiresMaterials", "RepairRequiresMaterials", "1.0.0")]
public class RepairRequiresMaterialsPlugin : BaseUnityPlugin
{
    internal static ConfigEntry<bool> RepairButton;

    private void Awake() => RepairButton = Config.Bind("General", "HandleRepairButton", true);

    private void OnDestroy() => RepairButton = null;
}

public static class CraftFromRepairIntegration
{
    /// <summary>Whether the repair button at the player's station is this mod's.</summary>
    public static bool HandlesRepairButton(Player player) =>
        RepairRequiresMaterialsPlugin.RepairButton?.Value == true && player && player.GetCurrentCraftingStation();
}
