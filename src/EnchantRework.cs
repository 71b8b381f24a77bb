/*
 * Changes another mod's enchant catalog at runtime, reaching its types only by name through
 * reflection. Bind creates the settings, then Patch hooks up to four of the forge mod's methods
 * with Harmony postfixes. The catalog-load postfix runs Apply: it registers extra enchants, writes
 * the default rules file if none exists, parses that file line by line into the catalog's effect
 * definitions, and then caps socket counts. The other postfixes change forge results as they are
 * produced: how many enchants are offered, which hand-held trophies count toward groups, and
 * whether a trophy may go into a cape. Each hook checks Enabled itself, and Status returns the
 * summary that Apply leaves behind.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DemigodModTweaks
{
    // Module 9: Nordara's rework of Forge of Enchantment. Rule: NO ENCHANT DOES DAMAGE; everything
    // is a bonus. Raw-damage enchants are cut and caps are raised. The rules live in a text file
    // in the config folder that you can read; Nordara can change it.
    internal static class EnchantRework
    {
        /// <summary>
        /// Master switch read inside each hook and in Apply when they run, not at patch time, so
        /// the patches stay installed when it is off and just leave the forge results alone.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Upper limit for sockets per item kind, applied by ApplySockets when the catalog loads; 0
        /// turns the cap off.
        /// </summary>
        internal static ConfigEntry<int> MaxSockets;
        /// <summary>
        /// When true, AfterCanInsert refuses non-boss trophies for items whose slot is Cape.
        /// </summary>
        internal static ConfigEntry<bool> CapeBossOnly;
        /// <summary>
        /// Forced onto the result of the forge mod's Reels getter; 0 lets the forge value pass
        /// through.
        /// </summary>
        internal static ConfigEntry<int> Choices;
        /// <summary>
        /// Read both when patching and inside the hook: if it is false at startup, the hook is
        /// never installed.
        /// </summary>
        internal static ConfigEntry<bool> BothHands;
        const BindingFlags BF = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public;
    	/// <summary>
    	/// Reflection handles for the gear and piece fields. The first call to AfterCountedTrophies
    	/// fills them from the runtime types of the first objects it sees, and later calls reuse
    	/// them.
    	/// </summary>
    	static FieldInfo gPieces, pPlace, pTrophies, pOpen;
    	/// <summary>
    	/// Reflection handles for the forge mod's slot lookup, boss check and trophy-prefab
    	/// helpers, looked up together on the first cape check.
    	/// </summary>
    	static MethodInfo mSlot, mBoss, mPrefab;

        /// <summary>
        /// Written to FilePath when that file is missing. Its header describes the per-line grammar
        /// that Apply parses, and an existing file is never overwritten.
        /// </summary>
        internal const string DefaultFile =
@"# Demigod Mod: Nordara's enchant rework for Forge of Enchantment (read by Demigod Mod Tweaks, module 9).
# This file is OURS. Forge of Enchantment updates never touch it. Edit with the game closed.
# One enchant per line:  <enchant id>  <changes...>      Anything after # is a note.
#   off                 cut: can't roll any more, and copies already on items do nothing (cap 0)
#   on                  turn back on (put the max= back too)
#   max=<number>        new cap = the best perfect Mythic roll. Changes enchants already on items too.
#   slots=<A,B>         which items it can go on: Weapon, Shield, Helmet, Chest, Legs, Cape, Utility, Trinket, Tool
#   restrictions=none   drop the 'only on X weapon' rule (e.g. climbing was harpoon-only)
#   home=<Group>        which hunt group the enchant belongs to: Wildlife, Warriors, Mystics, Brutes, Blight
# Delete a line to give that enchant back its normal values. Delete the whole file to get this default back.
# Plan: Google sheet 'ENCHANT LIST' tab (2026-10-30).

# --- Cut: raw damage (rework goal: no damage from enchants) ---
dmg_all off
dmg_amp_slash off
dmg_amp_blunt off
dmg_amp_pierce off
dmg_amp_fire off
dmg_amp_frost off
dmg_amp_lightning off
dmg_amp_poison off
dmg_amp_spirit off
dmg_add_slash off
dmg_add_blunt off
dmg_add_pierce off
dmg_add_fire off
dmg_add_frost off
dmg_add_lightning off
dmg_add_poison off
dmg_add_spirit off

# --- Cut: Nordara's calls (gems cover these, or too many enchants) ---
attack_speed off          # Spinel gem instead
projectile_speed off
block_pct off
block_flat off
stagger off
armor_pct off
armor_flat off
health off
health_regen off
fall_damage off
stealth off
carry off
skill_level_active off    # Diamond gem instead
skill_level_passive off   # Diamond gem instead
repair_time off           # Sulfur gem instead
durability off            # Sulfur gem instead
level_xp off              # only works with Skills Reworked, which we don't have

# --- New caps ---
block_stamina max=25      # was 15
eitr_cost max=20          # was 15
blood_cost max=20         # was 15
eitr_regen max=20         # was 12
adrenaline max=25         # was 12
stamina_regen max=20      # was 12
scout max=50              # was 25
swim_speed max=30         # was 16
skill_xp max=25           # was 15
chop max=100              # was 20 (extra wood from trees comes later, phase 3)
mine max=100              # was 20 (extra ore comes later, phase 3)
gourmet max=100           # was 12
rested max=100            # was 20
wind_speed max=50         # was 14, Nordara: 'super buff this bad boy'

# --- Slot moves ---
# climbing stays on the harpoon: it's a grappling hook (throw the harpoon, it hooks, you climb the rope),
# so it can't work from legs. Example of the syntax if we ever move one:
#   some_enchant slots=Legs,Cape restrictions=none

# Not done here yet (need new code, later phases): max eitr / max stamina as %, Ward, Cleanse,
# Elemental resistance, Second Wind, Eitr Siphon, Bloodthirst, Mistform, boss ultimates, re-roll.
";

        /// <summary>
        /// Rules file in the BepInEx config folder; EnsureFile and Apply both use this same path.
        /// </summary>
        internal static string FilePath => Path.Combine(Paths.ConfigPath, "nordara.demigodmod.enchants.txt");

        // ---------------- setup: config options ----------------
        internal static void Bind(ConfigFile cfg)
        {
            // Range 0 to 3; at 0, ApplySockets returns without touching any slot definition.
            MaxSockets = cfg.Bind("9 - Enchant Rework", "Max enchant sockets per item", 1,
                new ConfigDescription("Nordara 2026-11-07: 1 enchant socket per item (Jewelcrafting already gives gem sockets). The forge mod's own numbers are 3 for weapons/shields/armor, 1 for the rest. 0 = leave the forge mod's numbers. Items that already have more open sockets keep them. Needs a restart.",
                    new AcceptableValueRange<int>(0, 3)));
            // Range 0 to 8; AfterReels overrides the forge value only when this is above 0.
            Choices = cfg.Bind("9 - Enchant Rework", "Enchants offered per trophy", 6,
                new ConfigDescription("Nordara 2026-11-07: when you set a trophy, the forge offers this many enchants from that trophy's group and you pick one. The forge mod stops at 3; we lift that. If the group has fewer for that item, you see all of them. 0 = leave it to the forge mod's own 'Base reels' setting.",
                    new AcceptableValueRange<int>(0, 8)));
            BothHands = cfg.Bind("9 - Enchant Rework", "Both hand items count for hunt groups", true,
                "Nordara 2026-11-07: everything equipped counts. The forge mod only counts ONE of the two items in your hands toward hunt group stages and boss cape synergies (the one with more sockets). With this on, the trophies in your weapon AND your shield/off-hand both count. Every creature still counts only once. Needs a restart.");
            CapeBossOnly = cfg.Bind("9 - Enchant Rework", "Capes take boss trophies only", true,
                "Nordara 2026-11-07: capes are for boss trophies. Normal (hunt group) trophies can't be set into a cape. Needs a restart.");
            Enabled = cfg.Bind("9 - Enchant Rework", "Enabled", true,
                "Applies Nordara's enchant rework (caps, cut enchants, slot moves) to Forge of Enchantment. The rules are in BepInEx\\config\\nordara.demigodmod.enchants.txt (one line per enchant, explained at the top of that file). Edit that file with the game closed. Off = the forge mod's own values. Needs a restart.");
        }

        // ---------------- setup: hook the forge mod's catalog build ----------------
        internal static void Patch(Harmony h)
        {
            // Types are found by full name at runtime, so a missing or renamed forge type gives
            // null and that patch is skipped instead of throwing.
            var loader = AccessTools.TypeByName("ForgeOfEnchantment.Integration.CatalogLoader");
            var load = loader == null ? null : AccessTools.Method(loader, "Load");
            // Without this postfix Apply never runs on its own, and unlike the patches below no
            // warning is logged when it is missing.
            if (load != null)
                h.Patch(load, postfix: new HarmonyMethod(typeof(EnchantRework), nameof(AfterLoad)));

            // reels per trophy (module 8 of the forge mod): Nordara wants a 1-of-6 choice per trophy
            var rules = AccessTools.TypeByName("ForgeOfEnchantment.Integration.GameForgeRules");
            // Reels is a property, so its getter method is the one patched.
            var reels = rules == null ? null : AccessTools.PropertyGetter(rules, "Reels");
            if (reels != null)
                h.Patch(reels, postfix: new HarmonyMethod(typeof(EnchantRework), nameof(AfterReels)));
            else
                Plugin.Log.LogWarning("Enchant Rework: GameForgeRules.Reels not found; the forge offers its own number of enchants.");

            // hunt groups count BOTH hand items (module 10 of the forge mod counts only one)
            var synRules = AccessTools.TypeByName("ForgeOfEnchantment.Core.SynergyRules");
            var counted = synRules == null ? null : AccessTools.Method(synRules, "CountedTrophies");
            // The hook is installed only if the option is on at startup, so switching it on later
            // needs a restart; switching it off is also caught inside the hook.
            if (counted != null && BothHands.Value)
                h.Patch(counted, postfix: new HarmonyMethod(typeof(EnchantRework), nameof(AfterCountedTrophies)));
            else if (counted == null)
                Plugin.Log.LogWarning("Enchant Rework: SynergyRules.CountedTrophies not found; only one hand item counts for hunt groups.");

            // capes are for boss trophies
            var socketRules = AccessTools.TypeByName("ForgeOfEnchantment.Core.SocketRules");
            var canInsert = socketRules == null ? null : AccessTools.Method(socketRules, "CanInsert");
            if (canInsert != null)
                h.Patch(canInsert, postfix: new HarmonyMethod(typeof(EnchantRework), nameof(AfterCanInsert)));
            else
                Plugin.Log.LogWarning("Enchant Rework: SocketRules.CanInsert not found; 'capes take boss trophies only' is OFF.");
        }

        /// <summary>
        /// Runs the whole rework each time the forge catalog finishes loading, so edits to the
        /// rules file take effect on the next load.
        /// </summary>
        static void AfterLoad() { if (Enabled.Value) Apply(); }

        // Nordara 2026-11-07: 6 enchants to pick from, one per trophy.
        static void AfterReels(ref int __result)
        {
            // Replaces the getter's result: with Choices at 6 the forge is told to offer 6
            // enchants, and with 0 its own value stands.
            if (Enabled.Value && Choices.Value > 0) __result = Choices.Value;
        }

        // Nordara 2026-11-07: both hand items count, not just the better-socketed one.
        // The trophies of the other hand item are added to the result list.
    	static void AfterCountedTrophies(object gear, object __result)
    	{
    		// The result is not a ref parameter, so it cannot be replaced; the list object is
    		// changed in place instead, which requires it to be an IList.
    		if (!Enabled.Value || !BothHands.Value || gear == null || !(__result is IList)) return;
    		try
    		{
    			// The gear's Pieces field handle is cached on first use.
    			if (gPieces == null) gPieces = AccessTools.Field(gear.GetType(), "Pieces");
    			var pieces = gPieces == null ? null : gPieces.GetValue(gear) as IEnumerable;
    			if (pieces == null) return;
    			object main = null, off = null;
    			foreach (var pc in pieces)
    			{
    				if (pc == null) continue;
    				// Field handles come from the first non-null piece's type and are then reused
    				// for every piece.
    				if (pPlace == null) { var pt = pc.GetType(); pPlace = AccessTools.Field(pt, "Place"); pTrophies = AccessTools.Field(pt, "Trophies"); pOpen = AccessTools.Field(pt, "OpenSockets"); }
    				int place = Convert.ToInt32(pPlace.GetValue(pc));
    				// A Place of 6 marks the main candidate and 7 the off one; if several pieces
    				// share a value, the last one seen wins.
    				if (place == 6) main = pc; else if (place == 7) off = pc;
    			}
    			// Nothing is added unless both places hold a piece.
    			if (main == null || off == null) return;
    			// Example: main with 3 open sockets and off with 1 gives mainBetter true, so the
    			// off piece's trophies are appended. On a tie, the off piece is also the one
    			// added.
    			bool mainBetter = Convert.ToInt32(pOpen.GetValue(main)) >= Convert.ToInt32(pOpen.GetValue(off));
    			var more = pTrophies.GetValue(mainBetter ? off : main) as IEnumerable;
    			if (more == null) return;
    			var list = (IList)__result;
    			// Entries are appended as they are, with no check for whether the list already
    			// holds them.
    			foreach (var nm in more) list.Add(nm);
    		}
    		catch (Exception e)
    		{
    			// Reflection or cast failures only log a warning, and the forge result is returned
    			// to its caller.
    			Plugin.Log.LogWarning("Enchant Rework (both hands): " + e.Message);
    		}
    	}

        // Nordara 2026-11-07: capes are for boss trophies. A non-boss trophy is "incompatible" for a cape.
        static void AfterCanInsert(ItemDrop.ItemData item, ItemDrop.ItemData trophy, ref string reasonKey, ref bool __result)
        {
            // Only narrows the forge decision: an insert that is already refused keeps its own
            // reason, and this rule can only turn an allowed insert into a refused one.
            if (!__result || !Enabled.Value || !CapeBossOnly.Value || item == null || trophy == null) return;
            try
            {
                if (mSlot == null)
                {
                    // The three helpers are looked up together, keyed on mSlot still being null.
                    mSlot = AccessTools.Method(AccessTools.TypeByName("ForgeOfEnchantment.Core.ItemTraits"), "Slot");
                    var sr = AccessTools.TypeByName("ForgeOfEnchantment.Core.SocketRules");
                    mBoss = AccessTools.Method(sr, "IsBossTrophy");
                    mPrefab = AccessTools.Method(sr, "TrophyPrefabName");
                }
                var slotObj = mSlot.Invoke(null, new object[] { item });
                // The slot value is compared by its printed name, so only items whose slot prints
                // as Cape are affected.
                if (slotObj == null || slotObj.ToString() != "Cape") return;
                var prefab = mPrefab.Invoke(null, new object[] { trophy }) as string;
                // A boss trophy passes. A trophy whose prefab name comes back null is treated as
                // non-boss and refused.
                if (prefab != null && (bool)mBoss.Invoke(null, new object[] { prefab })) return;
                __result = false;
                // reasonKey is a ref parameter, so the forge mod receives this text as the reason
                // for the refusal.
                reasonKey = "Capes take boss trophies only";
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Enchant Rework (cape rule): " + e.Message);
            }
        }

        // ---------------- sockets per item ----------------
        static string socketNote = "";

        /// <summary>
        /// Lowers the socket count of each item kind in the forge's slot table to MaxSockets; kinds
        /// already at or below the cap are left alone.
        /// </summary>
        static void ApplySockets(Type catT, object cat)
        {
            // Cleared first so that a disabled or failed cap leaves no socket text in Apply's
            // summary.
            socketNote = "";
            int cap = MaxSockets.Value;
            if (cap <= 0) return;
            var slots = AccessTools.Field(catT, "_slots").GetValue(cat) as IDictionary;
            var slotDefT = AccessTools.TypeByName("ForgeOfEnchantment.Core.Catalogs.SlotDefinition");
            // Sockets is written through its backing field, the same way Apply writes the effect
            // properties.
            var sockFld = slotDefT == null ? null : AccessTools.Field(slotDefT, "<Sockets>k__BackingField");
            if (slots == null || sockFld == null)
            {
                Plugin.Log.LogWarning("Enchant Rework: forge slot list not found; sockets left as they were.");
                return;
            }
            int changed = 0;
            foreach (var def in slots.Values)
            {
                if (def == null) continue;
                // Example with cap 1: a definition with 3 sockets becomes 1 and is counted as
                // changed; one with 1 stays as it is and is not counted.
                if ((int)sockFld.GetValue(def) > cap) { sockFld.SetValue(def, cap); changed++; }
            }
            // Example: cap 1 gives ", 1 socket per item" and cap 2 gives ", 2 sockets per item".
            socketNote = ", " + cap + " socket" + (cap == 1 ? "" : "s") + " per item";
            Plugin.Log.LogInfo("Enchant Rework: " + changed + " item kinds now have at most " + cap + " enchant socket(s).");
        }

        // ---------------- the changes themselves ----------------
        static string state = "not run yet";
        /// <summary>
        /// Returns the summary of the last Apply run, "not run yet" until the first one.
        /// </summary>
        internal static string Status() => state;

        /// <summary>
        /// Edits the loaded forge catalog in place. Each early return sets state to say why nothing
        /// was changed, and the outer catch turns any unexpected exception into an error log and an
        /// "off" state.
        /// </summary>
        internal static void Apply()
        {
            try
            {
                var catT = AccessTools.TypeByName("ForgeOfEnchantment.Core.Catalogs.ForgeCatalog");
                var effT = AccessTools.TypeByName("ForgeOfEnchantment.Core.Catalogs.EffectDefinition");
                var slotT = AccessTools.TypeByName("ForgeOfEnchantment.Core.Catalogs.ItemSlot");
                // All three types must exist before any change is made.
                if (catT == null || effT == null || slotT == null)
                {
                    state = "off (Forge of Enchantment not found)";
                    return;
                }
                // Current is a static property, so it is read with a null target; it is still null
                // if the catalog has not been built yet.
                var cat = AccessTools.Property(catT, "Current").GetValue(null, null);
                if (cat == null)
                {
                    state = "waiting (forge catalog not loaded yet)";
                    return;
                }
                var effs = AccessTools.Field(catT, "_effects").GetValue(cat) as IList;
                if (effs == null)
                {
                    state = "off (forge catalog changed, see log)";
                    Plugin.Log.LogWarning("Enchant Rework: forge catalog has no effect list; nothing changed.");
                    return;
                }
                // These effect properties are written through their backing fields. Home is the
                // only optional one; without it, home= tokens are counted as problems.
                var fMax = AccessTools.Field(effT, "<Max>k__BackingField");
                var fEnabled = AccessTools.Field(effT, "<Enabled>k__BackingField");
                var fSlots = AccessTools.Field(effT, "<Slots>k__BackingField");
                var fRestr = AccessTools.Field(effT, "<Restrictions>k__BackingField");
                var fHome = AccessTools.Field(effT, "<Home>k__BackingField");
                var pId = AccessTools.Property(effT, "Id");
                if (fMax == null || fEnabled == null || fSlots == null || fRestr == null || pId == null)
                {
                    state = "off (forge mod changed, see log)";
                    Plugin.Log.LogWarning("Enchant Rework: Forge of Enchantment's enchant format changed; nothing changed. Tell Claude.");
                    return;
                }
                // Module 9 part 2: Nordara's new enchants, added BEFORE the text file is read below,
                // so you can turn them off or change a number in the file
                NewEnchants.Register(catT, cat, effT, effs);
                var byId = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                // Ids are matched ignoring case. If two effects share an id, the later one in the
                // list wins.
                foreach (var e in effs) byId[(string)pId.GetValue(e, null)] = e;

                // Creates the default file only when none exists, so an edited file is kept.
                EnsureFile();
                int changed = 0, cut = 0, badLines = 0, lineNo = 0;
                foreach (var raw in File.ReadAllLines(FilePath))
                {
                    lineNo++;
                    var line = raw;
                    // Everything from the first # onward is dropped, so a note can follow a rule
                    // on the same line.
                    int hash = line.IndexOf('#');
                    if (hash >= 0) line = line.Substring(0, hash);
                    // Example: "block_stamina max=25      # was 15" leaves the two parts
                    // "block_stamina" and "max=25".
                    var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // Blank lines, note-only lines and lines with only an id and no changes are
                    // all skipped without a warning.
                    if (parts.Length < 2) continue;   // blank or note only
                    object ef;
                    // An unknown id skips the whole line and counts once as a problem.
                    if (!byId.TryGetValue(parts[0], out ef))
                    {
                        badLines++;
                        Plugin.Log.LogWarning("Enchant Rework: line " + lineNo + ": no enchant called '" + parts[0] + "' (skipped).");
                        continue;
                    }
                    // Tokens are applied in order, so a later token on the same line can undo an
                    // earlier one, and a bad token does not stop the tokens after it.
                    for (int i = 1; i < parts.Length; i++)
                    {
                        // Keywords are compared in lower case; slot and group names below are read
                        // from the original token and parsed ignoring case.
                        var p = parts[i].ToLowerInvariant();
                        try
                        {
                            // Disables the effect and, when it has a cap, sets that cap to 0. Each
                            // off token adds one to the cut count.
                            if (p == "off")      { fEnabled.SetValue(ef, false); if (fMax.GetValue(ef) != null) fMax.SetValue(ef, 0f); cut++; }
                            else if (p == "on")  { fEnabled.SetValue(ef, true); }
                            else if (p.StartsWith("max="))
                            {
                                // Parsed with the invariant culture, so "max=12.5" gives 12.5
                                // whatever the system locale. A malformed number throws and is
                                // counted by the catch below.
                                float v = float.Parse(p.Substring(4), NumberStyles.Float, CultureInfo.InvariantCulture);
                                fMax.SetValue(ef, v); changed++;
                            }
                            else if (p.StartsWith("slots="))
                            {
                                // A new list of the forge's slot enum replaces the old one.
                                // "slots=Legs,Cape" gives Legs then Cape, and an unknown slot name
                                // throws.
                                var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(slotT));
                                foreach (var s in parts[i].Substring(6).Split(','))
                                    list.Add(Enum.Parse(slotT, s.Trim(), true));
                                fSlots.SetValue(ef, list); changed++;
                            }
                            else if (p.StartsWith("home=") && fHome != null)
                            {
                                // Home may be a nullable enum, so the underlying enum type is used
                                // for parsing.
                                var enumT = Nullable.GetUnderlyingType(fHome.FieldType) ?? fHome.FieldType;
                                fHome.SetValue(ef, Enum.Parse(enumT, parts[i].Substring(5).Trim(), true)); changed++;
                            }
                            else if (p == "restrictions=none")
                            {
                                // An empty dictionary from slot to string list replaces the
                                // effect's restrictions, dropping every per-slot item rule.
                                var dictT = typeof(Dictionary<,>).MakeGenericType(slotT, typeof(IReadOnlyList<string>));
                                fRestr.SetValue(ef, Activator.CreateInstance(dictT)); changed++;
                            }
                            else { badLines++; Plugin.Log.LogWarning("Enchant Rework: line " + lineNo + ": don't understand '" + parts[i] + "' (skipped)."); }
                        }
                        catch (Exception e) { badLines++; Plugin.Log.LogWarning("Enchant Rework: line " + lineNo + " '" + parts[i] + "': " + e.Message); }
                    }
                }

                // Run after the rules file and inside its own try, so a socket failure still lets
                // the summary be written.
                try { ApplySockets(catT, cat); }
                catch (Exception e) { Plugin.Log.LogWarning("Enchant Rework (sockets): " + e.Message); }

                // Example: 34 off tokens and 14 max tokens, with cap 1, Choices 6 and both options
                // on, give "34 cut, 14 changed, 1 socket per item, pick 1 of up to 6, capes
                // boss-only, both hands count".
                state = cut + " cut, " + changed + " changed" + socketNote
                      + (Choices.Value > 0 ? ", pick 1 of up to " + Choices.Value : "")
                      + (CapeBossOnly.Value ? ", capes boss-only" : "")
                      + (BothHands.Value ? ", both hands count" : "")
                      + (badLines > 0 ? ", " + badLines + " problem(s) (see log)" : "");
                Plugin.Log.LogInfo("Enchant Rework applied: " + state + ".");
            }
            catch (Exception e)
            {
                // Changes made before the exception stay in the catalog.
                state = "off (error, see log)";
                Plugin.Log.LogError("Enchant Rework failed, forge mod left as it was: " + e);
            }
        }

        /// <summary>
        /// Deleting the rules file brings the defaults back on the next Apply, because this writes
        /// DefaultFile whenever no file exists.
        /// </summary>
        static void EnsureFile()
        {
            if (File.Exists(FilePath)) return;
            File.WriteAllText(FilePath, DefaultFile);
            Plugin.Log.LogInfo("Enchant Rework: wrote the default rules to " + FilePath);
        }
    }
}
