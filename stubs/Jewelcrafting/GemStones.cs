// Stand-in for the Jewelcrafting mod's GemStones: its gem items (Simple/Advanced/Perfect per
// colour, and boss gems), made when ObjectDB wakes, and whether a gem taken out of a socket breaks.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Jewelcrafting
{
    public static class GemStones
    {
        static readonly string[] Tiers = { "Simple", "Advanced", "Perfect" };
        static readonly string[] Colours = { "Red", "Black", "Blue", "Yellow", "Purple", "Green", "Orange", "White", "Cyan" };
        static readonly string[] Bosses = { "Eikthyr", "Elder", "Bonemass" };
        // shared name -> prefab name of every gem
        static readonly Dictionary<string, string> Prefabs = new Dictionary<string, string>();
        public static readonly HashSet<string> socketableGemStones = new HashSet<string>();

        static GemStones()
        {
            foreach (string gem in Tiers.SelectMany(t => Colours.Select(c => t + "_" + c + "_Socket")).Concat(Bosses.Select(b => "Boss_" + b + "_Socket")))
            {
                Prefabs["$jc_" + gem.ToLowerInvariant()] = gem;
                socketableGemStones.Add("$jc_" + gem.ToLowerInvariant());
            }
        }

        // "Perfect_Red_Socket" is a red gem of tier 2; a boss gem's colour is its boss.
        internal static bool Parse(string prefab, out string colour, out int tier)
        {
            string[] p = prefab.Split('_');
            colour = p.Length == 3 && p[2] == "Socket" ? p[1].ToLowerInvariant() : null;
            tier = Math.Max(0, Array.IndexOf(Tiers, p[0]));
            return colour != null;
        }

        // Boss gems come back; others break by the break chance.
        public static bool ShallDestroyGem(ItemDrop.ItemData item)
        {
            if (item == null || !Prefabs.TryGetValue(item.m_shared.m_name, out string prefab) || prefab.StartsWith("Boss_")) return false;
            return UnityEngine.Random.value * 100f < Jewelcrafting.Instance.BreakChance.Value;
        }

        // Whether some effect gives this gem's colour power in an equipment slot.
        public static bool GemHasEffectInOpenEquipment(ItemDrop.ItemData item)
        {
            return item != null && Prefabs.TryGetValue(item.m_shared.m_name, out string prefab) && Parse(prefab, out string colour, out _)
                && API.Table.Values.Any(byColour => byColour.TryGetValue(colour, out API.Entry e) && e.Slots.Count > 0);
        }

        internal static void AddItems(ObjectDB __instance)
        {
            GameObject root = new GameObject("JC_Gems");
            root.SetActive(false);
            foreach (var gem in Prefabs)
            {
                if (__instance.GetItemPrefab(gem.Value) != null) continue;
                GameObject go = new GameObject(gem.Value);
                go.transform.SetParent(root.transform, false);
                ItemDrop drop = go.AddComponent<ItemDrop>();
                drop.m_itemData.m_shared.m_name = gem.Key;
                drop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
                drop.m_itemData.m_dropPrefab = go;
                __instance.m_items.Add(go);
            }
        }
    }
}
