// Stand-in for the Jewelcrafting mod's public API: gem effects registered by other plugins, the
// gem config (YAML: per effect its slots, gem colour and power per tier, or `unset`), the gems
// socketed in an item, and an effect's power summed over a player's equipped items.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using YamlDotNet.RepresentationModel;

namespace Jewelcrafting
{
    /// <summary>
    /// Gem config YAML is read into Table as effect name, then gem colour, then an entry of slot
    /// names and power tiers, with every key compared ignoring case; an entry with no gem key is
    /// dropped. GetEffectPower reads each equipped item's comma-separated gem list from its custom
    /// data and takes colour and tier from GemStones.Parse. It counts a gem only when its entry
    /// lists the item's slot name, where weapons are named by their skill type. Each public field
    /// of T takes the tier's value from the power list of the same name, or for the first field
    /// from an unnamed list. The last tier serves any higher tier, so tiers [10, 15, 20] at tier 5
    /// give 20.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class AdditivePowerAttribute : Attribute { }

    public static class API
    {
        public class GemInfo
        {
            public string gemPrefab;
            public GemInfo(string gemPrefab) { this.gemPrefab = gemPrefab; }
        }

        internal class Entry
        {
            public readonly HashSet<string> Slots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, float[]> Power = new Dictionary<string, float[]>(StringComparer.OrdinalIgnoreCase);
        }

        // The gem prefab names socketed in an item, comma separated, in its custom data.
        internal const string SocketsKey = "jc_sockets";
        internal static readonly Dictionary<string, Type> Effects = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        // effect -> gem colour -> where and how strong
        internal static readonly Dictionary<string, Dictionary<string, Entry>> Table = new Dictionary<string, Dictionary<string, Entry>>(StringComparer.OrdinalIgnoreCase);

        static readonly Dictionary<Skills.SkillType, string> WeaponSlots = new Dictionary<Skills.SkillType, string>
        {
            { Skills.SkillType.Swords, "sword" }, { Skills.SkillType.Knives, "knife" }, { Skills.SkillType.Clubs, "club" },
            { Skills.SkillType.Polearms, "polearm" }, { Skills.SkillType.Spears, "spear" }, { Skills.SkillType.Axes, "axe" },
            { Skills.SkillType.Bows, "bow" }, { Skills.SkillType.Crossbows, "crossbow" }, { Skills.SkillType.ElementalMagic, "elementalmagic" },
            { Skills.SkillType.BloodMagic, "bloodmagic" }, { Skills.SkillType.Pickaxes, "tool" }
        };

        public static bool IsLoaded() { return Jewelcrafting.Instance != null; }

        public static void AddGemEffect<T>(string name, string englishName = null, string englishDescription = null) where T : struct
        {
            Effects[name] = typeof(T);
        }

        // Each effect's entries replace those of the same gem colour; `unset` drops the effect.
        public static void AddGemConfig(string yaml)
        {
            YamlStream stream = new YamlStream();
            stream.Load(new StringReader(yaml));
            foreach (YamlDocument doc in stream.Documents)
            {
                if (!(doc.RootNode is YamlMappingNode root)) continue;
                foreach (var effect in root.Children)
                {
                    string name = Text(effect.Key);
                    if (effect.Value is YamlScalarNode s && s.Value == "unset") { Table.Remove(name); continue; }
                    if (!Table.TryGetValue(name, out var byColour)) Table[name] = byColour = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
                    IEnumerable<YamlNode> entries = effect.Value is YamlSequenceNode seq ? seq.Children : new[] { effect.Value };
                    foreach (YamlMappingNode m in entries.OfType<YamlMappingNode>())
                    {
                        Entry e = new Entry();
                        string gem = null;
                        foreach (var f in m.Children)
                        {
                            string key = Text(f.Key);
                            if (key == "slot") e.Slots.UnionWith(Texts(f.Value));
                            else if (key == "gem") gem = Text(f.Value);
                            else if (key == "power" && f.Value is YamlMappingNode fields)
                                foreach (var p in fields.Children) e.Power[Text(p.Key)] = Floats(p.Value);
                            else if (key == "power") e.Power[""] = Floats(f.Value);
                        }
                        if (gem != null) byColour[gem] = e;
                    }
                }
            }
        }

        static string Text(YamlNode n) { return ((YamlScalarNode)n).Value; }

        static IEnumerable<string> Texts(YamlNode n)
        {
            return n is YamlSequenceNode s ? s.Children.Select(Text) : new[] { Text(n) };
        }

        static float[] Floats(YamlNode n)
        {
            return Texts(n).Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        }

        public static List<GemInfo> GetGems(ItemDrop.ItemData item)
        {
            List<GemInfo> gems = new List<GemInfo>();
            if (item != null && item.m_customData.TryGetValue(SocketsKey, out string sockets))
                foreach (string gem in sockets.Split(','))
                    if (gem.Trim().Length > 0) gems.Add(new GemInfo(gem.Trim()));
            return gems;
        }

        internal static string Slot(ItemDrop.ItemData item)
        {
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Tool: return "tool";
                case ItemDrop.ItemData.ItemType.Shield: return "shield";
                case ItemDrop.ItemData.ItemType.Helmet: return "head";
                case ItemDrop.ItemData.ItemType.Chest: return "chest";
                case ItemDrop.ItemData.ItemType.Legs: return "legs";
                case ItemDrop.ItemData.ItemType.Shoulder: return "cloak";
                case ItemDrop.ItemData.ItemType.Utility: return "utility";
                case ItemDrop.ItemData.ItemType.Trinket: return "trinket";
            }
            return WeaponSlots.TryGetValue(item.m_shared.m_skillType, out string slot) ? slot : "";
        }

        // Field by field over every equipped item's gems of the effect's colours that count in
        // that item's slot: [AdditivePower] fields add up, others keep the largest.
        public static T GetEffectPower<T>(Player player, string name) where T : struct
        {
            object power = default(T);
            if (player == null || !Table.TryGetValue(name, out var byColour)) return (T)power;
            FieldInfo[] fields = typeof(T).GetFields(BindingFlags.Public | BindingFlags.Instance);
            foreach (ItemDrop.ItemData item in player.GetInventory().GetEquippedItems())
                foreach (GemInfo gem in GetGems(item))
                {
                    if (!GemStones.Parse(gem.gemPrefab, out string colour, out int tier) || !byColour.TryGetValue(colour, out Entry e) || !e.Slots.Contains(Slot(item))) continue;
                    for (int i = 0; i < fields.Length; i++)
                    {
                        if (!e.Power.TryGetValue(fields[i].Name, out float[] tiers) && !(i == 0 && e.Power.TryGetValue("", out tiers))) continue;
                        float v = tiers[Math.Min(tier, tiers.Length - 1)], have = (float)fields[i].GetValue(power);
                        fields[i].SetValue(power, fields[i].IsDefined(typeof(AdditivePowerAttribute)) ? have + v : Math.Max(have, v));
                    }
                }
            return (T)power;
        }
    }
}
