/*
 * Builds a read-only status block for the configuration manager: Bind registers a placeholder
 * entry whose custom drawer, Draw, rebuilds the labels on each GUI pass. Text reads the local
 * player's trust from their custom data and colours it against the bounty threshold taken from the
 * Vikings plugin's config, adding a title from its Reputation.Title that is passed through the
 * game's Localization. All three reflection lookups are cached in static fields. Draw then adds a
 * Star Rank line when StarRank.Line returns one, followed by a grey status line for each other
 * feature whose config entry is bound.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DemigodModTweaks
{
    // Display-only row in the configuration manager, painted through a custom drawer with IMGUI.
    internal static class TrustReadout
    {
        /// <summary>
        /// The plugin is looked up by this GUID in Chainloader.PluginInfos; it is internal, so
        /// other classes can read it too.
        /// </summary>
        internal const string VIKINGS_GUID = "com.valheimnpc.vikings";

        /// <summary>
        /// Key in Player.m_customData that holds trust as text; it is parsed with the invariant
        /// culture, so "-12" reads as -12 under any locale.
        /// </summary>
        private const string TRUST_KEY = "vnpc_trust";

        /// <summary>
        /// Created lazily on the first Draw, because GUI.skin is only usable inside an OnGUI pass;
        /// the same style is then kept for every later repaint.
        /// </summary>
        static GUIStyle style;

        // Reputation.Title(int) of the Vikings plugin, looked up once by reflection.
        static MethodInfo titleMethod;
        /// <summary>
        /// Set before the search runs, so a missing type or method leaves titleMethod null and the
        /// search is never repeated.
        /// </summary>
        static bool titleLooked;

        // The Vikings plugin's BountyTrustThreshold config entry, looked up once.
        static ConfigEntryBase bountyThreshold;
        /// <summary>
        /// Set before the scan runs, so if the plugin is absent on the first draw, the threshold
        /// stays null for the rest of the session.
        /// </summary>
        static bool bountyLooked;

        // Localization instance and its Localize(string) method, looked up once.
        static object locInstance;
        /// <summary>
        /// locMethod doubles as the cache flag: while it is null, Localize retries the whole lookup
        /// on every call.
        /// </summary>
        static MethodInfo locMethod;

        /// <summary>
        /// Registers an empty string entry that serves only as an anchor for the drawer; its stored
        /// value is never read here, and the attributes hide the default button and setting name so
        /// the drawer's labels fill the row.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            cfg.Bind("0 - Status", "Trust and Star Rank", "", new ConfigDescription(
                "Display only: your Vikings for Hire trust and your Star Rank. Each player sees " +
                "their own. Changing this value does nothing.",
                null,
                new ConfigurationManagerAttributes {
                    CustomDrawer = Draw,
                    HideDefaultButton = true,
                    HideSettingName = true,
                    Order = 0
                }));
        }

        /// <summary>
        /// Called by the configuration manager on each GUI pass, so every line reflects the current
        /// state at that repaint.
        /// </summary>
        static void Draw(ConfigEntryBase entry)
        {
            if (style == null)
            {
                // The font is one size below the skin's label font but never under 10: a size of
                // 14 gives 13, and 11 gives 10.
                style = new GUIStyle(GUI.skin.label)
                {
                    richText = true,
                    fontSize = Math.Max(10, GUI.skin.label.fontSize - 1)
                };
            }

            GUILayout.Label(Text(), style);

            string rank = StarRank.Line();
            // When StarRank.Line returns null, no Star Rank line is drawn.
            if (rank != null) GUILayout.Label(rank, style);

            // This row, like Gem Rework, Enchant Rework and Auto Party below, appears only while
            // its entry is enabled; most other rows instead print "off" when disabled.
            if (CompatFix.Enabled != null && CompatFix.Enabled.Value)
            {
                GUILayout.Label("<color=#aaaaaa>Compat Fix: " + CompatFix.Status() + "</color>",
                    style);
            }

            // A null Enabled entry hides the row entirely; an entry that is bound but false shows
            // "off" without calling Status.
            if (GemBreak.Enabled != null)
            {
                GUILayout.Label("<color=#aaaaaa>Boss Gems Break Too: "
                    + (GemBreak.Enabled.Value ? GemBreak.Status() : "off") + "</color>", style);
            }

            if (PrepSeeds.Enabled != null)
            {
                GUILayout.Label("<color=#aaaaaa>Prep Table Seeds: "
                    + (PrepSeeds.Enabled.Value ? PrepSeeds.Status() : "off") + "</color>", style);
            }

            if (DoorCloser.Enabled != null)
            {
                GUILayout.Label("<color=#aaaaaa>Villagers Close Doors: "
                    + (DoorCloser.Enabled.Value ? DoorCloser.Status() : "off") + "</color>", style);
            }

            if (OrderPrices.Enabled != null)
            {
                GUILayout.Label("<color=#aaaaaa>Trader Orders Fix: "
                    + (OrderPrices.Enabled.Value ? OrderPrices.Status() : "off") + "</color>", style);
            }

            // Keyed on the Multiplier entry rather than an on/off switch, so Status is called
            // whenever that entry is bound.
            if (CoinDrops.Multiplier != null)
            {
                GUILayout.Label("<color=#aaaaaa>Coin Drops: "
                    + CoinDrops.Status() + "</color>", style);
            }

            if (AttackSpeedCap.Enabled != null)
            {
                GUILayout.Label("<color=#aaaaaa>Attack Speed Cap: "
                    + (AttackSpeedCap.Enabled.Value ? AttackSpeedCap.Status() : "off") + "</color>",
                    style);
            }

            if (NewEnchants.Enabled != null)
            {
                GUILayout.Label("<color=#aaaaaa>New Enchants: "
                    + (NewEnchants.Enabled.Value ? NewEnchants.Status() : "off") + "</color>", style);
            }

            if (ShopPurse.Enabled != null)
            {
                GUILayout.Label("<color=#aaaaaa>Shops Use The Coin Purse: "
                    + (ShopPurse.Enabled.Value ? ShopPurse.Status() : "off") + "</color>", style);
            }
            if (GearDump.Enabled != null)
            {
                GUILayout.Label("<color=#aaaaaa>Gear List Export: "
                    + (GearDump.Enabled.Value ? GearDump.Status() : "off") + "</color>", style);
            }
            if (SharedVikings.Enabled != null)
            {
                GUILayout.Label("<color=#aaaaaa>Shared Vikings: "
                    + (SharedVikings.Enabled.Value ? SharedVikings.Status() : "off") + "</color>",
                    style);
            }
            if (ZonesLayout.Enabled != null)
            {
                GUILayout.Label("<color=#aaaaaa>Zones Page Fit: "
                    + (ZonesLayout.Enabled.Value ? ZonesLayout.Status() : "off") + "</color>", style);
            }
            if (GlideXpFix.Enabled != null)
            {
                GUILayout.Label("<color=#aaaaaa>Glide XP Fix: "
                    + (GlideXpFix.Enabled.Value ? GlideXpFix.Status() : "off") + "</color>", style);
            }
            if (RepairKey.Enabled != null)
            {
                GUILayout.Label("<color=#aaaaaa>Repair Hotkey: "
                    + (RepairKey.Enabled.Value ? RepairKey.Status() : "off") + "</color>", style);
            }
            if (MissingText.Enabled != null)
            {
                GUILayout.Label("<color=#aaaaaa>Missing Text Fix: "
                    + (MissingText.Enabled.Value ? MissingText.Status() : "off") + "</color>", style);
            }
            if (CraftMax.Enabled != null)
            {
                GUILayout.Label("<color=#aaaaaa>Craft Max: "
                    + (CraftMax.Enabled.Value ? CraftMax.Status() : "off") + "</color>", style);
            }
            if (MaterialPiles.Enabled != null)
            {
                GUILayout.Label("<color=#aaaaaa>Material Piles: "
                    + (MaterialPiles.Enabled.Value ? MaterialPiles.Status() : "off") + "</color>", style);
            }
            if (HomeForge.Enabled != null)
            {
                GUILayout.Label("<color=#aaaaaa>Home Forge: "
                    + (HomeForge.Enabled.Value ? HomeForge.Status() : "off") + "</color>", style);
            }
            // Altar Finder and Ranged Balance call Status whatever the entry's value, leaving any
            // on/off wording to Status itself.
            if (AltarFinder.Enabled != null)
            {
                GUILayout.Label("<color=#aaaaaa>Altar Finder: " + AltarFinder.Status() + "</color>",
                    style);
            }
            if (RangedBalance.Enabled != null)
            {
                GUILayout.Label("<color=#aaaaaa>Ranged Balance: " + RangedBalance.Status() + "</color>",
                    style);
            }
            if (GemRework.Enabled != null && GemRework.Enabled.Value)
            {
                GUILayout.Label("<color=#aaaaaa>Gem Rework: " + GemRework.Status() + "</color>", style);
            }
            if (EnchantRework.Enabled != null && EnchantRework.Enabled.Value)
            {
                GUILayout.Label("<color=#aaaaaa>Enchant Rework: " + EnchantRework.Status() + "</color>",
                    style);
            }
            if (AutoParty.Enabled != null && AutoParty.Enabled.Value)
            {
                GUILayout.Label("<color=#aaaaaa>Auto Party: " + AutoParty.Status() + "</color>", style);
            }
        }

        static string Text()
        {
            // Any failure, including one thrown by the reflected Title call or the config reads,
            // becomes a grey line naming the exception type instead of breaking the drawer.
            try
            {
                Player p = Player.m_localPlayer;
                // There is no local player outside a world, for example in the main menu.
                if (p == null) return "<color=#aaaaaa>Trust: join a world to see it.</color>";

                // A missing key, or text that does not parse, leaves trust at 0, since
                // int.TryParse sets its out value to 0 on failure.
                int trust = 0;
                string stored;
                if (p.m_customData != null && p.m_customData.TryGetValue(TRUST_KEY, out stored))
                    int.TryParse(stored, NumberStyles.Integer, CultureInfo.InvariantCulture, out trust);

                string title = Title(trust);
                int? threshold = BountyThreshold();

                // Red at or below the bounty threshold, amber when negative, green otherwise.
                bool hunting = threshold.HasValue && trust <= threshold.Value;
                string color = hunting ? "#ff6b6b" : trust < 0 ? "#ffcc66" : "#9fe09f";

                string text = "Trust: <color=" + color + "><b>" + trust + "</b></color>";
                if (!string.IsNullOrEmpty(title)) text += " (" + title + ")";

                // The suffix appears only when a threshold is known; for example, trust -5 with
                // threshold -10 gives "· bounty hunters at -10 or lower".
                if (threshold.HasValue)
                {
                    text += hunting
                        ? "  <color=#ff6b6b>· bounty hunters active</color>"
                        : "  <color=#aaaaaa>· bounty hunters at " + threshold.Value + " or lower</color>";
                }
                return text;
            }
            catch (Exception e)
            {
                return "<color=#aaaaaa>Trust: unavailable (" + e.GetType().Name + ")</color>";
            }
        }

        /// <summary>
        /// Searches public and non-public static methods for one named Title that takes an int and
        /// returns a string, because the type is only known by name at runtime.
        /// </summary>
        static string Title(int trust)
        {
            if (!titleLooked)
            {
                titleLooked = true;
                Type rep = AccessTools.TypeByName("ValheimNpc.Reputation");
                if (rep != null)
                {
                    foreach (MethodInfo m in rep.GetMethods(BindingFlags.Static | BindingFlags.Public
                                                                            | BindingFlags.NonPublic))
                    {
                        ParameterInfo[] ps = m.GetParameters();
                        if (m.Name == "Title" && ps.Length == 1 && ps[0].ParameterType == typeof(int)
                            && m.ReturnType == typeof(string))
                        {
                            titleMethod = m;
                            break;
                        }
                    }
                }
            }
            // If the plugin is not loaded or no method matches, the title is left out of the trust
            // line.
            if (titleMethod == null) return null;

            // Invoke is not wrapped in a try here, so an exception from it propagates to Text's
            // catch.
            string t = titleMethod.Invoke(null, new object[] { trust }) as string;
            // A null or empty title is returned as null, so Text adds no brackets.
            return string.IsNullOrEmpty(t) ? null : Localize(t);
        }

        /// <summary>
        /// Returns the input unchanged whenever the type, instance or method cannot be found, the
        /// call throws, or it returns null.
        /// </summary>
        static string Localize(string text)
        {
            try
            {
                if (locMethod == null)
                {
                    Type t = AccessTools.TypeByName("Localization");
                    if (t == null) return text;
                    // Accept the instance as a property, else as a field; fall back to the input.
                    PropertyInfo p = AccessTools.Property(t, "instance");
                    // The field is tried only when no instance property exists.
                    FieldInfo f = p == null ? AccessTools.Field(t, "m_instance") : null;
                    // The instance is captured once together with the method, and later calls
                    // reuse this object.
                    locInstance = p != null ? p.GetValue(null, null) : f != null ? f.GetValue(null) : null;
                    locMethod = AccessTools.Method(t, "Localize", new[] { typeof(string) });
                }
                if (locInstance == null || locMethod == null) return text;
                return locMethod.Invoke(locInstance, new object[] { text }) as string ?? text;
            }
            catch { return text; }
        }

        /// <summary>
        /// Matches the plugin's config entries by key name only, ignoring the section, and takes
        /// the first match.
        /// </summary>
        static int? BountyThreshold()
        {
            if (!bountyLooked)
            {
                bountyLooked = true;
                PluginInfo info;
                // The Instance check skips plugins that are listed without a live instance.
                if (Chainloader.PluginInfos.TryGetValue(VIKINGS_GUID, out info) && info.Instance != null)
                {
                    foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> kv in info.Instance.Config)
                    {
                        if (kv.Key.Key == "BountyTrustThreshold") { bountyThreshold = kv.Value; break; }
                    }
                }
            }
            if (bountyThreshold == null) return null;
            // The entry's value is read on each call, so a changed threshold shows on the next
            // repaint; a value that is not a boxed int, such as a float, gives null and hides the
            // bounty text.
            object boxed = bountyThreshold.BoxedValue;
            return boxed is int ? (int?)boxed : null;
        }
    }
}
