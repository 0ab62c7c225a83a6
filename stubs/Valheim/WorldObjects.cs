// Stand-in for Valheim's world-object types that CraftFrom only tests for or toggles (game code is not available here); written from CraftFrom's callers.
using UnityEngine;

public partial class TerrainModifier : MonoBehaviour
{
    private static bool s_triggerOnPlaced;

    public static void SetTriggerOnPlaced(bool trigger) => s_triggerOnPlaced = trigger;
}

public partial class TerrainOp : MonoBehaviour
{
    public static bool m_forceDisableTerrainOps;
}

public partial class DungeonGenerator : MonoBehaviour { }

public partial class Plant : MonoBehaviour { }

public partial class Pickable : MonoBehaviour { }
