/*
 * Replaces Jewelcrafting's gem numbers with effects registered here and a YAML gem config read
 * from a file in the BepInEx config folder, then turns summed gem power into game changes through
 * Harmony hooks. Bind must run before Init. Init registers the effects, seeds the file when it is
 * missing, passes its text to Jewelcrafting and installs the patches, and only then sets the live
 * flag that every hook and Tick depend on. Each hook asks Power for the summed number of one or
 * more effect names, cached per player and frame, clamps it with its cap entry and adds it to or
 * multiplies it into the game's value. Tick handles what builds up over time: parry charges,
 * pickup range and periodic durability repair.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jewelcrafting;
using UnityEngine;

// Module 10 - gem rework for Jewelcrafting: registers our own gem effects, loads the gem numbers from our own
// file (BepInEx\config\nordara.demigodmod.gems.yml, written with the defaults if it is missing) and applies the
// effects from the gems the player carries, each frame, with the caps below.
namespace DemigodModTweaks
{
    /// <summary>
    /// All state here is static, so the game session has one set of parry charges, one remembered
    /// base pickup range and one durability table.
    /// </summary>
    internal static class GemRework
    {
        /// <summary>
        /// Init reads this path and EnsureFile writes it; Paths.ConfigPath is the BepInEx config
        /// folder.
        /// </summary>
        internal static string FilePath => Path.Combine(Paths.ConfigPath, "nordara.demigodmod.gems.yml");

        /// <summary>
        /// Status returns this text while the module is not live; Init sets it to "off", an off
        /// reason, "on" or the error note.
        /// </summary>
        private static string state = "not run yet";

        // --- settings (module 10) -------------------------------------------------------------------------------
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// A plain multiplier, not a percent: with 0.67 a listed 12 becomes 8.04 in WeaponPart. Its
        /// .Value is read on each call, unlike Enabled.
        /// </summary>
        internal static ConfigEntry<float> OneHandFactor;
        /// <summary>
        /// Each cap is read through .Value when a hook runs and clamps the summed power of all
        /// contributing effects before it is applied. A cap of 0 leaves the game value as it was.
        /// </summary>
        internal static ConfigEntry<float> CapXp;
        internal static ConfigEntry<float> CapLevels;
        internal static ConfigEntry<float> CapAmmo;
        internal static ConfigEntry<float> CapAttackSpeed;
        internal static ConfigEntry<float> CapDrawReload;
        internal static ConfigEntry<float> CapMove;
        internal static ConfigEntry<float> CapRegen;
        internal static ConfigEntry<float> CapReach;
        internal static ConfigEntry<float> CapParryRate;
        internal static ConfigEntry<float> CapMaxStamina;
        internal static ConfigEntry<float> CapMaxEitr;
        internal static ConfigEntry<float> CapMaxHealth;

        /// <summary>
        /// Creates the entries in section "10 - Gem Rework" of the given config file. Init reads
        /// Enabled.Value outside its try block, so Bind has to have run first.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            // Enabled is read only once, in Init, which is why switching it needs a restart.
            Enabled = cfg.Bind("10 - Gem Rework", "Enabled", true,
                "Nordara's gem rework (Jewelcrafting). Gem numbers are in BepInEx\\config\\nordara.demigodmod.gems.yml. Off = Jewelcrafting's own gems. Needs a restart.");
            OneHandFactor = cfg.Bind("10 - Gem Rework", "One-handed weapon share", 0.67f,
                "Weapon-socket gems (Weapon Scholar, Swift Strikes, Weapon Mastery) on a ONE-handed weapon give this share of the listed number (the gem tooltip shows the two-handed number). Nordara: 1H lower because the shield has its own gems.");
            CapXp = cfg.Bind("10 - Gem Rework", "Cap: skill XP %", 100f,
                "Most extra skill XP from Ruby across all gear, per skill.");
            CapLevels = cfg.Bind("10 - Gem Rework", "Cap: skill levels", 15f,
                "Most extra skill levels from Diamond across all gear, per skill (skills can go past 100).");
            CapAmmo = cfg.Bind("10 - Gem Rework", "Cap: ammo save %", 50f,
                "Most chance from Onyx for an arrow or bolt not to be used up.");
            CapAttackSpeed = cfg.Bind("10 - Gem Rework", "Cap: attack/cast speed %", 35f,
                "Most attack and cast speed from Spinel.");
            CapDrawReload = cfg.Bind("10 - Gem Rework", "Cap: draw/reload speed %", 25f,
                "Most bow draw / crossbow reload speed from Spinel.");
            CapMove = cfg.Bind("10 - Gem Rework", "Cap: move speed %", 25f,
                "Most move speed from Emerald.");
            CapRegen = cfg.Bind("10 - Gem Rework", "Cap: regen % (each)", 50f,
                "Most stamina, eitr and health regen from Humite, each.");
            CapReach = cfg.Bind("10 - Gem Rework", "Cap: pickup range (m)", 4f,
                "Most extra item pickup range from Onyx in tools.");
            CapMaxStamina = cfg.Bind("10 - Gem Rework", "Cap: max stamina", 60f,
                "Most extra max stamina from Onyx (weapons, shield, armor).");
            CapMaxEitr = cfg.Bind("10 - Gem Rework", "Cap: max eitr", 60f,
                "Most extra max eitr from Onyx (staffs, shield, armor).");
            CapMaxHealth = cfg.Bind("10 - Gem Rework", "Cap: max health", 8f,
                "Most extra max health from Onyx (shield).");
            // The rate is a percent of one charge per 60 s. Tick multiplies elapsed time by
            // rate/100, so 200 fills a charge in 30 s and 67 fills one in about 90 s.
            CapParryRate = cfg.Bind("10 - Gem Rework", "Cap: parry charge speed %", 200f,
                "Sapphire: 100% = one parry charge a minute. This caps how fast charges come back (200% = one every 30 s). Max 3 stored charges.");
        }

        /// <summary>
        /// Runs once at startup. Effects are registered before the config text that names them is
        /// loaded. live is set only at the very end, so until then Power returns 0 and every hook
        /// leaves the game untouched.
        /// </summary>
        internal static void Init(Harmony h)
        {
            // When the module is disabled nothing is registered or patched, so Jewelcrafting's own
            // gems keep working as they are.
            if (!Enabled.Value) { state = "off"; return; }
            try
            {
                // Without Jewelcrafting the module stays off, and Status reports that reason.
                if (!API.IsLoaded()) { state = "off (Jewelcrafting not loaded)"; return; }

                RegisterEffects(); // ours
                EnsureFile();      // seed only: missing file -> the plugin's default, emptied file -> stays empty
                // The whole file text goes to Jewelcrafting in one call. Any exception from
                // reading or loading it jumps to the catch below and leaves live false.
                API.AddGemConfig(File.ReadAllText(FilePath)); // gem numbers from our file
                Patch(h);
                // AnimSpeed.Ok reports afterwards whether that hook took hold. Only the attack
                // speed part depends on it; the rest stays on either way.
                AnimSpeed.Hook();
                live = true;
                state = "on";
                Plugin.Log.LogInfo("Gem Rework ready: our gem effects registered, gem config loaded from " + FilePath
                    + (AnimSpeed.Ok ? "" : " (attack speed part OFF: AnimationSpeedManager not found)"));
            }
            catch (Exception e)
            {
                // If the failure comes after Patch, the patches stay installed. With live false,
                // Power yields 0 and Tick returns at once, so no charges are ever stored and every
                // hook leaves its value unchanged.
                live = false;
                state = "off (error, see log)";
                Plugin.Log.LogError("Gem Rework failed, Jewelcrafting gems left as they were: " + e);
            }
        }

        /// <summary>
        /// Each target is looked up by name with AccessTools. Harmony binds handler parameters by
        /// name: __instance and __result are the patched object and the return value, ___ names
        /// read the field of that name, and the other names must match the original's parameter
        /// names.
        /// </summary>
        private static void Patch(Harmony h)
        {
            // The SEMan hooks read the owning character through ___m_character, so they apply only
            // after PlayerOf confirms it is a player.
            h.Patch(AccessTools.Method(typeof(SEMan), "ModifyRaiseSkill"),
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(GemRework), nameof(AfterRaiseSkill))));
            h.Patch(AccessTools.Method(typeof(SEMan), "ModifySkillLevel"),
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(GemRework), nameof(AfterSkillLevel))));
            h.Patch(AccessTools.Method(typeof(SEMan), "ModifyStaminaRegen"),
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(GemRework), nameof(AfterStaminaRegen))));
            h.Patch(AccessTools.Method(typeof(SEMan), "ModifyEitrRegen"),
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(GemRework), nameof(AfterEitrRegen))));
            h.Patch(AccessTools.Method(typeof(SEMan), "ModifyHealthRegen"),
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(GemRework), nameof(AfterHealthRegen))));
            // Jog and run share one postfix, so both speeds get the same Emerald multiplier.
            h.Patch(AccessTools.Method(typeof(Player), "GetJogSpeedFactor"),
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(GemRework), nameof(AfterSpeedFactor))));
            h.Patch(AccessTools.Method(typeof(Player), "GetRunSpeedFactor"),
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(GemRework), nameof(AfterSpeedFactor))));
            // This is a prefix so that a saved shot can skip the original UseAmmo entirely.
            h.Patch(AccessTools.Method(typeof(Attack), "UseAmmo"),
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(GemRework), nameof(BeforeUseAmmo))));
            // GetAttackDrawPercentage is patched on Humanoid, so the postfix filters for players
            // itself.
            h.Patch(AccessTools.Method(typeof(Humanoid), "GetAttackDrawPercentage"),
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(GemRework), nameof(AfterDrawPercentage))));
            h.Patch(AccessTools.Method(typeof(ItemDrop.ItemData), "GetWeaponLoadingTime"),
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(GemRework), nameof(AfterLoadingTime))));
            // As a prefix it runs before the original, so the block timer it changes is the value
            // the original then reads.
            h.Patch(AccessTools.Method(typeof(Humanoid), "BlockAttack"),
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(GemRework), nameof(BeforeBlockAttack))));
            // The postfix adds the Onyx pools on top of the food totals, which come back through
            // the ref hp, stamina and eitr parameters.
            h.Patch(AccessTools.Method(typeof(Player), "GetTotalFoodValue"),
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(GemRework), nameof(AfterFoodValue))));
        }

        /// <summary>
        /// Returns state. Once live, it appends the stored charge count when charges exist or when
        /// a Sapphire parry gem is carried, for example "on, parry charges 2/3".
        /// </summary>
        internal static string Status()
        {
            if (!live) return state;
            // With no local player, Power gives 0, so only stored charges can add the suffix.
            return state + (ParryState.Charges > 0 || Power(Player.m_localPlayer, ParryCharge) + Power(Player.m_localPlayer, ShieldParry) > 0f
                ? ", parry charges " + ParryState.Charges + "/3" : "");
        }

        // --- the effects (must match effect names in the gem file) ----------------------------------------------
        internal const string Scholar = "Scholar";
        /// <summary>
        /// Several names are second entries of one bonus for other slots, because one effect can
        /// hold each gem color only once. The hooks sum them, for example Scholar with
        /// CharmScholar, SecondBreath with DeepBreath and GuardMastery with BulwarkMastery.
        /// </summary>
        internal const string WeaponScholar = "Weapon Scholar";
        internal const string GuardScholar = "Guard Scholar";
        internal const string GatherScholar = "Gatherer Scholar";
        internal const string AmmoSaver = "Ammo Saver";
        internal const string LongReach = "Long Reach";
        internal const string ParryCharge = "Parry Charge";
        internal const string SelfRepair = "Self Repair";
        internal const string GearCare = "Gear Care";
        internal const string SwiftStrikes = "Swift Strikes";
        internal const string Swiftness = "Swiftness";
        internal const string SwiftDraw = "Swift Draw";
        internal const string SwiftReload = "Swift Reload";
        internal const string BusyHands = "Busy Hands";
        internal const string FleetFoot = "Fleet Foot";
        internal const string SecondBreath = "Second Breath";
        internal const string MindSpring = "Mind Spring";
        internal const string Lifebloom = "Lifebloom";
        internal const string WeaponMastery = "Weapon Mastery";
        internal const string GatherMastery = "Gathering Mastery";
        internal const string GuardMastery = "Guard Mastery";
        internal const string ArcaneMastery = "Arcane Mastery";
        internal const string StrideMastery = "Stride Mastery";
        internal const string SwimMastery = "Swim Mastery";
        internal const string WandererMastery = "Wanderer Mastery";
        internal const string BattleMastery = "Battle Mastery";
        internal const string CharmScholar = "Charm Scholar";
        internal const string SpareAmmo = "Spare Ammo";
        internal const string CharmAmmo = "Charm Ammo Saver";
        internal const string ShieldParry = "Shield Parry Charge";
        internal const string ToolSelfRepair = "Tool Self Repair";
        internal const string SwiftCasting = "Swift Casting";
        internal const string SwiftLegs = "Swift Legs";
        internal const string CharmFleet = "Charm Fleet Foot";
        internal const string DeepBreath = "Deep Breath";
        internal const string CharmRegen = "Charm Regen";
        internal const string BulwarkMastery = "Bulwark Mastery";
        internal const string WeaponVigor = "Weapon Vigor";
        internal const string StaffFocus = "Staff Focus";
        internal const string ShieldReserves = "Shield Reserves";
        internal const string ArmorReserves = "Armor Reserves";

        /// <summary>
        /// Registers every name with a short and a long tooltip. GemPower effects carry one number
        /// ($1). GemCare effects carry two ($1 repair, $2 wear), matching the repair/wear pair in
        /// the gem file.
        /// </summary>
        private static void RegisterEffects()
        {
            API.AddGemEffect<GemPower>(Scholar, "More skill XP.", "+$1% XP for all skills.");
            // The one-handed 2/3 in this text is fixed wording and does not follow OneHandFactor.
            API.AddGemEffect<GemPower>(WeaponScholar, "More XP for this weapon's skill.", "+$1% XP for the skill of the weapon you hold (bow, crossbow and staff count). (One-handed weapons get 2/3.)");
            API.AddGemEffect<GemPower>(GuardScholar, "More Blocking XP.", "+$1% Blocking XP.");
            API.AddGemEffect<GemPower>(GatherScholar, "More gathering XP.", "+$1% Pickaxes, Woodcutting and Farming XP.");
            API.AddGemEffect<GemPower>(AmmoSaver, "Ammo is sometimes not used up.", "$1% chance that a shot doesn't use an arrow or bolt.");
            API.AddGemEffect<GemPower>(LongReach, "Bigger pickup range.", "Pick up items from +$1 m further away.");
            API.AddGemEffect<GemPower>(ParryCharge, "Stores perfect blocks.", "Gain a parry charge every 60 s at 100% (this gem: $1% speed). While blocking, a charge turns a block into a perfect block. Max 3.");
            // Through Care, RepairTick reads only GearCare from the API. The per-item numbers for
            // SelfRepair and ToolSelfRepair are recomputed from each item's yellow gems in
            // OwnCare.
            API.AddGemEffect<GemCare>(SelfRepair, "This item repairs itself.", "This item repairs $1% durability per minute and wears out $2% slower.");
            API.AddGemEffect<GemCare>(GearCare, "Your gear repairs itself.", "All worn gear repairs $1% durability per minute and wears out $2% slower.");
            API.AddGemEffect<GemPower>(SwiftStrikes, "Faster attacks with this weapon.", "+$1% attack speed with this weapon. (One-handed weapons get 2/3.)");
            API.AddGemEffect<GemPower>(Swiftness, "Faster attacks.", "+$1% attack and cast speed.");
            API.AddGemEffect<GemPower>(SwiftDraw, "Faster bow draw.", "Bows draw $1% faster.");
            API.AddGemEffect<GemPower>(SwiftReload, "Faster crossbow reload.", "Crossbows reload $1% faster.");
            API.AddGemEffect<GemPower>(BusyHands, "Faster tool use.", "Pickaxes, hammers and other tools swing $1% faster.");
            API.AddGemEffect<GemPower>(FleetFoot, "Faster movement.", "+$1% movement speed.");
            API.AddGemEffect<GemPower>(SecondBreath, "Faster stamina regen.", "+$1% stamina regeneration.");
            API.AddGemEffect<GemPower>(MindSpring, "Faster eitr regen.", "+$1% eitr regeneration.");
            API.AddGemEffect<GemPower>(Lifebloom, "Faster health regen.", "+$1% health regeneration.");
            API.AddGemEffect<GemPower>(WeaponMastery, "Skill levels for this weapon.", "+$1 levels to the skill of the weapon you hold (can go past 100). (One-handed weapons get 2/3.)");
            API.AddGemEffect<GemPower>(GatherMastery, "Gathering skill levels.", "+$1 Pickaxes, Woodcutting, Farming and Cooking levels.");
            API.AddGemEffect<GemPower>(GuardMastery, "Blocking levels.", "+$1 Blocking levels.");
            API.AddGemEffect<GemPower>(ArcaneMastery, "Magic skill levels.", "+$1 Elemental Magic and Blood Magic levels.");
            API.AddGemEffect<GemPower>(StrideMastery, "Run and jump levels.", "+$1 Run and Jump levels.");
            API.AddGemEffect<GemPower>(SwimMastery, "Swim levels.", "+$1 Swim levels.");
            API.AddGemEffect<GemPower>(WandererMastery, "Travel skill levels.", "+$1 Run, Jump, Swim and Sneak levels.");
            API.AddGemEffect<GemPower>(BattleMastery, "Weapon skill levels.", "+$1 levels to every weapon and magic skill.");
            API.AddGemEffect<GemPower>(CharmScholar, "More skill XP.", "+$1% XP for all skills.");
            API.AddGemEffect<GemPower>(SpareAmmo, "Ammo is sometimes not used up.", "$1% chance that a shot from any bow or crossbow doesn't use an arrow or bolt.");
            API.AddGemEffect<GemPower>(CharmAmmo, "Ammo is sometimes not used up.", "$1% chance that a shot from any bow or crossbow doesn't use an arrow or bolt.");
            API.AddGemEffect<GemPower>(ShieldParry, "Stores perfect blocks.", "Gain a parry charge every 60 s at 100% (this gem: $1% speed). While blocking, a charge turns a block into a perfect block. Max 3.");
            API.AddGemEffect<GemCare>(ToolSelfRepair, "This tool repairs itself.", "This tool repairs $1% durability per minute and wears out $2% slower.");
            API.AddGemEffect<GemPower>(SwiftCasting, "Faster casting with this staff.", "+$1% cast speed with this staff.");
            API.AddGemEffect<GemPower>(SwiftLegs, "Faster movement.", "+$1% movement speed.");
            API.AddGemEffect<GemPower>(CharmFleet, "Faster movement.", "+$1% movement speed.");
            API.AddGemEffect<GemPower>(DeepBreath, "Faster stamina regen.", "+$1% stamina regeneration.");
            API.AddGemEffect<GemPower>(CharmRegen, "Faster regen.", "+$1% stamina, eitr and health regeneration.");
            API.AddGemEffect<GemPower>(BulwarkMastery, "Blocking levels.", "+$1 Blocking levels.");
            API.AddGemEffect<GemPower>(WeaponVigor, "More stamina.", "+$1 max stamina while you hold this weapon. (One-handed weapons get 2/3.)");
            API.AddGemEffect<GemPower>(StaffFocus, "More eitr.", "+$1 max eitr.");
            API.AddGemEffect<GemPower>(ShieldReserves, "Bigger pools.", "+$1 max health, stamina and eitr.");
            API.AddGemEffect<GemPower>(ArmorReserves, "More stamina and eitr.", "+$1 max stamina and eitr.");
        }

        // --- current gem state, once a frame per player ---------------------------------------------------------
        private static int cacheFrame = -1;
        /// <summary>
        /// Maps player key to effect name to summed power. It is emptied whenever Time.frameCount
        /// moves on, so each effect is asked of Jewelcrafting at most once per player per frame.
        /// </summary>
        private static readonly Dictionary<long, Dictionary<string, float>> cache = new Dictionary<long, Dictionary<string, float>>();

        /// <summary>
        /// Only a fully successful Init sets this. Power, Status and Tick all check it.
        /// </summary>
        private static bool live;

        // Number for this gem effect from every item the player carries, read once a frame.
        // On any error: 0 (the effect simply is not there that frame).
        internal static float Power(Player p, string effect)
        {
            // A null player or a module that is not live gives 0, which every caller treats as "no
            // bonus".
            if (!live || p == null) return 0f;
            // The first call in a new frame drops all cached numbers, so a gear change shows up on
            // the next frame.
            if (Time.frameCount != cacheFrame) { cache.Clear(); cacheFrame = Time.frameCount; }
            long key = p.GetPlayerID();
            // A player ID of 0 falls back to the Unity instance ID, so such players still get
            // separate entries.
            if (key == 0L) key = p.GetInstanceID();
            Dictionary<string, float> per;
            if (!cache.TryGetValue(key, out per)) { per = new Dictionary<string, float>(); cache[key] = per; }
            float v;
            if (!per.TryGetValue(effect, out v))
            {
                // A failing lookup is cached as 0 as well, so it is not retried within the same
                // frame.
                try { v = API.GetEffectPower<GemPower>(p, effect).Power; }
                catch { v = 0f; }
                per[effect] = v;
            }
            return v;
        }

        /// <summary>
        /// Unlike Power, this is neither cached nor checked against live. It is reached only
        /// through Tick, which does check live.
        /// </summary>
        internal static GemCare Care(Player p, string effect)
        {
            try { return API.GetEffectPower<GemCare>(p, effect); }
            catch { return default(GemCare); }
        }

        /// <summary>
        /// Only the OneHandedWeapon item type counts. Any other type, and null, gets the full
        /// number.
        /// </summary>
        internal static bool OneHanded(ItemDrop.ItemData w)
        {
            return w != null && w.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon;
        }

        // Weapon-socket gems: one-handed weapons get the configured share.
        internal static float WeaponPart(Player p, string effect)
        {
            // Example: Weapon Mastery 7 on a one-handed sword with share 0.67 gives 4.69 levels,
            // while the same gem on a two-handed weapon gives 7.
            float v = Power(p, effect);
            // The share depends on the weapon held right now, not on which item holds the gem.
            if (v > 0f && OneHanded(p.GetCurrentWeapon())) v *= OneHandFactor.Value;
            return v;
        }

        /// <summary>
        /// Anything that uses the Pickaxes skill counts as a tool whatever its item type, so Busy
        /// Hands and the tool repair tables apply to it.
        /// </summary>
        private static bool IsTool(ItemDrop.ItemData w)
        {
            return w != null && (w.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool || w.m_shared.m_skillType == Skills.SkillType.Pickaxes);
        }

        /// <summary>
        /// Returns null for monsters and other non-player characters, and the skill and regen hooks
        /// then leave the value alone.
        /// </summary>
        private static Player PlayerOf(Character c)
        {
            return c as Player;
        }

        // --- SKILL XP (extra XP) ---
        private static void AfterRaiseSkill(Character ___m_character, Skills.SkillType skill, ref float multiplier)
        {
            // Sums the percents that apply to this skill, caps them and adds them to the game's XP
            // multiplier. Example: while raising Axes with a two-handed axe, Scholar 4 + Charm
            // Scholar 5 + Weapon Scholar 12 gives 21%, so the multiplier grows by 0.21. A
            // one-handed axe would give 4 + 5 + 8.04 = 17.04.
            Player p = PlayerOf(___m_character);
            if (p == null) return;
            float pct = Power(p, Scholar) + Power(p, CharmScholar);
            ItemDrop.ItemData w = p.GetCurrentWeapon();
            // Weapon Scholar counts only when the raised skill is the skill of the weapon
            // currently held.
            if (w != null && w.m_shared.m_skillType == skill) pct += WeaponPart(p, WeaponScholar);
            if (skill == Skills.SkillType.Blocking) pct += Power(p, GuardScholar);
            if (skill == Skills.SkillType.Pickaxes || skill == Skills.SkillType.WoodCutting || skill == Skills.SkillType.Farming)
                pct += Power(p, GatherScholar);
            // The bonus is added to the multiplier rather than multiplied into it.
            if (pct > 0f) multiplier += Mathf.Min(pct, CapXp.Value) / 100f;
        }

        // --- SKILL LEVELS (raw level) ---
        private static void AfterSkillLevel(Character ___m_character, Skills.SkillType skill, ref float level)
        {
            // Adds flat levels to the level the game reports for this skill, and the cap applies
            // to the total from all gems. Example for Run: Wanderer Mastery 4 + Stride Mastery 8
            // gives 12 levels, under the default cap of 15. For Axes: Weapon Mastery 7 + Battle
            // Mastery 3 gives 10.
            Player p = PlayerOf(___m_character);
            if (p == null) return;
            float lv = 0f;
            ItemDrop.ItemData w = p.GetCurrentWeapon();
            if (w != null && w.m_shared.m_skillType == skill) lv += WeaponPart(p, WeaponMastery);
            if (skill == Skills.SkillType.Blocking) lv += Power(p, GuardMastery) + Power(p, BulwarkMastery);
            if (skill == Skills.SkillType.Pickaxes || skill == Skills.SkillType.WoodCutting || skill == Skills.SkillType.Farming || skill == Skills.SkillType.Cooking)
                lv += Power(p, GatherMastery);
            if (skill == Skills.SkillType.Run || skill == Skills.SkillType.Jump || skill == Skills.SkillType.Swim || skill == Skills.SkillType.Sneak) lv += Power(p, WandererMastery);
            if (skill == Skills.SkillType.Run || skill == Skills.SkillType.Jump) lv += Power(p, StrideMastery);
            if (skill == Skills.SkillType.Swim) lv += Power(p, SwimMastery);
            switch (skill) // every weapon and magic skill
            {
                case Skills.SkillType.Swords: case Skills.SkillType.Knives: case Skills.SkillType.Clubs:
                case Skills.SkillType.Polearms: case Skills.SkillType.Spears: case Skills.SkillType.Axes:
                case Skills.SkillType.Bows: case Skills.SkillType.Crossbows:
                case Skills.SkillType.ElementalMagic: case Skills.SkillType.BloodMagic: case Skills.SkillType.Unarmed:
                    lv += Power(p, BattleMastery); break;
            }
            // Magic skills can collect Weapon Mastery (when a staff is held), Battle Mastery and
            // Arcane Mastery together, all under one cap.
            if (skill == Skills.SkillType.ElementalMagic || skill == Skills.SkillType.BloodMagic)
                lv += Power(p, ArcaneMastery);

            // Nothing here clamps the result at 100, so a skill at 100 with 15 extra levels reads
            // as 115.
            if (lv > 0f) level += Mathf.Min(lv, CapLevels.Value);
        }

        // --- regen (Humite): 100% = doubled regeneration ---
        private static void Regen(Character c, string effect, ref float mult)
        {
            // Shared by the three regen postfixes. CharmRegen is added for all three, DeepBreath
            // only for stamina. The multiplier is scaled, not added to: SecondBreath 7 +
            // DeepBreath 8 + CharmRegen 4 = 19%, which turns a multiplier of 1.5 into 1.785.
            Player p = PlayerOf(c);
            if (p == null) return;
            float pct = Power(p, effect) + Power(p, CharmRegen);
            if (effect == SecondBreath) pct += Power(p, DeepBreath);
            if (pct > 0f) mult *= 1f + Mathf.Min(pct, CapRegen.Value) / 100f;
        }

        // --- bigger max stamina, eitr and health (Onyx) ---
        private static void AfterFoodValue(Player __instance, ref float hp, ref float stamina, ref float eitr)
        {
            // Only the local player gets the bigger pools. Other players' food totals are left
            // exactly as the game makes them.
            if (__instance == null || __instance != Player.m_localPlayer) return;
            // Example: a one-handed sword with Weapon Vigor 25 (×0.67 = 16.75), a shield with 8
            // and armor with 8 gives 32.75 stamina, under the cap of 60. Shield Reserves feeds all
            // three pools, so max health grows only from the shield.
            float st = WeaponPart(__instance, WeaponVigor) + Power(__instance, ShieldReserves) + Power(__instance, ArmorReserves);
            float ei = Power(__instance, StaffFocus) + Power(__instance, ShieldReserves) + Power(__instance, ArmorReserves);
            float hp0 = Power(__instance, ShieldReserves);
            if (st > 0f) stamina += Mathf.Min(st, CapMaxStamina.Value);
            if (ei > 0f) eitr += Mathf.Min(ei, CapMaxEitr.Value);
            if (hp0 > 0f) hp += Mathf.Min(hp0, CapMaxHealth.Value);
        }

        /// <summary>
        /// The three regen postfixes differ only in the base effect they pass. Their ref parameter
        /// names match the game's methods.
        /// </summary>
        private static void AfterStaminaRegen(Character ___m_character, ref float staminaMultiplier)
        { Regen(___m_character, SecondBreath, ref staminaMultiplier); }

        private static void AfterEitrRegen(Character ___m_character, ref float eitrMultiplier)
        { Regen(___m_character, MindSpring, ref eitrMultiplier); }

        private static void AfterHealthRegen(Character ___m_character, ref float regenMultiplier)
        { Regen(___m_character, Lifebloom, ref regenMultiplier); }

        /// <summary>
        /// Multiplies the game's jog or run factor. Fleet Foot 3 + Swift Legs 6 + Charm Fleet Foot
        /// 4 = 13%, which turns 1.0 into 1.13, with a default cap of 25%. A null instance needs no
        /// check because Power returns 0 for it.
        /// </summary>
        private static void AfterSpeedFactor(Player __instance, ref float __result)
        {
            float pct = Power(__instance, FleetFoot) + Power(__instance, SwiftLegs) + Power(__instance, CharmFleet);
            if (pct > 0f) __result *= 1f + Mathf.Min(pct, CapMove.Value) / 100f;
        }

        // Ammo Saver: on a saved shot the prefix hands the attack its ammo without using it up.
        private static bool BeforeUseAmmo(Humanoid ___m_character, ItemDrop.ItemData ___m_weapon, ref ItemDrop.ItemData ___m_ammoItem, ref ItemDrop.ItemData ammoItem, ref bool __result)
        {
            Player p = ___m_character as Player;
            if (p == null || ___m_weapon == null || string.IsNullOrEmpty(___m_weapon.m_shared.m_ammoType)) return true; // vanilla for monsters and weapons without ammo
            // The three ammo effects are summed and capped before the roll, so for example 15 + 10
            // = 25 gives a one-in-four chance per shot.
            float ammoPct = Mathf.Min(Power(p, AmmoSaver) + Power(p, SpareAmmo) + Power(p, CharmAmmo), CapAmmo.Value);
            // Random.value lies between 0 and 1. A roll below pct/100 saves the shot; otherwise
            // the original uses ammo as normal.
            if (ammoPct <= 0f || UnityEngine.Random.value >= ammoPct / 100f) return true;
            ItemDrop.ItemData ammo = p.GetInventory().GetAmmoItem(___m_weapon.m_shared.m_ammoType, null);
            if (ammo == null) return true; // vanilla: let it fail the normal way
            // On a saved shot, both the attack's ammo field and the method's ref item are set to
            // the found stack and the call reports success. Returning false skips the original, so
            // nothing is removed from the inventory.
            ___m_ammoItem = ammo;
            ammoItem = ammo;
            __result = true;
            return false;
        }

        // Swift Draw: bow draw progress goes faster. Swift Reload: crossbow loading time gets shorter.
        private static void AfterDrawPercentage(Humanoid __instance, ref float __result)
        {
            // Scales the draw progress the game reports and clamps it at 1, so a full draw arrives
            // sooner. At 8%, a reported 0.5 becomes 0.54, and full strength comes at about 0.926
            // of the normal draw.
            Player p = __instance as Player;
            if (p == null) return;
            float pct = Mathf.Min(Power(p, SwiftDraw), CapDrawReload.Value);
            if (pct > 0f) __result = Mathf.Min(1f, __result * (1f + pct / 100f));
        }

        private static void AfterLoadingTime(ItemDrop.ItemData __instance, ref float __result)
        {
            // The loading time belongs to an item, not a character. The local player is used, and
            // the bonus applies only when that item is the weapon in hand.
            Player p = Player.m_localPlayer;
            if (p == null || p.GetCurrentWeapon() != __instance) return;
            float pct = Mathf.Min(Power(p, SwiftReload), CapDrawReload.Value);
            // Dividing shortens the time: 8% turns a 4 s reload into about 3.70 s.
            if (pct > 0f) __result /= 1f + pct / 100f;
        }

        /// <summary>
        /// Returns a changed animation speed for a player who is attacking. Bows and crossbows are
        /// left out because they get Swift Draw and Swift Reload through their own hooks. Tools
        /// take Busy Hands; everything else takes Swift Strikes (one-handed share) plus Swift
        /// Casting; Swiftness adds in both cases. Example: a two-handed weapon with Swift Strikes
        /// 10 and Swiftness 4 gives 14%, so a speed of 1.0 becomes 1.14.
        /// </summary>
        internal static double AttackAnimSpeed(Character c, double speed)
        {
            Player p = c as Player;
            if (p == null || !p.InAttack()) return speed;
            ItemDrop.ItemData w = p.GetCurrentWeapon();
            if (w != null && (w.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow || w.m_shared.m_skillType == Skills.SkillType.Crossbows)) return speed;
            float pct = Power(p, Swiftness) + (IsTool(w) ? Power(p, BusyHands) : WeaponPart(p, SwiftStrikes) + Power(p, SwiftCasting));
            if (pct <= 0f) return speed;
            return speed * (1.0 + Mathf.Min(pct, CapAttackSpeed.Value) / 100.0);
        }

        // --- parry charge spending: a timed block on the local player while a charge is stored ---
        private static bool BeforeBlockAttack(Humanoid __instance)
        {
            // Acts only on the local player's blocks, and only while a charge is stored and the
            // player is actually blocking.
            if (__instance != Player.m_localPlayer || ParryState.Charges <= 0) return true;
            if (!__instance.IsBlocking()) return true;
            // GetCurrentBlocker and m_blockTimer are reached by name through Traverse.
            ItemDrop.ItemData w = Traverse.Create(__instance).Method("GetCurrentBlocker").GetValue<ItemDrop.ItemData>();
            // A blocker whose timed block bonus is 1 or less gains nothing from a perfect block,
            // so no charge is spent on it.
            if (w == null || w.m_shared.m_timedBlockBonus <= 1f) return true;
            float t = Traverse.Create(__instance).Field<float>("m_blockTimer").Value;
            // A timer between 0 and 0.25 is treated as a vanilla perfect block, so the charge is
            // kept.
            if (t >= 0f && t < 0.25f) return true; // vanilla perfect block
            // Setting the timer to 0 puts it inside that window before the original runs. The
            // method always returns true, so the game still resolves the block itself.
            Traverse.Create(__instance).Field<float>("m_blockTimer").Value = 0f; // our perfect block
            ParryState.Charges--;
            __instance.Message(MessageHud.MessageType.TopLeft, "Parry charge used (" + ParryState.Charges + " left)");
            return true;
        }

        /// <summary>
        /// Tick fills charges and BeforeBlockAttack spends them. Progress counts scaled seconds
        /// toward 60.
        /// </summary>
        internal static class ParryState
        {
            internal static int Charges;
            internal static float Progress;
        }

        /// <summary>
        /// Progress uses Time.deltaTime, so parry timing matches real time only if this runs once
        /// per frame.
        /// </summary>
        internal static void Tick()
        {
            if (!live) return;
            Player p = Player.m_localPlayer;
            // With no local player, the durability memory is dropped so that items are not later
            // compared against stale values.
            if (p == null) { lastDurability.Clear(); return; }
            try
            {
                // --- parry charges (100% = one per minute; CapParryRate caps the speed) ---
                float parryPct = Mathf.Min(Power(p, ParryCharge) + Power(p, ShieldParry), CapParryRate.Value);
                // At 3 charges neither branch runs, so Progress stays where it is until a charge
                // is spent. After each new charge, Progress restarts at 0.
                if (parryPct > 0f && ParryState.Charges < 3)
                {
                    ParryState.Progress += Time.deltaTime * parryPct / 100f;
                    if (ParryState.Progress >= 60f)
                    {
                        ParryState.Progress = 0f;
                        ParryState.Charges++;
                        p.Message(MessageHud.MessageType.TopLeft, "Parry charge ready (" + ParryState.Charges + "/3)");
                    }
                }
                else if (parryPct <= 0f)
                {
                    // Without any Sapphire parry gem, stored charges and progress are dropped at
                    // once.
                    ParryState.Progress = 0f;
                    ParryState.Charges = 0;
                }
                // --- long reach: Onyx in tools adds pickup range ---
                if (baseReach < 0f) baseReach = p.m_autoPickupRange;
                p.m_autoPickupRange = baseReach + Mathf.Min(Power(p, LongReach), CapReach.Value);
                // --- repair and slower wear (Sulfur), every 5 s ---
                if (Time.time >= nextCare)
                {
                    float dt = 5f;
                    nextCare = Time.time + dt;
                    RepairTick(p, dt);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Gem Rework tick: " + e.Message); nextCare = Time.time + 30f; }
        }

        /// <summary>
        /// Game time (Time.time) of the next repair pass. The catch in Tick pushes it 30 s ahead
        /// after an error.
        /// </summary>
        private static float nextCare;
        /// <summary>
        /// -1 means the base has not been read yet; Tick fills it in.
        /// </summary>
        private static float baseReach = -1f;
        /// <summary>
        /// Durability each equipped item had after the last pass, keyed by item object. RepairTick
        /// uses it to measure the wear since then.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData, float> lastDurability = new Dictionary<ItemDrop.ItemData, float>();

        /// <summary>
        /// Goes through every equipped item that uses durability. It first gives back part of what
        /// was lost since the last pass (wear reduction), then adds repair, both clamped to max
        /// durability. The item's own gems and the gear-wide Gear Care are summed, then capped at
        /// 15% repair a minute and 50% wear reduction.
        /// </summary>
        private static void RepairTick(Player p, float dt)
        {
            GemCare gearCare = Care(p, GearCare);
            HashSet<ItemDrop.ItemData> now = new HashSet<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in p.GetInventory().GetEquippedItems())
            {
                if (item == null || !item.m_shared.m_useDurability) continue;
                now.Add(item);
                GemCare own = OwnCare(item);
                float repair = Mathf.Min(own.Repair + gearCare.Repair, 15f);
                float wear = Mathf.Min(own.Wear + gearCare.Wear, 50f) / 100f;
                float maxDur = item.GetMaxDurability();
                float last;
                // Example: last value 100, now 90, wear 20% gives back 2, so the item ends at 92.
                // An item seen for the first time has no previous value and gets no refund.
                if (lastDurability.TryGetValue(item, out last) && item.m_durability < last && wear > 0f)
                    item.m_durability = Mathf.Min(maxDur, item.m_durability + (last - item.m_durability) * wear);
                // Repair is a percent of max durability per minute. With 5% on a max of 200 and dt
                // of 5 s, it adds 200 × 0.05 × 5 / 60 ≈ 0.83.
                if (repair > 0f && item.m_durability < maxDur)
                    item.m_durability = Mathf.Min(maxDur, item.m_durability + maxDur * repair / 100f * dt / 60f);
                // The value is stored after repair, so repaired points are not counted as wear on
                // the next pass.
                lastDurability[item] = item.m_durability;
            }
            // Items no longer equipped are collected first and removed afterwards, because a
            // Dictionary cannot be changed while its keys are being enumerated.
            List<ItemDrop.ItemData> gone = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData old in lastDurability.Keys) if (!now.Contains(old)) gone.Add(old);
            foreach (ItemDrop.ItemData old in gone) lastDurability.Remove(old);
        }

        // The item's own Sulfur repair and wear, from its gems: Simple, Advanced, Perfect.
        private static GemCare OwnCare(ItemDrop.ItemData item)
        {
            // Reads the item's socketed gems from Jewelcrafting and counts only prefab names
            // containing "_Yellow_". If the gems cannot be read, the result is zero repair and
            // zero wear.
            GemCare c = new GemCare();
            List<API.GemInfo> gems;
            try { gems = API.GetGems(item); }
            catch { return c; }
            if (gems == null) return c;
            bool tool = IsTool(item);
            foreach (API.GemInfo gem in gems)
            {
                if (gem == null || string.IsNullOrEmpty(gem.gemPrefab)) continue;
                if (gem.gemPrefab.IndexOf("_Yellow_", StringComparison.OrdinalIgnoreCase) < 0) continue;
                // Tier comes from the prefix: Perfect_ is 2, Advanced_ is 1, anything else is 0
                // (simple).
                int tier = gem.gemPrefab.StartsWith("Perfect_", StringComparison.OrdinalIgnoreCase) ? 2
                         : gem.gemPrefab.StartsWith("Advanced_", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                // Each yellow gem adds its tier's row from the tool or non-tool tables. Two
                // perfect yellow gems in a sword give 10% repair and 40% wear, before the caps in
                // RepairTick.
                c.Repair += tool ? RepairTool[tier] : RepairOther[tier];
                c.Wear += tool ? WearTool[tier] : WearOther[tier];
            }
            return c;
        }

        /// <summary>
        /// Indexed by tier 0 to 2 (simple, advanced, perfect). Non-tool items use the Other rows;
        /// tools and anything with the Pickaxes skill use the Tool rows.
        /// </summary>
        private static readonly float[] RepairOther = { 2f, 3f, 5f };
        private static readonly float[] WearOther = { 10f, 15f, 20f };
        private static readonly float[] RepairTool = { 3f, 5f, 8f };
        private static readonly float[] WearTool = { 15f, 20f, 25f };

        /// <summary>
        /// Writes the default only when no file exists. An existing file, even an empty one, is
        /// left untouched and is what Init loads.
        /// </summary>
        private static void EnsureFile()
        {
            if (File.Exists(FilePath)) return;
            // The YAML read by Jewelcrafting. Each effect lists its slots, its gem color and a
            // power per tier [simple, advanced, perfect], or repair and wear lists for the care
            // effects. Lines set to unset name Jewelcrafting effects this config switches off.
            File.WriteAllText(FilePath,
                "# Demigod Mod: Nordara's gem rework for Jewelcrafting (read by Demigod Mod Tweaks, module 10, at game start).\n" +
                "# This file is OURS. Jewelcrafting updates never touch it. Edit with the game closed, then restart.\n" +
                "# Delete this file to get the default back.\n" +
                "#\n" +
                "# Gem colors: red = Ruby, black = Onyx, blue = Sapphire, yellow = Sulfur, purple = Spinel,\n" +
                "#             green = Emerald, orange = Humite, white = Diamond, cyan = Topaz (group gems).\n" +
                "# power: [simple, advanced, perfect]. Slots: sword, knife, club, polearm, spear, axe, bow, crossbow,\n" +
                "#   elementalmagic, bloodmagic, tool (pickaxes, hammer, hoe...), shield, head, chest, legs, cloak, utility, trinket.\n" +
                "# Jewelry (rings, necklaces) counts as utility. Jewelcrafting can't tell one- from two-handed weapons:\n" +
                "#   weapon numbers here are the TWO-handed ones; one-handed weapons get 2/3 (F1 -> Demigod Mod Tweaks ->\n" +
                "#   10 - Gem Rework -> One-handed weapon share). Caps (most you can stack) are in that F1 section too.\n" +
                "# Plan: Google sheet 'JEWELCRAFTING' tab (2026-10-30).\n" +
                "\n" +
                "# ---------- Old Jewelcrafting socket effects: turned off (rework goal: no damage from gems) ----------\n" +
                "# Kept as Jewelcrafting has them for now: boss gems, Wisplight, Wishbone, Topaz/group gems, and\n" +
                "# magnetic (Onyx in spears = thrown spear comes back). Color synergies are untouched too (phase 3).\n" +
                "fire starter: unset\n" +
                "ice heart: unset\n" +
                "snake bite: unset\n" +
                "shadow hit: unset\n" +
                "vampire: unset\n" +
                "berserk: unset\n" +
                "opportunity: unset\n" +
                "perforation: unset\n" +
                "thunderclap: unset\n" +
                "magical bargain: unset\n" +
                "precious blood: unset\n" +
                "defender: unset\n" +
                "vitality: unset\n" +
                "regeneration: unset\n" +
                "ice skin: unset\n" +
                "mirror: unset\n" +
                "fade: unset\n" +
                "sprinter: unset\n" +
                "ninja: unset\n" +
                "nimble: unset\n" +
                "marathon: unset\n" +
                "mountain goat: unset\n" +
                "lifeguard: unset\n" +
                "momentum: unset\n" +
                "snow piercer: unset\n" +
                "power recovery: unset\n" +
                "comfortable: unset\n" +
                "hercules: unset\n" +
                "glowing spirit: unset\n" +
                "dungeon guide: unset\n" +
                "daring: unset\n" +
                "explorer: unset\n" +
                "student: unset\n" +
                "resilience: unset\n" +
                "gourmet: unset\n" +
                "merciful death: unset\n" +
                "eitr surge: unset\n" +
                "snow goggles: unset\n" +
                "endless arrows: unset\n" +
                "master archer: unset\n" +
                "quick draw: unset\n" +
                "endless bolts: unset\n" +
                "master arbalist: unset\n" +
                "quick load: unset\n" +
                "echo: unset\n" +
                "necromancer: unset\n" +
                "ricochet: unset\n" +
                "elemental chaos: unset\n" +
                "glider: unset\n" +
                "inconspicuous: unset\n" +
                "turtle shell: unset\n" +
                "wind walk: unset\n" +
                "air dried: unset\n" +
                "unfazed: unset\n" +
                "parry master: unset\n" +
                "avoidance: unset\n" +
                "tank: unset\n" +
                "pain tolerance: unset\n" +
                "fast reaction: unset\n" +
                "vampiric parry: unset\n" +
                "unbreakable: unset\n" +
                "energetic: unset\n" +
                "frenzy: unset\n" +
                "lucky lumberjack: unset\n" +
                "lucky miner: unset\n" +
                "raging: unset\n" +
                "protective trinket: unset\n" +
                "resentful adrenaline: unset\n" +
                "\n" +
                "# IMPORTANT (Jewelcrafting rule): inside one effect, each gem color may appear only ONCE. A second entry\n" +
                "# with the same color REPLACES the first (whatever its slots). That's why slots with different numbers\n" +
                "# use their own effect name (e.g. Scholar for armor, Charm Scholar for utility/trinket).\n" +
                "\n" +
                "# ---------- RUBY (red): skill XP ----------\n" +
                "weapon scholar:\n" +
                "  slot: [ sword, knife, club, polearm, spear, axe, bow, crossbow, elementalmagic, bloodmagic ]\n" +
                "  gem: red\n" +
                "  power: [ 6, 9, 12 ]\n" +
                "gatherer scholar:\n" +
                "  slot: tool\n" +
                "  gem: red\n" +
                "  power: [ 8, 12, 16 ]\n" +
                "guard scholar:\n" +
                "  slot: shield\n" +
                "  gem: red\n" +
                "  power: [ 6, 9, 12 ]\n" +
                "scholar:\n" +
                "  slot: [ head, chest, legs, cloak ]\n" +
                "  gem: red\n" +
                "  power: [ 2, 3, 4 ]\n" +
                "charm scholar:\n" +
                "  slot: [ utility, trinket ]\n" +
                "  gem: red\n" +
                "  power: [ 3, 4, 5 ]\n" +
                "\n" +
                "# ---------- ONYX (black): ammo save on bows/crossbows/jewelry, pickup range on tools (spears: Jewelcrafting's magnetic, kept),\n" +
                "#            bigger max stamina/eitr everywhere else (Nordara 2026-11-06; weapons: 2H number, 1H gets 2/3) ----------\n" +
                "ammo saver:\n" +
                "  slot: [ bow, crossbow ]\n" +
                "  gem: black\n" +
                "  power: [ 6, 10, 15 ]\n" +
                "weapon vigor:\n" +
                "  slot: [ sword, knife, club, polearm, axe ]\n" +
                "  gem: black\n" +
                "  power: [ 12, 18, 25 ]\n" +
                "staff focus:\n" +
                "  slot: [ elementalmagic, bloodmagic ]\n" +
                "  gem: black\n" +
                "  power: [ 12, 18, 25 ]\n" +
                "shield reserves:\n" +
                "  slot: shield\n" +
                "  gem: black\n" +
                "  power: [ 4, 6, 8 ]\n" +
                "armor reserves:\n" +
                "  slot: [ head, chest, legs, cloak ]\n" +
                "  gem: black\n" +
                "  power: [ 4, 6, 8 ]\n" +
                "charm ammo saver:\n" +
                "  slot: [ utility, trinket ]\n" +
                "  gem: black\n" +
                "  power: [ 4, 6, 10 ]\n" +
                "long reach:\n" +
                "  slot: tool\n" +
                "  gem: black\n" +
                "  power: [ 1, 1.5, 2 ]\n" +
                "\n" +
                "# ---------- SAPPHIRE (blue): parry charges (100 = one charge a minute) ----------\n" +
                "parry charge:\n" +
                "  slot: [ sword, knife, club, polearm, spear, axe, bow, crossbow, elementalmagic, bloodmagic, tool, head, chest, legs, cloak, utility, trinket ]\n" +
                "  gem: blue\n" +
                "  power: [ 67, 80, 100 ]\n" +
                "shield parry charge:\n" +
                "  slot: shield\n" +
                "  gem: blue\n" +
                "  power: [ 80, 100, 133 ]\n" +
                "\n" +
                "# ---------- SULFUR (yellow): repair + slower wear ----------\n" +
                "# Self Repair numbers are also built into the plugin (it reads each item's own gems); change both together.\n" +
                "self repair:\n" +
                "  slot: [ sword, knife, club, polearm, spear, axe, bow, crossbow, elementalmagic, bloodmagic, shield, head, chest, legs, cloak ]\n" +
                "  gem: yellow\n" +
                "  power:\n" +
                "    repair: [ 2, 3, 5 ]\n" +
                "    wear: [ 10, 15, 20 ]\n" +
                "tool self repair:\n" +
                "  slot: tool\n" +
                "  gem: yellow\n" +
                "  power:\n" +
                "    repair: [ 3, 5, 8 ]\n" +
                "    wear: [ 15, 20, 25 ]\n" +
                "gear care:\n" +
                "  slot: [ utility, trinket ]\n" +
                "  gem: yellow\n" +
                "  power:\n" +
                "    repair: [ 1, 1.5, 2 ]\n" +
                "    wear: [ 5, 8, 10 ]\n" +
                "\n" +
                "# ---------- SPINEL (purple): speed ----------\n" +
                "swift strikes:\n" +
                "  slot: [ sword, knife, club, polearm, spear, axe ]\n" +
                "  gem: purple\n" +
                "  power: [ 5, 7, 10 ]\n" +
                "swift casting:\n" +
                "  slot: [ elementalmagic, bloodmagic ]\n" +
                "  gem: purple\n" +
                "  power: [ 4, 6, 8 ]\n" +
                "swift draw:\n" +
                "  slot: bow\n" +
                "  gem: purple\n" +
                "  power: [ 4, 6, 8 ]\n" +
                "swift reload:\n" +
                "  slot: crossbow\n" +
                "  gem: purple\n" +
                "  power: [ 4, 6, 8 ]\n" +
                "busy hands:\n" +
                "  slot: tool\n" +
                "  gem: purple\n" +
                "  power: [ 15, 20, 25 ]\n" +
                "swiftness:\n" +
                "  slot: [ shield, head, chest, legs, cloak, utility, trinket ]\n" +
                "  gem: purple\n" +
                "  power: [ 2, 3, 4 ]\n" +
                "\n" +
                "# ---------- EMERALD (green): move speed ----------\n" +
                "fleet foot:\n" +
                "  slot: [ sword, knife, club, polearm, spear, axe, bow, crossbow, elementalmagic, bloodmagic, tool, shield, head, chest ]\n" +
                "  gem: green\n" +
                "  power: [ 1, 2, 3 ]\n" +
                "swift legs:\n" +
                "  slot: legs\n" +
                "  gem: green\n" +
                "  power: [ 3, 4, 6 ]\n" +
                "charm fleet foot:\n" +
                "  slot: [ cloak, utility, trinket ]\n" +
                "  gem: green\n" +
                "  power: [ 2, 3, 4 ]\n" +
                "\n" +
                "# ---------- HUMITE (orange): regen ----------\n" +
                "second breath:\n" +
                "  slot: [ sword, knife, club, polearm, spear, axe, bow, crossbow, tool ]\n" +
                "  gem: orange\n" +
                "  power: [ 3, 5, 7 ]\n" +
                "deep breath:\n" +
                "  slot: [ shield, legs ]\n" +
                "  gem: orange\n" +
                "  power: [ 4, 6, 8 ]\n" +
                "mind spring:\n" +
                "  slot: [ elementalmagic, bloodmagic, head ]\n" +
                "  gem: orange\n" +
                "  power: [ 4, 6, 8 ]\n" +
                "lifebloom:\n" +
                "  slot: chest\n" +
                "  gem: orange\n" +
                "  power: [ 4, 6, 8 ]\n" +
                "charm regen:\n" +
                "  slot: [ cloak, utility, trinket ]\n" +
                "  gem: orange\n" +
                "  power: [ 2, 3, 4 ]\n" +
                "\n" +
                "# ---------- DIAMOND (white): skill levels ----------\n" +
                "weapon mastery:\n" +
                "  slot: [ sword, knife, club, polearm, spear, axe, bow, crossbow, elementalmagic, bloodmagic ]\n" +
                "  gem: white\n" +
                "  power: [ 3, 5, 7 ]\n" +
                "gathering mastery:\n" +
                "  slot: tool\n" +
                "  gem: white\n" +
                "  power: [ 3, 5, 8 ]\n" +
                "guard mastery:\n" +
                "  slot: shield\n" +
                "  gem: white\n" +
                "  power: [ 3, 5, 7 ]\n" +
                "bulwark mastery:\n" +
                "  slot: chest\n" +
                "  gem: white\n" +
                "  power: [ 2, 3, 4 ]\n" +
                "arcane mastery:\n" +
                "  slot: head\n" +
                "  gem: white\n" +
                "  power: [ 2, 3, 4 ]\n" +
                "stride mastery:\n" +
                "  slot: legs\n" +
                "  gem: white\n" +
                "  power: [ 3, 5, 8 ]\n" +
                "swim mastery:\n" +
                "  slot: cloak\n" +
                "  gem: white\n" +
                "  power: [ 3, 5, 8 ]\n" +
                "wanderer mastery:\n" +
                "  slot: utility\n" +
                "  gem: white\n" +
                "  power: [ 2, 3, 4 ]\n" +
                "battle mastery:\n" +
                "  slot: trinket\n" +
                "  gem: white\n" +
                "  power: [ 1, 2, 3 ]\n");
            // This is logged only when the default file has just been written.
            Plugin.Log.LogInfo("Gem Rework: wrote the default gem config to " + FilePath);
        }
    }
}
