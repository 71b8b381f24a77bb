// Stand-in for the game's CraftingStation and Container: a named station with its build range, and a named chest.
using System.Collections.Generic;
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
    static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();

    public string m_name = "";
    public float m_rangeBuild = 20f;

    void Awake()
    {
        m_allStations.Add(this);
    }

    void OnDestroy()
    {
        m_allStations.Remove(this);
    }

    public static bool HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation station in m_allStations)
            if (station != null && station.isActiveAndEnabled && station.m_name == name
                && Vector3.Distance(station.transform.position, point) < station.m_rangeBuild) return true;
        return false;
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 4;
    public int m_height = 2;

    Inventory m_inventory;

    void Awake()
    {
        m_inventory = new Inventory(m_name, null, m_width, m_height);
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }
}
