// Stand-in for the game's PrivateArea: a ward that keeps everyone but its owner from working inside its radius.
using System.Collections.Generic;
using UnityEngine;

public class PrivateArea : MonoBehaviour
{
    static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public float m_radius = 32f;
    public long m_owner;

    void Awake()
    {
        m_allAreas.Add(this);
    }

    void OnDestroy()
    {
        m_allAreas.Remove(this);
    }

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (PrivateArea area in m_allAreas)
            if (area != null && area.isActiveAndEnabled && area.m_owner != me
                && Vector3.Distance(area.transform.position, point) < area.m_radius + radius) return false;
        return true;
    }
}
