/*
 * Checks how this plugin changes a hiring plugin's Vikings, its trader order list, its zones
 * window and the status panel. The hiring plugin's types are found by name in its assembly, and
 * their members are called through dynamic. Settings change only through WithSetting, and test
 * objects are destroyed or unregistered in finally blocks, so the shared session is left as it was
 * found.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Example;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace Tests
{
    [Collection("game")]
    public class VikingsTests
    {
        readonly Game game;
        public VikingsTests(Game game) { this.game = game; }

        static ConfigEntryBase Setting(string guid, string section, string key)
        {
            return Chainloader.PluginInfos[guid].Instance.Config[section, key];
        }

        static ConfigEntryBase Ours(string section, string key) { return Setting("nordara.demigodmod.tweaks", section, key); }
        static ConfigEntryBase Theirs(string section, string key) { return Setting("com.valheimnpc.vikings", section, key); }

        static Type Vikings(string name)
        {
            // Assembly.GetType returns null for an unknown name, and the caller then fails on that
            // null.
            return Chainloader.PluginInfos["com.valheimnpc.vikings"].Instance.GetType().Assembly.GetType("ValheimNpc." + name);
        }

        // Runs f with a Viking of that owner (0 = unhired; the local player is 1).
        static void WithViking(long owner, Action<dynamic> f)
        {
            GameObject go = new GameObject("Bjorn");
            try { dynamic v = go.AddComponent(Vikings("VikingNpc")); v.m_owner = owner; f(v); }
            finally { UnityEngine.Object.Destroy(go); }
        }

        static void WithSetting(ConfigEntryBase entry, object value, Action f)
        {
            // The old value is put back in finally, so a failing assertion inside f can't carry
            // the setting into later tests.
            object old = entry.BoxedValue;
            entry.BoxedValue = value;
            try { f(); }
            finally { entry.BoxedValue = old; }
        }

        [Fact]
        public void SharedVikingsServeANonOwnerButKeepDismissForTheOwner()
        {
            Player me = Player.m_localPlayer;
            // Owner 77 is another player, so every call made as id 1 comes from a non-owner. Talk,
            // trade, follow and orders work for that non-owner, but dismiss leaves 77 as the
            // owner.
            WithViking(77L, v =>
            {
                Assert.True(v.Interact(me, false, false));
                Assert.Equal("Bjorn (follow)\n[E] Talk\n[Shift+E] Trade", v.GetHoverText());
                Assert.True(v.OpenTraderDialog(me));
                v.RPC_CallWorker(0L, 1L);
                Assert.Equal(1L, v.m_following);
                v.RPC_SetOrder(0L, 1L, "guard");
                Assert.Equal("guard", v.m_order);
                v.RPC_Dismiss(0L, 1L);
                Assert.Equal(77L, v.GetOwnerId());
            });
            Assert.Contains("Shared Vikings: on (4 menus, 2 orders shared)", Game.Drawn());
        }

        [Fact]
        public void SharedVikingsLeaveUnhiredOwnerOnlyAndSettingOffAlone()
        {
            Player me = Player.m_localPlayer;
            WithViking(0L, v =>
            {
                // An unhired Viking stays closed: no interaction, a hire prompt, no trader, and
                // the order stays at follow.
                Assert.False(v.Interact(me, false, false));
                Assert.Equal("Bjorn\n[E] Hire", v.GetHoverText());
                Assert.False(v.OpenTraderDialog(me));
                v.RPC_SetOrder(0L, 1L, "guard");
                Assert.Equal("follow", v.m_order);
            });
            WithViking(77L, v =>
            {
                // Hire and transfer by the non-owner leave the owner at 77, so ownership itself is
                // not shared.
                v.RPC_Hire(0L, 1L);
                v.RPC_Transfer(0L, 1L, 1L);
                Assert.Equal(77L, v.GetOwnerId());
                // With the feature off, id 1 loses the menus and orders, while the owner's order
                // still takes effect.
                WithSetting(Ours("30 - Shared Vikings", "Enabled"), false, () =>
                {
                    Assert.False(v.Interact(me, false, false));
                    Assert.Equal("Bjorn (hired)", v.GetHoverText());
                    v.RPC_SetOrder(0L, 1L, "guard");
                    Assert.Equal("follow", v.m_order);
                    v.RPC_SetOrder(0L, 77L, "guard");
                    Assert.Equal("guard", v.m_order);
                });
            });
        }

        // Makes the test items, lists them on the Orders page, builds it and returns prefab -> price.
        static Dictionary<string, int> BuildOrders(string orders)
        {
            // Items are registered in ObjectDB so the catalog can find them. Each has a single
            // damage, block or armor value, and finally removes and destroys them.
            List<GameObject> made = new List<GameObject>();
            void Item(string prefab, string name, ItemType type, Action<ItemDrop.ItemData.SharedData> set)
            {
                GameObject go = World.Item(prefab, name, type, 1);
                set(go.GetComponent<ItemDrop>().m_itemData.m_shared);
                ObjectDB.instance.m_items.Add(go);
                made.Add(go);
            }
            Item("SwordCelestial_T", "Celestial Blade", ItemType.OneHandedWeapon, s => s.m_damages.m_slash = 90);
            Item("SwordFire_T", "Flame Sword", ItemType.OneHandedWeapon, s => { s.m_damages.m_slash = 40; s.m_damages.m_fire = 35; });
            Item("SwordDear_T", "Gilded Sword", ItemType.OneHandedWeapon, s => s.m_damages.m_slash = 10);
            Item("Shield_T", "Round Shield", ItemType.Shield, s => s.m_blockPower = 40);
            Item("Helmet_T", "Iron Cap", ItemType.Helmet, s => s.m_armor = 20);
            try
            {
                Dictionary<string, int> prices = new Dictionary<string, int>();
                WithSetting(Theirs("Trader", "Orders"), orders, () =>
                {
                    // Build reads the Orders setting of prefab:price pairs. Its entries are copied
                    // out, and a later duplicate prefab overwrites an earlier one.
                    foreach (dynamic e in (IList)Vikings("OrderCatalog").GetMethod("Build").Invoke(null, null))
                        prices[e.Prefab] = e.Price;
                });
                return prices;
            }
            finally
            {
                foreach (GameObject go in made) { ObjectDB.instance.m_items.Remove(go); UnityEngine.Object.Destroy(go); }
            }
        }

        [Fact]
        public void TraderOrdersDropCelestialAndRaisePricesToTheirFloor()
        {
            // The celestial item is dropped and the other prices rise. The figures match 5 per
            // damage point (40 slash + 35 fire = 75, giving 375) and 15 per point of block or
            // armor (40 gives 600, 20 gives 300).
            var prices = BuildOrders("SwordCelestial_T:50,SwordFire_T:100,Shield_T:50,Helmet_T:10");
            Assert.Equal(new Dictionary<string, int> { ["SwordFire_T"] = 375, ["Shield_T"] = 600, ["Helmet_T"] = 300 }, prices);
            Assert.Contains("Trader Orders Fix: on (last list: removed 1, raised 3 prices)", Game.Drawn());
        }

        [Fact]
        public void TraderOrdersFloorNeverLowersAndNoWordsRemoveNothing()
        {
            // A space and a comma hold no words, so nothing is removed by name.
            WithSetting(Ours("23 - Trader Orders Fix", "Remove items whose name contains"), " , ", () =>
            {
                // Both prices sit above what that rule gives (90 × 5 = 450, 10 × 5 = 50), so they
                // stay as listed.
                var prices = BuildOrders("SwordCelestial_T:500,SwordDear_T:900");
                Assert.Equal(new Dictionary<string, int> { ["SwordCelestial_T"] = 500, ["SwordDear_T"] = 900 }, prices);
            });
        }

        static (string, float) Row()
        {
            List<Vector2> buttons = new List<Vector2>();
            // Row fills the list with 6 positions and returns the bottom edge. The positions are
            // joined as x,y pairs separated by spaces.
            float bottom = (float)Vikings("ZoneWindow").GetMethod("Row").Invoke(null, new object[] { buttons, 6, 300f, 10f });
            return (string.Join(" ", buttons.Select(b => b.x + "," + b.y)), bottom);
        }

        [Fact]
        public void ZonesPageFitPacksSeedButtonsIntoSmallerCells()
        {
            // Packed, x steps by 68 and rows by 74, so four buttons fit per row and the bottom is
            // 84 + 74 = 158. With the feature off, steps of 84 and 92 give three per row and a
            // bottom of 102 + 92 = 194.
            Assert.Equal(("34,10 102,10 170,10 238,10 34,84 102,84", 158f), Row());
            Assert.Contains("Zones Page Fit: on (seed buttons packed tighter)", Game.Drawn());
            WithSetting(Ours("22 - Zones Page Fit", "Enabled"), false,
                () => Assert.Equal(("42,10 126,10 210,10 42,102 126,102 210,102", 194f), Row()));
        }

        [Fact]
        public void StatusShowsTrustTitleBountyStarRankAndEachFeature()
        {
            Player me = Player.m_localPlayer;
            me.m_customData["vnpc_trust"] = "-12";
            try
            {
                string text = null;
                // Trust -12 is below the threshold of -10, which is set only for this drawing, so
                // the line reads Distrusted with bounty hunters active.
                WithSetting(Theirs("Reputation", "BountyTrustThreshold"), -10, () => text = Game.Drawn());
                Assert.Contains("Trust: <color=#ff6b6b><b>-12</b></color> (Distrusted)  <color=#ff6b6b>· bounty hunters active</color>", text);
                Assert.Contains("\nStar Rank: <color=#ffd84a><b>", text);
                // Only lines that start with the grey colour and a name followed by a colon count
                // as features, which leaves out Trust and Star Rank. The order of the list is
                // compared exactly.
                var features = System.Text.RegularExpressions.Regex.Matches(text, "^<color=#aaaaaa>([^:<]+): ", System.Text.RegularExpressions.RegexOptions.Multiline).Select(m => m.Groups[1].Value);
                Assert.Equal(new[] { "Compat Fix", "Boss Gems Break Too", "Prep Table Seeds", "Villagers Close Doors", "Trader Orders Fix",
                    "Coin Drops", "Attack Speed Cap", "New Enchants", "Shops Use The Coin Purse", "Gear List Export", "Shared Vikings",
                    "Zones Page Fit", "Glide XP Fix", "Repair Hotkey", "Missing Text Fix", "Craft Max", "Material Piles", "Home Forge",
                    "Altar Finder", "Ranged Balance", "Gem Rework", "Enchant Rework", "Auto Party" }, features);
                // With no local player the trust line becomes a prompt. The finally block puts the
                // player back and removes the test trust value.
                Player.m_localPlayer = null;
                Assert.Contains("<color=#aaaaaa>Trust: join a world to see it.</color>", Game.Drawn());
            }
            finally
            {
                Player.m_localPlayer = me;
                me.m_customData.Remove("vnpc_trust");
            }
        }

        [Fact]
        public void WithoutVikingsItsFeaturesSayNotInstalledAndTheRestRuns()
        {
            // Starting without the hiring plugin's file, its features report off, trust reads 0
            // and unrelated features still start.
            string output = Game.RunExample(Host.NewGameDir("VikingsForHire.dll"), "key F1");
            Assert.Contains("Shared Vikings: off (Vikings For Hire not installed)", output);
            Assert.Contains("Trader Orders Fix: off (Vikings for Hire not found or changed)", output);
            Assert.Contains("Zones Page Fit: off (Vikings for Hire not found or changed)", output);
            Assert.Contains("Trust: <color=#9fe09f><b>0</b></color>" + Environment.NewLine, output);
            Assert.Contains("Ranged Balance ready.", output);
        }
    }
}
