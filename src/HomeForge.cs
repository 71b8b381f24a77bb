/*
 * Clones the forge mod's 'foe_forge' prefab into a buildable Hammer piece named dmt_home_forge.
 * After each ZNetScene.Awake, and from Tick until it succeeds, TryMakeClone creates the clone
 * once. It then registers the clone in the scene's prefab list and name-hash table so the game can
 * look it up by hash. Once ObjectDB and a local player exist, Tick adds the clone to the Hammer's
 * piece table. The clone and its holder persist across scenes while inHammer is reset per scene,
 * and a cloning error sets failed, which stops further attempts.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace DemigodModTweaks
{
    // Build a Forge of Enchantment from the Hammer - a clone of the forge mod's forge. Trophies on the stands at
    // the forge ruin still count for it.
    internal static class HomeForge
    {
        internal const string CloneName = "dmt_home_forge";

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<string> Cost;

        private static string state = "waiting for the forge mod";
        private static GameObject clone;
        private static GameObject holder;
        private static bool inHammer;
        private static bool failed;

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("13 - Home Forge", "Enabled", true,
                "Adds a buildable Forge of Enchantment to the Hammer (Crafting tab), so you can enchant at home. " +
                "Trophies on the stands at the forge ruin still count (they boost every forge in the world). Needs a restart.");
            Cost = cfg.Bind("13 - Home Forge", "Build cost", "FineWood:20,Bronze:10,SurtlingCore:4",
                "What the home forge costs to build, as Item:amount pairs separated by commas (item prefab names). " +
                "You get it all back if you take the forge down with the hammer. Needs a restart.");
        }

        internal static void Patch(Harmony h)
        {
            // Priority.Last runs this postfix after the others on ZNetScene.Awake, which gives the
            // forge mod's own registration a chance to add 'foe_forge' first.
            h.Patch(AccessTools.Method(typeof(ZNetScene), "Awake"),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(HomeForge), "AfterSceneAwake")) { priority = Priority.Last });
        }

        internal static string Status() { return state; }

        internal static GameObject[] AllPieces()
        {
            return clone != null ? new GameObject[] { clone } : new GameObject[0];
        }

        private static void AfterSceneAwake()
        {
            // Resetting inHammer makes Tick offer the clone to the Hammer again in the new scene.
            // AddToHammer skips it if it is already there.
            inHammer = false;
            TryMakeClone();
        }

        internal static void Tick()
        {
            // Nothing happens until a ZNetScene exists, and nothing more after a cloning error
            // this session.
            if (!Enabled.Value || failed || ZNetScene.instance == null) return;
            if (clone == null)
            {
                if (!TryMakeClone()) return;
            }
            if (!inHammer && ObjectDB.instance != null && Player.m_localPlayer != null) AddToHammer();
        }

        private static bool TryMakeClone()
        {
            try
            {
                ZNetScene scene = ZNetScene.instance;
                if (scene == null) return false;
                Dictionary<int, GameObject> named = Traverse.Create(scene).Field("m_namedPrefabs")
                    .GetValue<Dictionary<int, GameObject>>();
                // The game resolves networked prefabs by this stable hash of the name, so this key
                // must match the clone's name set below.
                int hash = CloneName.GetStableHashCode();

                // A clone from an earlier scene is only re-registered with this scene; Contains
                // prevents duplicates in m_prefabs.
                if (clone != null)
                {
                    if (!scene.m_prefabs.Contains(clone)) scene.m_prefabs.Add(clone);
                    named[hash] = clone;
                    return true;
                }

                GameObject source = scene.GetPrefab("foe_forge");
                if (source == null) { state = "waiting for the forge mod (no 'foe_forge' yet)"; return false; }

                // The inactive holder keeps the clone inactive in the hierarchy, so its components
                // don't start running as a live object. DontDestroyOnLoad keeps the holder, and
                // with it the clone, across scene changes.
                if (holder == null)
                {
                    holder = new GameObject("DemigodModTweaks_Prefabs");
                    holder.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(holder);
                }
                clone = UnityEngine.Object.Instantiate(source, holder.transform, false);
                clone.name = CloneName;
                // The source's Piece is kept if there is one, and only the fields below are
                // overwritten.
                Piece piece = clone.GetComponent<Piece>() ?? clone.AddComponent<Piece>();
                Piece origPiece = source.GetComponent<Piece>();

                piece.m_name = "$foe_station_name";
                piece.m_description = "Your own Forge of Enchantment. Trophies mounted at the forge ruin's stands count here too.";
                piece.m_category = Piece.PieceCategory.Crafting;
                piece.m_enabled = true;
                piece.m_canBeRemoved = true;
                piece.m_groundPiece = false;
                // This early parse may miss items when ObjectDB isn't ready yet, so AddToHammer
                // parses the cost again.
                piece.m_resources = ParseCost();
                if (piece.m_icon == null) piece.m_icon = (origPiece != null && origPiece.m_icon != null) ? origPiece.m_icon : Icon();

                // When the vanilla workbench prefab is found, building the clone requires that
                // station nearby. Its placement effect is borrowed only when the clone has none.
                GameObject workbench = scene.GetPrefab("piece_workbench");
                CraftingStation ws = workbench != null ? workbench.GetComponent<CraftingStation>() : null;
                if (ws != null) piece.m_craftingStation = ws;
                if (workbench != null)
                {
                    Piece wp = workbench.GetComponent<Piece>();
                    if (wp != null && (piece.m_placeEffect == null || piece.m_placeEffect.m_effectPrefabs == null
                        || piece.m_placeEffect.m_effectPrefabs.Length == 0)) piece.m_placeEffect = wp.m_placeEffect;
                }

                scene.m_prefabs.Add(clone);
                named[hash] = clone;
                state = "on (Hammer -> Crafting -> Forge of Enchantment)";
                Plugin.Log.LogInfo("Home Forge: buildable forge '" + CloneName + "' ready (cost " + Cost.Value + ").");
                return true;
            }
            catch (Exception e)
            {
                state = "off (error, see log)";
                Plugin.Log.LogError("Home Forge failed: " + e);
                // Stops Tick from retrying a failing clone every frame, for this session only:
                // the Enabled setting in the file is left as the user set it.
                failed = true;
                return false;
            }
        }

        private static void AddToHammer()
        {
            try
            {
                GameObject hammerItem = ObjectDB.instance.GetItemPrefab("Hammer");
                PieceTable pieces = hammerItem != null ? hammerItem.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
                // With no Hammer, inHammer is still set so Tick stops trying.
                if (pieces == null) { inHammer = true; state = "off (no Hammer found)"; return; }

                // Contains avoids a second entry when the piece table already holds the clone.
                if (!pieces.m_pieces.Contains(clone)) pieces.m_pieces.Add(clone);
                Plugin.RelearnPieces();
                Plugin.DiagnosePieces(new GameObject[] { clone }, "Home Forge");
                Piece piece = clone.GetComponent<Piece>();
                // Cost and icon are redone here because ObjectDB now exists, which the first parse
                // may have lacked.
                piece.m_resources = ParseCost();
                if (piece.m_icon == null) piece.m_icon = Icon();
                inHammer = true;
            }
            catch (Exception e)
            {
                // Marked as done even on failure so the error isn't repeated every frame.
                inHammer = true;
                Plugin.Log.LogWarning("Home Forge: couldn't add it to the Hammer: " + e.Message);
            }
        }

        /// <summary>
        /// Turns 'Item:amount' pairs into requirements, looking each name up in ObjectDB and then
        /// among the scene prefabs; only prefabs with an ItemDrop count. Pairs with a bad format or
        /// an amount of zero or less are dropped, and an empty setting gives no requirements.
        /// m_recover marks the materials as refunded when the piece is removed.
        /// </summary>
        private static Piece.Requirement[] ParseCost()
        {
            List<Piece.Requirement> result = new List<Piece.Requirement>();
            foreach (string pair in (Cost.Value ?? "").Split(','))
            {
                string[] kv = pair.Split(':');
                int amount;
                if (kv.Length == 2 && int.TryParse(kv[1].Trim(), out amount) && amount > 0)
                {
                    GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(kv[0].Trim()) : null;
                    if (item == null && ZNetScene.instance != null) item = ZNetScene.instance.GetPrefab(kv[0].Trim());
                    ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                    if (drop == null)
                    {
                        // Warns only once ObjectDB exists, so the early parse stays quiet.
                        if (ObjectDB.instance != null) Plugin.Log.LogWarning("Home Forge: no item called '" + kv[0].Trim() + "' in Build cost (skipped).");
                        continue;
                    }
                    result.Add(new Piece.Requirement { m_resItem = drop, m_amount = amount, m_recover = true });
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Fallback icon: the first icon of the TrophyEikthyr item, or null when ObjectDB, the item
        /// or its icons are missing.
        /// </summary>
        private static Sprite Icon()
        {
            GameObject trophy = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("TrophyEikthyr") : null;
            ItemDrop drop = trophy != null ? trophy.GetComponent<ItemDrop>() : null;
            if (drop != null && drop.m_itemData.m_shared.m_icons.Length > 0) return drop.m_itemData.m_shared.m_icons[0];
            return null;
        }
    }
}
