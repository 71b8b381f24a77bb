// Stand-in for the game's Game: the running world, here the part that finds and pins the closest location of a kind.
using System.Collections.Generic;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;

    void Awake()
    {
        instance = this;
    }

    public void DiscoverClosestLocation(string name, Vector3 point, string pinName, int pinType, bool showMap = true, bool discoverAll = false)
    {
        if (ZoneSystem.instance == null || Minimap.instance == null) return;
        List<Vector3> found = new List<Vector3>();
        foreach (ZoneSystem.LocationInstance li in ZoneSystem.instance.m_locationInstances.Values)
            if (li.m_location != null && li.m_location.m_prefabName == name) found.Add(li.m_position);
        if (found.Count == 0) return;
        found.Sort((a, b) => Vector3.Distance(point, a).CompareTo(Vector3.Distance(point, b)));
        foreach (Vector3 pos in discoverAll ? found : found.GetRange(0, 1))
            Minimap.instance.AddPin(pos, (Minimap.PinType)pinType, pinName, true, false);
        if (showMap) Minimap.instance.ShowPointOnMap(found[0]);
    }
}
