// Stand-in for Star Level System's zone levels: the zone squares and their levels, deaths raising
// them, loading them from saved text, the sync to clients and the minimap overlay.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace StarLevelSystem.common
{
    /// <summary>
    /// A zone covers x from MinX and z from MinZ up to, but not including, its max edges. Its bonus
    /// grows by 0.2 per level, so level 3 gives 1.4. ApplyDeaths runs only on the server: it adds
    /// each zone's death count to that zone's level, marks the zones dirty and logs the changed
    /// zones and the overlay. LoadZoneData keeps only lines with five numbers and replaces all
    /// zones with them.
    /// </summary>
    public class DataObjects
    {
        public class ZoneData
        {
            public const float LevelBonusPerLevel = 0.2f;
            public int ZoneLevel { get; set; }
            public float MinX { get; set; }
            public float MaxX { get; set; }
            public float MinZ { get; set; }
            public float MaxZ { get; set; }

            public bool Contains(Vector3 p) { return p.x >= MinX && p.x < MaxX && p.z >= MinZ && p.z < MaxZ; }

            public float GetLevelBonus() { return 1f + (ZoneLevel - 1) * LevelBonusPerLevel; }

            public override string ToString()
            {
                return string.Format(CultureInfo.InvariantCulture, "[{0}..{1} x {2}..{3}] L{4}", MinX, MaxX, MinZ, MaxZ, ZoneLevel);
            }
        }
    }
}

namespace StarLevelSystem.Data
{
    using ZoneData = common.DataObjects.ZoneData;

    public static class ZoneScaleSystemData
    {
        public static List<ZoneData> Zones = new List<ZoneData>();
        public static bool zonesDirty;

        // The host raises each zone by one level for every death inside it, then syncs the changed zones.
        public static void ApplyDeaths(List<Vector3> deaths)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            var changed = new List<ZoneData>();
            foreach (ZoneData z in Zones)
            {
                int n = deaths.Count(z.Contains);
                if (n == 0) continue;
                z.ZoneLevel += n;
                changed.Add(z);
            }
            if (changed.Count == 0) return;
            zonesDirty = true;
            BroadcastZoneLevels(changed);
            modules.LevelSystem.ZoneScaleSystem.DrawMinimapOverlay();
        }

        // Saved zones, one a line: "minX maxX minZ maxZ level".
        public static void LoadZoneData(string data)
        {
            var zones = new List<ZoneData>();
            foreach (string line in data.Split('\n'))
            {
                float[] v = line.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                if (v.Length == 5) zones.Add(new ZoneData { MinX = v[0], MaxX = v[1], MinZ = v[2], MaxZ = v[3], ZoneLevel = (int)v[4] });
            }
            Zones = zones;
        }

        public static void BroadcastZoneLevels(List<ZoneData> zones)
        {
            StarLevelSystem.Log.LogInfo("Sent " + zones.Count + " zone level(s) to clients: " + string.Join(", ", zones));
        }
    }
}

namespace StarLevelSystem.modules.LevelSystem
{
    public static class ZoneScaleSystem
    {
        public static void DrawMinimapOverlay()
        {
            if (Minimap.instance == null) return;
            StarLevelSystem.Log.LogInfo("Zone overlay drawn: " + string.Join(", ", Data.ZoneScaleSystemData.Zones));
        }
    }
}
