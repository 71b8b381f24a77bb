/*
 * Patches Norse Demigods' airborne check so that it answers false while the player is attached to
 * something, such as a bed, mount, chair or ship. The target is found by reflection among the
 * assemblies already loaded, so Patch has to run after that mod has loaded. The outcome is kept in
 * state, and Status reports it together with the number of vetoed checks.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DemigodModTweaks
{
    // Norse Demigods bug: Hraesvelgr's gliding skill gained XP whenever Helper.IsPlayerAirborne was true,
    // and that returned true while you lay in a bed, rode a mount, sat in a chair or stood on a ship.
    // This only vetoes XP for those attached states; real gliding still counts.
    internal static class GlideXpFix
    {
        internal static ConfigEntry<bool> Enabled;

        private static string state = "off";
        private static int blocked;

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("18 - Glide XP Fix", "Enabled", true,
                "Norse Demigods bug: Hraesvelgr gained 'gliding' XP while lying in a bed (or riding / steering). " +
                "This stops XP while you're attached to a bed, mount, chair or ship. Real gliding still gives XP. Needs a restart.");
        }

        internal static string Status()
        {
            return state + (blocked > 0 ? ", blocked " + blocked + " fake glide checks" : "");
        }

        internal static void Patch(Harmony h)
        {
            // Matched by simple assembly name. When it is absent nothing is patched and Status
            // says so.
            Assembly norse = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == "NorseDemigods");
            if (norse == null) { state = "off (Norse Demigods not found)"; return; }

            // Any type named Helper that declares a static IsPlayerAirborne method qualifies,
            // whatever its namespace.
            Type helper = norse.GetTypes().FirstOrDefault(t => t.Name == "Helper"
                && t.GetMethod("IsPlayerAirborne", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) != null);
            MethodInfo target = helper == null ? null
                : helper.GetMethod("IsPlayerAirborne", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (target == null)
            {
                state = "off (Norse Demigods changed, see log)";
                Plugin.Log.LogWarning("Glide XP Fix: Helper.IsPlayerAirborne not found; nothing patched. Tell Claude.");
                return;
            }

            h.Patch(target, postfix: new HarmonyMethod(AccessTools.Method(typeof(GlideXpFix), "After")));
            state = "on";
        }

        /// <summary>
        /// __args passes the original arguments as objects, so the postfix doesn't depend on the
        /// method's exact signature; the first argument is taken as the character. A true result
        /// can be flipped to false but never the reverse, and any exception leaves the original
        /// answer untouched.
        /// </summary>
        private static void After(object[] __args, ref bool __result)
        {
            if (!__result || !Enabled.Value) return;
            try
            {
                Character c = __args != null && __args.Length > 0 ? __args[0] as Character : null;
                if (c == null) return;
                Player p = c as Player;
                if (c.IsAttached() || (p != null && (p.InBed() || p.IsAttachedToShip())))
                {
                    __result = false;
                    blocked++;
                }
            }
            catch { }
        }
    }
}
