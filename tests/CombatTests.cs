/*
 * Exercises the combat side of the tweaks plugin inside a running game host: star-based damage
 * curves, star rank earned from kills, scaling of unskilled ability hits, ranged balance, the
 * airborne veto, coin drop scaling and the local attack speed cap. Make records every GameObject
 * it builds, so Dispose can destroy them all and restore the local player the class captured at
 * construction. Results are read back either through game calls (damage taken, armor, animation
 * speed) or by matching text the plugin prints or draws, via Game.Output and Game.Drawn. Plugin
 * settings and private fields are reached by reflection through BepInEx's Chainloader and put back
 * in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Example;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The "game" collection makes xUnit run this class one test at a time alongside the other game
    /// test classes and pass the shared Game fixture into the constructor, so every test changes
    /// one live world.
    /// </summary>
    [Collection("game")]
    public class CombatTests : IDisposable
    {
        readonly Game game;
        /// <summary>
        /// Captured when the test instance is created, before any NewPlayer(true) replaces
        /// Player.m_localPlayer, so Dispose can give the world its own local player back.
        /// </summary>
        readonly Player worldPlayer = Player.m_localPlayer;
        /// <summary>
        /// Every GameObject built by Make. Dispose destroys them all, and NewPlayer uses the Count
        /// to give each test player a distinct ID.
        /// </summary>
        readonly List<GameObject> made = new List<GameObject>();
        /// <summary>
        /// Two fixed spawn points. The credit test places creatures at Swamp for the despawn and
        /// timeout cases; everything else stands in Meadows.
        /// </summary>
        static readonly Vector3 Meadows = new Vector3(20f, 0f, 20f), Swamp = new Vector3(3000f, 0f, 0f);

        public CombatTests(Game game) { this.game = game; }

        public void Dispose()
        {
            // Restores the local player before destroying objects, because some tests leave a test
            // player as m_localPlayer, and one of them has already destroyed it.
            Player.m_localPlayer = worldPlayer;
            foreach (GameObject go in made) UnityEngine.Object.Destroy(go);
        }

        GameObject Make(string name, Vector3 pos)
        {
            GameObject go = new GameObject(name);
            go.transform.position = pos;
            // Every spawned object gets a ZNetView, so code that reads its ZDO (such as the
            // SLS_DMOD value set in the first test) has one to read.
            go.AddComponent<ZNetView>();
            made.Add(go);
            return go;
        }

        Player NewPlayer(bool local, Dictionary<string, string> data = null)
        {
            Player p = Make("TestPlayer", Meadows).AddComponent<Player>();
            // made.Count already includes the object just added, so the IDs run 9001, 9002 and so
            // on and stay unique within a test.
            p.m_playerID = 9000 + made.Count;
            // Copies the dictionary instead of sharing it, so the rebuilt player in the
            // persistence test keeps its kills after the original is destroyed.
            if (data != null) p.m_customData = new Dictionary<string, string>(data);
            if (local) Player.m_localPlayer = p;
            return p;
        }

        Humanoid Creature(int level, Vector3 pos = default)
        {
            // A default position means Meadows, so a creature can't be placed at the world origin.
            // Health is set to 1000 so that 100-point test hits don't kill it.
            Humanoid c = Make("Greyling", pos == default ? Meadows : pos).AddComponent<Humanoid>();
            c.m_level = level;
            c.m_health = 1000f;
            c.m_faction = Character.Faction.ForestMonsters;
            return c;
        }

        static HitData Hit(Character attacker, Skills.SkillType skill)
        {
            return new HitData { m_attacker = attacker, m_skill = skill };
        }

        /// <summary>
        /// Damage taken is measured as the drop in health, so it includes whatever scaling the
        /// plugin applies inside Damage. The target must survive for the number to be exact.
        /// </summary>
        static float Landed(Character target, HitData hit)
        {
            float before = target.GetHealth();
            target.Damage(hit);
            return before - target.GetHealth();
        }

        static void Kill(Character target, Character attacker)
        {
            HitData hit = Hit(attacker, Skills.SkillType.Swords);
            // 100000 slash far exceeds the 1000 health Creature gives, so the target dies in one
            // hit whatever the modifiers. The attacker may be null, which gives a kill with no
            // killer.
            hit.m_damage.m_slash = 100000f;
            target.Damage(hit);
        }

        /// <summary>
        /// A bare Attack that carries only the character is enough to read GetLevelDamageFactor,
        /// the value the star curve reshapes.
        /// </summary>
        static float Factor(Humanoid c) { return new Attack { m_character = c }.GetLevelDamageFactor(); }

        static ConfigEntryBase Setting(string section, string key)
        {
            // PluginInfos is a plain dictionary, so this throws if the tweaks plugin isn't loaded.
            return Chainloader.PluginInfos["nordara.demigodmod.tweaks"].Instance.Config[section, key];
        }

        /// <summary>
        /// Returns the raw stored tally of star:count pairs such as "2:3", or null when the player
        /// has never been credited.
        /// </summary>
        static string Kills(Player p) { return p.m_customData.TryGetValue("dmt_starkills", out string s) ? s : null; }

        /// <summary>
        /// Resolves a type inside the NorseDemigods plugin's own assembly so that its static
        /// members can be reached by reflection.
        /// </summary>
        static Type NorseType(string name) { return Chainloader.PluginInfos["NorseDemigods"].Instance.GetType().Assembly.GetType("NorseDemigods." + name); }

        [Fact]
        public void StarDamageCurveScalesWildStarredCreaturesOnly()
        {
            Humanoid wild = Creature(4);
            // The tapered factor for level 4 is 1 + 0.10 + 0.0922 + 0.0844 ≈ 1.2767 (see the taper
            // test). Times the 1.5 stored under SLS_DMOD, that gives 1.9150.
            wild.GetComponent<ZNetView>().GetZDO().Set("SLS_DMOD", 1.5f);
            Assert.Equal(1.9150, Factor(wild), 4);

            // Bosses, tamed creatures and players keep the untapered value. At level 4 that is
            // 2.5, which is 1 + 0.5 for each level above 1.
            Humanoid boss = Creature(4), tamed = Creature(4);
            boss.m_boss = true;
            tamed.m_tamed = true;
            Player player = NewPlayer(false);
            player.m_level = 4;
            Assert.Equal(2.5, Factor(boss), 4);
            Assert.Equal(2.5, Factor(tamed), 4);
            Assert.Equal(2.5, Factor(player), 4);
        }

        [Fact]
        public void StarDamageTaperReachesLateStarsAddFromStarTen()
        {
            // Index i holds level i + 1. Each star step shrinks from 0.10 by 0.07/9 per star until
            // it reaches 0.03, then stays there. Level 2 is 1.10, level 10 minus level 9 is 0.10 -
            // 0.07 × 8/9 ≈ 0.0378, and from level 10 to 11 onward each star adds 0.03.
            float[] f = Enumerable.Range(1, 12).Select(level => Factor(Creature(level))).ToArray();
            Assert.Equal(1.10, f[1], 4);
            Assert.Equal(0.10 - 0.07 * 8 / 9, f[9] - f[8], 4);
            Assert.Equal(0.03, f[10] - f[9], 4);
            Assert.Equal(0.03, f[11] - f[10], 4);
        }

        [Fact]
        public void StarRankComesFromThreeTwoStarKillsAndIsKept()
        {
            Player me = NewPlayer(true);
            string said = Game.Output(() =>
            {
                // Three kills of level 3 (two-star) creatures, each followed by half a second of
                // stepping. The rank-up announcement is read from what the run printed.
                for (int i = 0; i < 3; i++)
                {
                    Kill(Creature(3), me);
                    Host.StepSeconds(0.5f);
                }
            });
            Assert.Contains("Star Rank 2!  +3% damage, +4 armor", said);
            // The tally lives in the player's custom data as star:count, here three two-star
            // kills.
            Assert.Equal("2:3", Kills(me));

            HitData hit = Hit(me, Skills.SkillType.Swords);
            hit.m_damage.m_slash = 100f;
            // At rank 2, a 100 slash hit on a level 1 creature lands as 102.6. The ranked player's
            // armor reads 3.9, while a fresh player's stays 0.
            Assert.Equal(102.6, Landed(Creature(1), hit), 3);
            Assert.Equal(3.9, me.GetBodyArmor(), 4);
            Assert.Equal(0.0, NewPlayer(false).GetBodyArmor(), 4);

            // A new local player built from a copy of the same custom data keeps the armor after
            // the original is destroyed, and the drawn text shows rank 2.
            Player again = NewPlayer(true, me.m_customData);
            UnityEngine.Object.Destroy(me.gameObject);
            Assert.Equal(3.9, again.GetBodyArmor(), 4);
            Assert.Contains("Star Rank: <color=#ffd84a><b>2</b>", Game.Drawn());
        }

        [Fact]
        public void StarRankCreditRules()
        {
            Player me = NewPlayer(true);
            // A kill by a different player gives the local player no entry at all.
            Kill(Creature(3), NewPlayer(false));
            Host.StepSeconds(0.5f);
            Assert.Null(Kills(me));

            // A level 6 creature is recorded under star key 2.
            Kill(Creature(6), me);
            Host.StepSeconds(0.5f);
            Assert.Equal("2:1", Kills(me));

            // A 1-point hit makes the local player the attacker. When that level 4 creature is
            // destroyed 1 s later without dying, it still counts and adds 3:1.
            HitData hit = Hit(me, Skills.SkillType.Swords);
            hit.m_damage.m_slash = 1f;
            Humanoid vanishing = Creature(4, Swamp);
            vanishing.Damage(hit);
            Host.StepSeconds(1f);
            UnityEngine.Object.Destroy(vanishing.gameObject);
            Host.StepSeconds(0.5f);
            Assert.Equal("2:1,3:1", Kills(me));

            Humanoid left = Creature(4, Swamp);
            left.Damage(hit);
            // After 61 s the credit has lapsed, so a later kill with no attacker adds nothing.
            Host.StepSeconds(61f);
            Kill(left, null);
            Host.StepSeconds(0.5f);
            Assert.Equal("2:1,3:1", Kills(me));

            // Malformed entries ("bad", "4:x", "5") are skipped, while the valid 2:3 still gives
            // rank 2 and its 3.9 armor.
            Player odd = NewPlayer(true, new Dictionary<string, string> { { "dmt_starkills", "2:3,bad,4:x,5" } });
            Assert.Equal(3.9, odd.GetBodyArmor(), 4);
        }

        [Fact]
        public void AbilityScalingScalesUnskilledHitsByTheDemigodLevel()
        {
            Player me = NewPlayer(true);
            // The Demigod skill type is read from the SkillDemigod field of the NorseDemigods
            // singleton, then RaiseSkill is called with 50.
            me.RaiseSkill((Skills.SkillType)NorseType("NorseDemigods").GetField("SkillDemigod").GetValue(NorseType("NorseDemigods").GetField("Instance").GetValue(null)), 50f);
            HitData ability = Hit(me, Skills.SkillType.None);
            ability.m_damage.m_damage = 100f;
            // A hit with SkillType.None is treated as an ability and gains 25% here (100 lands as
            // 125). A sword hit stays at 100.
            Assert.Equal(125.0, Landed(Creature(1), ability), 3);
            HitData sword = Hit(me, Skills.SkillType.Swords);
            sword.m_damage.m_slash = 100f;
            Assert.Equal(100.0, Landed(Creature(1), sword), 3);
        }

        [Fact]
        public void AbilityScalingStaysAtOneWhileTheSkillCantBeFound()
        {
            Type scaling = Chainloader.PluginInfos["nordara.demigodmod.tweaks"].Instance.GetType().Assembly.GetType("DemigodModTweaks.AbilityScaling");
            // Private statics of AbilityScaling: the cached skillType and nextLook.
            FieldInfo skill = scaling.GetField("skillType", BindingFlags.Static | BindingFlags.NonPublic);
            FieldInfo nextLook = scaling.GetField("nextLook", BindingFlags.Static | BindingFlags.NonPublic);
            FieldInfo instance = NorseType("NorseDemigods").GetField("Instance");
            object norse = instance.GetValue(null);
            Player me = NewPlayer(true);
            me.RaiseSkill((Skills.SkillType)NorseType("NorseDemigods").GetField("SkillDemigod").GetValue(norse), 50f);
            Func<float> hit = () =>
            {
                HitData h = Hit(me, Skills.SkillType.None);
                h.m_damage.m_damage = 100f;
                return Landed(Creature(1), h);
            };
            // Clearing the NorseDemigods Instance and the cached skillType, and zeroing nextLook,
            // leaves nothing to find the skill from, so the hit must stay unscaled at 100.
            instance.SetValue(null, null);
            skill.SetValue(null, null);
            nextLook.SetValue(null, 0f);
            try
            {
                Assert.Equal(100.0, hit(), 3);
            }
            finally
            {
                // The finally block puts Instance back and zeroes nextLook again. Only with both
                // done does the next hit find the skill and land at 125 again.
                instance.SetValue(null, norse);
                nextLook.SetValue(null, 0f);
            }
            Assert.Equal(125.0, hit(), 3);
        }

        [Fact]
        public void RangedBalanceScalesPlayerBowAndStaffHits()
        {
            Player archer = NewPlayer(false);
            HitData bow = Hit(archer, Skills.SkillType.Bows);
            bow.m_damage.m_pierce = 100f;
            // Player bow hits gain 20% (100 pierce lands as 120), and player elemental-staff hits
            // lose 20% (50 fire lands as 40). Sword hits and a creature's bow hit are left alone.
            Assert.Equal(120.0, Landed(Creature(1), bow), 3);
            HitData staff = Hit(archer, Skills.SkillType.ElementalMagic);
            staff.m_damage.m_fire = 50f;
            Assert.Equal(40.0, Landed(Creature(1), staff), 3);
            HitData sword = Hit(archer, Skills.SkillType.Swords);
            sword.m_damage.m_slash = 100f;
            Assert.Equal(100.0, Landed(Creature(1), sword), 3);
            HitData monsterBow = Hit(Creature(1), Skills.SkillType.Bows);
            monsterBow.m_damage.m_pierce = 100f;
            Assert.Equal(100.0, Landed(Creature(1), monsterBow), 3);
        }

        [Fact]
        public void GlideXpFixVetoesAirborneWhileAttached()
        {
            MethodInfo airborne = NorseType("Helper").GetMethod("IsPlayerAirborne");
            Func<int> blocked = () =>
            {
                // Reads the drawn status line. The count group is absent until the first blocked
                // check, which reads as 0.
                Match m = Regex.Match(Game.Drawn(), @"Glide XP Fix: on(, blocked (\d+) fake glide checks)?<");
                Assert.True(m.Success);
                return m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0;
            };
            int before = blocked();
            Player p = NewPlayer(true);
            // Each attached state (attached, in bed, on a ship) makes IsPlayerAirborne answer
            // false and adds one to the blocked counter. The last call, detached with no ground
            // contact, returns true and isn't counted, so the total rises by exactly 3.
            p.m_attached = true;
            Assert.False((bool)airborne.Invoke(null, new object[] { p }));
            p.m_inBed = true;
            Assert.False((bool)airborne.Invoke(null, new object[] { p }));
            p.m_inBed = false;
            p.m_attachedToShip = true;
            Assert.False((bool)airborne.Invoke(null, new object[] { p }));
            p.m_attached = p.m_attachedToShip = false;
            p.m_groundContact = false;
            Assert.True((bool)airborne.Invoke(null, new object[] { p }));
            Assert.Equal(before + 3, blocked());
        }

        [Fact]
        public void WithoutNorseDemigodsGlideXpFixStaysOff()
        {
            // Runs the example with key F1 in a fresh game directory built by Host.NewGameDir with
            // NorseDemigods.dll passed in. The airborne veto reports off, while the other combat
            // features still start.
            string output = Game.RunExample(Host.NewGameDir("NorseDemigods.dll"), "key F1");
            Assert.Contains("Glide XP Fix: off (Norse Demigods not found)", output);
            Assert.Contains("Star Rank / Ability Scaling ready.", output);
        }

        [Fact]
        public void CoinDropsScaleOrRemoveCoinsInEveryDropList()
        {
            GameObject coins = ObjectDB.instance.GetItemPrefab("Coins"), wood = ObjectDB.instance.GetItemPrefab("Wood");
            CharacterDrop drops = Make("Boar", Meadows).AddComponent<CharacterDrop>();
            drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = coins, m_amountMin = 5, m_amountMax = 5 });
            drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = wood, m_amountMin = 2, m_amountMax = 2 });
            DropTable table = new DropTable();
            table.m_drops.Add(new DropTable.DropData { m_item = coins, m_stackMin = 5, m_stackMax = 5, m_weight = 1f });
            // One roll samples four paths: coins in the CharacterDrop list, that list's entry
            // count, coin objects from DropTable.GetDropList, and the coin stack total from
            // GetDropListItems. Each base amount is 5, fixed by equal min and max.
            Func<int[]> roll = () => new[]
            {
                drops.GenerateDropList().Where(kv => kv.Key == coins).Sum(kv => kv.Value),
                drops.GenerateDropList().Count,
                table.GetDropList().Count(go => go == coins),
                table.GetDropListItems().Where(d => d.m_shared.m_name == "$item_coins").Sum(d => d.m_stack)
            };
            // Parses the drawn session totals, or returns two zeros while that line isn't shown.
            Func<long[]> session = () =>
            {
                Match m = Regex.Match(Game.Drawn(), @"this session (\d+) of (\d+) coins dropped");
                return m.Success ? new[] { long.Parse(m.Groups[1].Value), long.Parse(m.Groups[2].Value) } : new long[2];
            };
            ConfigEntryBase multiplier = Setting("24 - Coin Drops", "Coin drop multiplier");
            // The multiplier is a live config value shared by the whole game, so the original
            // value is restored in finally.
            object saved = multiplier.BoxedValue;
            try
            {
                multiplier.BoxedValue = 2f;
                long[] s0 = session();
                Assert.Equal(new[] { 10, 2, 10, 10 }, roll());
                long[] s1 = session();
                // roll generates drops four times (GenerateDropList twice, then both table calls),
                // each on a base of 5 coins. At ×2 the session therefore counts 4 × 10 = 40
                // dropped of 4 × 5 = 20.
                Assert.Equal(new long[] { s0[0] + 40, s0[1] + 20 }, s1);

                multiplier.BoxedValue = 0f;
                // At 0 the coin entry is removed outright, leaving only the wood entry. At 1
                // everything comes out as authored.
                Assert.Equal(new[] { 0, 1, 0, 0 }, roll());

                multiplier.BoxedValue = 1f;
                Assert.Equal(new[] { 5, 2, 5, 5 }, roll());
            }
            finally { multiplier.BoxedValue = saved; }
        }

        [Fact]
        public void AttackSpeedCapHoldsTheLocalPlayersAttack()
        {
            // Gives a character a child with an Animator and a CharacterAnimEvent, plus a current
            // attack that asks for double speed.
            Func<Humanoid, Animator> attacking = h =>
            {
                GameObject visual = new GameObject("Visual");
                visual.transform.SetParent(h.transform, false);
                Animator anim = visual.AddComponent<Animator>();
                visual.AddComponent<CharacterAnimEvent>();
                h.m_currentAttack = new Attack { m_character = h, m_animationSpeed = 2f };
                return anim;
            };
            Animator mine = attacking(NewPlayer(true)), theirs = attacking(Creature(1));
            // After two frames the local player's animation is held at 1.5, while a creature keeps
            // 2, and the drawn text reports the cap.
            Host.Step(2);
            Assert.Equal(1.5f, mine.speed, 4);
            Assert.Equal(2f, theirs.speed, 4);
            Assert.Contains("last attack wanted x2.00, capped to x1.50", Game.Drawn());
        }
    }
}
