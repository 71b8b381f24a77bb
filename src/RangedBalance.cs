using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DemigodModTweaks
{
    // Scales player ranged damage by attack type: separate knobs for magic (staffs and wands: Elemental
    // and Blood Magic) and for bows/crossbows. Demigod abilities and minion hits aren't touched.
    internal static class RangedBalance
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> MagicPct;
        internal static ConfigEntry<float> BowPct;

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("11 - Ranged Balance", "Enabled", true,
                "Scales player staff/wand hits and bow/crossbow hits. Demigod abilities and minions are not affected.");
            MagicPct = cfg.Bind("11 - Ranged Balance", "Magic damage %", 80f,
                new ConfigDescription("Player hits with Elemental Magic or Blood Magic (staffs, wands, scepters). 100 = unchanged.", new AcceptableValueRange<float>(10f, 300f)));
            BowPct = cfg.Bind("11 - Ranged Balance", "Bow and crossbow damage %", 120f,
                new ConfigDescription("Player hits with the Bows or Crossbows skill (bow/crossbow + arrow/bolt). 100 = unchanged.", new AcceptableValueRange<float>(10f, 300f)));
        }

        internal static void Patch(Harmony h)
        {
            // Prefix so the hit is scaled before the target applies it.
            h.Patch(AccessTools.Method(typeof(Character), "Damage"),
                prefix: new HarmonyMethod(AccessTools.Method(typeof(RangedBalance), nameof(BeforeDamage))));
        }

        /// <summary>
        /// Only hits whose attacker is a Player are scaled, and the skill on the hit picks the
        /// factor. Any other skill leaves the hit untouched.
        /// </summary>
        private static void BeforeDamage(HitData hit)
        {
            if (!Enabled.Value || hit == null) return;
            if (!(hit.GetAttacker() is Player)) return;
            float pct;
            switch (hit.m_skill)
            {
                case Skills.SkillType.ElementalMagic:
                case Skills.SkillType.BloodMagic:
                    pct = MagicPct.Value; break;     // staffs and wands
                case Skills.SkillType.Bows:
                case Skills.SkillType.Crossbows:
                    pct = BowPct.Value; break;       // bow + arrow, crossbow + bolt
                default:
                    return;
            }
            // Modify scales every damage type, so at 80% a 50 fire hit becomes 40. The 10 to 300
            // range keeps the factor between 0.1 and 3. Exactly 100 skips the call.
            if (pct != 100f) hit.m_damage.Modify(pct / 100f);
        }

        internal static string Status()
        {
            if (!Enabled.Value) return "off";
            return "magic " + MagicPct.Value + "%, bows " + BowPct.Value + "%";
        }
    }
}
