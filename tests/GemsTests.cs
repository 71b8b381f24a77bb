/*
 * Checks the tweaks plugin's gem rework on top of Jewelcrafting: its YAML config file, stat
 * bonuses and their caps, parry charges, repair over time, attack speed and boss gems breaking.
 * Wear adds a bare equipped item to the local player's inventory list with its gems comma-joined
 * under jc_sockets. TakeOff removes every worn item, clears attack and blocking state and steps a
 * frame. Bonuses are read through the status effect manager's Modify calls, starting from neutral
 * values, or through player getters. A few tests start fresh games with Host.NewGameDir to check a
 * missing dependency or an edited config file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;
using IT = ItemDrop.ItemData.ItemType;
using ST = Skills.SkillType;

namespace Tests
{
    [Collection("game")]
    public class GemsTests
    {
        readonly Game game;
        /// <summary>
        /// Items added by Wear; TakeOff removes them and empties the list.
        /// </summary>
        readonly List<ItemDrop.ItemData> worn = new List<ItemDrop.ItemData>();
        public GemsTests(Game game) { this.game = game; }

        static Player P { get { return Player.m_localPlayer; } }

        // An equipped item of the local player with these gems in its sockets.
        ItemDrop.ItemData Wear(IT type, ST skill, params string[] gems)
        {
            var item = new ItemDrop.ItemData { m_equipped = true, m_shared = new ItemDrop.ItemData.SharedData { m_itemType = type, m_skillType = skill } };
            // jc_sockets holds gem prefab names joined by commas, so no gems gives an empty
            // string.
            item.m_customData["jc_sockets"] = string.Join(",", gems);
            P.GetInventory().GetAllItems().Add(item);
            worn.Add(item);
            return item;
        }

        /// <summary>
        /// n copies of one gem, for filling several sockets with the same gem.
        /// </summary>
        static string[] Gems(string gem, int n) { var g = new string[n]; for (int i = 0; i < n; i++) g[i] = gem; return g; }

        void TakeOff()
        {
            foreach (var item in worn) P.GetInventory().GetAllItems().Remove(item);
            worn.Clear();
            // Clears the current attack and blocking, so a bow draw or a block isn't carried into
            // the next test.
            P.m_currentAttack = null;
            P.m_blocking = false;
            Host.Step();
        }

        /// <summary>
        /// Each reader starts from a neutral value (XP multiplier 1, added levels 0, regen
        /// multiplier 1), so the result is the gems' effect alone.
        /// </summary>
        static float Xp(ST skill) { float m = 1f; P.GetSEMan().ModifyRaiseSkill(skill, ref m); return m; }
        static float Levels(ST skill) { float l = 0f; P.GetSEMan().ModifySkillLevel(skill, ref l); return l; }
        static float StaminaRegen() { float m = 1f; P.GetSEMan().ModifyStaminaRegen(ref m); return m; }

        // Steps frames until the item's durability changes; returns the seconds that took.
        static float UntilRepaired(ItemDrop.ItemData item)
        {
            float d = item.m_durability;
            int n = 0;
            // Gives up after 600 frames, so a repair that never comes returns 600 frames' worth of
            // time and fails the range checks.
            while (item.m_durability == d && n < 600) { Host.Step(); n++; }
            return n * Host.FrameTime;
        }

        [Fact]
        public void GemReworkLoadsItsFileAndAppliesTheGems()
        {
            string file = game.ConfigFile("nordara.demigodmod.gems.yml");
            Assert.Contains("weapon scholar:", File.ReadAllText(file));
            // The default file is written exactly once for the whole shared game.
            Assert.Single(Regex.Matches(game.Log, "wrote the default gem config"));
            Assert.Contains("Gem Rework ready: our gem effects registered, gem config loaded from " + file + "\n", game.Log.Replace("\r", ""));
            try
            {
                // Baselines taken before any gem is worn.
                float reach = P.m_autoPickupRange, stamina = P.GetMaxStamina();
                var sword = Wear(IT.TwoHandedWeapon, ST.Swords, "Perfect_Red_Socket", "Perfect_White_Socket", "Perfect_Orange_Socket", "Perfect_Green_Socket", "Perfect_Black_Socket");
                Wear(IT.Tool, ST.Pickaxes, "Perfect_Black_Socket");
                Host.Step();
                // The two-handed sword's five perfect gems give 12% Swords XP, 7 Swords levels, 7%
                // stamina regen, 3% jog and run speed, 25 stamina and 2 pickup range. Axes are
                // untouched.
                Assert.Equal(1.12f, Xp(ST.Swords), 4);
                Assert.Equal(1f, Xp(ST.Axes), 4);
                Assert.Equal(7f, Levels(ST.Swords), 4);
                Assert.Equal(1.07f, StaminaRegen(), 4);
                Assert.Equal(1.03f, P.GetJogSpeedFactor(), 4);
                Assert.Equal(1.03f, P.GetRunSpeedFactor(), 4);
                Assert.Equal(stamina + 25f, P.GetMaxStamina(), 3);
                Assert.Equal(reach + 2f, P.m_autoPickupRange, 4);

                // As a one-handed weapon the same gems give 0.67 of each bonus: 1 + 0.12 × 0.67 =
                // 1.0804 XP, 4.69 levels and 16.75 stamina.
                sword.m_shared.m_itemType = IT.OneHandedWeapon;
                Host.Step();
                Assert.Equal(1.0804f, Xp(ST.Swords), 4);
                Assert.Equal(7f * 0.67f, Levels(ST.Swords), 4);
                Assert.Equal(stamina + 25f * 0.67f, P.GetMaxStamina(), 3);
            }
            finally { TakeOff(); }
        }

        [Fact]
        public void EachCapHoldsOverSeveralSources()
        {
            try
            {
                float reach = P.m_autoPickupRange;
                float hp, stamina, eitr;
                P.GetTotalFoodValue(out hp, out stamina, out eitr);
                // Gems are spread over many items so that several sources add up on each stat. The
                // trailing comments give each sum and the cap it is held to.
                var sword = Wear(IT.TwoHandedWeapon, ST.Swords, "Perfect_Red_Socket", "Perfect_Red_Socket", "Perfect_Red_Socket", "Perfect_Red_Socket",
                    "Perfect_Red_Socket", "Perfect_Red_Socket", "Perfect_Red_Socket", "Perfect_Red_Socket", "Perfect_Orange_Socket", "Perfect_Orange_Socket",
                    "Perfect_Orange_Socket", "Perfect_Orange_Socket", "Perfect_Green_Socket", "Perfect_Green_Socket", "Perfect_Green_Socket",
                    "Perfect_Green_Socket", "Perfect_Green_Socket", "Perfect_Black_Socket", "Perfect_Black_Socket");
                Wear(IT.Helmet, ST.None, "Perfect_Red_Socket", "Perfect_Black_Socket");
                Wear(IT.Utility, ST.None, "Perfect_Red_Socket", "Perfect_White_Socket", "Perfect_Orange_Socket", "Perfect_Black_Socket");
                Wear(IT.Legs, ST.None, "Perfect_White_Socket", "Perfect_White_Socket", "Perfect_Orange_Socket", "Perfect_Orange_Socket",
                    "Perfect_Orange_Socket", "Perfect_Green_Socket", "Perfect_Green_Socket");
                Wear(IT.Shield, ST.Blocking, "Perfect_Black_Socket", "Perfect_Black_Socket");
                Wear(IT.Tool, ST.Pickaxes, Gems("Perfect_Black_Socket", 3));
                Host.Step();
                Assert.Equal(2f, Xp(ST.Swords), 4);              // 96 + 4 + 5 -> 100%
                Assert.Equal(15f, Levels(ST.Run), 4);            // 16 + 4 -> 15
                Assert.Equal(4f, Levels(ST.Swim), 4);            // wanderer alone, under the cap
                Assert.Equal(1.5f, StaminaRegen(), 4);           // 28 + 24 + 4 -> 50%
                Assert.Equal(1.25f, P.GetJogSpeedFactor(), 4);   // 15 + 12 -> 25%
                float hp2, stamina2, eitr2;
                P.GetTotalFoodValue(out hp2, out stamina2, out eitr2);
                Assert.Equal(stamina + 60f, stamina2, 3);        // 50 + 16 + 8 -> 60
                Assert.Equal(eitr + 24f, eitr2, 3);              // 16 + 8
                Assert.Equal(hp + 8f, hp2, 3);                   // 16 -> 8
                Assert.Equal(reach + 4f, P.m_autoPickupRange, 4); // 6 -> 4

                P.GetInventory().GetAllItems().Remove(sword);
                var bow = Wear(IT.Bow, ST.Bows, "Perfect_Black_Socket", "Perfect_Black_Socket", "Perfect_Black_Socket",
                    "Perfect_Purple_Socket", "Perfect_Purple_Socket", "Perfect_Purple_Socket", "Perfect_Purple_Socket");
                // The bow and the arrows share an ammo type. The bow is moved to the front of the
                // inventory list, and the arrows stay unequipped with 1000 in the stack.
                bow.m_shared.m_ammoType = "arrow";
                P.GetInventory().GetAllItems().Remove(bow);
                P.GetInventory().GetAllItems().Insert(0, bow);
                var arrows = Wear(IT.Ammo, ST.None);
                arrows.m_equipped = false;
                arrows.m_shared.m_ammoType = "arrow";
                arrows.m_shared.m_name = "$item_test_arrow";
                arrows.m_stack = 1000;
                Host.Step();
                var attack = new Attack { m_character = P, m_weapon = bow };
                // Saving ammo is decided per shot, so 1000 shots are checked against a range
                // around half.
                for (int i = 0; i < 1000; i++) attack.UseAmmo(out ItemDrop.ItemData used);
                Assert.InRange(1000 - arrows.m_stack, 440, 560);  // 45 + 10 -> half the shots saved

                P.m_currentAttack = attack;
                Host.Step(25);
                Assert.Equal(0.5f * 1.25f, P.GetAttackDrawPercentage(), 3); // 32 -> 25%

                P.m_currentAttack = null;
                // Turned into a crossbow, the same gems shorten loading instead: 2 / 1.25 = 1.6 s.
                bow.m_shared.m_itemType = IT.TwoHandedWeapon;
                bow.m_shared.m_skillType = ST.Crossbows;
                Host.Step();
                Assert.Equal(2f / 1.25f, bow.GetWeaponLoadingTime(), 4);   // 32 -> 25%
            }
            finally { TakeOff(); }
        }

        [Fact]
        public void PerfectBlueGemFillsAParryChargeThatMakesALateBlockPerfect()
        {
            try
            {
                Host.Step();
                Wear(IT.TwoHandedWeapon, ST.Swords, "Perfect_Blue_Socket");
                var shield = Wear(IT.Shield, ST.Blocking);
                shield.m_shared.m_blockPower = 10f;
                shield.m_shared.m_timedBlockBonus = 2f;
                // The first charge arrives between 59.9 and 60.1 s after the blue gem is worn.
                Assert.DoesNotContain("Parry charge ready", Game.Output(() => Host.StepSeconds(59.9f)));
                Assert.Contains("Parry charge ready (1/3)", Game.Output(() => Host.StepSeconds(0.2f)));

                // While blocking with a charge ready, a 15 blunt hit takes no health and spends
                // the charge. Half a second later the same hit takes 5, the part above the
                // shield's block power of 10.
                P.m_blocking = true;
                Host.StepSeconds(1f);
                float health = P.GetHealth();
                string said = Game.Output(() => P.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 15f } }));
                Assert.Contains("Parry charge used (0 left)", said);
                Assert.Equal(health, P.GetHealth());
                Host.StepSeconds(0.5f);
                P.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 15f } });
                Assert.Equal(health - 5f, P.GetHealth(), 3);
                // Healing those 5 back leaves health as it was for later tests.
                P.Heal(5f);
            }
            finally { TakeOff(); }
        }

        [Fact]
        public void ParryChargesStopAtThreeAndAreWipedWithoutParryGems()
        {
            try
            {
                Host.Step();
                var sword = Wear(IT.TwoHandedWeapon, ST.Swords, "Perfect_Blue_Socket");
                var shield = Wear(IT.Shield, ST.Blocking, "Perfect_Blue_Socket", "Perfect_Blue_Socket");
                string said = Game.Output(() => Host.StepSeconds(120f)); // 100 + 266 -> 200%: one every 30 s
                Assert.Contains("Parry charge ready (3/3)", said);
                Assert.DoesNotContain("(4/3)", said);
                // 120 s at one charge every 30 s would give four, but charges stop at three.
                Assert.Equal(3, Regex.Matches(said, "Parry charge ready").Count);

                // Emptying every socket for one frame wipes the stored charges. With the gems
                // back, the next charge after 30.1 s reads 1/3.
                sword.m_customData["jc_sockets"] = shield.m_customData["jc_sockets"] = "";
                Host.Step();
                sword.m_customData["jc_sockets"] = "Perfect_Blue_Socket";
                shield.m_customData["jc_sockets"] = "Perfect_Blue_Socket,Perfect_Blue_Socket";
                Assert.Contains("Parry charge ready (1/3)", Game.Output(() => Host.StepSeconds(30.1f)));
            }
            finally { TakeOff(); }
        }

        [Fact]
        public void YellowGemRepairsEveryFiveSecondsAndSoftensWear()
        {
            try
            {
                var sword = Wear(IT.TwoHandedWeapon, ST.Swords, "Perfect_Yellow_Socket");
                sword.m_shared.m_useDurability = true;
                sword.m_durability = 50f;
                // The first tick comes within 5 s of wearing the gem, then one every 5 s.
                Assert.InRange(UntilRepaired(sword), 0f, 5.05f);
                float d = sword.m_durability;
                Assert.Equal(50f + 5f * 5f / 60f, d, 3);      // 5% a minute
                // Taking 10 more durability off brings 20% of it (2) back on the next tick, along
                // with the timed repair.
                sword.m_durability = d - 10f;
                Assert.InRange(UntilRepaired(sword), 4.95f, 5.05f);
                Assert.Equal(d - 10f + 2f + 5f * 5f / 60f, sword.m_durability, 3); // 20% of the wear back
            }
            finally { TakeOff(); }
        }

        [Fact]
        public void RepairAndWearAreCappedAt15And50Percent()
        {
            try
            {
                var pick = Wear(IT.Tool, ST.Pickaxes, Gems("Perfect_Yellow_Socket", 3));  // 24% / 75%
                Wear(IT.Utility, ST.None, "Perfect_Yellow_Socket");                        // + 2% / 10%
                pick.m_shared.m_useDurability = true;
                pick.m_durability = 50f;
                UntilRepaired(pick);
                float d = pick.m_durability;
                // Repair is held to 15% a minute (15 × 5/60 = 1.25 per tick), and the wear given
                // back to 50% (5 of 10).
                Assert.Equal(50f + 15f * 5f / 60f, d, 3);
                pick.m_durability = d - 10f;
                UntilRepaired(pick);
                Assert.Equal(d - 10f + 5f + 15f * 5f / 60f, pick.m_durability, 3);
            }
            finally { TakeOff(); }
        }

        [Fact]
        public void SwiftnessSpeedsTheAttackAnimationOnlyWithAnimationSpeedManager()
        {
            var body = new GameObject("GemsTestBody");
            try
            {
                // A child with an Animator and a CharacterAnimEvent gives the player an animation
                // whose speed can be read.
                body.transform.SetParent(P.transform, false);
                Animator anim = body.AddComponent<Animator>();
                body.AddComponent<CharacterAnimEvent>();
                Wear(IT.TwoHandedWeapon, ST.Swords);
                Wear(IT.Chest, ST.None, "Perfect_Purple_Socket");
                Host.Step(2);
                // The idle animation stays at 1. With a current attack, the purple gem raises it
                // to 1.04.
                Assert.Equal(1f, anim.speed, 4);
                P.m_currentAttack = new Attack { m_character = P };
                Host.Step();
                Assert.Equal(1.04f, anim.speed, 4);
            }
            finally { UnityEngine.Object.Destroy(body); TakeOff(); }

            // A game built without AnimationSpeedManager.dll reports the attack speed part off.
            string run = Game.RunExample(Host.NewGameDir("AnimationSpeedManager.dll"));
            Assert.Contains("(attack speed part OFF: AnimationSpeedManager not found)", run);
        }

        [Fact]
        public void EmptiedGemFileStaysEmptyAndABrokenOneLeavesGemsAlone()
        {
            string dir = Host.NewGameDir();
            string file = Path.Combine(dir, "BepInEx", "config", "nordara.demigodmod.gems.yml");
            // An emptied file counts as no gem config and is not refilled with defaults.
            File.WriteAllText(file, "");
            Assert.Contains("Gem Rework ready: our gem effects registered", Game.RunExample(dir));
            Assert.Equal("", File.ReadAllText(file));

            // Unparsable YAML makes the whole rework fail and leaves Jewelcrafting's gems as they
            // were.
            File.WriteAllText(file, "weapon scholar: [ sword");
            string run = Game.RunExample(dir, "key F1");
            Assert.Contains("Gem Rework failed, Jewelcrafting gems left as they were", run);
            Assert.Contains("Gem Rework: off (error, see log)", run);
        }

        [Fact]
        public void BossGemWithAnEffectNowBreaks()
        {
            // Jewelcrafting's ShallDestroyGem decides whether a gem breaks; it is invoked on each
            // gem prefab's item data.
            var shall = AccessTools.Method(AccessTools.TypeByName("Jewelcrafting.GemStones"), "ShallDestroyGem");
            Func<string, bool> breaks = gem => (bool)shall.Invoke(null, new object[] { ObjectDB.instance.GetItemPrefab(gem).GetComponent<ItemDrop>().m_itemData });
            Assert.True(breaks("Boss_Eikthyr_Socket"));
            Assert.False(breaks("Boss_Bonemass_Socket"));   // no effect anywhere
            Assert.True(breaks("Simple_Green_Socket"));
            // With the setting off, the Eikthyr gem no longer breaks, while the simple gem still
            // does.
            var enabled = Chainloader.PluginInfos["nordara.demigodmod.tweaks"].Instance.Config["19 - Boss Gems Break Too", "Enabled"];
            try
            {
                enabled.BoxedValue = false;
                Assert.False(breaks("Boss_Eikthyr_Socket"));
                Assert.True(breaks("Simple_Green_Socket"));
            }
            finally { enabled.BoxedValue = true; }
        }

        [Fact]
        public void WithoutJewelcraftingBothSaySoAndTheRestRuns()
        {
            // Without Jewelcrafting.dll both gem features report off, while the unrelated features
            // still start.
            string run = Game.RunExample(Host.NewGameDir("Jewelcrafting.dll"), "key F1");
            Assert.Contains("Jewelcrafting isn't installed in this profile; Gem Rework is off.", run);
            Assert.Contains("Boss Gems Break Too: off (Jewelcrafting not installed)", run);
            Assert.Contains("Ranged Balance ready.", run);
            Assert.Contains("Coin Drops ready.", run);
        }
    }
}
