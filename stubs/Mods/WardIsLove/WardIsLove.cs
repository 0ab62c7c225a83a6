// Stand-in for the WardIsLove mod (the mod is not available here); written from CraftFrom's callers (src/WardAccess.cs).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;
using WardIsLove.Extensions;

namespace WardIsLove
{
    [BepInPlugin("Azumatt.WardIsLove", "WardIsLove", "1.0.0")]
    public class WardIsLovePlugin : BaseUnityPlugin;
}

namespace WardIsLove.Util
{
    /// A ward piece: while enabled it covers m_radius around itself. Its creator, its permitted
    /// players (ZDO s_permitted, "pu_id"+i), its access mode and its per-kind interact flags, all
    /// kept in its ZDO, decide who may use what inside.
    public class WardMonoscript : MonoBehaviour
    {
        public static List<WardMonoscript> m_wardInstances = new();
        public float m_radius = 20f;
        public ZNetView m_nview;
        public WardPermissions permissionsManager;

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            permissionsManager = new WardPermissions(this);
            m_wardInstances.Add(this);
        }

        private void OnDestroy() => m_wardInstances.Remove(this);

        public bool IsEnabled() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool("enabled", false);

        public bool IsInside(Vector3 point, float radius)
        {
            float dx = point.x - transform.position.x, dz = point.z - transform.position.z;
            return dx * dx + dz * dz < (m_radius + radius) * (m_radius + radius);
        }

        // The builder's settings (the owner writes them).
        public void SetEnabled(bool enabled) => m_nview.GetZDO().Set("enabled", enabled);

        /// 0: creator and permitted players; 1: the creator only; 2: anyone.
        public void SetAccessMode(int mode) => m_nview.GetZDO().Set("accessMode", mode);

        /// KIND is Chest, CraftingStation, Smelter, Fireplace or Turret: on lets anyone use it.
        public void SetInteractOn(string kind, bool on) => m_nview.GetZDO().Set(kind + "InteractOn", on);

        public void AddPermitted(long playerID)
        {
            if (permissionsManager.IsPermitted(playerID)) return;
            ZDO zdo = m_nview.GetZDO();
            int count = zdo.GetInt(ZDOVars.s_permitted, 0);
            zdo.Set("pu_id" + count, playerID);
            zdo.Set(ZDOVars.s_permitted, count + 1);
        }
    }

    public class WardPermissions(WardMonoscript ward)
    {
        /// The creator, or by the access mode: anyone (2), nobody else (1), or a permitted player.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsPermitted(long playerID)
        {
            Piece piece = ward.GetComponent<Piece>();
            if (piece && piece.GetCreator() == playerID) return true;
            int mode = WardMonoscriptExt.GetAccessMode(ward);
            if (mode != 0) return mode == 2;
            ZDO zdo = ward.m_nview.GetZDO();
            for (int i = 0; i < zdo.GetInt(ZDOVars.s_permitted, 0); i++)
                if (zdo.GetLong("pu_id" + i, 0L) == playerID) return true;
            return false;
        }
    }
}

namespace WardIsLove.Extensions
{
    using WardIsLove.Util;

    public static class WardMonoscriptExt
    {
        public static int GetAccessMode(WardMonoscript ward) => ward.m_nview.GetZDO().GetInt("accessMode", 0);
        public static bool GetChestInteractOn(WardMonoscript ward) => InteractOn(ward, "Chest");
        public static bool GetCraftingStationInteractOn(WardMonoscript ward) => InteractOn(ward, "CraftingStation");
        public static bool GetSmelterInteractOn(WardMonoscript ward) => InteractOn(ward, "Smelter");
        public static bool GetFireplaceInteractOn(WardMonoscript ward) => InteractOn(ward, "Fireplace");
        public static bool GetTurretInteractOn(WardMonoscript ward) => InteractOn(ward, "Turret");

        private static bool InteractOn(WardMonoscript ward, string kind) => ward.m_nview.GetZDO().GetBool(kind + "InteractOn", false);
    }
}
