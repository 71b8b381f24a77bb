// Stand-in for the game's ZoneSystem: the location kinds, where each was placed, and the world's global keys.
using System.Collections.Generic;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public class ZoneLocation
    {
        public string m_prefabName = "";
        public SoftReference<GameObject> m_prefab;
        public Heightmap.Biome m_biome;
        public float m_minDistanceFromCenter;
        public float m_maxDistanceFromCenter;
        public int m_quantity = 1;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
    }

    public static ZoneSystem instance;

    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();
    public HashSet<string> m_globalKeys = new HashSet<string>();

    void Awake()
    {
        instance = this;
    }

    public bool GetGlobalKey(string name)
    {
        return m_globalKeys.Contains(name.ToLowerInvariant());
    }
}

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public class SoftReference<T> where T : Object
{
    readonly T m_asset;
    int m_loads;

    public SoftReference(T asset)
    {
        m_asset = asset;
    }

    public bool IsLoaded
    {
        get { return m_loads > 0; }
    }

    public T Asset
    {
        get { return IsLoaded ? m_asset : null; }
    }

    public void Load()
    {
        m_loads++;
    }

    public void Release()
    {
        if (m_loads > 0) m_loads--;
    }
}
