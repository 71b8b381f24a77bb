/*
 * Checks this plugin's zone cap and distance-based nemesis levels against a zone-scaling plugin
 * that is reached only through reflection. Zone tests run inside WithZones, which installs two
 * synthetic zones and afterwards restores the plugin's list, dirty flag and Caps setting. Log
 * checks compare counts taken before and after a step, so lines from earlier runs don't matter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("game")]
    public class StarLevelTests
    {
        readonly Game game;
        static readonly Type Data = AccessTools.TypeByName("StarLevelSystem.Data.ZoneScaleSystemData");
        static readonly Type ZoneType = AccessTools.TypeByName("StarLevelSystem.common.DataObjects+ZoneData");
        static readonly Type Nemesis = AccessTools.TypeByName("StarLevelSystem.modules.NemesisSystem.NemesisActions");
        public StarLevelTests(Game game) { this.game = game; }

        static ConfigEntryBase Caps { get { return Chainloader.PluginInfos["nordara.demigodmod.tweaks"].Instance.Config["1 - Zone Cap", "Caps"]; } }

        static int Count(string text)
        {
            // Counts literal occurrences in the BepInEx log. Regex.Escape keeps the brackets and
            // dots of the sent line from acting as a pattern, and a missing log counts as 0.
            string path = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
            return File.Exists(path) ? Regex.Matches(File.ReadAllText(path), Regex.Escape(text)).Count : 0;
        }

        /// <summary>
        /// Every zone spans Z from -1500 to 1500. The X ranges put near's middle 1500 from the
        /// origin and far's middle at 8000, and the cap tiers in the tests are set around those
        /// distances.
        /// </summary>
        static object Zone(float minX, float maxX, int level)
        {
            object z = Activator.CreateInstance(ZoneType);
            Traverse t = Traverse.Create(z);
            t.Property("MinX").SetValue(minX); t.Property("MaxX").SetValue(maxX);
            t.Property("MinZ").SetValue(-1500f); t.Property("MaxZ").SetValue(1500f);
            t.Property("ZoneLevel").SetValue(level);
            return z;
        }

        static int Level(object z) { return Traverse.Create(z).Property("ZoneLevel").GetValue<int>(); }
        static void SetLevel(object z, int level) { Traverse.Create(z).Property("ZoneLevel").SetValue(level); }
        static IList Zones { get { return (IList)Traverse.Create(Data).Field("Zones").GetValue(); } }
        static bool Dirty { get { return Traverse.Create(Data).Field("zonesDirty").GetValue<bool>(); } set { Traverse.Create(Data).Field("zonesDirty").SetValue(value); } }
        /// <summary>
        /// Passing an empty position list means any level change comes from the caps, not from
        /// deaths.
        /// </summary>
        static void ApplyDeaths() { AccessTools.Method(Data, "ApplyDeaths").Invoke(null, new object[] { new List<Vector3>() }); }

        // Runs body with the given zones as Star Level System's, restoring its zones, flag and Caps after.
        static void WithZones(Action<object, object> body)
        {
            object saved = Traverse.Create(Data).Field("Zones").GetValue();
            bool dirty = Dirty;
            object caps = Caps.BoxedValue;
            object near = Zone(0, 3000, 5), far = Zone(6500, 9500, 9);
            // The list is built from the saved list's runtime type, so the field accepts it
            // whatever list type the plugin declares.
            IList mine = (IList)Activator.CreateInstance(saved.GetType());
            mine.Add(near); mine.Add(far);
            Traverse.Create(Data).Field("Zones").SetValue(mine);
            try { body(near, far); }
            finally
            {
                // Caps goes back first, while the test zones are still installed, so the
                // re-levelling that a Caps change causes acts on them and not on the restored
                // list.
                Caps.BoxedValue = caps;
                Traverse.Create(Data).Field("Zones").SetValue(saved);
                Dirty = dirty;
            }
        }

        [Fact]
        public void ZoneCapLowersNearZonesOnTheHostAndBroadcastsThem()
        {
            WithZones((near, far) =>
            {
                Dirty = false;
                const string line = "Sent 1 zone level(s) to clients: [0..3000 x -1500..1500] L2";
                int sent = Count("Sent "), drawn = Count("Zone overlay drawn"), exact = Count(line);
                ApplyDeaths();
                Assert.Equal(2, Level(near));
                Assert.Equal(9, Level(far));
                Assert.Equal(sent + 1, Count("Sent "));
                Assert.Equal(exact + 1, Count(line));
                Assert.True(Dirty);
                Assert.Equal(drawn + 1, Count("Zone overlay drawn"));

                Dirty = false;
                // Rows are minX maxX minZ maxZ level. Loading replaces the list, so later checks
                // read Zones rather than near and far. Level 5 loads as 2 and the flag is set, but
                // no send is logged.
                AccessTools.Method(Data, "LoadZoneData").Invoke(null, new object[] { "0 3000 -1500 1500 5\n6500 9500 -1500 1500 9" });
                Assert.Equal(new[] { 2, 9 }, new[] { Level(Zones[0]), Level(Zones[1]) });
                Assert.True(Dirty);
                Assert.Equal(sent + 1, Count("Sent "));

                // Changing the setting alone re-levels the zones and logs one more send.
                Caps.BoxedValue = "1500:1";
                Assert.Equal(1, Level(Zones[0]));
                Assert.Equal(9, Level(Zones[1]));
                Assert.Equal(sent + 2, Count("Sent "));
            });
        }

        [Fact]
        public void CapTiersAreSortedMalformedPairsDroppedAndClientsOnlyRescaleTheBonus()
        {
            WithZones((near, far) =>
            {
                // Tiers listed out of order still give near 2, the level of the 1500 tier.
                Caps.BoxedValue = "7500:5, 1500:2";
                Assert.Equal(2, Level(near));
                SetLevel(near, 5);
                // Every pair but the last is dropped: no colon, a non-number level, a zero level,
                // an empty distance, three parts. Only 7500:3 remains, which takes near from 5 to
                // 3, while far's middle at 8000 lies outside it.
                Caps.BoxedValue = "abc, 1500:x, 1500:0, :2, 1500:2:1, 7500:3";
                Assert.Equal(3, Level(near));
                Assert.Equal(9, Level(far));

                Caps.BoxedValue = "1500:2, 5000:3, 7500:5";
                SetLevel(near, 5);
                bool host = ZNet.instance.m_isServer;
                ZNet.instance.m_isServer = false;
                try
                {
                    // As a client the stored level stays 5. Only GetLevelBonus changes, to 1.2 for
                    // near and 2.6 for far, compared to four decimal places.
                    ApplyDeaths();
                    Assert.Equal(5, Level(near));
                    MethodInfo bonus = AccessTools.Method(ZoneType, "GetLevelBonus");
                    Assert.Equal(1.2f, (float)bonus.Invoke(near, null), 4);
                    Assert.Equal(2.6f, (float)bonus.Invoke(far, null), 4);
                }
                finally { ZNet.instance.m_isServer = host; }
            });
        }

        /// <summary>
        /// Puts a character at x 4550 with a nemesis shift under its name. The finally block
        /// removes the entry and the object even if the call throws.
        /// </summary>
        static int Influence(string name, bool boss, int min, int max, int current, int shift)
        {
            var levels = (Dictionary<string, int>)Traverse.Create(Nemesis).Field("NemesisLevels").GetValue();
            GameObject go = new GameObject(name);
            go.transform.position = new Vector3(4550f, 0f, 0f);
            Character c = go.AddComponent<Character>();
            c.m_boss = boss;
            levels[name] = shift;
            try { return (int)AccessTools.Method(Nemesis, "LevelSystemDetermineNemesisInfluence").Invoke(null, new object[] { c, min, max, current }); }
            finally { levels.Remove(name); UnityEngine.Object.Destroy(go); }
        }

        [Fact]
        public void NemesisAddsMoreLevelsFartherOut()
        {
            // From level 1 with shift 2, this character gets 4, one more than 1 + 2.
            Assert.Equal(4, Influence("dmt_test_troll", false, 1, 10, 1, 2));
        }

        [Fact]
        public void NemesisIsClampedAndLeavesReductionsAndBossesAlone()
        {
            // Max 3 caps the result at 3; shift 0 leaves level 2; shift -1 takes 3 to 2 with
            // nothing extra; a boss gets the plain 1 + 2 = 3.
            Assert.Equal(3, Influence("dmt_test_troll", false, 1, 3, 1, 2));
            Assert.Equal(2, Influence("dmt_test_troll", false, 1, 10, 2, 0));
            Assert.Equal(2, Influence("dmt_test_troll", false, 1, 10, 3, -1));
            Assert.Equal(3, Influence("dmt_test_boss", true, 1, 10, 1, 2));
        }

        [Fact]
        public void WithoutStarLevelSystemBothLogItIsMissingAndTheRestRuns()
        {
            string output = Game.RunExample(Host.NewGameDir("StarLevelSystem.dll"));
            Assert.Contains("Star Level System isn't installed in this profile; zone cap is off.", output);
            Assert.Contains("Star Level System isn't installed in this profile; Nemesis By Distance is off.", output);
            Assert.Contains("Ranged Balance ready.", output);
        }
    }
}
