/*
 * Three Harmony features deal with Star Level System creatures and with the local player's
 * progress. StarDamageCurve replaces the level damage factor of an attack with a tapering per-star
 * sum, multiplied by a float read from the attacker's ZDO. NemesisByDistance post-processes Star
 * Level System's Nemesis level result and scales only level increases by the squared distance from
 * the world center. StarRank records kills of starred creatures the local player hit and stores
 * the counts in the player's custom data. It derives a rank from them and feeds that rank back as
 * extra outgoing damage and body armor. Each Bind must run before the patched methods fire,
 * because the patches read those config entries.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DemigodModTweaks
{
    // 2. Replaces Star Level System's flat per-star damage with a tapering curve (10% the first star, 3% from
    //    star 10). Wild non-boss creatures only (the attacker's machine applies it, so everyone must run the
    //    same config).
    internal static class StarDamageCurve
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> Start;
        internal static ConfigEntry<float> End;
        internal static ConfigEntry<int> FlatFrom;
        private const string SLS_DMOD = "SLS_DMOD";

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("2 - Star Damage Curve", "Enabled", true,
                "Replaces Star Level System's flat damage per star for wild, non-boss creatures with a tapering curve. " +
                "Health per star is not touched. Only the host's/attacker's machine matters; keep it the same for everyone.");
            Start = cfg.Bind("2 - Star Damage Curve", "First star adds", 0.10f, "Damage the 1st star adds (0.10 = +10%).");
            End = cfg.Bind("2 - Star Damage Curve", "Late stars add", 0.03f,
                "Damage each star adds from 'Taper ends at star' onward (0.03 = +3%).");
            FlatFrom = cfg.Bind("2 - Star Damage Curve", "Taper ends at star", 10,
                "The star at which the per-star bonus has tapered down to 'Late stars add'.");
        }

        /// <summary>
        /// Sums per-star bonuses that fall linearly from Start at star 1 to End at star FlatFrom,
        /// and stay at End after that. With the defaults 0.10, 0.03 and 10, star 2 adds 0.10 -
        /// 0.07/9 ≈ 0.092 and star 3 adds ≈ 0.084, so 3 stars give ≈ 1.277. Star 10 adds exactly
        /// 0.03, as does each star after it. Zero or negative stars return 1.
        /// </summary>
        internal static float Factor(int stars)
        {
            float start = Start.Value, end = End.Value;
            // Clamped to at least 2 so the divisor from - 1 below is never zero or negative.
            int from = Math.Max(2, FlatFrom.Value);
            float factor = 1f;
            for (int s = 1; s <= stars; s++)
                factor += Math.Max(end, start - (start - end) * (s - 1) / (from - 1));
            return factor;
        }

        internal static void Patch(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(Attack), "GetLevelDamageFactor"),
                postfix: new HarmonyMethod(typeof(StarDamageCurve).GetMethod("Postfix",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)));
        }

        /// <summary>
        /// ___m_character is Harmony's injection of the Attack's m_character field. For the
        /// creatures that pass the checks, the original factor is discarded and replaced, not
        /// scaled.
        /// </summary>
        private static void Postfix(Humanoid ___m_character, ref float __result)
        {
            if (!Enabled.Value) return;
            Character c = ___m_character;
            if (c == null || c.IsPlayer() || c.IsBoss() || c.IsTamed()) return;
            if (c.m_faction == Character.Faction.TrainingDummy) return;
            // Level 1 means no stars, so unstarred creatures keep the game's own factor.
            int stars = c.GetLevel() - 1;
            if (stars <= 0) return;

            // The curve is multiplied by the creature's ZDO float under SLS_DMOD. The value 1 is
            // used when there is no ZNetView or ZDO, or when the key is absent.
            float healthFactor = 1f;
            ZNetView znet = c.GetComponent<ZNetView>();
            if (znet != null && znet.GetZDO() != null)
                healthFactor = znet.GetZDO().GetFloat(SLS_DMOD, 1f);

            __result = Factor(stars) * healthFactor;
        }
    }

    // 3. When Star Level System's Nemesis adds levels to a spawn, this lifts the bonus further with distance
    //    from the world center. Only ever touches the "harder" side, never the "softer" (level reduction) side.
    //    Reflection-guarded, so a missing or changed Star Level System just leaves it off.
    internal static class NemesisByDistance
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> Strength;
        internal static ConfigEntry<float> EdgeDistance;

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("3 - Nemesis By Distance", "Enabled", true,
                "When Star Level System's Nemesis adds levels to a spawn (you're fighting well), " +
                "multiply that bonus by distance from the world center: x (1 + Strength x (distance / Edge)^2). " +
                "Still clamped to the biome's star cap. Never touches level reductions or bosses.");
            Strength = cfg.Bind("3 - Nemesis By Distance", "Strength", 1.5f,
                "Extra multiplier at the map edge (1.5 = x2.5 at the edge).");
            EdgeDistance = cfg.Bind("3 - Nemesis By Distance", "Edge distance", 9100f,
                "Distance in meters treated as the map edge for the curve.");
        }

        internal static void Patch(Harmony h)
        {
            // Resolved by name at patch time. A missing type and a missing method both end in the
            // early return below.
            Type nemesis = AccessTools.TypeByName("StarLevelSystem.modules.NemesisSystem.NemesisActions");
            MethodInfo m = nemesis == null ? null
                : AccessTools.Method(nemesis, "LevelSystemDetermineNemesisInfluence");
            if (m == null)
            {
                // The log level separates two cases: Star Level System is installed but lacks the
                // method (error), or it simply isn't loaded (info).
                if (Chainloader.PluginInfos.ContainsKey(Plugin.SLS_GUID))
                    Plugin.Log.LogError("Nemesis method not found in Star Level System; Nemesis By Distance is OFF.");
                else
                    Plugin.Log.LogInfo("Star Level System isn't installed in this profile; Nemesis By Distance is off.");
                return;
            }
            h.Patch(m, postfix: new HarmonyMethod(typeof(NemesisByDistance).GetMethod("Postfix",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)));
            Plugin.Log.LogInfo("Nemesis By Distance patched into Star Level System.");
        }

        /// <summary>
        /// Uses horizontal distance only (x and z), divided by EdgeDistance clamped to at least 1
        /// m. With Strength 1.5 and Edge 9100, the center gives 1, 4550 m gives 1 + 1.5 × 0.25 =
        /// 1.375, and 9100 m gives 2.5. Beyond the edge the value keeps growing, and the clamp in
        /// Postfix is the only limit.
        /// </summary>
        internal static float Multiplier(Vector3 pos)
        {
            float d = new Vector2(pos.x, pos.z).magnitude / Math.Max(1f, EdgeDistance.Value);
            return 1f + Strength.Value * d * d;
        }

        /// <summary>
        /// Arguments are matched by name to the patched method's parameters. Example: current 3 and
        /// a Nemesis result of 5 give add = 2. At 4550 m, 2 × 1.375 = 2.75 rounds to 3, giving
        /// level 6, which is then clamped into [min_level, max_level].
        /// </summary>
        private static void Postfix(Character character, int min_level, int max_level, int current_level, ref int __result)
        {
            if (!Enabled.Value || character == null || character.IsBoss()) return;
            int add = __result - current_level;
            if (add <= 0) return; // only the harder side is ours
            // Math.Max keeps the scaled bonus from falling below Nemesis's own increase, even when
            // Strength is negative.
            int extra = Math.Max(add, Mathf.RoundToInt(add * Multiplier(character.transform.position)));
            __result = Mathf.Clamp(current_level + extra, min_level, max_level);
        }
    }
    // Star Rank: progression by killing starred monsters. Kill N monsters of at least N stars (capped per biome)
    // and you reach Star Rank N. Each rank raises damage and armor on a reverse curve. Saved on your character;
    // never lost on death.
    internal static class StarRank
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> KillsNeeded;
        internal static ConfigEntry<float> DmgStart;
        internal static ConfigEntry<float> DmgStep;
        internal static ConfigEntry<float> ArmorStart;
        internal static ConfigEntry<float> ArmorStep;
        internal static ConfigEntry<string> BiomeCaps;
        private const string KEY = "dmt_starkills";

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("4 - Star Rank", "Enabled", true,
                "Your character earns a Star Rank from the highest-star monsters you've helped kill (wild, non-boss). " +
                "Each rank adds damage and armor on a reverse curve. Saved on your character; never lost on death.");
            KillsNeeded = cfg.Bind("4 - Star Rank", "Kills per rank", 3,
                "Kills of a monster with at least N stars needed to reach rank N.");
            DmgStart = cfg.Bind("4 - Star Rank", "Damage rank 1 (%)", 1f, "Damage % the first rank adds.");
            DmgStep = cfg.Bind("4 - Star Rank", "Damage growth per rank (%)", 0.6f,
                "Each further rank adds this much more than the one before.");
            ArmorStart = cfg.Bind("4 - Star Rank", "Armor rank 1", 1.5f, "Armor the first rank adds.");
            ArmorStep = cfg.Bind("4 - Star Rank", "Armor growth per rank", 0.9f,
                "Each further rank adds this much more armor than the one before.");
            BiomeCaps = cfg.Bind("4 - Star Rank", "Biome caps",
                "Meadows:2, BlackForest:3, Swamp:5, Mountain:7, Plains:10, Mistlands:13, AshLands:16, DeepNorth:20, Ocean:13",
                "Highest star a kill in each biome can count as (stops one lucky Ocean or off-biome spawn from skipping ranks). " +
                "Biomes not listed count as their real stars.");
            // Caps are parsed once at bind and again whenever the setting changes at runtime, so
            // Track sees edits without a restart. Creatures already being tracked keep the cap
            // they got on their first hit.
            ParseCaps();
            BiomeCaps.SettingChanged += (s, e) => ParseCaps();
        }

        /// <summary>
        /// Accepts comma-separated 'Name:number' pairs, with names trimmed and later matched
        /// case-insensitively against the biome's ToString in Track. Malformed pairs are skipped, a
        /// repeated name keeps its last value, and an empty setting yields no caps. The new
        /// dictionary replaces the old one as a whole.
        /// </summary>
        private static void ParseCaps()
        {
            Dictionary<string, int> result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (string pair in (BiomeCaps.Value ?? "").Split(','))
            {
                string[] kv = pair.Trim().Split(':');
                int cap;
                if (kv.Length == 2 && int.TryParse(kv[1].Trim(), out cap)) result[kv[0].Trim()] = cap;
            }
            caps = result;
        }

        /// <summary>
        /// Arithmetic series: rank k adds DmgStart + (k-1)·DmgStep, so the total is k·start +
        /// step·k(k-1)/2 percent, returned as a fraction. The defaults at k = 3 give 3 + 0.6·3 =
        /// 4.8%, returned as 0.048.
        /// </summary>
        internal static float DamageBonus(int k)
        {
            return k <= 0 ? 0f : (k * DmgStart.Value + DmgStep.Value * k * (k - 1) / 2f) / 100f;
        }
        /// <summary>
        /// The same series in flat armor points: the defaults at k = 3 give 4.5 + 0.9·3 = 7.2.
        /// </summary>
        internal static float ArmorBonus(int k)
        {
            return k <= 0 ? 0f : k * ArmorStart.Value + ArmorStep.Value * k * (k - 1) / 2f;
        }

        /// <summary>
        /// Reading it may load the kill counts for the current local player. A disabled feature
        /// reports 0, which zeroes both bonuses.
        /// </summary>
        internal static int Rank { get { EnsureLoaded(); return Enabled.Value ? rank : 0; } }

        internal static void Patch(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(Character), "Damage"),
                prefix: new HarmonyMethod(typeof(StarRank).GetMethod("BeforeDamage",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)));
            h.Patch(AccessTools.Method(typeof(Player), "GetBodyArmor"),
                postfix: new HarmonyMethod(typeof(StarRank).GetMethod("AfterArmor",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)));
        }

        /// <summary>
        /// Prefix on Character.Damage, so the multiplier changes the HitData before the target
        /// processes it. It acts only on the local player's hits on non-player characters.
        /// </summary>
        private static void BeforeDamage(Character __instance, HitData hit)
        {
            try
            {
                Player me = Player.m_localPlayer;
                if (me == null || hit == null || __instance == null || __instance is Player) return;
                if (hit.GetAttacker() != me) return; // only your own hits
                float mult = 1f;
                if (Enabled.Value) mult *= 1f + DamageBonus(Rank);
                // Hits with no skill type are scaled by AbilityScaling.Multiplier regardless of
                // Enabled, so turning Star Rank off leaves this part on.
                if (hit.m_skill == Skills.SkillType.None) mult *= AbilityScaling.Multiplier(me);
                // Both factors are combined first so the damage is modified once, and not at all
                // when the total is exactly 1.
                if (mult != 1f) hit.m_damage.Modify(mult);
                if (Enabled.Value) Track(__instance);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Star Rank damage hook: " + e.Message); }
        }

        /// <summary>
        /// Adds flat armor after GetBodyArmor has computed its value, for the local player only.
        /// </summary>
        private static void AfterArmor(Player __instance, ref float __result)
        {
            if (!Enabled.Value || __instance != Player.m_localPlayer) return;
            __result = __result + ArmorBonus(Rank);
        }

        // ---------- kill tracking ----------
        private class Tracked { public int Stars; public int Cap; public float LastHit; }
        /// <summary>
        /// Creatures the local player hit, keyed by the Character object. Tick turns their deaths
        /// into credits and prunes the entries.
        /// </summary>
        private static readonly Dictionary<Character, Tracked> tracked = new Dictionary<Character, Tracked>();
        private static Dictionary<string, int> caps = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The Time.time at which Tick may next do work.
        /// </summary>
        private static float nextTick;

        /// <summary>
        /// Stars and biome cap are fixed on the first hit, using the biome at the creature's
        /// position at that moment; later hits only refresh LastHit. A biome with no listed cap
        /// leaves the cap at int.MaxValue, so the real stars count.
        /// </summary>
        private static void Track(Character c)
        {
            if (c.IsBoss() || c.IsTamed() || c.m_faction == Character.Faction.TrainingDummy) return;
            int stars = c.GetLevel() - 1;
            if (stars <= 0) return;
            Tracked t;
            if (!tracked.TryGetValue(c, out t))
            {
                int cap = int.MaxValue;
                int capVal;
                if (caps.TryGetValue(Heightmap.FindBiome(c.transform.position).ToString(), out capVal)) cap = capVal;
                t = new Tracked { Stars = stars, Cap = cap };
                tracked[c] = t;
            }
            t.LastHit = Time.time;
        }

        /// <summary>
        /// Runs at most every 0.25 s of game time. A dead creature is credited with its stars
        /// capped by its biome, so a 6-star kill under a cap of 5 counts as 5. A destroyed creature
        /// is credited only if it was hit within the last 3 s. Both are removed, as is any creature
        /// left unhit for over 60 s, so each entry is credited at most once.
        /// </summary>
        internal static void Tick()
        {
            if (!Enabled.Value || Time.time < nextTick) return;
            nextTick = Time.time + 0.25f;
            if (tracked.Count == 0) return;
            List<Character> remove = null;
            foreach (KeyValuePair<Character, Tracked> kv in tracked)
            {
                Character c = kv.Key;
                Tracked t = kv.Value;
                // Unity's overloaded == makes a destroyed object compare equal to null, which is
                // how a despawned creature is detected here.
                bool gone = c == null;
                bool dead = !gone && (c.IsDead() || c.GetHealth() <= 0f);
                // a monster that vanishes soon after you hit it is credited anyway
                bool vanishedInCombat = gone && Time.time - t.LastHit < 3f;
                if (dead || vanishedInCombat) Credit(Math.Min(t.Stars, t.Cap)); // capped at its biome's star cap
                if (dead || gone || Time.time - t.LastHit > 60f)
                {
                    if (remove == null) remove = new List<Character>();
                    remove.Add(c);
                }
            }
            // Removals are collected and applied after the loop because a Dictionary can't be
            // modified while it is being enumerated.
            if (remove != null) foreach (Character c in remove) tracked.Remove(c);
        }

        // ---------- persistence & rank ----------
        private static Dictionary<int, int> kills;
        /// <summary>
        /// The Player the kills dictionary belongs to. A different local player forces a reload.
        /// </summary>
        private static Player loadedFor;
        private static int rank;

        /// <summary>
        /// Parses 'stars:count' pairs, for example '3:2,5:1', from the player's custom data and
        /// ignores unparsable pairs. With no player or no saved entry the counts start empty and
        /// the rank becomes 0.
        /// </summary>
        private static void EnsureLoaded()
        {
            Player p = Player.m_localPlayer;
            if (p == loadedFor && kills != null) return;
            loadedFor = p;
            kills = new Dictionary<int, int>();
            string s;
            if (p != null && p.m_customData != null && p.m_customData.TryGetValue(KEY, out s))
                foreach (string part in s.Split(','))
                {
                    string[] kv = part.Split(':');
                    int a, b;
                    if (kv.Length == 2 && int.TryParse(kv[0], out a) && int.TryParse(kv[1], out b)) kills[a] = b;
                }
            Recompute();
        }

        /// <summary>
        /// Adds one kill at the given star count and rewrites the whole saved string from the
        /// dictionary. It then recomputes the rank and shows a centered message only when the rank
        /// went up.
        /// </summary>
        private static void Credit(int stars)
        {
            if (stars <= 0) return;
            EnsureLoaded();
            Player p = Player.m_localPlayer;
            // Without a local player the credit is dropped.
            if (p == null) return;
            int oldRank = rank;
            int cur; kills.TryGetValue(stars, out cur);
            kills[stars] = cur + 1;
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<int, int> kv in kills) { if (sb.Length > 0) sb.Append(','); sb.Append(kv.Key).Append(':').Append(kv.Value); }
            p.m_customData[KEY] = sb.ToString();
            Recompute();
            if (rank > oldRank)
                p.Message(MessageHud.MessageType.Center,
                    "Star Rank " + rank + "!  +" + Math.Round(DamageBonus(rank) * 100f) + "% damage, +" + Math.Round(ArmorBonus(rank)) + " armor",
                    0, null);
        }

        /// <summary>
        /// Rank is the highest L from 1 to 30 whose kills at L or more stars reach KillsNeeded (at
        /// least 1). Counts only shrink as L grows, so this is the top qualifying L. Example with
        /// want 3 and kills {3:2, 5:1}: L 1 to 3 each see 3 kills and L 4 to 5 see only 1, so the
        /// rank is 3.
        /// </summary>
        private static void Recompute()
        {
            // rank N needs enough kills of monsters with at least N stars
            int want = Math.Max(1, KillsNeeded.Value);
            int r = 0;
            for (int L = 1; L <= 30; L++)
            {
                int cnt = 0;
                foreach (KeyValuePair<int, int> kv in kills)
                    if (kv.Key >= L) cnt += kv.Value;
                if (cnt >= want) r = L;
            }
            rank = r;
        }

        // kills towards the NEXT rank (at-least counting, see Recompute)
        internal static int ProgressToNext()
        {
            EnsureLoaded();
            int cnt = 0;
            foreach (KeyValuePair<int, int> kv in kills)
                if (kv.Key >= rank + 1) cnt += kv.Value;
            return cnt;
        }

        /// <summary>
        /// Builds a status line with Unity rich-text tags, or returns null when the feature is off.
        /// The progress shown is capped at KillsNeeded, for example '2/3 kills of 4★+'.
        /// </summary>
        internal static string Line()
        {
            if (!Enabled.Value) return null;
            if (Player.m_localPlayer == null) return "<color=#aaaaaa>Star Rank: join a world to see it.</color>";
            int r = Rank;
            string line = "Star Rank: <color=#ffd84a><b>" + r + "</b></color>  (+" + Math.Round(DamageBonus(r) * 100f) +
                          "% damage, +" + Math.Round(ArmorBonus(r)) + " armor)";
            line += "  <color=#aaaaaa>· next: " + Math.Min(ProgressToNext(), KillsNeeded.Value) + "/" + KillsNeeded.Value +
                    " kills of " + (r + 1) + "★+</color>";
            return line;
        }
    }
}
