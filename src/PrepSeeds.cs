/*
 * Adds one-ingredient conversion recipes, such as a crop into several of its seeds, to a crafting
 * station named in the config. Nothing happens until the item database, the prefab scene and the
 * local player all exist. Tick is polled repeatedly; it parses the recipe list, builds Recipe
 * objects bound to the station, appends them to ObjectDB and then calls Plugin.RelearnPieces so
 * the new recipes appear. The database it finished with is remembered so each ObjectDB instance is
 * processed once, and a new instance triggers the work again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace DemigodModTweaks
{
    // Feature 20. Adds crop -> seed recipes to RtD's Prep Table, e.g. Carrot -> 3 carrot seeds, then
    // relearns pieces so the new recipes show up.
    internal static class PrepSeeds
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<string> List;
        internal static ConfigEntry<string> Station;

        private static string state = "waiting for the Prep Table";
        /// <summary>
        /// Compared by reference, so a newly created ObjectDB is handled from scratch.
        /// </summary>
        private static ObjectDB doneFor;

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("20 - Prep Table Seeds", "Enabled", true,
                "Adds 'vegetable -> seeds' recipes for vanilla crops to RtD's Prep Table. Needs a restart.");
            List = cfg.Bind("20 - Prep Table Seeds", "Recipes", "Carrot>CarrotSeeds:3,Onion>OnionSeeds:3,Turnip>TurnipSeeds:3",
                "Each entry: Ingredient>Result:amount (item prefab names), 1 ingredient makes 'amount' results. Separate with commas. Needs a restart.");
            Station = cfg.Bind("20 - Prep Table Seeds", "Crafting station", "Piece_Prep_Table_RtD",
                "Prefab name of the station the recipes use. Needs a restart.");
        }

        internal static string Status()
        {
            return state;
        }

        internal static void Tick()
        {
            if (!Enabled.Value) return;
            ObjectDB db = ObjectDB.instance;
            // Until all three exist the method returns early and waits for a later tick.
            if (db == null || ZNetScene.instance == null || Player.m_localPlayer == null || db == doneFor) return;
            try
            {
                GameObject pgo = ZNetScene.instance.GetPrefab(Station.Value);
                CraftingStation station = pgo != null ? pgo.GetComponent<CraftingStation>() : null;
                // A station without a name counts as not ready yet, so recipes are never bound to
                // it.
                if (station == null || string.IsNullOrEmpty(station.m_name))
                {
                    state = "waiting for the Prep Table ('" + Station.Value + "')";
                    return; // try again next tick
                }
                int added = 0;
                List<string> notes = new List<string>();
                foreach (string part in (List.Value ?? "").Split(','))
                {
                    string[] halves = part.Split('>');
                    if (halves.Length != 2) continue;
                    string[] outSpec = halves[1].Split(':');
                    int amount = 3;
                    // "Carrot>CarrotSeeds:3" gives 3, and with no ":amount" the default 3 stays; a
                    // failed parse such as ":x" sets amount to 0, which Math.Max below turns into
                    // 1.
                    if (outSpec.Length == 2) int.TryParse(outSpec[1].Trim(), out amount);
                    ItemDrop ingredient = Item(db, halves[0].Trim());
                    ItemDrop result = Item(db, outSpec[0].Trim());
                    if (ingredient == null || result == null)
                    {
                        Plugin.Log.LogWarning("Prep Table Seeds: unknown item in '" + part.Trim() + "' (skipped).");
                        continue;
                    }
                    string rname = "Recipe_nordara_prep_" + result.name;
                    // The name comes from the result prefab, so a second entry making the same
                    // result is skipped, and a rerun on the same database adds nothing twice.
                    if (db.m_recipes.Any(x => x != null && x.name == rname)) continue; // already added
                    Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                    recipe.name = rname; // unique name
                    recipe.m_item = result;
                    recipe.m_amount = Math.Max(1, amount);
                    recipe.m_enabled = true;
                    recipe.m_craftingStation = station;
                    recipe.m_minStationLevel = 1;
                    recipe.m_resources = new Piece.Requirement[]
                    {
                        new Piece.Requirement { m_resItem = ingredient, m_amount = 1, m_recover = false }
                    };
                    db.m_recipes.Add(recipe);
                    added++;
                    notes.Add(ingredient.name + " -> " + recipe.m_amount + " " + result.name);
                }
                // Marked done even when nothing was added, so a list of only unknown items is not
                // retried or warned about again on every tick.
                doneFor = db; // once per ObjectDB
                Plugin.RelearnPieces();
                state = "on (" + (notes.Count > 0 ? string.Join(", ", notes.ToArray()) : "recipes already there") + ")";
                if (added > 0)
                    Plugin.Log.LogInfo("Prep Table Seeds: added " + string.Join(", ", notes.ToArray()) + ".");
            }
            catch (Exception e)
            {
                state = "off (error, see log)";
                Plugin.Log.LogError("Prep Table Seeds: " + e);
                // Turning the toggle off makes every later Tick return at its first check, so a
                // failing list is not retried.
                Enabled.Value = false;
            }
        }

        private static ItemDrop Item(ObjectDB db, string prefab)
        {
            GameObject go = db.GetItemPrefab(prefab);
            return go != null ? go.GetComponent<ItemDrop>() : null;
        }
    }
}
