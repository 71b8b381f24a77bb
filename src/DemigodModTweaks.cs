/*
 * Plugin entry point that binds every feature's config, installs Harmony patches in two waves and
 * drives per-frame ticks. Awake binds all settings before any patching, because the patch guards
 * read Enabled values. It then patches features, skipping those whose host assembly is absent.
 * Start patches a second group, and Update forwards each frame to the features' Tick methods.
 * ZoneCap caps zone levels of the Star Level System mod by distance from the world center. It
 * finds that mod's types by reflection in Patch, which must succeed before ClampAll or the
 * postfixes can act. The cap is then applied whenever zone data changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace DemigodModTweaks
{
    /// <summary>
    /// Soft dependencies make BepInEx load these plugins first when they are present, without
    /// requiring them.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("MidnightsFX.StarLevelSystem", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.valheimnpc.vikings", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("NorseDemigods", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("org.bepinex.plugins.groups", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("org.bepinex.plugins.jewelcrafting", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("goldenrevolver.quick_stack_store", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("treextr.pathofvalheiman", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("shudnal.ExtraSlots", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "nordara.demigodmod.tweaks";
        public const string NAME = "Demigod Mod Tweaks";
        public const string VERSION = "2.26.0";
        /// <summary>
        /// Checked against Chainloader.PluginInfos by ZoneCap.Patch to tell "not installed" apart
        /// from "installed but unreachable".
        /// </summary>
        public const string SLS_GUID = "MidnightsFX.StarLevelSystem";

        internal static ManualLogSource Log;
        /// <summary>
        /// Single Harmony instance shared by every feature's patcher and used by OnDestroy to
        /// unpatch.
        /// </summary>
        Harmony harmony;

        void Awake()
        {
            Log = Logger;
            TrustReadout.Bind(Config);
            ZoneCap.Bind(Config);
            StarDamageCurve.Bind(Config);
            NemesisByDistance.Bind(Config);
            StarRank.Bind(Config);
            AbilityScaling.Bind(Config);
            SoundFix.Bind(Config);
            CompatFix.Bind(Config);
            AutoParty.Bind(Config);
            EnchantRework.Bind(Config);
            GemRework.Bind(Config);
            RangedBalance.Bind(Config);
            AltarFinder.Bind(Config);
            HomeForge.Bind(Config);
            MaterialPiles.Bind(Config);
            CraftMax.Bind(Config);
            MissingText.Bind(Config);
            RepairKey.Bind(Config);
            GlideXpFix.Bind(Config);
            GemBreak.Bind(Config);
            PrepSeeds.Bind(Config);
            DoorCloser.Bind(Config);
            ZonesLayout.Bind(Config);
            OrderPrices.Bind(Config);
            CoinDrops.Bind(Config);
            AttackSpeedCap.Bind(Config);
            NewEnchants.Bind(Config);
            ShopPurse.Bind(Config);
            GearDump.Bind(Config);
            SharedVikings.Bind(Config);
            harmony = new Harmony(GUID);
            // These two are called directly rather than through TryPatch, so an exception from
            // them propagates out of Awake.
            CompatFix.Init(harmony);
            ZoneCap.Patch(harmony);
            TryPatch("Star Damage Curve", () => StarDamageCurve.Patch(harmony));
            TryPatch("Nemesis By Distance", () => NemesisByDistance.Patch(harmony));
            TryPatch("Star Rank / Ability Scaling", () => StarRank.Patch(harmony));
            // optional features whose host plugin isn't in this profile are skipped here
            bool hasFoE = HasAssembly("ForgeOfEnchantment");
            bool hasJC = HasAssembly("Jewelcrafting");
            if (!hasFoE) Log.LogInfo("Forge of Enchantment isn't installed in this profile; Enchant Rework + New Enchants are off.");
            if (!hasJC) Log.LogInfo("Jewelcrafting isn't installed in this profile; Gem Rework is off.");
            // Both the config switch and the host assembly must be present; otherwise the patcher
            // is never called.
            if (EnchantRework.Enabled.Value && hasFoE) TryPatch("Enchant Rework", () => EnchantRework.Patch(harmony));
            if (GemRework.Enabled.Value && hasJC) TryPatch("Gem Rework", () => GemRework.Init(harmony));
            TryPatch("Ranged Balance", () => RangedBalance.Patch(harmony));
            if (AltarFinder.Enabled.Value) TryPatch("Altar Finder", () => AltarFinder.Patch(harmony));
            if (HomeForge.Enabled.Value) TryPatch("Home Forge", () => HomeForge.Patch(harmony));
            if (MaterialPiles.Enabled.Value) TryPatch("Material Piles", () => MaterialPiles.Patch(harmony));
            if (MissingText.Enabled.Value) TryPatch("Missing Text Fix", () => MissingText.Patch(harmony));
        }

        /// <summary>Rebuilds the player's known recipes and usable-pieces lists.</summary>
        internal static void RelearnPieces()
        {
            // Both list-rebuild methods are invoked by name through Traverse. The call is a no-op
            // with no local player, and any failure is only logged.
            try
            {
                Player p = Player.m_localPlayer;
                if (p == null) return;
                Traverse.Create(p).Method("UpdateKnownRecipesList").GetValue();
                Traverse.Create(p).Method("UpdateAvailablePiecesList").GetValue();
            }
            catch (Exception e) { Log.LogWarning("Couldn't refresh known hammer pieces: " + e.Message); }
        }

        /// <summary>Logs why pieces are (or aren't) available: whether the hammer's PieceTable is the one in your inventory, whether each piece is in it, whether you know the recipe, and its station and requirements.</summary>
        internal static void DiagnosePieces(IEnumerable<GameObject> pieces, string who)
        {
            try
            {
                Player p = Player.m_localPlayer;
                if (p == null || ObjectDB.instance == null) return;
                // The hammer prefab's build-piece table is compared by reference with the tables
                // gathered from the inventory. usable=false means the prefab's table is not the
                // instance the player actually holds.
                GameObject hammer = ObjectDB.instance.GetItemPrefab("Hammer");
                PieceTable pt = hammer != null ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
                List<PieceTable> tables = new List<PieceTable>();
                p.GetInventory().GetAllPieceTables(tables);
                bool usable = pt != null && tables.Contains(pt);
                Log.LogInfo(who + " check: hammer table found=" + (pt != null) + ", it's the one in your inventory=" + usable +
                    ", owned tables=" + tables.Count + ".");
                foreach (GameObject go in pieces)
                {
                    if (go == null) continue;
                    Piece pc = go.GetComponent<Piece>();
                    if (pc == null) { Log.LogInfo("  " + go.name + ": no Piece component!"); continue; }
                    bool inList = pt != null && pt.m_pieces.Contains(go);
                    // Unlike inList, this checks every owned tool table, not just the hammer
                    // prefab's.
                    bool inTool = tables.Any(t => t.m_pieces.Contains(go));
                    bool known = p.IsRecipeKnown(pc.m_name);
                    // IsKnown mode asks whether the requirements are known, not whether the player
                    // can currently afford them.
                    bool cost = p.HaveRequirements(pc, Player.RequirementMode.IsKnown);
                    bool menu = pt != null && pt.m_availablePieces != null && pt.m_availablePieces.Contains(pc);
                    string station = pc.m_craftingStation != null ? pc.m_craftingStation.m_name : "none";
                    // A null resources array becomes an empty array, so costStr is empty. A
                    // requirement with no item prints "NULL" before its amount.
                    string costStr = string.Join(",", (pc.m_resources ?? new Piece.Requirement[0])
                        .Select(r => (r.m_resItem != null ? r.m_resItem.m_itemData.m_shared.m_name : "NULL") + "x" + r.m_amount).ToArray());
                    Log.LogInfo("  " + go.name + " '" + pc.m_name + "': inHammer=" + inList + " inOwnedTool=" + inTool +
                        " enabled=" + pc.m_enabled + " category=" + (int)pc.m_category +
                        " learned=" + known + " requirementsKnown=" + cost +
                        " inMenu=" + menu + " station=" + station + " cost=" + costStr);
                }
            }
            catch (Exception e) { Log.LogWarning(who + " check failed: " + e); }
        }

        /// <summary>
        /// Looks first for a loaded assembly with that simple name, then for a file named name.dll
        /// anywhere under the plugins folder. If the file search throws, it returns true, so the
        /// feature is still attempted and any failure is left to TryPatch.
        /// </summary>
        private static bool HasAssembly(string name)
        {
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                if (a.GetName().Name == name) return true;
            try { return Directory.GetFiles(Paths.PluginPath, name + ".dll", SearchOption.AllDirectories).Length > 0; }
            catch { return true; }
        }

        /// <summary>Runs an optional feature's patcher, keeping it OFF (with a log line) if it can't patch,
        /// instead of a failed patch taking down the rest of the plugin.</summary>
        private static void TryPatch(string name, Action patch)
        {
            // "ready" is logged only when the patcher returns without throwing; a throw logs an
            // error and leaves that feature unpatched.
            try { patch(); Log.LogInfo(name + " ready."); }
            catch (Exception e) { Log.LogError(name + " failed to patch, so it is OFF: " + e.Message); }
        }

        /// <summary>
        /// This second wave of patches runs in Unity's Start, after Awake and before the first
        /// Update.
        /// </summary>
        void Start()
        {
            if (CompatFix.Enabled.Value) CompatFix.Scan();
            if (EnchantRework.Enabled.Value) EnchantRework.Apply();
            if (GlideXpFix.Enabled.Value) TryPatch("Glide XP Fix", () => GlideXpFix.Patch(harmony));
            if (GemBreak.Enabled.Value) TryPatch("Boss Gems Break Too", () => GemBreak.Patch(harmony));
            if (CraftMax.Enabled.Value) TryPatch("Craft Max", () => CraftMax.Patch(harmony));
            if (DoorCloser.Enabled.Value) TryPatch("Villagers Close Doors", () => DoorCloser.Patch(harmony));
            TryPatch("Zones Page Fit", () => ZonesLayout.Patch(harmony));
            if (OrderPrices.Enabled.Value) TryPatch("Trader Orders Fix", () => OrderPrices.Patch(harmony));
            if (ShopPurse.Enabled.Value) TryPatch("Shops Use The Coin Purse", () => ShopPurse.Patch(harmony));
            if (SharedVikings.Enabled.Value) TryPatch("Shared Vikings", () => SharedVikings.Patch(harmony));
            TryPatch("Coin Drops", () => CoinDrops.Patch(harmony));
            if (AttackSpeedCap.Enabled.Value) TryPatch("Attack Speed Cap", () => AttackSpeedCap.Patch(harmony));
            // Requires both switches and the ForgeOfEnchantment assembly, matching the gate Awake
            // used for Enchant Rework.
            if (NewEnchants.Enabled.Value && EnchantRework.Enabled.Value && HasAssembly("ForgeOfEnchantment")) TryPatch("New Enchants", () => NewEnchants.Patch(harmony));
        }

        /// <summary>
        /// Runs every frame. HomeForge and MaterialPiles are ticked only when enabled; the other
        /// ticks are called unconditionally.
        /// </summary>
        void Update()
        {
            StarRank.Tick();
            SoundFix.Tick();
            CompatFix.Tick();
            AutoParty.Tick();
            GemRework.Tick();
            if (HomeForge.Enabled.Value) HomeForge.Tick();
            AltarFinder.Tick();
            if (MaterialPiles.Enabled.Value) MaterialPiles.Tick();
            MissingText.Tick();
            RepairKey.Tick();
            PrepSeeds.Tick();
            DoorCloser.Tick();
            NewEnchants.Tick();
            GearDump.Tick();
        }

        void OnDestroy()
        {
            // UnpatchAll with this GUID removes only patches registered under this plugin's
            // Harmony id.
            if (harmony != null) harmony.UnpatchAll(GUID);
        }
    }

    /// <summary>
    /// Caps Star Level System zone levels by each zone's distance from the world center.
    ///
    /// The cap is enforced in three places:
    ///  1. right after ApplyDeaths,
    ///  2. right after LoadZoneData,
    ///  3. inside GetLevelBonus, as a safety net that scales every zone into the [1, cap] range.
    /// Zone levels are decided by the server/host, so cap the host's game to cover everyone.
    /// </summary>
    internal static class ZoneCap
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<string> Tiers;

        /// <summary>
        /// Kept sorted by ascending distance, so CapFor can return the first match. ParseTiers
        /// swaps in a whole new list rather than editing this one.
        /// </summary>
        static List<KeyValuePair<float, int>> tiers = new List<KeyValuePair<float, int>>();

        /// <summary>
        /// All reflection handles stay null until Patch succeeds, and ClampAll bails out while
        /// zonesField is null.
        /// </summary>
        static Type dataType;
        static Type zoneType;
        static FieldInfo zonesField;
        static FieldInfo dirtyField;
        static MethodInfo broadcast;
        static MethodInfo redraw;
        static PropertyInfo pLevel;
        static PropertyInfo pMinX, pMaxX, pMinZ, pMaxZ;

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("1 - Zone Cap", "Enabled", true,
                "Caps Star Level System zone levels by how far the zone is from the world center, so the start area never turns into max-star soup. Only the host's setting matters (zone levels are decided by the host).");
            Tiers = cfg.Bind("1 - Zone Cap", "Caps", "1500:2, 5000:3, 7500:5",
                "Distance:MaxZoneLevel pairs, checked in order. A zone whose center is within Distance meters of the world center can't go above MaxZoneLevel. Zones farther than every Distance are uncapped. Zones are 3 km squares: the home square's center is ~700 m out, its 8 neighbours 2.5-5 km, the next ring 5.5-7.5 km.");
            // Parsed here at bind time, so the tiers exist before Patch installs anything.
            ParseTiers();
            // A tier change re-parses the setting and re-caps every zone with notify, so clients
            // and the map overlay are updated.
            Tiers.SettingChanged += (s, e) => { ParseTiers(); ClampAll(true); };
            // Only enabling triggers a clamp. Disabling does not raise any zone level that was
            // already lowered.
            Enabled.SettingChanged += (s, e) => { if (Enabled.Value) ClampAll(true); };
        }

        /// <summary>
        /// Example: "1500:2, 5000:3, 7500:5" yields three tiers. A part is skipped silently if it
        /// lacks exactly one colon, either number fails to parse, or the cap is below 1. An empty
        /// or null setting gives no tiers, which leaves every zone uncapped.
        /// </summary>
        static void ParseTiers()
        {
            var parsed = new List<KeyValuePair<float, int>>();
            foreach (string part in (Tiers.Value ?? "").Split(','))
            {
                string[] kv = part.Trim().Split(':');
                float maxDist;
                int cap;
                if (kv.Length == 2
                    && float.TryParse(kv[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out maxDist)
                    && int.TryParse(kv[1].Trim(), out cap) && cap >= 1)
                    parsed.Add(new KeyValuePair<float, int>(maxDist, cap));
            }
            // Sorting by distance makes the order written in the config irrelevant: the nearest
            // tier that contains a zone wins.
            parsed.Sort((a, b) => a.Key.CompareTo(b.Key));
            tiers = parsed;
            Plugin.Log.LogInfo("Zone cap tiers: " + (parsed.Count == 0 ? "(none)" :
                string.Join(", ", parsed.ConvertAll(t => "within " + t.Key + " m -> max zone " + t.Value).ToArray())));
        }

        internal static void Patch(Harmony h)
        {
            dataType = AccessTools.TypeByName("StarLevelSystem.Data.ZoneScaleSystemData");
            zoneType = AccessTools.TypeByName("StarLevelSystem.common.DataObjects+ZoneData");
            Type zscType = AccessTools.TypeByName("StarLevelSystem.modules.LevelSystem.ZoneScaleSystem");

            // distinguish "Star Level System isn't in this profile" (a normal, quiet skip) from
            // "it IS installed but we can't reach its zone data" (a loud log-file error)
            if (!Chainloader.PluginInfos.ContainsKey(Plugin.SLS_GUID))
            {
                Plugin.Log.LogInfo("Star Level System isn't installed in this profile; zone cap is off.");
                return;
            }
            // These types are found by their full names, so a rename in that mod leaves them null
            // and the cap off.
            if (dataType == null || zoneType == null || zscType == null)
            {
                Plugin.Log.LogError("Star Level System zone types not found; zone cap is OFF. (Did Star Level System update and rename them?)");
                return;
            }

            zonesField = AccessTools.Field(dataType, "Zones");
            dirtyField = AccessTools.Field(dataType, "zonesDirty");
            broadcast = AccessTools.Method(dataType, "BroadcastZoneLevels");
            redraw = AccessTools.Method(zscType, "DrawMinimapOverlay");
            pLevel = AccessTools.Property(zoneType, "ZoneLevel");
            pMinX = AccessTools.Property(zoneType, "MinX");
            pMaxX = AccessTools.Property(zoneType, "MaxX");
            pMinZ = AccessTools.Property(zoneType, "MinZ");
            pMaxZ = AccessTools.Property(zoneType, "MaxZ");

            MethodInfo applyDeaths = AccessTools.Method(dataType, "ApplyDeaths");
            MethodInfo loadZones = AccessTools.Method(dataType, "LoadZoneData");
            MethodInfo getBonus = AccessTools.Method(zoneType, "GetLevelBonus");

            // These members are required. dirtyField, broadcast, redraw and loadZones are optional
            // and are null-checked where they are used.
            if (zonesField == null || pLevel == null || pMinX == null || applyDeaths == null || getBonus == null)
            {
                Plugin.Log.LogError("Star Level System zone members not found; zone cap is OFF.");
                return;
            }

            var t = typeof(ZoneCap);
            // Postfixes are located by name as static non-public methods of ZoneCap, so renaming
            // or making them public breaks this lookup.
            h.Patch(applyDeaths, postfix: new HarmonyMethod(t.GetMethod("AfterApplyDeaths", BindingFlags.Static | BindingFlags.NonPublic)));
            if (loadZones != null)
                h.Patch(loadZones, postfix: new HarmonyMethod(t.GetMethod("AfterLoad", BindingFlags.Static | BindingFlags.NonPublic)));
            h.Patch(getBonus, postfix: new HarmonyMethod(t.GetMethod("AfterGetLevelBonus", BindingFlags.Static | BindingFlags.NonPublic)));

            Plugin.Log.LogInfo("Zone cap patched into Star Level System.");
        }

        /// <summary>
        /// Example: a zone spanning 0..3000 on both axes has its center at (1500, 1500), about 2121
        /// m out. That is beyond 1500 but within 5000, so its cap is 3. Beyond every tier,
        /// int.MaxValue means no cap.
        /// </summary>
        static int CapFor(object zone)
        {
            float cx = ((float)pMinX.GetValue(zone, null) + (float)pMaxX.GetValue(zone, null)) * 0.5f;
            float cz = ((float)pMinZ.GetValue(zone, null) + (float)pMaxZ.GetValue(zone, null)) * 0.5f;
            float dist = (float)Math.Sqrt(cx * cx + cz * cz);
            foreach (KeyValuePair<float, int> t in tiers)
                if (dist <= t.Key) return t.Value;
            return int.MaxValue;
        }

        static bool IsServer()
        {
            // False while ZNet has no instance, so ClampAll does nothing until a host or server
            // session exists.
            return ZNet.instance != null && ZNet.instance.IsServer();
        }

        /// <summary>Caps every zone's level and (optionally) pushes it to clients. Server/host only.</summary>
        internal static void ClampAll(bool notify)
        {
            // Only a server or host edits levels. Levels are only ever lowered, never raised
            // toward a cap.
            if (!Enabled.Value || zonesField == null || !IsServer()) return;
            var zones = zonesField.GetValue(null) as IList;
            if (zones == null) return;

            Type listType = typeof(List<>).MakeGenericType(zoneType);
            // This is a typed list of the zone type built at runtime, and it is what gets passed
            // to BroadcastZoneLevels.
            IList changed = (IList)Activator.CreateInstance(listType);

            foreach (object z in zones)
            {
                int cap = CapFor(z);
                int lvl = (int)pLevel.GetValue(z, null);
                if (lvl > cap)
                {
                    pLevel.SetValue(z, cap, null);
                    changed.Add(z);
                }
            }

            if (changed.Count == 0) return;
            Plugin.Log.LogInfo("Zone cap: held " + changed.Count + " zone(s) at their cap.");
            // Raised only when at least one zone was actually lowered.
            if (dirtyField != null) dirtyField.SetValue(null, true);

            if (!notify) return;
            // Each call sits in its own try, so a failed broadcast still lets the redraw run. The
            // capped levels are already set either way.
            try { if (broadcast != null) broadcast.Invoke(null, new object[] { changed }); }
            catch (Exception e) { Plugin.Log.LogWarning("Zone cap: couldn't sync capped levels to clients: " + e.Message); }
            try { if (redraw != null) redraw.Invoke(null, null); }
            catch (Exception e) { Plugin.Log.LogWarning("Zone cap: couldn't redraw the map overlay: " + e.Message); }
        }

        static void AfterApplyDeaths()
        {
            ClampAll(true);
        }

        static void AfterLoad()
        {
            // Caps freshly loaded zone data without broadcasting or redrawing the map.
            ClampAll(false);
        }

        // ---- Safety net: keep every zone's final level bonus inside [1, cap] ---------

        static void AfterGetLevelBonus(object __instance, ref float __result)
        {
            // Installed only once Patch has found pLevel, so the reflection handles are set here.
            // A disabled cap leaves the bonus untouched.
            if (!Enabled.Value) return;
            int lvl = (int)pLevel.GetValue(__instance, null);
            int cap = CapFor(__instance);
            // The level ≤ 1 guard also keeps the division below from dividing by zero. An uncapped
            // zone (int.MaxValue) always returns here.
            if (lvl <= cap || lvl <= 1) return;
            // bonus = 1 + (level - 1) * perLevel, so rescaling perLevel to the capped level
            // keeps "1" as the zone floor and pulls the max exactly in line with the cap.
            float per = (__result - 1f) / (lvl - 1);
            // Example: level 5 with cap 2 and a result of 1.4 gives per = 0.1, so the new result
            // is 1.1, as if the zone were level 2.
            __result = 1f + (cap - 1) * per;
        }
    }
}
