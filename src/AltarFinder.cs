using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace DemigodModTweaks
{
    // Console command to pin RtD Legends boss altars on your map:  altar <biome> [all]
    //
    // How it works: the host reads ZoneSystem.m_locationInstances, keeps the entries whose location name
    // matches (e.g. "MeadowsAltar_RtD"), and pins them. A client asks the game to discover the closest
    // location of that name (Game.DiscoverClosestLocation) instead.
    internal static class AltarFinder
    {
        /// <summary>
        /// Enabled is read only when the terminal first sets up, so the command is registered or
        /// not for the whole session.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> NeedDevcommands;
        internal static ConfigEntry<bool> RevealOnBossKill;

        // ---- Reveal every RtD Legends altar of a biome once its vanilla boss is dead --------
        //
        // The bosses set a global key ("defeated_eikthyr", "defeated_gdking", ...). Detection is "key is set"
        // + "this character hasn't been told about this kill yet" (a character unique key), so bosses killed
        // earlier count too, and the local player is alerted and pinned once per kill.
        private class Boss
        {
            public string Label;
            public string[] Keys;          // typed after "altar" to mean this one: the first is the biome's key
            public string[] Locations;     // prefab names to pin (plural where a biome has more than one boss site)
            public string KillKey;         // null = no reveal on a kill
            public string KillerName;
            public Boss(string label, string[] keys, params string[] locs) { Label = label; Keys = keys; Locations = locs; }
            public Boss After(string killKey, string killer) { KillKey = killKey; KillerName = killer; return this; }
        }

        // With the reveal events.
        private static readonly Boss[] Bosses =
        {
            new Boss("Eikthyr's Spirit altar", new[] { "meadows", "eikthyr", "spirit" }, "MeadowsAltar_RtD")
                .After("defeated_eikthyr", "Eikthyr"),
            new Boss("Troll King altar", new[] { "blackforest", "bf", "forest", "troll", "trollking" }, "BlackForestAltar_RtD")
                .After("defeated_gdking", "The Elder"),
            new Boss("Swamp Lord altar", new[] { "swamp", "swamplord" }, "SwampAltar_RtD")
                .After("defeated_bonemass", "Bonemass"),
            new Boss("King Fenrir altar", new[] { "mountain", "fenrir" }, "MountainEntrance_Boss_RtD", "MountainAltar_RtD")
                .After("defeated_dragon", "Moder"),
            new Boss("Spider Queen altar", new[] { "mistlands", "mist", "spider", "spiderqueen" }, "MistlandsEntrance_Boss_RtD", "MistlandsAltar_RtD")
                .After("defeated_queen", "The Queen"),
            new Boss("Goblin King altar", new[] { "plains", "goblin", "goblinking" }, "PlainsAltar_RtD")
                .After("defeated_goblinking", "Yagluth"),
            new Boss("Necromancer altar", new[] { "ashlands", "ash", "necromancer" }, "NecromancerAltar_RtD")
                .After("defeated_fader", "Fader"),
            new Boss("Lich King shrine", new[] { "deepnorth", "north", "lich", "lichking" }, "SpiritShrine_RtD"),
            new Boss("Thor shrine", new[] { "thor" }, "ThorShrine_RtD"),
        };

        // Biome key -> that biome's Fae Runestone prefab.
        private static readonly Dictionary<string, string> FaeRunestones = new Dictionary<string, string>
        {
            { "meadows", "RuneStone_Fae_Meadows_RtD" },   { "blackforest", "RuneStone_Fae_BlacKForest_RtD" },
            { "swamp", "RuneStone_Fae_Swamp_RtD" },       { "mountain", "RuneStone_Fae_Mountain_RtD" },
            { "plains", "RuneStone_Fae_Plains_RtD" },     { "mistlands", "RuneStone_Fae_Mistlands_RtD" },
            { "ashlands", "RuneStone_Fae_AshLands_RtD" }, { "deepnorth", "RuneStone_Fae_DeepNorth_RtD" },
        };

        /// <summary>
        /// Set once the commands exist, so later terminal set-ups do not register them again.
        /// </summary>
        private static bool registered;
        private static float nextCheck;
        private static string farmerLoc;                 // the location hosting the FarmHeim Farmer (see below)
        /// <summary>
        /// Matched by reference on the host, because the chosen location's prefab name may be
        /// empty.
        /// </summary>
        private static object farmerZone;                // the exact ZoneLocation we picked (by reference)

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("12 - Altar Finder", "Enabled", true, "Adds the console command 'altar <biome> [all]' (F5): pins the nearest RtD Legends boss altar of that biome on your map, or all of them with 'all'. Example: altar blackforest");
            NeedDevcommands = cfg.Bind("12 - Altar Finder", "Needs devcommands", false, "On = the altar command only works with devcommands turned on (counts as a cheat).");
            RevealOnBossKill = cfg.Bind("12 - Altar Finder", "Boss kill reveals altars", true, "On = killing a biome's vanilla boss pins every RtD Legends altar of that biome on your map (Eikthyr -> Eikthyr's Spirit, Elder -> Troll King, Bonemass -> Swamp Lord, Moder -> King Fenrir, Yagluth -> Goblin King, Queen -> Spider Queen, Fader -> Necromancer). Bosses killed earlier count too. Each player gets the pins once.");
        }
        internal static void Patch(Harmony h)
        {
            // Register the commands once the terminal has set up its own.
            h.Patch(AccessTools.Method(typeof(Terminal), "InitTerminal"),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(AltarFinder), nameof(AfterInitTerminal))));
        }

        internal static string Status()
        {
            if (!Enabled.Value) return "off";
            return "command 'altar <biome> [all]'" + (NeedDevcommands.Value ? " (devcommands)" : "") + (RevealOnBossKill.Value ? ", boss kills reveal altars" : "");
        }

        /// <summary>
        /// This postfix runs every time a terminal initialises. Only the first run with Enabled on
        /// registers anything.
        /// </summary>
        private static void AfterInitTerminal()
        {
            if (registered || !Enabled.Value) return;
            registered = true;
            // isCheat is read once here, so later changes to the devcommands setting do not reach
            // the registered command.
            new Terminal.ConsoleCommand("altar", "<biome> [all] - pin the nearest RtD boss altar (or all of them). Biomes: meadows, blackforest, swamp, mountain, mistlands, plains, ashlands, deepnorth, thor. Also: altar farmer (FarmHeim Farmer), altar fae [biome] [all] (Fae Runestones / Pixie Queens)",
                Run, isCheat: NeedDevcommands.Value);

            // Re-learn our hammer pieces and write a check of them to the log.
            new Terminal.ConsoleCommand("dmt_pieces", "Demigod Mod Tweaks: re-learn our hammer pieces and write a check of them to the log (hold the hammer first).",
                (Terminal.ConsoleEventArgs _) => { Plugin.RelearnPieces(); Plugin.DiagnosePieces(MaterialPiles.AllPieces(), "Material Piles"); Plugin.DiagnosePieces(HomeForge.AllPieces(), "Home Forge"); _.Context.AddString("Done. Checked our hammer pieces; details are in LogOutput.log. Tell Claude."); });
        }

        private static void Run(Terminal.ConsoleEventArgs args)
        {
            try
            {
                Terminal t = args.Context;
                if (Player.m_localPlayer == null || Minimap.instance == null) { t.AddString("altar: get in game first."); return; }
                if (args.Length < 2)
                {
                    t.AddString("Usage: altar <biome> [all]   e.g. altar blackforest   Biomes: meadows, blackforest, swamp, mountain, mistlands, plains, ashlands, deepnorth, thor. Also: altar farmer (FarmHeim Farmer), altar fae [biome] [all] (Fae Runestones / Pixie Queens)");
                    return;
                }
                // Case, underscores and dashes are ignored, so "Black_Forest" and "black-forest"
                // both become "blackforest".
                string key = args[1].ToLowerInvariant().Replace("_", "").Replace("-", "");
                Boss boss = Bosses.FirstOrDefault(b => b.Keys.Contains(key));

                // FarmHeim's farm location. Not a boss, but it rides the same mechanics below.
                if (boss == null && (key == "farmer" || key == "farm" || key == "farmheim"))
                {
                    // A non-empty name works for both host and client. An empty name can only be
                    // matched by reference to the cached ZoneLocation, which needs the host's
                    // instance list.
                    string loc = FarmerLocationName();          // "" = no name to ask for; null = no farm at all
                    if (loc == null) { t.AddString("altar farmer: couldn't find FarmHeim's farm location in this game (is FarmHeim installed?)."); return; }
                    if (loc.Length == 0)
                    {
                        if (ZNet.instance == null || !ZNet.instance.IsServer())
                        { t.AddString("altar farmer: only the host can look this one up (FarmHeim hides its name)."); return; }
                    }
                    // The location may be "" here. The host loop skips empty names and relies on
                    // the farmerZone reference instead.
                    boss = new Boss("FarmHeim Farmer", new[] { "farmer" }, loc);
                }

                // Fae Runestones / Pixie Queens: name a biome to pin that biome's, or none for all biomes.
                int allAt = 2;                                  // where 'all' may sit in the command line
                if (boss == null && (key == "fae" || key == "pixie" || key == "faerune" || key == "runestone"))
                {
                    string biomeKey = args.Length > 2 ? args[2].ToLowerInvariant().Replace("_", "").Replace("-", "") : "";
                    string[] locs;
                    // "altar fae" and "altar fae all" both take every biome. In the second form
                    // args[2] is "all", so the pin-all flag below is set too.
                    if (biomeKey == "" || biomeKey == "all")
                        locs = FaeRunestones.Values.ToArray();
                    else
                    {
                        Boss same = Bosses.FirstOrDefault(x => x.Keys.Contains(biomeKey));
                        // For example, "bf" finds the Troll King entry, whose first key
                        // "blackforest" is the runestone table key. "thor" has no runestone entry
                        // and is reported as unknown.
                        string name = same != null ? same.Keys[0] : biomeKey;   // an alias maps to the biome's first key
                        if (!FaeRunestones.TryGetValue(name, out string one))
                        { t.AddString("altar fae: don't know biome '" + args[2] + "'. Try: meadows, blackforest, swamp, mountain, plains, mistlands, ashlands, deepnorth"); return; }
                        locs = new[] { one };
                        allAt = 3;
                    }
                    boss = new Boss("Fae Runestone", new[] { "fae" }, locs);
                }

                if (boss == null) { t.AddString("altar: don't know '" + args[1] + "'. Try: meadows, blackforest, swamp, mountain, mistlands, plains, ashlands, deepnorth, thor, farmer, fae"); return; }
                // && binds tighter than ||. "altar fae all" gives allAt 2 and args[2] "all", so
                // every match is pinned. "altar fae swamp all" reads args[3].
                bool all = args.Length > allAt && args[allAt].ToLowerInvariant() == "all" || (allAt == 2 && args.Length > 2 && args[2].ToLowerInvariant() == "all");

                Vector3 me = Player.m_localPlayer.transform.position;

                // We are the host: ZoneSystem's location instances are right here, so we look at every
                // instance, not just the loaded area.
                if (ZNet.instance != null && ZNet.instance.IsServer() && ZoneSystem.instance != null)
                {
                    List<Vector3> found = new List<Vector3>();
                    // This private dictionary holds every placed instance, loaded or not. If it
                    // cannot be read as an IDictionary, nothing is found and the "No ... in this
                    // world" message is shown.
                    if (Traverse.Create(ZoneSystem.instance).Field("m_locationInstances").GetValue() is System.Collections.IDictionary insts)
                        foreach (object v in insts.Values)
                        {
                            Traverse inst = Traverse.Create(v);
                            object loc = inst.Field("m_location").GetValue();          // the ZoneLocation behind it
                            if (loc == null) continue;
                            string locName = Traverse.Create(loc).Field("m_prefabName").GetValue<string>();
                            // The farmer is matched by its ZoneLocation reference. Everything else
                            // is matched by prefab name. An empty name never matches by name.
                            if (boss.Label == "FarmHeim Farmer" && farmerZone != null && loc == farmerZone
                                || !string.IsNullOrEmpty(locName) && boss.Locations.Contains(locName))
                                found.Add(inst.Field("m_position").GetValue<Vector3>());
                        }

                    if (found.Count == 0)
                    { t.AddString("No " + boss.Label + " in this world (RtD Legends couldn't place any, or the world was made before the mod)."); return; }

                    // Sorted nearest first, so found[0] is the nearest one and Take(1) pins only
                    // it.
                    found = found.OrderBy(p => Vector3.Distance(me, p)).ToList();
                    int added = 0;
                    foreach (Vector3 p in all ? (IEnumerable<Vector3>)found : found.Take(1))
                        if (AddPin(p, boss.Label)) added++;
                    Vector3 near = found[0];
                    t.AddString(found.Count + " " + boss.Label + "(s) in this world. " + (all ? "Pinned all" : "Pinned the nearest") + (added == 0 ? " (already pinned)" : "") + ". Nearest is " + Mathf.RoundToInt(Vector3.Distance(me, near)) + " m away.");
                    // Show the nearest one on the map too.
                    Minimap.instance.ShowPointOnMap(near);
                }
                else
                {
                    // Not the host: ask the game to discover the locations for us.
                    Ask(boss, me, true, all);
                    t.AddString("Asked the host for " + (all ? "every " : "the nearest ") + boss.Label + ". Check your map.");
                }
            }
            catch (Exception e)
            {
                args.Context.AddString("altar failed: " + e.Message);
                Plugin.Log.LogWarning("Altar Finder: " + e);
            }
        }

        /// <summary>
        /// Each prefab name is asked for separately, so a boss with two sites (entrance and altar)
        /// gets both.
        /// </summary>
        private static void Ask(Boss boss, Vector3 me, bool showMap, bool all)
        {
            foreach (string loc in boss.Locations)
                Game.instance.DiscoverClosestLocation(loc, me, boss.Label, 9, showMap, all);
        }

        // ---- Reveal on boss kill ------------------------------------------------------------

        // Runs every frame; real work every few seconds only.
        internal static void Tick()
        {
            // Time.time-based throttle: work runs at most every 5 s, or 6 s after a reveal.
            if (!Enabled.Value || !RevealOnBossKill.Value || Time.time < nextCheck) return;
            nextCheck = Time.time + 5f;

            Player p = Player.m_localPlayer;
            if (p == null || ZoneSystem.instance == null || Game.instance == null || Minimap.instance == null || ZRoutedRpc.instance == null) return;
            // Nothing is marked here, so the same kill is picked up on a later check.
            if (p.IsTeleporting() || p.IsDead()) return;       // the alert below needs you to be on the map

            foreach (Boss boss in Bosses)
            {
                // Entries without a kill key (Lich King, Thor) only answer the console command.
                if (boss.KillKey == null || !ZoneSystem.instance.GetGlobalKey(boss.KillKey)) continue;

                // One unique key per kill key, stored on the character. Another character on the
                // same world gets its own reveal.
                string mark = "dmt_altars_" + boss.KillKey;
                if (p.HaveUniqueKey(mark)) continue;           // already handled for this character
                // The key is set before the pins are asked for, so this character is not alerted
                // twice for the kill even if the request fails.
                p.AddUniqueKey(mark);

                Ask(boss, p.transform.position, false, true);  // without opening the map

                p.Message(MessageHud.MessageType.Center, boss.KillerName + " has fallen. Every " + boss.Label + " is marked on your map.");
                Plugin.Log.LogInfo("Altar Finder: " + boss.KillKey + " is set, pinned every " + boss.Label + ".");
                // At most one boss per check. On a world with several earlier kills, the reveals
                // come one by one in array order, about 6 s apart.
                nextCheck = Time.time + 6f;                    // one boss per check is plenty
                return;
            }
        }

        // ---- FarmHeim Farmer ('altar farmer') ---------------------------------------------
        //
        // Not a boss altar, so there's nothing to reveal on a kill. Its location is picked by a score over
        // ZoneSystem's locations (biome, distance from the center, quantity, "farm" in the name), and
        // confirmed by a FarmHeimFarmer component on the location's prefab.
        private static string FarmerLocationName()
        {
            // Only a successful lookup is cached, for the world whose locations hold it. A failed
            // one, or another world loaded since, makes the next call scan again.
            if (ZoneSystem.instance == null) return farmerLoc;
            if (farmerLoc != null && ZoneSystem.instance.m_locations.Contains(farmerZone as ZoneSystem.ZoneLocation)) return farmerLoc;
            Type farmerType = AccessTools.TypeByName("FarmHeimFarmer");     // component is on the zone prefab asset
            ZoneSystem.ZoneLocation best = null;
            int bestScore = 0;
            foreach (ZoneSystem.ZoneLocation loc in ZoneSystem.instance.m_locations)
            {
                if (loc == null) continue;
                string name = loc.m_prefabName ?? "";
                // Prefixes and the _RtD suffix are ruled out before scoring.
                if (name.StartsWith("MWL_") || name.StartsWith("WoodFarm") || name.EndsWith("_RtD")) continue;

                // Example: a Meadows location, 400 to 1500 m from the center, quantity 4, with
                // "farm" in the name scores 1 + 3 + 1 + 2 = 7. The Farmer component adds 10.
                int score = 0;
                if (loc.m_biome == Heightmap.Biome.Meadows) score++;
                // Mathf.Approximately is used because these are float settings, which may not
                // compare exactly.
                if (Mathf.Approximately(loc.m_minDistanceFromCenter, 400f)              // 400 to 1500 m
                 && Mathf.Approximately(loc.m_maxDistanceFromCenter, 1500f)) score += 3;//  from the center
                if (loc.m_quantity == 4) score++;
                if (name.ToLowerInvariant().Contains("farm")) score += 2;

                if (farmerType != null)                                                 // confirm by the component
                    try
                    {
                        Traverse pref = Traverse.Create(Traverse.Create(loc).Field("m_prefab").GetValue());
                        bool loaded = pref.Property("IsLoaded").GetValue<bool>();
                        // An asset that was not already loaded is loaded just for this check, and
                        // released again below.
                        if (!loaded) pref.Method("Load").GetValue();
                        GameObject asset = pref.Property("Asset").GetValue<GameObject>();
                        if (asset != null && asset.GetComponentInChildren(farmerType, true) != null) score += 10;
                        if (!loaded) pref.Method("Release").GetValue();                 // put it back as we found it
                    }
                    catch { /* asset not readable here: still keep the scoring */ }

                // A strict > means the earliest location in m_locations wins a tie.
                if (score > bestScore) { bestScore = score; best = loc; }
            }
            // Without the component, at least 5 points are needed, for example the distance band
            // plus "farm" in the name (3 + 2).
            if (best == null || bestScore < 5)
            { Plugin.Log.LogWarning("Altar Finder: no FarmHeim farm location found (best score " + bestScore + ")."); return null; }
            farmerZone = best;
            // A null prefab name is stored as "", so the cache check above still hits and callers
            // get "" rather than null.
            farmerLoc = best.m_prefabName ?? "";
            Plugin.Log.LogInfo("Altar Finder: FarmHeim farm location is '" + farmerLoc + "' (score " + bestScore + ").");
            return farmerLoc;
        }

        // ---- helpers ----------------------------------------------------------------------

        // Adds a boss pin. Returns false if a matching pin (same spot and type) is already there.
        private static bool AddPin(Vector3 p, string label)
        {
            // The private HaveSimilarPin is checked for the same position, Boss pin type and
            // label.
            if (Traverse.Create(Minimap.instance).Method("HaveSimilarPin", new[] { typeof(Vector3), typeof(Minimap.PinType), typeof(string), typeof(bool) })
                    .GetValue<bool>(new object[] { p, Minimap.PinType.Boss, label, true }))
                return false;

            // AddPin's parameter list differs between Valheim versions: fill in the defaults, then set the first five.
            MethodInfo add = AccessTools.Method(typeof(Minimap), "AddPin");
            ParameterInfo[] ps = add.GetParameters();
            object[] args = new object[ps.Length];
            // Each parameter gets its declared default if that default is non-null. Otherwise
            // value types get their zero value and reference types get null.
            for (int i = 0; i < ps.Length; i++)
                args[i] = ps[i].HasDefaultValue && ps[i].DefaultValue != null ? ps[i].DefaultValue
                        : ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null;
            // Assumes the first five parameters are, in order, position, type, name, save and
            // checked.
            args[0] = p; args[1] = Minimap.PinType.Boss; args[2] = label; args[3] = true; args[4] = false;   // (pos, type, name, save, checked)
            add.Invoke(Minimap.instance, args);
            return true;
        }
    }
}
