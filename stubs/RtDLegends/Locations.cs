// Stand-in for RtD Legends' locations: its boss altars, shrines and Fae runestones, added to the
// game's location list before the world places them.
using HarmonyLib;

namespace RtDLegends
{
    /// <summary>
    /// A Harmony prefix on ZoneSystem.GenerateLocations adds one zone location for each listed
    /// name, with its biome and quantity, to the instance's location list every time that method
    /// runs.
    /// </summary>
    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.GenerateLocations))]
    static class Locations
    {
        static readonly (string name, Heightmap.Biome biome, int quantity)[] All =
        {
            ("MeadowsAltar_RtD", Heightmap.Biome.Meadows, 3), ("BlackForestAltar_RtD", Heightmap.Biome.BlackForest, 3),
            ("SwampAltar_RtD", Heightmap.Biome.Swamp, 3), ("MountainEntrance_Boss_RtD", Heightmap.Biome.Mountain, 2),
            ("MountainAltar_RtD", Heightmap.Biome.Mountain, 2), ("MistlandsEntrance_Boss_RtD", Heightmap.Biome.Mistlands, 2),
            ("MistlandsAltar_RtD", Heightmap.Biome.Mistlands, 2), ("PlainsAltar_RtD", Heightmap.Biome.Plains, 3),
            ("NecromancerAltar_RtD", Heightmap.Biome.AshLands, 2), ("SpiritShrine_RtD", Heightmap.Biome.DeepNorth, 2),
            ("ThorShrine_RtD", Heightmap.Biome.Mountain, 1),
            ("RuneStone_Fae_Meadows_RtD", Heightmap.Biome.Meadows, 2), ("RuneStone_Fae_BlacKForest_RtD", Heightmap.Biome.BlackForest, 2),
            ("RuneStone_Fae_Swamp_RtD", Heightmap.Biome.Swamp, 2), ("RuneStone_Fae_Mountain_RtD", Heightmap.Biome.Mountain, 2),
            ("RuneStone_Fae_Plains_RtD", Heightmap.Biome.Plains, 2), ("RuneStone_Fae_Mistlands_RtD", Heightmap.Biome.Mistlands, 2),
            ("RuneStone_Fae_AshLands_RtD", Heightmap.Biome.AshLands, 2), ("RuneStone_Fae_DeepNorth_RtD", Heightmap.Biome.DeepNorth, 2),
        };

        static void Prefix(ZoneSystem __instance)
        {
            foreach (var l in All)
                __instance.m_locations.Add(new ZoneSystem.ZoneLocation { m_prefabName = l.name, m_biome = l.biome, m_quantity = l.quantity });
        }
    }
}
