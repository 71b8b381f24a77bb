// Stand-in for the game's ZoneSystem: the location kinds, where each was placed, and the world's global keys.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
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
    public int m_seed = 12345;

    void Awake()
    {
        instance = this;
    }

    public bool GetGlobalKey(string name)
    {
        return m_globalKeys.Contains(name.ToLowerInvariant());
    }

    public void SetGlobalKey(string name)
    {
        m_globalKeys.Add(name.ToLowerInvariant());
    }

    public void RemoveGlobalKey(string name)
    {
        m_globalKeys.Remove(name.ToLowerInvariant());
    }

    void Start()
    {
        GenerateLocations();
    }

    // Places each location's quantity in free 64 m zones of its biome, within its distance band, from the world seed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateLocations()
    {
        // The seed here is the fixed m_seed field, so every run gives the same layout. The game
        // takes its seed from the loaded world and checks altitude and other placement rules
        // besides biome and distance.
        System.Random rng = new System.Random(m_seed);
        foreach (ZoneLocation loc in m_locations)
        {
            float max = loc.m_maxDistanceFromCenter > 0f ? loc.m_maxDistanceFromCenter : 10000f;
            for (int placed = 0, tries = 0; placed < loc.m_quantity && tries < 100000; tries++)
            {
                float d = Mathf.Lerp(loc.m_minDistanceFromCenter, max, (float)rng.NextDouble());
                float a = (float)(rng.NextDouble() * 2.0 * System.Math.PI);
                Vector3 p = new Vector3(d * (float)System.Math.Cos(a), 0f, d * (float)System.Math.Sin(a));
                Vector2i zone = new Vector2i(Mathf.FloorToInt((p.x + 32f) / 64f), Mathf.FloorToInt((p.z + 32f) / 64f));
                if ((loc.m_biome != Heightmap.Biome.None && Heightmap.FindBiome(p) != loc.m_biome) || m_locationInstances.ContainsKey(zone)) continue;
                m_locationInstances[zone] = new LocationInstance { m_location = loc, m_position = p };
                placed++;
            }
        }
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
