/*
 * Computes a damage multiplier for the local player's abilities from the level of a skill whose
 * type is read by reflection from another plugin's static instance. Multiplier reads the config
 * and asks DemigodLevel for the level. DemigodLevel resolves the skill type lazily, retrying at
 * most every 10 s of game time until it is found, and then reads the player's level. While the
 * skill type is unresolved, the skill read fails, or the feature is disabled, the multiplier stays
 * at 1. Bind must run first, because Multiplier dereferences Enabled and AtMax.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DemigodModTweaks
{
    /// <summary>Your demigod abilities deal more the higher your Demigods level:
    /// x (1 + AtMax x (level/100)^2).</summary>
    internal static class AbilityScaling
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> AtMax;

        /// <summary>
        /// Earliest Time.time at which the next lookup may run; it starts at 0, so the first call
        /// looks immediately.
        /// </summary>
        private static float nextLook;
        /// <summary>
        /// Shared by the not-found and exception paths, so at most one warning is logged per
        /// session.
        /// </summary>
        private static bool warned;
        /// <summary>
        /// Boxed value of the other plugin's skill field; once non-null, no further lookups happen.
        /// </summary>
        private static object skillType;

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("5 - Ability Scaling", "Enabled", true,
                "Your demigod abilities (hits with no weapon skill) deal x (1 + Bonus at level 100 x (level/100)^2). Weapons are not affected.");
            AtMax = cfg.Bind("5 - Ability Scaling", "Bonus at level 100", 1f,
                "Extra ability damage at demigod level 100 (1.0 = x2). Level 25 gets 1/16 of this, level 50 gets 1/4.");
        }

        internal static float Multiplier(Player p)
        {
            if (!Enabled.Value || p == null) return 1f;
            float lvl = DemigodLevel(p);
            if (lvl <= 0f) return 1f;
            // Example: level 50 gives f = 0.5 and f² = 0.25, so with AtMax 1 the result is 1.25.
            // Levels above 100 clamp to f = 1, so the ceiling is 1 + AtMax.
            float f = Mathf.Clamp01(lvl / 100f);
            return 1f + AtMax.Value * f * f;
        }

        /// <summary>Reads the demigod skill level off NorseDemigods' cached Skills.SkillType, found once in its plugin instance and re-checked every 10 s until that lands.</summary>
        internal static float DemigodLevel(Player p)
        {
            if (skillType == null && Time.time >= nextLook)
            {
                // Set before the try so that a lookup which throws also waits 10 s before the next
                // attempt.
                nextLook = Time.time + 10f;
                try
                {
                    Type nd = AccessTools.TypeByName("NorseDemigods.NorseDemigods");
                    FieldInfo inst = nd == null ? null : AccessTools.Field(nd, "Instance");
                    object plugin = inst == null ? null : inst.GetValue(null);
                    FieldInfo st = nd == null ? null : AccessTools.Field(nd, "SkillDemigod");
                    // Instance is read as a static field, and SkillDemigod is then read from that
                    // plugin object.
                    if (plugin != null && st != null) skillType = st.GetValue(plugin);
                    if (skillType == null && !warned)
                    {
                        warned = true;
                        Plugin.Log.LogWarning("Couldn't find the Demigods skill yet; Ability Scaling stays at x1 until it does.");
                    }
                }
                catch (Exception e)
                {
                    if (!warned) { warned = true; Plugin.Log.LogWarning("Ability Scaling lookup: " + e.Message); }
                }
            }
            if (skillType == null) return 0f;
            // Convert.ToInt32 unboxes the stored enum to its number for the cast to the game's
            // SkillType. Any failure yields 0, which Multiplier turns into x1.
            try { return p.GetSkillLevel((Skills.SkillType)Convert.ToInt32(skillType)); }
            catch { return 0f; }
        }
    }
}
