// Stand-in for the Jewelcrafting mod's public API: gem effects registered by other plugins, the
// gem config text they add, and the gems socketed in an item.
using System;
using System.Collections.Generic;

namespace Jewelcrafting
{
    [AttributeUsage(AttributeTargets.Field)]
    public class AdditivePowerAttribute : Attribute { }

    public static class API
    {
        public class GemInfo
        {
            public string gemPrefab;
            public GemInfo(string gemPrefab) { this.gemPrefab = gemPrefab; }
        }

        internal static readonly Dictionary<string, Type> Effects = new Dictionary<string, Type>();
        internal static readonly List<string> Configs = new List<string>();

        public static bool IsLoaded() { return Jewelcrafting.Instance != null; }

        public static void AddGemEffect<T>(string name, string englishName = null, string englishDescription = null) where T : struct
        {
            Effects[name] = typeof(T);
        }

        public static void AddGemConfig(string yaml) { Configs.Add(yaml); }

        public static List<GemInfo> GetGems(ItemDrop.ItemData item) { return new List<GemInfo>(); }

        public static T GetEffectPower<T>(Player player, string name) where T : struct { return default(T); }
    }
}
