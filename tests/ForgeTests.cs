/*
 * Checks what the tweaks plugin changes in the ForgeOfEnchantment plugin: the enchant rules file
 * and its tokens, the added enchants and their hit effects, socket limits, and the home forge
 * build piece. Its internals are reached only by reflection through Harmony's AccessTools. Call
 * invokes a static method by type and name, Catalog and Effect read the current ForgeCatalog and
 * its entries, and Insert socketes a trophy into an item. Equip adds items straight to the local
 * player's inventory and remembers them, so Dispose can remove them and step a frame. Tests that
 * edit files or settings restore them and call Load again in finally.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
    public class ForgeTests : IDisposable
    {
        readonly Game game;
        /// <summary>
        /// Items added by Equip; Dispose takes them back out of the inventory.
        /// </summary>
        readonly List<ItemDrop.ItemData> made = new List<ItemDrop.ItemData>();
        static Player P { get { return Player.m_localPlayer; } }

        public ForgeTests(Game game) { this.game = game; }

        public void Dispose()
        {
            foreach (var item in made) P.GetInventory().GetAllItems().Remove(item);
            // One frame after the removal lets the totals be worked out again from whatever gear
            // is left.
            Host.Step();
        }

        /// <summary>
        /// Looks up a static method by its short type name under the ForgeOfEnchantment namespace
        /// and invokes it with no target.
        /// </summary>
        static object Call(string type, string method, params object[] args) { return AccessTools.Method(AccessTools.TypeByName("ForgeOfEnchantment." + type), method).Invoke(null, args); }
        /// <summary>
        /// Read on every use rather than cached, so the test always sees whatever Current returns
        /// after a Load.
        /// </summary>
        static object Catalog { get { return AccessTools.Property(AccessTools.TypeByName("ForgeOfEnchantment.Core.Catalogs.ForgeCatalog"), "Current").GetValue(null); } }
        static object Effect(string id) { return AccessTools.Method(Catalog.GetType(), "FindEffect").Invoke(Catalog, new object[] { id }); }
        static object Get(object o, string prop) { return AccessTools.Property(o.GetType(), prop).GetValue(o); }
        /// <summary>
        /// Reads the rules file back into the catalog. Tests call it after editing the file or the
        /// socket setting.
        /// </summary>
        static void Load() { Call("Integration.CatalogLoader", "Load"); }
        static ItemDrop.ItemData Trophy(string name) { return ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData; }
        /// <summary>
        /// Returns the verdict of SocketRules.Insert. roll is the enchant's rolled value, and
        /// effect may be null to insert the trophy alone.
        /// </summary>
        static bool Insert(ItemDrop.ItemData item, string trophy, string effect, float roll) { return (bool)Call("Core.SocketRules", "Insert", item, Trophy(trophy), effect, roll); }
        static ConfigEntryBase Setting(string section, string key) { return Chainloader.PluginInfos["nordara.demigodmod.tweaks"].Instance.Config[section, key]; }

        ItemDrop.ItemData Equip(ItemDrop.ItemData.ItemType type, Skills.SkillType skill = Skills.SkillType.None)
        {
            // A bare ItemData flagged as equipped and added to the raw inventory list, so no equip
            // logic runs. Only its type and skill are set.
            var item = new ItemDrop.ItemData { m_equipped = true };
            item.m_shared.m_itemType = type;
            item.m_shared.m_skillType = skill;
            P.GetInventory().GetAllItems().Add(item);
            made.Add(item);
            return item;
        }

        // Equips an item with one enchant socketed (under a deer trophy) and refreshes the totals.
        ItemDrop.ItemData Enchanted(ItemDrop.ItemData.ItemType type, string effect, float roll, Skills.SkillType skill = Skills.SkillType.None)
        {
            var item = Equip(type, skill);
            Assert.True(Insert(item, "TrophyDeer", effect, roll));
            Host.Step();
            return item;
        }

        [Fact]
        public void EnchantReworkAppliesDefaultRulesHandsCapesAndSockets()
        {
            // The default rules file is written with its header, and the applied line in the log
            // reports no problems.
            Assert.StartsWith("# Demigod Mod", File.ReadAllText(game.ConfigFile("nordara.demigodmod.enchants.txt")));
            Assert.DoesNotContain("problem", game.Log.Split('\n').First(l => l.Contains("Enchant Rework applied")));
            // Defaults: dmg_all is disabled with Max 0, block_stamina is capped at 25, and there
            // are six reels.
            Assert.False((bool)Get(Effect("dmg_all"), "Enabled"));
            Assert.Equal(0f, (float?)Get(Effect("dmg_all"), "Max"));
            Assert.Equal(25f, (float?)Get(Effect("block_stamina"), "Max"));
            Assert.Equal(6, AccessTools.Property(AccessTools.TypeByName("ForgeOfEnchantment.Integration.GameForgeRules"), "Reels").GetValue(null));

            var sword = Equip(ItemDrop.ItemData.ItemType.OneHandedWeapon);
            var shield = Equip(ItemDrop.ItemData.ItemType.Shield);
            // By default each item has one socket. The sword takes a deer trophy but refuses a
            // second trophy, while the shield takes the greydwarf trophy.
            Assert.True(Insert(sword, "TrophyDeer", null, 0f));
            Assert.False(Insert(sword, "TrophyGreydwarf", null, 0f));
            Assert.True(Insert(shield, "TrophyGreydwarf", null, 0f));
            Host.Step();
            var gear = AccessTools.Field(AccessTools.TypeByName("ForgeOfEnchantment.Core.EffectState"), "Gear")
                .GetValue(AccessTools.Field(AccessTools.TypeByName("ForgeOfEnchantment.Effects.SocketEffectService"), "State").GetValue(null));
            // The trophies in both hands count toward synergies.
            Assert.Equal(new[] { "TrophyDeer", "TrophyGreydwarf" }, ((IEnumerable<string>)Call("Core.SynergyRules", "CountedTrophies", gear)).OrderBy(t => t));

            var cape = Equip(ItemDrop.ItemData.ItemType.Shoulder);
            // CanInsert's third parameter is an out string, so it is passed in an array and read
            // back from args[2] after the call.
            var args = new object[] { cape, Trophy("TrophyDeer"), null };
            Assert.False((bool)Call("Core.SocketRules", "CanInsert", args));
            Assert.Equal("Capes take boss trophies only", args[2]);
            // A boss trophy is accepted on the cape.
            Assert.True((bool)Call("Core.SocketRules", "CanInsert", cape, Trophy("TrophyEikthyr"), null));
        }

        [Fact]
        public void RulesFileTokensApplyAndBadLinesAreCounted()
        {
            string path = game.ConfigFile("nordara.demigodmod.enchants.txt"), original = File.ReadAllText(path);
            // The appended lines hold valid switches, slot and home changes, a cleared restriction
            // list, an unknown slot (Wings), an unknown enchant, an unknown key and an unparsable
            // max of "3,5".
            string edited = original + "gourmet off\ndmg_amp_fire on\nluck slots=Legs,Cape home=Brutes\nclimbing restrictions=none\n"
                + "swim_speed slots=Legs,Wings\nno_such_enchant off\nscout bogus=1\nstamina_regen max=3,5\ncleanse max=2.5\n";
            try
            {
                File.WriteAllText(path, edited);
                Load();
                // Load only reads the file; the edited text must come back unchanged.
                Assert.Equal(edited, File.ReadAllText(path));
                Assert.False((bool)Get(Effect("gourmet"), "Enabled"));
                // Turning an enchant off also sets its Max to 0.
                Assert.Equal(0f, (float?)Get(Effect("gourmet"), "Max"));
                Assert.True((bool)Get(Effect("dmg_amp_fire"), "Enabled"));
                Assert.Equal("Legs,Cape", string.Join(",", ((IEnumerable)Get(Effect("luck"), "Slots")).Cast<object>()));
                Assert.Equal("Brutes", Get(Effect("luck"), "Home").ToString());
                Assert.Empty((IDictionary)Get(Effect("climbing"), "Restrictions"));
                // swim_speed keeps Legs and drops Wings, and its Max stays at 30.
                Assert.Equal("Legs", string.Join(",", ((IEnumerable)Get(Effect("swim_speed"), "Slots")).Cast<object>()));
                Assert.Equal(30f, (float?)Get(Effect("swim_speed"), "Max"));
                // stamina_regen keeps 20 because "3,5" isn't read as a number, while cleanse takes
                // the 2.5.
                Assert.Equal(20f, (float?)Get(Effect("stamina_regen"), "Max"));
                Assert.Equal(2.5f, (float?)Get(Effect("cleanse"), "Max"));
                // The four problems are Wings, no_such_enchant, bogus and the bad max, and the
                // last applied line reports all four.
                Assert.EndsWith("both hands count, 4 problem(s) (see log).", game.Log.Split('\n').Last(l => l.Contains("Enchant Rework applied")).TrimEnd());
                Assert.Contains("no enchant called 'no_such_enchant'", game.Log);
            }
            finally
            {
                // Restores the original file and reloads it, so the catalog is back to its
                // defaults for later tests.
                File.WriteAllText(path, original);
                Load();
            }
        }

        [Fact]
        public void NewEnchantsAreAddedWithTextAndConvertAndSharpenHits()
        {
            Load();
            // The raw effect list. Each new enchant must sit at its own Index, and together they
            // fill the last 18 slots, starting with conv_fire.
            var effects = (IList)AccessTools.Field(Catalog.GetType(), "_effects").GetValue(Catalog);
            string[] ids = { "conv_fire", "conv_frost", "conv_lightning", "conv_poison", "conv_spirit", "conv_slash", "conv_pierce", "conv_blunt",
                "tool_edge", "blood_bound", "spell_bound", "cleanse", "second_wind", "eitr_siphon", "bloodthirst", "ward", "mistform", "elem_resist" };
            foreach (string id in ids) Assert.Same(Effect(id), effects[(int)Get(Effect(id), "Index")]);
            Assert.Equal(effects.Count - ids.Length, (int)Get(Effect("conv_fire"), "Index"));
            // Localization tokens are registered for the new names and descriptions.
            Assert.Equal("Fire conversion", Localization.instance.Localize("$foe_effect_conv_fire"));
            Assert.StartsWith("Chance when hit: a bubble shield", Localization.instance.Localize("$foe_effect_desc_ward"));

            // conv_fire rolled at 40 turns 40% of the slash into fire, so 50 slash becomes 30
            // slash and 20 fire.
            var sword = Enchanted(ItemDrop.ItemData.ItemType.OneHandedWeapon, "conv_fire", 40f);
            var hit = new HitData();
            hit.m_damage.m_slash = 50f;
            P.GetSEMan().ModifyAttack(Skills.SkillType.Swords, ref hit);
            Assert.Equal(30f, hit.m_damage.m_slash, 3);
            Assert.Equal(20f, hit.m_damage.m_fire, 3);

            // The fire sword is removed first, so only tool_edge changes the next hit.
            P.GetInventory().GetAllItems().Remove(sword);
            Enchanted(ItemDrop.ItemData.ItemType.OneHandedWeapon, "tool_edge", 1f);
            P.GetInventory().AddItem(Trophy("Wood").Clone());
            P.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Bronze").GetComponent<ItemDrop>().m_itemData.Clone());
            try
            {
                // The known recipe list is refreshed while Wood and Bronze are held. The 10-slash
                // hit then carries tool tier 2, 33 pickaxe damage and 40 chop damage.
                Traverse.Create(P).Method("UpdateKnownRecipesList").GetValue();
                hit = new HitData();
                hit.m_damage.m_slash = 10f;
                P.GetSEMan().ModifyAttack(Skills.SkillType.Swords, ref hit);
                Assert.Equal(2, hit.m_toolTier);
                Assert.Equal(33f, hit.m_damage.m_pickaxe);
                Assert.Equal(40f, hit.m_damage.m_chop);
            }
            finally
            {
                // The two materials are removed by name whatever the asserts found.
                P.GetInventory().RemoveItem("$item_wood", 1);
                P.GetInventory().RemoveItem("$item_bronze", 1);
            }
        }

        [Fact]
        public void OnlyOneConversionAppliesToAHit()
        {
            var sockets = Setting("9 - Enchant Rework", "Max enchant sockets per item");
            // Three sockets allow two conversion enchants on one sword. In finally the setting
            // goes back to 1 and the rules are reloaded.
            sockets.BoxedValue = 3;
            try
            {
                Load();
                var sword = Equip(ItemDrop.ItemData.ItemType.OneHandedWeapon);
                Assert.True(Insert(sword, "TrophyDeer", "conv_frost", 30f));
                Assert.True(Insert(sword, "TrophyDeer", "conv_fire", 40f));
                Host.Step();
                var hit = new HitData();
                hit.m_damage.m_slash = 50f;
                P.GetSEMan().ModifyAttack(Skills.SkillType.Swords, ref hit);
                // Only the fire conversion acts: 40% of 50 slash is 20 fire, and frost stays 0.
                Assert.Equal(20f, hit.m_damage.m_fire, 3);
                Assert.Equal(0f, hit.m_damage.m_frost);
            }
            finally
            {
                sockets.BoxedValue = 1;
                Load();
            }
        }

        [Fact]
        public void ElementalResistanceWithBossCapeIsHeldToTheCap()
        {
            // Three pieces with elem_resist at 10 each, plus a cape holding a Bonemass trophy.
            foreach (var type in new[] { ItemDrop.ItemData.ItemType.Shield, ItemDrop.ItemData.ItemType.Helmet, ItemDrop.ItemData.ItemType.Chest })
                Enchanted(type, "elem_resist", 10f);
            Assert.True(Insert(Equip(ItemDrop.ItemData.ItemType.Shoulder), "TrophyBonemass", null, 0f));
            Host.Step();
            float baseHP = P.m_baseHP;
            // Base HP is forced to 200 and the player healed to full, so damage reads as 200 minus
            // health. 100 fire lands as 60, which means the combined reduction comes out at 40%.
            P.m_baseHP = 200f;
            try
            {
                P.Heal(1000f);
                var hit = new HitData();
                hit.m_damage.m_fire = 100f;
                P.RPC_Damage(0L, hit);
                Assert.Equal(60f, 200f - P.GetHealth(), 3);
            }
            finally
            {
                P.m_baseHP = baseHP;
                P.Heal(1000f);
            }
        }

        [Fact]
        public void WardBloodBoundAndCleanse()
        {
            Enchanted(ItemDrop.ItemData.ItemType.Chest, "ward", 15f);
            int shieldHash = "Staff_shield".GetStableHashCode();
            // The ward triggers by chance on being hit, so empty hits are repeated until the
            // Staff_shield effect appears, up to 300 tries.
            for (int i = 0; i < 300 && P.GetSEMan().GetStatusEffect(shieldHash) == null; i++) P.RPC_Damage(0L, new HitData());
            var shield = (SE_Shield)P.GetSEMan().GetStatusEffect(shieldHash);
            // The bubble absorbs 20% of max health and lasts 8 s; after 8.1 s it is gone.
            Assert.Equal(P.GetMaxHealth() * 0.2f, shield.m_absorbDamage, 3);
            Assert.Equal(8f, shield.m_ttl);
            Host.StepSeconds(8.1f);
            Assert.Null(P.GetSEMan().GetStatusEffect(shieldHash));

            var sword = Enchanted(ItemDrop.ItemData.ItemType.OneHandedWeapon, "blood_bound", 1f, Skills.SkillType.Swords);
            // With blood_bound on a sword, a 12-stamina attack costs no stamina and some health
            // instead, and Swords XP goes to BloodMagic.
            var attack = new Attack { m_character = P, m_weapon = sword, m_attackStamina = 12f };
            Assert.Equal(0f, attack.GetAttackStamina());
            Assert.True(attack.GetAttackHealth() > 0f);
            float swords = P.GetSkillLevel(Skills.SkillType.Swords), blood = P.GetSkillLevel(Skills.SkillType.BloodMagic);
            P.RaiseSkill(Skills.SkillType.Swords, 1f);
            Assert.Equal(swords, P.GetSkillLevel(Skills.SkillType.Swords));
            Assert.True(P.GetSkillLevel(Skills.SkillType.BloodMagic) > blood);

            // cleanse at 40 removes Burning within 3.2 s.
            Enchanted(ItemDrop.ItemData.ItemType.Helmet, "cleanse", 40f);
            int burning = "Burning".GetStableHashCode();
            P.GetSEMan().AddStatusEffect(ObjectDB.instance.GetStatusEffect(burning), true);
            Host.StepSeconds(3.2f);
            Assert.Null(P.GetSEMan().GetStatusEffect(burning));
        }

        [Fact]
        public void HomeForgeIsBuiltFromTheHammerWithItsCost()
        {
            // dmt_home_forge is its own prefab, not foe_forge. It has a CraftingStation and is
            // listed among the Hammer's pieces at the default cost.
            var forge = ZNetScene.instance.GetPrefab("dmt_home_forge");
            Assert.NotSame(ZNetScene.instance.GetPrefab("foe_forge"), forge);
            Assert.NotNull(forge.GetComponent<CraftingStation>());
            var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            Assert.Contains(forge, hammer.m_pieces);
            Assert.Equal("FineWood:20,Bronze:10,SurtlingCore:4", string.Join(",", forge.GetComponent<Piece>().m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount)));

            var cost = Setting("13 - Home Forge", "Build cost");
            // Invoking ZNetScene.Awake again applies a changed Build cost to the same prefab. The
            // three materials are handed over first so the station recipe can become known.
            var awake = AccessTools.Method(typeof(ZNetScene), "Awake");
            foreach (string m in new[] { "FineWood", "Bronze", "SurtlingCore" })
                P.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(m).GetComponent<ItemDrop>().m_itemData.Clone());
            try
            {
                // Nope is not an item, so it is logged and skipped, which leaves FineWood as the
                // only resource.
                cost.BoxedValue = "FineWood:20,Nope:3";
                awake.Invoke(ZNetScene.instance, null);
                Host.Step();
                Assert.Same(forge, ZNetScene.instance.GetPrefab("dmt_home_forge"));
                Assert.True(P.IsRecipeKnown("$foe_station_name"));
                Assert.Contains("Home Forge: no item called 'Nope' in Build cost (skipped).", game.Log);
                Assert.Single(forge.GetComponent<Piece>().m_resources);
            }
            finally
            {
                // Takes one of each material back, restores the default cost and applies it again
                // through Awake.
                foreach (string m in new[] { "$item_finewood", "$item_bronze", "$item_surtlingcore" }) P.GetInventory().RemoveItem(m, 1);
                cost.BoxedValue = cost.DefaultValue;
                awake.Invoke(ZNetScene.instance, null);
                Host.Step();
            }
        }

        [Fact]
        public void WithoutTheForgeAllThreeStayOff()
        {
            // In a game directory built with ForgeOfEnchantment.dll passed to NewGameDir, the
            // three forge features report off or waiting, while Coin Drops still starts.
            string output = Game.RunExample(Host.NewGameDir("ForgeOfEnchantment.dll"), "key F1");
            Assert.Contains("Forge of Enchantment isn't installed in this profile; Enchant Rework + New Enchants are off.", output);
            Assert.Contains("Enchant Rework: off (Forge of Enchantment not found)", output);
            Assert.Contains("New Enchants: waiting for the forge", output);
            Assert.Contains("Home Forge: waiting for the forge mod (no 'foe_forge' yet)", output);
            Assert.Contains("Coin Drops ready.", output);
        }
    }
}
