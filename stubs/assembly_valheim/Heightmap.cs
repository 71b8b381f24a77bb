// Stand-in for the game's Heightmap: the biomes, laid out here as rings around the world center.
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    public enum Biome { None, Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean }

    public static Biome FindBiome(Vector3 point)
    {
        float d = new Vector2(point.x, point.z).magnitude;
        if (d < 1000f) return Biome.Meadows;
        if (d < 2500f) return Biome.BlackForest;
        if (d < 4000f) return Biome.Swamp;
        if (d < 5500f) return Biome.Mountain;
        if (d < 7000f) return Biome.Plains;
        if (d < 8500f) return Biome.Mistlands;
        if (d < 10000f) return point.z >= 0f ? Biome.DeepNorth : Biome.AshLands;
        return Biome.Ocean;
    }
}
