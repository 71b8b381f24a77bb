/*
 * Rewrites the order list that the catalogue's Build() returns, through a Harmony postfix. The
 * postfix walks that list, drops entries whose names match the configured words, and lifts each
 * remaining price to a floor computed from the item's stats. Patch looks up by reflection the
 * catalogue type, its nested Entry type and that type's Prefab, Item and Price fields. It stores
 * the fields in statics that AfterBuild and ItemOf read on every call, so Bind and Patch must run
 * before any list is built. Status reports whether the patch was applied and the counts from the
 * most recent pass.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DemigodModTweaks
{
    // Fixes the Vikings for Hire trader's Orders page selling strong modded gear for almost nothing.
    // A postfix on the order catalogue's Build() removes items whose name contains one of the
    // configured words and raises each remaining price to a floor based on the item's damage,
    // armor or block power.
    internal static class OrderPrices
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<string> RemoveWords;
        internal static ConfigEntry<float> CoinsPerDamage;
        internal static ConfigEntry<float> CoinsPerArmor;

        /// <summary>
        /// Counts from the most recent completed pass, shown by Status; each pass overwrites them
        /// rather than adding to them.
        /// </summary>
        private static int removed, raised;
        private static string state = "off";
        /// <summary>
        /// Reflected fields of the catalogue's Entry type, set once in Patch; fItem may stay null,
        /// in which case items are found through the prefab name.
        /// </summary>
        private static FieldInfo fPrefab, fItem, fPrice;

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("23 - Trader Orders Fix", "Enabled", true,
                "Fixes the Vikings for Hire trader's Orders page selling strong modded gear for almost "
                + "nothing. Needs a restart.");
            RemoveWords = cfg.Bind("23 - Trader Orders Fix", "Remove items whose name contains", "Celestial",
                "Comma-separated words (any case). Order-page items whose in-game name contains one are "
                + "removed. Empty = remove nothing.");
            CoinsPerDamage = cfg.Bind("23 - Trader Orders Fix", "Weapon floor: coins per damage", 5f,
                "Weapons cost at least (total base damage x this). E.g. a 75-damage sword costs at least "
                + "375. 0 = no floor.");
            CoinsPerArmor = cfg.Bind("23 - Trader Orders Fix", "Armor floor: coins per armor", 15f,
                "Armor pieces and shields cost at least (armor or block power x this). 0 = no floor.");
        }

        internal static string Status()
        {
            // The counts are appended only when the last pass changed something, e.g. "on (last
            // list: removed 2, raised 5 prices)".
            return state + (removed + raised > 0
                ? " (last list: removed " + removed + ", raised " + raised + " prices)" : "");
        }

        internal static void Patch(Harmony h)
        {
            // Resolve the catalogue and its Build() defensively; if Vikings for Hire is missing or has
            // changed, nothing is patched.
            Type catalog = AccessTools.TypeByName("ValheimNpc.OrderCatalog") ?? AccessTools.TypeByName("OrderCatalog");
            MethodInfo build = catalog != null ? AccessTools.Method(catalog, "Build") : null;
            // Entries are only ever handled through reflection, since their type is nested inside
            // the catalogue and not referenced directly.
            Type entryType = catalog != null ? catalog.GetNestedType("Entry", BindingFlags.Public | BindingFlags.NonPublic) : null;
            if (build == null || entryType == null)
            {
                state = "off (Vikings for Hire not found or changed)";
                return;
            }
            fPrefab = AccessTools.Field(entryType, "Prefab");
            fItem = AccessTools.Field(entryType, "Item");
            fPrice = AccessTools.Field(entryType, "Price");
            // Item is not required, because ItemOf can fall back to looking the prefab up by name;
            // Prefab and Price are read by the postfix without any null check.
            if (fPrefab == null || fPrice == null)
            {
                state = "off (Vikings for Hire changed, see log)";
                Plugin.Log.LogWarning("Trader Orders Fix: order entries changed; nothing patched. Tell Claude.");
                return;
            }
            h.Patch(build, postfix: new HarmonyMethod(AccessTools.Method(typeof(OrderPrices), nameof(AfterBuild))));
            state = "on";
        }

        private static void AfterBuild(object __result)
        {
            // The toggle is read on every Build call, so turning it off stops filtering and
            // repricing of later lists even though the patch stays applied.
            if (!Enabled.Value) return;
            IList list = __result as IList;
            if (list == null) return;
            try
            {
                // Example: " Celestial, ,Ash " becomes ["celestial", "ash"]; blank pieces are
                // dropped, so an empty setting yields no words and removes nothing.
                string[] words = (RemoveWords.Value ?? "").Split(',')
                    .Select(w => w.Trim().ToLowerInvariant()).Where(w => w.Length > 0).ToArray();
                int rm = 0, up = 0;
                // Walking from the end means RemoveAt only shifts entries that were already
                // visited, so no entry is skipped.
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    object entry = list[i];
                    ItemDrop.ItemData d = ItemOf(entry);
                    // Entries whose item cannot be resolved are left as they are, neither removed
                    // nor repriced.
                    if (d == null) continue;
                    string display = Localization.instance != null
                        ? Localization.instance.Localize(d.m_shared.m_name) : d.m_shared.m_name;
                    string prefab = fPrefab.GetValue(entry) as string ?? "";
                    // The localized name, the prefab name and the raw name token are matched
                    // together in lowercase, so a word hits any of them as a substring;
                    // "celestial" matches a prefab such as "SwordCelestial" even when the shown
                    // name differs.
                    string hay = (display + " " + prefab + " " + d.m_shared.m_name).ToLowerInvariant();
                    if (words.Any(w => hay.Contains(w))) { list.RemoveAt(i); rm++; continue; }
                    int floor = Floor(d.m_shared);
                    // The cast assumes Price holds an int; any other type throws and ends in the
                    // catch below.
                    int cur = (int)fPrice.GetValue(entry);
                    // Prices are only ever raised; a floor of 0 leaves a non-negative price
                    // unchanged.
                    if (floor > cur) { fPrice.SetValue(entry, floor); up++; }
                }
                // Reached only when the whole pass finishes, so after an exception Status still
                // shows the previous list's counts.
                removed = rm;
                raised = up;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Trader Orders Fix: " + e.Message);
            }
        }

        // An order entry's Item may hold the ItemDrop or its item data; otherwise the prefab is looked
        // up by name.
        private static ItemDrop.ItemData ItemOf(object e)
        {
            object it = fItem != null ? fItem.GetValue(e) : null;
            ItemDrop drop = it as ItemDrop;
            if (drop != null) return drop.m_itemData;
            ItemDrop.ItemData data = it as ItemDrop.ItemData;
            if (data != null) return data;
            string prefab = fPrefab.GetValue(e) as string;
            // Before ObjectDB exists, or when the name is unknown or the prefab has no ItemDrop,
            // the result is null and the caller skips the entry.
            GameObject go = ObjectDB.instance != null && prefab != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            drop = go != null ? go.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData : null;
        }

        /// <summary>
        /// Computes the minimum price: summed damage times CoinsPerDamage for weapons and bows,
        /// block power times CoinsPerArmor for shields, and armor times CoinsPerArmor for helmets,
        /// chest, legs and shoulder pieces; a rate of 0 turns its floor off.
        /// </summary>
        private static int Floor(ItemDrop.ItemData.SharedData s)
        {
            ItemDrop.ItemData.ItemType t = s.m_itemType;
            bool weapon = t == ItemDrop.ItemData.ItemType.OneHandedWeapon
                || t == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                || t == ItemDrop.ItemData.ItemType.Bow;
            bool shieldish = t == ItemDrop.ItemData.ItemType.Helmet
                || t == ItemDrop.ItemData.ItemType.Chest || t == ItemDrop.ItemData.ItemType.Legs
                || t == ItemDrop.ItemData.ItemType.Shoulder;
            if (weapon && CoinsPerDamage.Value > 0f)
            {
                var d = s.m_damages;
                // Example: a sword with 60 slash and 15 fire totals 75, and at the default 5 coins
                // per damage its floor is 375.
                float total = d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_chop + d.m_pickaxe
                            + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
                return Mathf.RoundToInt(total * CoinsPerDamage.Value);
            }
            // Shields are tested before the armour types and priced by block power, e.g. block
            // power 40 at 15 coins per point gives 600.
            if (t == ItemDrop.ItemData.ItemType.Shield && CoinsPerArmor.Value > 0f)
                return Mathf.RoundToInt(s.m_blockPower * CoinsPerArmor.Value);
            if (shieldish && CoinsPerArmor.Value > 0f)
                return Mathf.RoundToInt(s.m_armor * CoinsPerArmor.Value);
            // Any other item type gets a floor of 0, which never raises a price.
            return 0;
        }
    }
}
