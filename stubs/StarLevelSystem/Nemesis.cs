// Stand-in for Star Level System's Nemesis: creatures that beat players come back with more
// levels, those beaten often with fewer.
using System.Collections.Generic;
using UnityEngine;

namespace StarLevelSystem.modules.NemesisSystem
{
    public static class NemesisActions
    {
        // Levels gained (or lost) by each creature kind, by prefab name.
        public static Dictionary<string, int> NemesisLevels = new Dictionary<string, int>();

        public static int LevelSystemDetermineNemesisInfluence(Character character, int min_level, int max_level, int current_level)
        {
            NemesisLevels.TryGetValue(character.gameObject.name.Replace("(Clone)", ""), out int shift);
            return shift == 0 ? current_level : Mathf.Clamp(current_level + shift, min_level, max_level);
        }
    }
}
