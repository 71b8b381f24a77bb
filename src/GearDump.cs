/*
 * Exports the game's gear definitions as a JSON file for outside tools, without changing anything
 * in the game. Tick is meant to be called repeatedly; once the item database, scene, local player
 * and localization all exist, it calls Write a single time per session. Write maps each item to
 * its first crafting recipe, walks the item prefabs, keeps only gear types, and builds the JSON by
 * hand with the Q, F and L helpers before writing it to the config folder in one go. Status
 * returns the latest outcome.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace DemigodModTweaks
{
    // Make game data useful to TOOLS. Once per session, after the game has loaded its data, this
    // writes BepInEx/config/nordara.demigodmod.gear.json: every weapon, armor piece, shield, tool,
    // ammo and trinket (damage, armor, weight, movement penalty, crafting recipe, ...) for a gear
    // browser. Reading only, changes nothing in the game.
    internal static class GearDump
    {
        /// <summary>
        /// Checked on every Tick, so turning it off before the export prevents it.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Set as soon as an export is attempted, so each session writes at most once.
        /// </summary>
        static bool done;
        /// <summary>
        /// Returned by Status; it keeps this start value until an attempt is made.
        /// </summary>
        static string state = "waiting for a world";

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("28 - Gear List Export", "Enabled", true,
                "Once per session, writes all gear + recipes to BepInEx\\config\\nordara.demigodmod.gear.json for Claude's gear browser. Changes nothing in game.");
        }

        internal static string Status() => state;

        internal static void Tick()
        {
            if (done || !Enabled.Value) return;
            // Waits until every object that Write reads exists.
            if (ObjectDB.instance == null || ZNetScene.instance == null || Player.m_localPlayer == null) return;
            if (Localization.instance == null) return;
            // Set before writing, so a failed export is not retried and any file from an earlier
            // session stays as it was.
            done = true;   // try once per session; a failure keeps the old file
            try { Write(); }
            catch (Exception e) { state = "failed (see log)"; Plugin.Log.LogWarning("Gear List Export: " + e); }
        }

        // JSON string, escaping the few characters that would break it
        static string Q(string s)
        {
            // A null string becomes the bare JSON literal null, not a quoted string.
            if (s == null) return "null";
            var sb = new StringBuilder("\"");
            foreach (char c in s)
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < 32) sb.Append("\\u").Append(((int)c).ToString("x4")); // control character
                else sb.Append(c);
            return sb.Append('"').ToString();
        }

        /// <summary>
        /// Up to three decimals, always with a dot: 1.23456 becomes 1.235 and 2 becomes 2.
        /// </summary>
        static string F(float f) => f.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// Runs a key through the game's localization, passing null on as an empty string.
        /// </summary>
        static string L(string k) => Localization.instance.Localize(k ?? "");

        static void Write()
        {
            var db = ObjectDB.instance;

            // crafting recipe per item (first one wins)
            var recipes = new Dictionary<string, Recipe>();
            // Maps item prefab name to recipe; when several recipes make the same item, the first
            // in the list is kept.
            foreach (var r in db.m_recipes)
            {
                if (r == null || r.m_item == null) continue;
                if (!recipes.ContainsKey(r.m_item.name)) recipes[r.m_item.name] = r;
            }

            // Only these item types are exported; every other item is skipped.
            var keep = new HashSet<ItemDrop.ItemData.ItemType>
            {
                ItemDrop.ItemData.ItemType.Bow,              // bow
                ItemDrop.ItemData.ItemType.Chest,            // armor
                ItemDrop.ItemData.ItemType.Shoulder,         // cape
                ItemDrop.ItemData.ItemType.Helmet,
                ItemDrop.ItemData.ItemType.Shield,
                ItemDrop.ItemData.ItemType.Ammo,             // arrows, bolts
                ItemDrop.ItemData.ItemType.Legs,
                ItemDrop.ItemData.ItemType.Trinket,
                ItemDrop.ItemData.ItemType.OneHandedWeapon,
                ItemDrop.ItemData.ItemType.TwoHandedWeapon,
                ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft,
                ItemDrop.ItemData.ItemType.Torch,            // torch
                ItemDrop.ItemData.ItemType.Tool,
                ItemDrop.ItemData.ItemType.Utility,
            };

            var sb = new StringBuilder();
            // The game version string heads the object, followed by the items array.
            sb.Append("{\"game\":").Append(Q(Version.GetVersionString(false))).Append(",\"items\":[");
            int count = 0;
            foreach (var go in db.m_items)
            {
                // Prefabs without an ItemDrop component are skipped.
                var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;
                var it = drop.m_itemData.m_shared;
                if (!keep.Contains(it.m_itemType)) continue;
                // rec stays null for items without a recipe, and the recipe block is then left
                // out.
                recipes.TryGetValue(go.name, out Recipe rec);

                var d = it.m_damages;
                var per = it.m_damagesPerLevel;
                // count both puts a comma before every entry but the first and ends up as the
                // number of exported items.
                if (count++ > 0) sb.Append(',');
                // Fields are written in a fixed order. dmgPerLevel is a single total of eight
                // per-level damage types, leaving out chop and pickaxe.
                sb.Append('{')
                  .Append("\"prefab\":").Append(Q(go.name)).Append(',')
                  .Append("\"name\":").Append(Q(L(it.m_name))).Append(',')
                  .Append("\"type\":").Append(Q(it.m_itemType.ToString())).Append(',')
                  .Append("\"skill\":").Append(Q(it.m_skillType.ToString())).Append(',')
                  .Append("\"maxQuality\":").Append(it.m_maxQuality).Append(',')
                  .Append("\"weight\":").Append(F(it.m_weight)).Append(',')
                  .Append("\"move\":").Append(F(it.m_movementModifier)).Append(',')
                  .Append("\"armor\":").Append(F(it.m_armor)).Append(',')
                  .Append("\"armorPerLevel\":").Append(F(it.m_armorPerLevel)).Append(',')
                  .Append("\"block\":").Append(F(it.m_blockPower)).Append(',')
                  .Append("\"blockPerLevel\":").Append(F(it.m_blockPowerPerLevel)).Append(',')
                  .Append("\"toolTier\":").Append(it.m_toolTier).Append(',')
                  .Append("\"set\":").Append(Q(it.m_setName)).Append(',')
                  .Append("\"dmg\":{\"blunt\":").Append(F(d.m_blunt))
                      .Append(",\"slash\":").Append(F(d.m_slash))
                      .Append(",\"pierce\":").Append(F(d.m_pierce))
                      .Append(",\"chop\":").Append(F(d.m_chop))
                      .Append(",\"pickaxe\":").Append(F(d.m_pickaxe))
                      .Append(",\"fire\":").Append(F(d.m_fire))
                      .Append(",\"frost\":").Append(F(d.m_frost))
                      .Append(",\"lightning\":").Append(F(d.m_lightning))
                      .Append(",\"poison\":").Append(F(d.m_poison))
                      .Append(",\"spirit\":").Append(F(d.m_spirit)).Append("},")
                  .Append("\"dmgPerLevel\":").Append(F(per.m_blunt + per.m_slash + per.m_pierce + per.m_fire + per.m_frost + per.m_lightning + per.m_poison + per.m_spirit)).Append(',')
                  .Append("\"desc\":").Append(Q(L(it.m_description)));
                // The recipe object appears only when the item has one; its station fields become
                // empty strings when no station is set.
                if (rec != null)
                {
                    sb.Append(",\"recipe\":{")
                      .Append("\"station\":").Append(Q(rec.m_craftingStation != null ? L(rec.m_craftingStation.m_name) : "")).Append(',')
                      .Append("\"stationPrefab\":").Append(Q(rec.m_craftingStation != null ? rec.m_craftingStation.name : "")).Append(',')
                      .Append("\"level\":").Append(rec.m_minStationLevel).Append(',')
                      .Append("\"enabled\":").Append(rec.m_enabled ? "true" : "false").Append(',')
                      .Append("\"amount\":").Append(rec.m_amount).Append(",\"needs\":[");
                    int n = 0;
                    foreach (var req in rec.m_resources)
                    {
                        // Requirements without an item are skipped, and n places the commas the
                        // same way count does for items.
                        if (req == null || req.m_resItem == null) continue;
                        if (n++ > 0) sb.Append(',');
                        sb.Append("{\"prefab\":").Append(Q(req.m_resItem.name)).Append(',')
                          .Append("\"name\":").Append(Q(L(req.m_resItem.m_itemData.m_shared.m_name))).Append(',')
                          .Append("\"amount\":").Append(req.m_amount).Append(',')
                          .Append("\"perLevel\":").Append(req.m_amountPerLevel).Append('}');
                    }
                    sb.Append("]}");
                }
                sb.Append('}');
            }
            sb.Append("]}");

            // Written as UTF-8 without a byte order mark, replacing any earlier file.
            File.WriteAllText(Path.Combine(BepInEx.Paths.ConfigPath, "nordara.demigodmod.gear.json"),
                sb.ToString(), new UTF8Encoding(false));
            state = "wrote " + count + " items to config\\nordara.demigodmod.gear.json";
            Plugin.Log.LogInfo("Gear List Export: " + state);
        }
    }
}
