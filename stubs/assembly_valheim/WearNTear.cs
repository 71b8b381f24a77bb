// Stand-in for the game's WearNTear: a building piece's health, kept in its ZDO, and its repair.
using UnityEngine;

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;

    public float GetHealthPercentage()
    {
        ZNetView nview = GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid() || m_health <= 0f) return 1f;
        return Mathf.Clamp01(nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) / m_health);
    }

    public bool Repair()
    {
        ZNetView nview = GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid() || GetHealthPercentage() >= 1f) return false;
        nview.GetZDO().Set(ZDOVars.s_health, m_health);
        return true;
    }
}
