/*
 * Turns some of Jewelcrafting's "keep the gem" decisions into "destroy it" when a gem leaves a
 * socket. Bind registers the toggle. Patch finds three Jewelcrafting members by reflection and,
 * only if all resolve, attaches After as a postfix to ShallDestroyGem. Status returns the outcome
 * text that Patch recorded.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;

namespace DemigodModTweaks
{
    internal static class GemBreak
    {
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Stays "off" until Patch runs, so Status reports "off" before patching.
        /// </summary>
        private static string state = "off";
        private static FieldInfo socketable;        // GemStones.socketableGemStones
        private static MethodInfo hasEffect;
        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("19 - Boss Gems Break Too", "Enabled", true,
                "Boss (unique) gems are destroyed when you take them out of a socket, like regular gems (Jewelcrafting's break chances are set to 100). Turn off to get boss gems back when removed. Needs a restart.");
        }
        internal static string Status()
        {
            return state;
        }
        internal static void Patch(Harmony h)
        {
            var t = AccessTools.TypeByName("Jewelcrafting.GemStones");
            MethodInfo m = t != null ? AccessTools.Method(t, "ShallDestroyGem") : null;
            socketable = t != null ? AccessTools.Field(t, "socketableGemStones") : null;
            hasEffect = t != null ? AccessTools.Method(t, "GemHasEffectInOpenEquipment") : null;
            // All three members must resolve, because After dereferences socketable and hasEffect
            // without null checks.
            if (m == null || socketable == null || hasEffect == null)
            {
                // Uses both the type and the Chainloader GUID to tell an absent mod apart from one
                // whose internals changed.
                if (AccessTools.TypeByName("Jewelcrafting.Jewelcrafting") == null && !Chainloader.PluginInfos.ContainsKey("org.bepinex.plugins.jewelcrafting"))
                {
                    state = "off (Jewelcrafting not installed)";
                }
                else
                {
                    state = "off (Jewelcrafting changed, see log)";
                    Plugin.Log.LogWarning("Boss Gems Break Too: Jewelcrafting's code changed; nothing patched. Tell Claude.");
                }
                return;
            }
            h.Patch(m, postfix: new HarmonyMethod(AccessTools.Method(typeof(GemBreak), "After")));
            state = "on (removing a boss gem destroys it)";
        }
        /// <summary>
        /// __result holds ShallDestroyGem's own verdict, and After may only turn false into true.
        /// </summary>
        private static void After(ItemDrop.ItemData item, ref bool __result)
        {
            if (__result || !Enabled.Value || item == null) return;
            try
            {
                var sockets = socketable.GetValue(null);
                // Contains is found from the runtime type, because the collection's type is only
                // known through reflection.
                var contains = sockets != null ? sockets.GetType().GetMethod("Contains") : null;
                if (contains == null || !(bool)contains.Invoke(sockets, new object[] { item.m_shared.m_name })) return;
                // The gem's name must be listed as socketable, and this check must also pass
                // before destruction is forced.
                if (!(bool)hasEffect.Invoke(null, new object[] { item })) return;
                __result = true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Boss Gems Break Too: " + e.Message); }
        }
    }
}
