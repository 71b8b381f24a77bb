/*
 * Exercises this plugin's world features in the running session: the altar command and boss-kill
 * reveals, filling in missing text, a flat JSON reader, spending purse coins, sound routing,
 * automatic parties, removing broken patches from another mod, and the gear list export. Console
 * lines go through Run, and Host.StepSeconds advances time so that timed checks get a chance to
 * fire. Each test records its starting state and, in finally, removes the pins, coins, peers and
 * keys it added, so the shared session carries on unchanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Example;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;

namespace Tests
{
    [Collection("game")]
    public class WorldTests : IDisposable
    {
        readonly Game game;
        public WorldTests(Game game) { this.game = game; }

        // A pin opens the large map; Escape closes it again for the tests that follow.
        public void Dispose() { Host.Type("key Escape"); }

        static ConfigEntryBase Setting(string section, string key) { return Chainloader.PluginInfos["nordara.demigodmod.tweaks"].Instance.Config[section, key]; }

        /// <summary>
        /// Counts non-overlapping occurrences by how much the text shrinks when they are removed.
        /// In "abab", removing "ab" drops 4 characters to 0, and 4 / 2 = 2.
        /// </summary>
        static int Count(string text, string part) { return (text.Length - text.Replace(part, "").Length) / part.Length; }

        // Types a console line and returns what the console printed for it.
        static string Run(string line)
        {
            List<string> buffer = global::Console.instance.m_chatBuffer;
            // Only lines added after this count are returned, so earlier console output stays out
            // of the result.
            int n = buffer.Count;
            Host.Type(line);
            return string.Join("\n", buffer.Skip(n));
        }

        static List<Vector3> Sites(params string[] names)
        {
            Vector3 me = Player.m_localPlayer.transform.position;
            // Sites are sorted by distance from the player, so element 0 is the site a "nearest"
            // command should pin.
            return ZoneSystem.instance.m_locationInstances.Values.Where(i => names.Contains(i.m_location.m_prefabName))
                .Select(i => i.m_position).OrderBy(p => Vector3.Distance(me, p)).ToList();
        }

        static Minimap.PinData LastPin { get { return Minimap.instance.m_pins.Last(); } }

        [Fact]
        public void AltarCommandPinsNearestOrAllAsHostAndAsksTheGameAsClient()
        {
            List<Minimap.PinData> pins = Minimap.instance.m_pins;
            int had = pins.Count;
            Vector3 me = Player.m_localPlayer.transform.position;
            try
            {
                List<Vector3> meadows = Sites("MeadowsAltar_RtD");
                // The reply gives the site count and the distance to the nearest site in whole
                // metres. Exactly one pin is added, on that site.
                Assert.Equal(meadows.Count + " Eikthyr's Spirit altar(s) in this world. Pinned the nearest. Nearest is "
                    + Mathf.RoundToInt(Vector3.Distance(me, meadows[0])) + " m away.", Run("altar meadows"));
                Assert.Equal(had + 1, pins.Count);
                Assert.Equal(meadows[0], LastPin.m_pos);
                // Asking again reports the existing pin and adds no new one.
                Assert.Contains("Pinned the nearest (already pinned).", Run("altar meadows"));
                Assert.Equal(had + 1, pins.Count);

                List<Vector3> fenrir = Sites("MountainEntrance_Boss_RtD", "MountainAltar_RtD");
                // "all" covers two prefab names. Both sides are sorted by x because pin order
                // isn't checked, and the NotEmpty checks make sure each kind really exists.
                Assert.StartsWith(fenrir.Count + " King Fenrir altar(s) in this world. Pinned all.", Run("altar mountain all"));
                Assert.Equal(fenrir.OrderBy(p => p.x), pins.Skip(had + 1).Select(p => p.m_pos).OrderBy(p => p.x));
                Assert.NotEmpty(Sites("MountainEntrance_Boss_RtD"));
                Assert.NotEmpty(Sites("MountainAltar_RtD"));

                Assert.StartsWith("Usage: altar <biome> [all]", Run("altar"));
                Assert.StartsWith("altar: don't know 'nowhere'.", Run("altar nowhere"));

                // The same command also finds runestones by biome and farmer sites; this world has
                // four farmer sites.
                Assert.StartsWith(Sites("RuneStone_Fae_Swamp_RtD").Count + " Fae Runestone(s) in this world. Pinned the nearest.", Run("altar fae swamp"));
                Assert.Equal(Sites("RuneStone_Fae_Swamp_RtD")[0], LastPin.m_pos);
                Assert.StartsWith("4 FarmHeim Farmer(s) in this world. Pinned the nearest.", Run("altar farmer"));
                Assert.Equal(Sites("FarmHeim_Farm")[0], LastPin.m_pos);

                // As a client the command only asks the host, yet a named pin still appears on the
                // nearest site. The finally block sets the server flag back and drops every pin
                // added since had.
                ZNet.instance.m_isServer = false;
                int before = pins.Count;
                Assert.Equal("Asked the host for the nearest Swamp Lord altar. Check your map.", Run("altar swamp"));
                Assert.Equal(before + 1, pins.Count);
                Assert.Equal(Sites("SwampAltar_RtD")[0], LastPin.m_pos);
                Assert.Equal("Swamp Lord altar", LastPin.m_name);

                // dmt_pieces must answer Done and leave its hammer table check in the log.
                Assert.StartsWith("Done.", Run("dmt_pieces"));
                Assert.Contains("Material Piles check: hammer table found=True", game.Log);
            }
            finally
            {
                ZNet.instance.m_isServer = true;
                pins.RemoveRange(had, pins.Count - had);
            }
        }

        [Fact]
        public void AltarKeysIgnoreCaseUnderscoresAndDashesAndTakeAliases()
        {
            List<Minimap.PinData> pins = Minimap.instance.m_pins;
            int had = pins.Count;
            try
            {
                // Case, underscores and dashes are ignored, and aliases reach the same altar as
                // the biome name.
                foreach (string key in new[] { "Black_Forest", "black-forest", "BF", "troll" })
                    Assert.StartsWith(Sites("BlackForestAltar_RtD").Count + " Troll King altar(s) in this world.", Run("altar " + key));
                Assert.StartsWith(Sites("RuneStone_Fae_BlacKForest_RtD").Count + " Fae Runestone(s) in this world.", Run("altar fae Black_Forest"));
                Assert.Equal(Sites("RuneStone_Fae_BlacKForest_RtD")[0], LastPin.m_pos);
                // An unknown biome after fae gets a message that names the fae form.
                Assert.StartsWith("altar fae: don't know biome 'thor'.", Run("altar fae thor"));
            }
            finally { pins.RemoveRange(had, pins.Count - had); }
        }

        [Fact]
        public void AltarNeedsDevcommandsWhenTheSettingIsOn()
        {
            string dir = Host.NewGameDir();
            // The config holds only this section, so every other setting keeps its default. The
            // run expects the first altar command to be refused, devcommands to be enabled, and
            // the repeated command to be answered.
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "nordara.demigodmod.tweaks.cfg"), "[12 - Altar Finder]\nNeeds devcommands = true\n");
            Assert.Matches("Cheat command altar needs devcommands\nDev commands: True\n\\d+ Swamp Lord altar\\(s\\) in this world. Pinned the nearest. ",
                Game.RunExample(dir, "altar swamp", "devcommands", "altar swamp"));
        }

        [Fact]
        public void BossKillRevealsItsAltarsOnceForTheCharacter()
        {
            List<Minimap.PinData> pins = Minimap.instance.m_pins;
            int had = pins.Count;
            try
            {
                ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
                // With the defeat key set, 6 s of steps bring the centre message and one pin per
                // meadows altar. Seven more seconds bring no second message and no extra pins.
                string first = Game.Output(() => Host.StepSeconds(6f));
                Assert.Contains("[Center] Eikthyr has fallen. Every Eikthyr's Spirit altar is marked on your map.", first);
                Assert.Equal(Sites("MeadowsAltar_RtD").OrderBy(p => p.x), pins.Skip(had).Select(p => p.m_pos).OrderBy(p => p.x));
                Assert.DoesNotContain("has fallen", Game.Output(() => Host.StepSeconds(7f)));
                Assert.Equal(had + Sites("MeadowsAltar_RtD").Count, pins.Count);
            }
            finally
            {
                ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
                pins.RemoveRange(had, pins.Count - had);
            }
        }

        /// <summary>
        /// Counts this feature's log lines that report the 4. The trailing [,)] keeps a count of 40
        /// from matching.
        /// </summary>
        int Added() { return Regex.Matches(game.Log, @"Missing Text Fix: added \d+ missing words \([^)]*FarmHeim 4[,)]").Count; }

        [Fact]
        public void MissingFarmHeimWordsAreFilledAndKnownWordsKept()
        {
            ConfigEntryBase enabled = Setting("16 - Missing Text Fix", "Enabled");
            Localization loc = Localization.instance;
            try
            {
                loc.SetupLanguage("English");
                Assert.Equal("Farm \"Shop\"", loc.Localize("$farmheim_shop_title"));

                // The table is rebuilt while the fix is off; a mod already set one of the words.
                enabled.BoxedValue = false;
                loc.SetupLanguage("English");
                loc.AddWord("farmheim_farmer_name", "Old Sven");
                // Before the feature runs again, the title shows as its bracketed key, which
                // proves the rebuild dropped it.
                Assert.Equal("[farmheim_shop_title]", loc.Localize("$farmheim_shop_title"));
                int logged = Added();
                enabled.BoxedValue = true;
                // Six seconds of steps let the feature see the rebuilt table. It fills the missing
                // words, keeps the word another mod set, and logs one more addition.
                Host.StepSeconds(6f);
                Assert.Equal("Farm \"Shop\"", loc.Localize("$farmheim_shop_title"));
                Assert.Equal("Seed Bag\nplant in spring", loc.Localize("$farmheim_offer_seeds"));
                Assert.Equal("Old Sven", loc.Localize("$farmheim_farmer_name"));
                Assert.Equal(logged + 1, Added());
            }
            finally
            {
                // The feature is turned back on and the table rebuilt, so later tests see the
                // filled words.
                enabled.BoxedValue = true;
                loc.SetupLanguage("English");
            }
        }

        [Fact]
        public void FlatJsonReaderDecodesEscapesAndStopsAtABadToken()
        {
            // ParseFlat is private and static, so the test reaches it by reflection.
            MethodInfo parse = Chainloader.PluginInfos["nordara.demigodmod.tweaks"].Instance.GetType().Assembly
                .GetType("DemigodModTweaks.MissingText").GetMethod("ParseFlat", BindingFlags.NonPublic | BindingFlags.Static);
            // The input holds escapes under a, a number, a nested object whose string contains
            // "},", an empty key, a good pair, then the bare word oops. Only a and b come back, so
            // other values and the empty key are skipped, and reading stops at oops, which loses
            // c.
            string json = "{ \"a\": \"x\\ny\\t\\\"q\\\" \\\\ \\/ \\u00e9\", \"n\": 5, \"o\": {\"k\": \"},\"}, \"\": \"empty\", \"b\": \"ok\", oops, \"c\": \"lost\" }";
            var d = (Dictionary<string, string>)parse.Invoke(null, new object[] { json });
            Assert.Equal(new[] { "a", "b" }, d.Keys);
            Assert.Equal("x\ny\t\"q\" \\ / \u00e9", d["a"]);
            // A top-level array gives an empty dictionary rather than an error.
            Assert.Empty((Dictionary<string, string>)parse.Invoke(null, new object[] { "[\"a\"]" }));
        }

        static ItemDrop.ItemData Coins(int n)
        {
            GameObject go = ObjectDB.instance.GetItemPrefab("Coins");
            // Cloning keeps stack changes off the prefab's own item data.
            ItemDrop.ItemData item = go.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = go;
            item.m_stack = n;
            return item;
        }

        /// <summary>
        /// The purse is a static inventory on the purse mod's type, read by reflection.
        /// </summary>
        static Inventory Purse { get { return (Inventory)AccessTools.Field(AccessTools.TypeByName("ValheimMuntBuidelHUD.EndosCoinPurseMod"), "VirtueleBuidelInv").GetValue(null); } }

        static void EmptyCoins(Inventory bag)
        {
            bag.GetAllItems().RemoveAll(i => i.m_shared.m_name == "$item_coins");
            Purse.GetAllItems().Clear();
        }

        [Fact]
        public void FarmerCountsAndSpendsThePurseCoins()
        {
            Player p = Player.m_localPlayer;
            Inventory bag = p.GetInventory();
            ConfigEntryBase enabled = Setting("27 - Shops Use The Coin Purse", "Enabled");
            Type farmerType = AccessTools.TypeByName("FarmHeimFarmer");
            GameObject go = new GameObject("FarmerTest");
            Component farmer = go.AddComponent(farmerType);
            MethodInfo count = AccessTools.Method(farmerType, "CountCoins");
            GameObject coins = ObjectDB.instance.GetItemPrefab("Coins");
            int woodHad = bag.CountItems("$item_wood");
            try
            {
                // Adding to the item list directly skips AddItem, so these 30 coins stay in the
                // bag, while the 70 below go to the purse. CountCoins then gives 30 + 70 = 100, or
                // only the bag's 30 with the feature off.
                bag.GetAllItems().Add(Coins(30));
                bag.AddItem(Coins(70));                      // picked up: the purse takes them
                Assert.Equal(30, bag.CountItems("$item_coins"));
                Assert.Equal(70, Purse.CountItems("$item_coins"));
                Assert.Equal(100, count.Invoke(farmer, new object[] { bag, coins }));
                enabled.BoxedValue = false;
                Assert.Equal(30, count.Invoke(farmer, new object[] { bag, coins }));
                enabled.BoxedValue = true;

                object offer = Activator.CreateInstance(farmerType.GetNestedType("Offer"));
                Traverse.Create(offer).Field("m_price").SetValue(100);
                ItemDrop.ItemData wood = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData.Clone();
                // The fourth argument is Buy's out message, shown if the purchase fails. An offer
                // of 100 empties both bag and purse, so the price was drawn from both, and the
                // purse count in custom data reads 0.
                object[] args = { offer, wood, 1, null };
                Assert.True((bool)AccessTools.Method(farmerType, "Buy").Invoke(farmer, args), (string)args[3]);
                Assert.Equal(0, bag.CountItems("$item_coins"));
                Assert.Equal(0, Purse.CountItems("$item_coins"));
                Assert.Equal("0", p.m_customData["buidel_items_hud_count"]);
                Assert.Equal(woodHad + 1, bag.CountItems("$item_wood"));
            }
            finally
            {
                enabled.BoxedValue = true;
                EmptyCoins(bag);
                // Only wood beyond what the bag held at the start is removed.
                bag.RemoveItem("$item_wood", bag.CountItems("$item_wood") - woodHad);
                UnityEngine.Object.Destroy(go);
            }
        }

        [Fact]
        public void PurseCoinsThatDontFitInTheBagStayInThePurse()
        {
            Player p = Player.m_localPlayer;
            Inventory bag = p.GetInventory();
            var junk = new List<ItemDrop.ItemData>();
            try
            {
                bag.AddItem(Coins(500));
                // Axes pad the bag to 31 entries before the coin stack is added.
                while (bag.GetAllItems().Count < 31)
                {
                    ItemDrop.ItemData axe = ObjectDB.instance.GetItemPrefab("AxeStone").GetComponent<ItemDrop>().m_itemData.Clone();
                    junk.Add(axe);
                    bag.AddItem(axe);
                }
                bag.GetAllItems().Add(Coins(950));           // room for 49 more coins
                // The test asks for 1000 coins while the bag holds 950. The assertions expect the
                // bag's coins to be gone, the purse to stay at 500, and its count in custom data
                // to match.
                bag.RemoveItem("$item_coins", 1000);
                Assert.Equal(500, Purse.CountItems("$item_coins"));
                Assert.Equal("500", p.m_customData["buidel_items_hud_count"]);
                Assert.Equal(0, bag.CountItems("$item_coins"));
            }
            finally
            {
                // Only the axes this test made are removed, matched by reference.
                bag.GetAllItems().RemoveAll(junk.Contains);
                EmptyCoins(bag);
                p.m_customData["buidel_items_hud_count"] = "0";
            }
        }

        [Fact]
        public void PlainAudioSourceGoesToTheSfxGroupButMusicDoesNot()
        {
            GameObject root = new GameObject("SoundFixTest");
            try
            {
                // The three ZSFX sources are the only ones given the SFX group. The plain source
                // has no group, and the music track sits under a MusicMan.
                AudioMixerGroup sfx = new AudioMixerGroup { name = "SFX" };
                for (int i = 0; i < 3; i++)
                {
                    GameObject z = new GameObject("sfx" + i);
                    z.transform.SetParent(root.transform, false);
                    z.AddComponent<ZSFX>();
                    z.AddComponent<AudioSource>().outputAudioMixerGroup = sfx;
                }
                GameObject plain = new GameObject("ModSound");
                plain.transform.SetParent(root.transform, false);
                AudioSource mod = plain.AddComponent<AudioSource>();
                GameObject music = new GameObject("Music");
                music.transform.SetParent(root.transform, false);
                music.AddComponent<MusicMan>();
                GameObject track = new GameObject("Track");
                track.transform.SetParent(music.transform, false);
                AudioSource song = track.AddComponent<AudioSource>();
                // After 3.1 s the plain source uses a group with SFX in its name, and the music
                // track still has none.
                Host.StepSeconds(3.1f);
                Assert.Contains("SFX", mod.outputAudioMixerGroup.name, StringComparison.OrdinalIgnoreCase);
                Assert.Null(song.outputAudioMixerGroup);
            }
            finally
            {
                UnityEngine.Object.Destroy(root);
                // Destroy takes effect at the end of a frame, so one more step clears the objects
                // before the next test.
                Host.Step();
            }
        }

        static List<long> PartyPeers()
        {
            var list = (IEnumerable)AccessTools.Method(AccessTools.TypeByName("Groups.API"), "GroupPlayers").Invoke(null, null);
            // Reads each group member's peerId field through reflection.
            return list.Cast<object>().Select(r => Traverse.Create(r).Field("peerId").GetValue<long>()).ToList();
        }

        [Fact]
        public void JoinersArePulledIntoThePartyOnceAndLeaversStayOut()
        {
            ConfigEntryBase size = Chainloader.PluginInfos["org.bepinex.plugins.groups"].Instance.Config["1 - General", "Maximum size for groups"];
            ZNet net = ZNet.instance;
            var alice = new ZNetPeer(7001, "Alice");
            var bob = new ZNetPeer(7002, "Bob");
            const string aliceIn = "Auto Party: Alice is now in your party.";
            int before = Count(game.Log, aliceIn);
            try
            {
                size.BoxedValue = 2;                        // room for one: Bob never gets in
                net.AddPeer(alice);
                net.AddPeer(bob);
                // After 8 s no one has joined. After 17 more seconds the first peer, 7001, has
                // joined, and its join line appears once.
                Host.StepSeconds(8f);
                Assert.Empty(PartyPeers());
                Host.StepSeconds(17f);
                Assert.Contains(7001L, PartyPeers());
                Assert.Equal(before + 1, Count(game.Log, aliceIn));

                // Another 40 s lets the second peer use up its three tries against the full party.
                Host.StepSeconds(40f);
                Assert.Contains("Auto Party: Bob did not join after 3 tries", game.Log);
                Assert.DoesNotContain(7002L, PartyPeers());

                // The first peer leaves through the group API. Twenty seconds later it is still
                // out and no new join line appears, so a peer who leaves is not pulled back.
                object aliceRef = AccessTools.Method(AccessTools.TypeByName("Groups.PlayerReference"), "fromPlayerInfo")
                    .Invoke(null, new object[] { net.GetPlayerList().First(i => i.m_name == "Alice") });
                AccessTools.Method(AccessTools.TypeByName("Groups.API"), "LeaveGroup").Invoke(null, new[] { aliceRef });
                Host.StepSeconds(20f);
                Assert.DoesNotContain(7001L, PartyPeers());
                Assert.Equal(before + 1, Count(game.Log, aliceIn));

                // Disconnecting the peer and adding it again counts as a fresh join: it is pulled
                // in and the join line appears a second time.
                net.Disconnect(alice);
                Host.StepSeconds(6f);
                net.AddPeer(alice);
                Host.StepSeconds(21f);
                Assert.Contains(7001L, PartyPeers());
                Assert.Equal(before + 2, Count(game.Log, aliceIn));

                // As a client the feature stays idle.
                net.m_isServer = false;
                Host.StepSeconds(6f);
                Assert.Contains("Auto Party: idle (only the host adds people)", Game.Drawn());
            }
            finally
            {
                net.m_isServer = true;
                net.Disconnect(alice);
                net.Disconnect(bob);
                size.BoxedValue = 5;
            }
        }

        [Fact]
        public void CompatFixRemovesBrokenAndListedPatchesAndKeepsGoodOnes()
        {
            // Each removal logs this prefix. Five removals are expected across RaiseSkill and
            // GetSkillFactor, and Status reports the same total.
            const string removed = "Compat Fix: removed broken patch PotionsPlus.PotionsPlus+";
            MethodInfo raise = AccessTools.Method(typeof(Player), "RaiseSkill");
            Type broken = AccessTools.TypeByName("PotionsPlus.PotionsPlus+AlchemyXp");
            byte[] il = AccessTools.Method(broken, "Postfix").GetMethodBody().GetILAsByteArray();
            // Array.IndexOf returns -1 for a byte it doesn't find, so this check also requires the
            // first byte to be present.
            Assert.InRange(Array.IndexOf(il, (byte)0x45), 0, Array.IndexOf(il, (byte)0x6F));   // its switch comes before the call
            Assert.Contains(removed + "AlchemyXp.Postfix (mod 'com.odinplus.potionsplus') from Player.RaiseSkill. It calls 'Void Player.RaiseSkill(System.String, Single)'", game.Log);
            Assert.Contains(removed + "ApplyAlchemySkillOnAlchemyTableCrafting.Prefix (mod 'com.odinplus.potionsplus') from Player.RaiseSkill. It calls a game method changed by the Valheim 1.0.21 update (known issue in PotionsPlus 4.3.9)", game.Log);
            Assert.Contains(removed + "ApplyAlchemySkillOnAlchemyTableCrafting.Postfix", game.Log);
            Assert.Contains(removed + "ApplyAlchemySkillOnAlchemyTableCrafting.Prefix (mod 'com.odinplus.potionsplus') from Player.GetSkillFactor.", game.Log);
            Assert.Equal(5, Count(game.Log, removed));
            Assert.Equal("5 broken patch(es) removed (see log)", AccessTools.Method("DemigodModTweaks.CompatFix:Status").Invoke(null, null));

            foreach (MethodInfo target in new[] { raise, AccessTools.Method(typeof(Player), "GetSkillFactor") })
            {
                Patches onTarget = Harmony.GetPatchInfo(target);
                // No prefix or postfix from that owner may remain. GetPatchInfo is null for a
                // method with no patches left, and that case also passes.
                Assert.True(onTarget == null || onTarget.Prefixes.Concat(onTarget.Postfixes).All(p => p.owner != "com.odinplus.potionsplus"));
            }
            // Patches from the same owner on InitTerminal are kept alongside this plugin's own,
            // and that owner's console command still answers.
            Patches onInit = Harmony.GetPatchInfo(AccessTools.Method(typeof(Terminal), "InitTerminal"));
            Assert.Contains(onInit.Postfixes, p => p.owner == "com.odinplus.potionsplus");
            Assert.Contains(onInit.Postfixes, p => p.owner == "nordara.demigodmod.tweaks");
            Assert.Equal("PotionsPlus 4.3.9: alchemy potions", Run("potions"));
            // Both patched methods are called last, and the test expects them to run without
            // throwing.
            Player.m_localPlayer.RaiseSkill(Skills.SkillType.Cooking, 0f);
            Player.m_localPlayer.GetSkillFactor(Skills.SkillType.Cooking);
        }

        [Fact]
        public void GearListIsWrittenOnceWithGearAndRecipesButNoMaterials()
        {
            string path = game.ConfigFile("nordara.demigodmod.gear.json");
            string text = File.ReadAllText(path);
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(text))
                {
                    // Keying by prefab makes ToDictionary throw on a repeated prefab, which fails
                    // the test.
                    var items = doc.RootElement.GetProperty("items").EnumerateArray().ToDictionary(e => e.GetProperty("prefab").GetString());
                    Assert.Subset(items.Keys.ToHashSet(), new HashSet<string> { "AxeStone", "Hammer", "ShieldWood" });
                    Assert.DoesNotContain(items.Values, i => i.GetProperty("type").GetString() == "Material");
                    JsonElement recipe = items["AxeStone"].GetProperty("recipe");
                    Assert.Equal("piece_workbench", recipe.GetProperty("stationPrefab").GetString());
                    // Needs are compared in file order as prefab:amount pairs.
                    Assert.Equal("Wood:5,Stone:4", string.Join(",", recipe.GetProperty("needs").EnumerateArray()
                        .Select(n => n.GetProperty("prefab").GetString() + ":" + n.GetProperty("amount").GetInt32())));
                    Assert.False(items["Hammer"].TryGetProperty("recipe", out _));
                }
                // After the file is deleted, one second of steps must not bring it back. The
                // finally block restores the original text.
                File.Delete(path);
                Host.StepSeconds(1f);
                Assert.False(File.Exists(path));
            }
            finally { File.WriteAllText(path, text); }
        }
    }
}
