// Stand-in for Valheim's shield generator fuel burn (game code is not available here); written from CraftFrom's callers (StationHoverTime).
using UnityEngine;

// The owner burns one fuel unit every m_secPerFuel seconds while fuel is left.
public partial class ShieldGenerator
{
    public float m_secPerFuel = 60f;

    private void Update()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || m_secPerFuel <= 0f) return;
        float fuel = GetFuel();
        if (fuel > 0f) m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel - Time.deltaTime / m_secPerFuel));
    }
}
