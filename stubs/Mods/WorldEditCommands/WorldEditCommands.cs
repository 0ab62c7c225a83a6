// Stand-in for the World Edit Commands mod (the mod is not available here); written from CraftFrom's callers (src/BuildingInfinityHammerObject.cs).
// Its undo history is reduced to the depth of open sub-actions, which other mods' edits open and close.
using BepInEx;

namespace WorldEditCommands;

[BepInPlugin("world_edit_commands", "WorldEditCommands", "1.0.0")]
public class WorldEditCommandsPlugin : BaseUnityPlugin
{
    private void Awake() => UndoHelper.SubStack = 0;
}

public static class UndoHelper
{
    /// How many undo sub-actions are open.
    public static int SubStack;

    public static void BeginSubAction() => SubStack++;

    public static void EndSubAction()
    {
        if (SubStack > 0) SubStack--;
    }
}
