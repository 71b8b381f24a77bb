/*
 * Adds extra enchants to the Forge of Enchantment catalog, then turns that mod's per-effect totals
 * into gameplay through Harmony hooks on vanilla combat, movement, skill and attack-cost methods.
 * Register has to run first: it clones an existing catalog entry for each new enchant and fills
 * `index`, and Total returns 0 for any id missing from `index`, so every hook does nothing until
 * registration succeeds. Patch installs the hooks, and AfterEvaluate adds cape trophy stats
 * straight into the evaluated totals array. Proc windows and cooldowns are static fields shared by
 * the damage prefixes, the attack postfix and the speed postfix. Tick scales its work by
 * Time.deltaTime, so the cleanse it applies builds up in proportion to frame time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DemigodModTweaks
{
    // More Forge of Enchantment enchants. They live in FoE's own catalog, and
    // their effects are read from FoE's totals by vanilla hooks patched with Harmony.
    internal static class NewEnchants
    {
        /// <summary>
        /// Register and most hooks check this first and return at once when it is off.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> ResistCap;
        internal static ConfigEntry<string> BossCapes;
        /// <summary>
        /// Must run before Register or any hook, since they read these entries' Value.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("26 - New Enchants", "Enabled", true,
                "Adds Nordara's new enchants (conversion, tool edge, blood/spell-bound, cleanse, second wind, " +
                "eitr siphon, elemental resistance) to Forge of Enchantment. Needs a restart.");
            // AfterEvaluate re-parses this string on every evaluation. A value counts as percent
            // unless the target effect's Unit is Flat.
            BossCapes = cfg.Bind("26 - New Enchants", "Boss cape stats",
                "TrophyEikthyr=move_speed:10,TrophyTheElder=stamina_regen:20,TrophyBonemass=elem_resist:15,"
                + "TrophyDragonQueen=wind_speed:50,TrophyGoblinKing=eitr:30,TrophySeekerQueen=cleanse:40,"
                + "TrophyFader=adrenaline:25",
                "Nordara 2026-11-08: a boss trophy in your CAPE always gives this stat (on top of the forge's own " +
                "boss synergy when its recipe is met). Trophy=enchant:value, comma separated. Percent enchants in " +
                "percent (10 = +10%); 'eitr' is flat max eitr. Works right away (re-equip the cape).");
            // BeforeDamageTaken takes the smaller of this cap and the summed total. The range
            // attribute keeps the cap between 0 and 90.
            ResistCap = cfg.Bind("26 - New Enchants", "Elemental resistance cap (%)", 40f,
                new ConfigDescription("All your gear's Elemental resistance together can't go past this.",
                    new AcceptableValueRange<float>(0f, 90f)));
        }

        /// <summary>
        /// Joins the registration state and the last cape note, e.g. "on (18 new enchants), cape:
        /// ...".
        /// </summary>
        internal static string Status() { return state + bossNote; }
        /// <summary>
        /// Holds the values written into the backing fields of a cloned catalog entry. Slot, Home
        /// and Category are enum member names that get parsed at registration. Max 0 keeps the
        /// template's own max.
        /// </summary>
        struct Def
        {
            public string Id, Name, Desc, Template, Home, Category;
            public string[] Slots;
            public float Max; public int MinRarity;
            public Def(string id, string name, string desc, string tmpl, string home, string cat, float max, int minR, params string[] slots)
            { Id = id; Name = name; Desc = desc; Template = tmpl; Home = home; Category = cat; Max = max; MinRarity = minR; Slots = slots; }
        }

        /// <summary>
        /// Template is the id of an existing catalog entry to clone, so that entry's other fields
        /// carry over unchanged.
        /// </summary>
        static readonly Def[] Defs =
        {
            new Def("conv_fire", "Fire conversion", "Part of your weapon's damage becomes fire damage (burns over time).", "luck", "Mystics", "Offense", 100f, 1, "Weapon"),
            new Def("conv_frost", "Frost conversion", "Part of your weapon's damage becomes frost damage (slows).", "luck", "Mystics", "Offense", 100f, 1, "Weapon"),
            new Def("conv_lightning", "Lightning conversion", "Part of your weapon's damage becomes lightning damage.", "luck", "Mystics", "Offense", 100f, 1, "Weapon"),
            new Def("conv_poison", "Poison conversion", "Part of your weapon's damage becomes poison damage (over time).", "luck", "Blight", "Offense", 100f, 1, "Weapon"),
            new Def("conv_spirit", "Spirit conversion", "Part of your weapon's damage becomes spirit damage (great against the undead).", "luck", "Blight", "Offense", 100f, 1, "Weapon"),
            new Def("conv_slash", "Slash conversion", "Part of your weapon's damage becomes slash damage.", "luck", "Warriors", "Offense", 100f, 1, "Weapon"),
            new Def("conv_pierce", "Pierce conversion", "Part of your weapon's damage becomes pierce damage.", "luck", "Warriors", "Offense", 100f, 1, "Weapon"),
            new Def("conv_blunt", "Blunt conversion", "Part of your weapon's damage becomes blunt damage (great against skeletons).", "luck", "Warriors", "Offense", 100f, 1, "Weapon"),
            new Def("tool_edge", "Tool edge", "This weapon mines and chops like the best pickaxe and axe you can craft. Arrows and spells too.", "climbing", "Brutes", "Gathering", 0f, 2, "Weapon"),
            new Def("blood_bound", "Blood-bound", "This weapon uses your Blood Magic skill, and its attacks cost health instead of stamina.", "climbing", "Blight", "Magic", 0f, 2, "Weapon"),
            new Def("spell_bound", "Spell-bound", "This weapon uses your Elemental Magic skill, and its attacks cost eitr instead of stamina.", "climbing", "Mystics", "Magic", 0f, 2, "Weapon"),
            new Def("cleanse", "Cleanse", "Burning, poison, frost and shock wear off faster.", "luck", "Blight", "Defense", 40f, 1, "Helmet", "Chest", "Legs", "Shield", "Trinket"),
            new Def("second_wind", "Second Wind", "Chance on a kill to get 15% of your max stamina back.", "luck", "Warriors", "Stamina", 30f, 1, "Weapon"),
            new Def("eitr_siphon", "Eitr Siphon", "Chance on a kill to get 15% of your max eitr back.", "luck", "Mystics", "Magic", 30f, 1, "Weapon"),
            new Def("bloodthirst", "Bloodthirst", "Chance on hit: for 5 seconds your hits heal you for 20% of the damage (15 s cooldown).", "luck", "Blight", "Offense", 6f, 1, "Weapon"),
            new Def("ward", "Ward", "Chance when hit: a bubble shield that soaks up 20% of your max health for 8 seconds (30 s cooldown).", "luck", "Mystics", "Defense", 15f, 1, "Shield", "Helmet", "Chest"),
            new Def("mistform", "Mistform", "Chance when hit: 5 seconds of mist, 25% faster, and your first attack out of the mist hits 3x as hard (45 s cooldown).", "luck", "Mystics", "Movement", 15f, 1, "Legs"),
            new Def("elem_resist", "Elemental resistance", "Take less fire, frost, lightning and poison damage (all your gear together has a cap).", "luck", "Brutes", "Defense", 10f, 1, "Shield", "Helmet", "Chest", "Legs"),
        };

        /// <summary>
        /// AfterModifyAttack scans these in this order, and only the conversion with the largest
        /// total is applied.
        /// </summary>
        static readonly string[] ConvIds = { "conv_fire", "conv_frost", "conv_lightning", "conv_poison", "conv_spirit", "conv_slash", "conv_pierce", "conv_blunt" };
        /// <summary>
        /// Maps each new enchant id to its position in the catalog's totals array. Register clears
        /// and refills it, and any id it lacks reads as 0.
        /// </summary>
        static readonly Dictionary<string, int> index = new Dictionary<string, int>();
        static string state = "waiting for the forge";
        static string bossNote = "";
        /// <summary>
        /// Starts far in the past so the first ToolEdge call scans at once, since Time.time -
        /// (-999) is above 30.
        /// </summary>
        static float toolsAt = -999f;
        /// <summary>
        /// Gives direct access to a status effect's elapsed time, which Tick pushes forward.
        /// </summary>
        static readonly AccessTools.FieldRef<StatusEffect, float> seTime = AccessTools.FieldRefAccess<StatusEffect, float>("m_time");

        /// <summary>
        /// Builds a case-insensitive lookup of existing ids, so a repeat call reuses entries
        /// already added instead of adding them twice. Otherwise it clones the template with
        /// MemberwiseClone and overwrites its auto-property backing fields. Any exception sets the
        /// state to off and logs it.
        /// </summary>
        internal static void Register(Type catT, object cat, Type defT, IList effects)
        {
            if (!Enabled.Value) return;
            try
            {
                var idProp = AccessTools.Property(defT, "Id");
                var has = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                // If two entries share an id, the later one wins.
                foreach (var e in effects) has[(string)idProp.GetValue(e, null)] = e;
                var add = AccessTools.Method(catT, "AddEffect");
                var memberwise = AccessTools.Method(typeof(object), "MemberwiseClone");
                var slotT = AccessTools.TypeByName("ForgeOfEnchantment.Core.Catalogs.ItemSlot");
                var homeT = AccessTools.TypeByName("ForgeOfEnchantment.Core.Catalogs.HuntGroup");
                var catEnumT = AccessTools.TypeByName("ForgeOfEnchantment.Core.Catalogs.EffectCategory");
                // backing fields, found by property name
                Func<string, FieldInfo> B = n => AccessTools.Field(defT, "<" + n + ">k__BackingField");
                int added = 0; index.Clear();
                foreach (var d in Defs)
                {
                    object made;
                    if (!has.TryGetValue(d.Id, out made))
                    {
                        object template;
                        // A skipped enchant gets no index entry, so its Total stays 0 and its
                        // hooks never fire.
                        if (!has.TryGetValue(d.Template, out template)) { Plugin.Log.LogWarning("New Enchants: forge enchant '" + d.Template + "' missing; skipped " + d.Id); continue; }
                        // Slots and Restrictions are replaced below with new instances, so the
                        // clone gets its own collections for them.
                        made = memberwise.Invoke(template, null);                            // copy all fields
                        B("Id").SetValue(made, d.Id);
                        // Uses the current effect count as the new entry's index. The value is
                        // read back into `index` below.
                        B("Index").SetValue(made, effects.Count);
                        B("Name").SetValue(made, d.Name);
                        // AddText keys its strings on this id, as "foe_effect_" + id and
                        // "foe_effect_desc_" + id.
                        B("NameKey").SetValue(made, d.Id);
                        // Creates the field's own collection type and fills it by parsing each
                        // slot name, e.g. "Shield" becomes ItemSlot.Shield.
                        var slots = Activator.CreateInstance(B("Slots").FieldType);
                        var slotAdd = slots.GetType().GetMethod("Add");
                        foreach (var nm in d.Slots) slotAdd.Invoke(slots, new object[] { Enum.Parse(slotT, nm) });
                        B("Slots").SetValue(made, slots);
                        B("Restrictions").SetValue(made, Activator.CreateInstance(B("Restrictions").FieldType));
                        // Only overwrites the template's Max when the Def gives one. Convert
                        // matches the field's type, which may be an int or a nullable.
                        if (d.Max > 0f) B("Max").SetValue(made, Convert(B("Max").FieldType, d.Max));
                        B("MinRarity").SetValue(made, Convert(B("MinRarity").FieldType, d.MinRarity));
                        B("Home").SetValue(made, Enum.Parse(homeT, d.Home));
                        B("ExclusiveGroup").SetValue(made, null);
                        B("Enabled").SetValue(made, true);
                        // Category is written only when the field exists and has the expected enum
                        // type. Otherwise the template's category is kept.
                        if (catEnumT != null && B("Category") != null && B("Category").FieldType == catEnumT)
                            B("Category").SetValue(made, Enum.Parse(catEnumT, d.Category));
                        // Lowers is optional and is set only when the field exists.
                        if (B("Lowers") != null) B("Lowers").SetValue(made, false);
                        add.Invoke(cat, new[] { made });
                        added++;
                    }
                    // Runs for new and pre-existing entries alike, so `index` is complete even on
                    // a repeat call.
                    index[d.Id] = (int)B("Index").GetValue(made);
                }
                AddText();
                // e.g. "on (18 new enchants, already there)" when every entry was found in the
                // catalog.
                state = "on (" + index.Count + " new enchants" + (added > 0 ? "" : ", already there") + ")";
                if (added > 0) Plugin.Log.LogInfo("New Enchants: added " + added + " enchants to Forge of Enchantment.");
            }
            catch (Exception ex) { state = "off (error, see log)"; Plugin.Log.LogError("New Enchants: " + ex); }
        }

        /// <summary>
        /// Unwraps a Nullable to its base type before converting, e.g. float? becomes float, and an
        /// int field turns 2f into 2.
        /// </summary>
        static object Convert(Type t, float v)
        {
            var u = Nullable.GetUnderlyingType(t) ?? t;
            return System.Convert.ChangeType(v, u);
        }

        // names & descriptions ride on the enchant's localization keys - add them to the game's table
        static void AddText()
        {
            // With no localization instance or translation table, names are left unset and nothing
            // is thrown.
            if (Localization.instance == null) return;
            var t = Traverse.Create(Localization.instance).Field("m_translations").GetValue() as Dictionary<string, string>;
            if (t == null) return;
            // Writes two keys per enchant. Existing keys are overwritten.
            foreach (var d in Defs) { t["foe_effect_" + d.Id] = d.Name; t["foe_effect_desc_" + d.Id] = d.Desc; }
            // Evicts the localization cache so lookups made before these keys were added read the
            // table again.
            var cache = Traverse.Create(Localization.instance).Field("m_cache").GetValue();
            var evict = cache == null ? null : AccessTools.Method(cache.GetType(), "EvictAll");
            if (evict != null) evict.Invoke(cache, null);
        }

        // ------------------------------------------------------------------ apply
        // EffectService's totals for the active gear - percent effects come as fractions
        static float Total(string id)
        {
            // Reads the static State of the socket effect service and indexes its Totals array.
            // Any exception, null state or out-of-range index yields 0.
            int idx;
            if (!index.TryGetValue(id, out idx)) return 0f;
            try
            {
                // Looks up the reflection handles once and reuses them on later calls.
                if (fState == null)
                {
                    fState = AccessTools.Field(AccessTools.TypeByName("ForgeOfEnchantment.Effects.SocketEffectService"), "State");
                    mTotals = AccessTools.PropertyGetter(AccessTools.TypeByName("ForgeOfEnchantment.Core.EffectState"), "Totals");
                }
                var st = fState.GetValue(null);
                var arr = st == null ? null : mTotals.Invoke(st, null) as float[];
                var v = (arr != null && idx < arr.Length) ? arr[idx] : 0f;
                // The three flag enchants come back raw, since only their sign is tested. The
                // others are scaled to percent, e.g. 0.15 becomes 15.
                return (id == "tool_edge" || id == "blood_bound" || id == "spell_bound") ? v : v * 100f;
            }
            catch { return 0f; }
        }

        static FieldInfo fState;
        static MethodInfo mTotals;
        /// <summary>
        /// The evaluator hook is optional and is skipped with a warning. The vanilla hooks are
        /// patched unconditionally.
        /// </summary>
        internal static void Patch(Harmony h)
        {
            // boss cape stats, applied after FoE has evaluated the gear
            var evalT = AccessTools.TypeByName("ForgeOfEnchantment.Core.EffectEvaluator");
            // Both the type and the method may be absent, and either case leaves evalM null.
            var evalM = evalT == null ? null : AccessTools.Method(evalT, "Evaluate");
            if (evalM != null) h.Patch(evalM, postfix: new HarmonyMethod(typeof(NewEnchants), nameof(AfterEvaluate)));
            else Plugin.Log.LogWarning("New Enchants: EffectEvaluator.Evaluate not found; boss cape stats are OFF.");
            // conversion, tool edge, mist strike (low priority, so it runs after other postfixes)
            h.Patch(AccessTools.Method(typeof(SEMan), "ModifyAttack"),
                postfix: new HarmonyMethod(typeof(NewEnchants), nameof(AfterModifyAttack)) { priority = Priority.Low });
            // mistform's movement speed
            h.Patch(AccessTools.Method(typeof(Player), "GetJogSpeedFactor"), postfix: new HarmonyMethod(typeof(NewEnchants), nameof(FasterInMist)));
            // Jog and run share one postfix, so mistform speeds up both.
            h.Patch(AccessTools.Method(typeof(Player), "GetRunSpeedFactor"), postfix: new HarmonyMethod(typeof(NewEnchants), nameof(FasterInMist)));
            // damage taken (ward, mistform, resistance) and damage dealt (bloodthirst, second wind, eitr siphon)
            h.Patch(AccessTools.Method(typeof(Character), "RPC_Damage"), prefix: new HarmonyMethod(typeof(NewEnchants), nameof(BeforeDamageTaken)));
            // Patches Character.Damage for hits the local player deals, unlike the RPC_Damage
            // prefix above, which covers hits taken.
            h.Patch(AccessTools.Method(typeof(Character), "Damage"), prefix: new HarmonyMethod(typeof(NewEnchants), nameof(BeforeDamageDealt)));
            // blood/spell-bound weapons level the bound skill instead of the weapon's own
            h.Patch(AccessTools.Method(typeof(Player), "GetSkillFactor"), prefix: new HarmonyMethod(typeof(NewEnchants), nameof(SwapSkill)));
            // The same prefix rewrites the skill argument for rolls, skill factors and skill gains
            // alike.
            h.Patch(AccessTools.Method(typeof(Player), "GetRandomSkillFactor"), prefix: new HarmonyMethod(typeof(NewEnchants), nameof(SwapSkill)));
            h.Patch(AccessTools.Method(typeof(Player), "RaiseSkill"), prefix: new HarmonyMethod(typeof(NewEnchants), nameof(SwapSkill)));
            // the bound resource replaces the attack's stamina cost
            h.Patch(AccessTools.Method(typeof(Attack), "GetAttackStamina"), postfix: new HarmonyMethod(typeof(NewEnchants), nameof(AfterStamina)));
            h.Patch(AccessTools.Method(typeof(Attack), "GetAttackHealth"), postfix: new HarmonyMethod(typeof(NewEnchants), nameof(AfterHealth)));
            // The empty type array selects the parameterless overload.
            h.Patch(AccessTools.Method(typeof(Attack), "GetAttackEitr", new Type[0]), postfix: new HarmonyMethod(typeof(NewEnchants), nameof(AfterEitr)));
        }

        // adds the stat of each boss trophy in the cape to the evaluated totals
        static void AfterEvaluate(object catalog, object state)
        {
            // Parses the config into trophy → (effect id, value) pairs, finds cape pieces in the
            // evaluated gear, and adds each matching trophy's value to that effect's slot in the
            // totals array. Warnings are logged but never thrown.
            if (!Enabled.Value || catalog == null || state == null) return;
            try
            {
                var gear = AccessTools.Field(state.GetType(), "Gear").GetValue(state);
                var pieces = gear == null ? null : AccessTools.Field(gear.GetType(), "Pieces").GetValue(gear) as IEnumerable;
                var totals = AccessTools.PropertyGetter(state.GetType(), "Totals").Invoke(state, null) as float[];
                if (pieces == null || totals == null) return;
                var map = new Dictionary<string, KeyValuePair<string, float>>(StringComparer.OrdinalIgnoreCase);
                // Trophy=enchant:value pairs
                foreach (var pair in (BossCapes.Value ?? "").Split(','))
                {
                    // Skips entries without exactly one '='. "TrophyFader=adrenaline:25" becomes
                    // key TrophyFader with value (adrenaline, 25). A repeated trophy overwrites
                    // the earlier one.
                    var kv = pair.Split('=');
                    if (kv.Length != 2) continue;
                    var body = kv[1].Split(':');
                    float n;
                    if (body.Length == 2 && float.TryParse(body[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out n))
                        map[kv[0].Trim()] = new KeyValuePair<string, float>(body[0].Trim(), n);
                }
                // With no valid pairs there is nothing to add, and bossNote keeps its last value.
                if (map.Count == 0) return;
                var find = AccessTools.Method(catalog.GetType(), "FindEffect");
                var note = new List<string>();
                foreach (var piece in pieces)
                {
                    // Only pieces whose Place reads "Cape" are checked.
                    if (piece == null || AccessTools.Field(piece.GetType(), "Place").GetValue(piece).ToString() != "Cape") continue;
                    var trophies = AccessTools.Field(piece.GetType(), "Trophies").GetValue(piece) as IEnumerable;
                    if (trophies == null) continue;
                    foreach (var t in trophies)
                    {
                        KeyValuePair<string, float> hit;
                        // Trophies are matched by their ToString, ignoring case.
                        if (t == null || !map.TryGetValue(t.ToString(), out hit)) continue;
                        // Ids the catalog can't find are skipped quietly.
                        var eff = find.Invoke(catalog, new object[] { hit.Key });
                        if (eff == null) continue;
                        var idx = (int)AccessTools.Property(eff.GetType(), "Index").GetValue(eff, null);
                        // Flat values are added as they are, e.g. eitr 30 adds 30. Percent values
                        // become fractions, e.g. 10 adds 0.10, which Total later reports as 10.
                        var flat = AccessTools.Property(eff.GetType(), "Unit").GetValue(eff, null).ToString() == "Flat";
                        if (idx < 0 || idx >= totals.Length) continue;
                        totals[idx] += flat ? hit.Value : hit.Value / 100f;
                        note.Add(t + " -> " + hit.Key + " " + hit.Value);
                    }
                }
                // Rebuilt on each evaluation that has valid pairs, and cleared when no cape trophy
                // matched.
                bossNote = note.Count > 0 ? ", cape: " + string.Join(", ", note.ToArray()) : "";
            }
            catch (Exception ex) { Plugin.Log.LogWarning("New Enchants (boss cape): " + ex.Message); }
        }
        /// <summary>
        /// Applies only to the local player's attacks. It runs conversion, then tool edge, then a
        /// pending mist strike.
        /// </summary>
        static void AfterModifyAttack(SEMan __instance, ref HitData hitData)
        {
            if (!Enabled.Value || hitData == null) return;
            try
            {
                var ch = Traverse.Create(__instance).Field("m_character").GetValue<Character>();
                if (ch == null || ch != Player.m_localPlayer) return;
                // conversion: largest ratio among the active conversions
                string who = null; float ratio = 0f;
                // Strict > means a zero total is never chosen, and a tie goes to the earlier id in
                // ConvIds.
                foreach (var id in ConvIds) { float r = Total(id); if (r > ratio) { ratio = r; who = id; } }
                // Turns percent into a fraction and clamps it, e.g. 30 becomes 0.3 and 150 becomes
                // 1.
                if (who != null) Convert(ref hitData.m_damage, who, Mathf.Clamp01(ratio / 100f));
                if (Total("tool_edge") > 0f) ToolEdge(hitData);
                // Triples all damage once, then clears mistUntil so only the first damaging attack
                // inside the window gets the bonus.
                if (Time.time < mistUntil && hitData.GetTotalDamage() > 0f) { hitData.m_damage.Modify(3f); mistUntil = 0f; ch.Message(MessageHud.MessageType.TopLeft, "Mist strike!"); }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("New Enchants (attack): " + ex.Message); }
        }

        /// <summary>
        /// Moves fraction f of every other damage type into the target type, so total damage is
        /// unchanged. Example with f = 0.3 and conv_fire: blunt 100 and fire 10 become blunt 70 and
        /// fire 40. Pickaxe and chop damage are not moved.
        /// </summary>
        static void Convert(ref HitData.DamageTypes d, string id, float f)
        {
            if (f <= 0f) return;
            float moved = 0f;
            // Collects every amount taken away so the switch below can add it to the target in one
            // step.
            Func<float, float> move = v => { float m = v * f; moved += m; return v - m; };
            if (id != "conv_blunt") d.m_blunt = move(d.m_blunt);
            if (id != "conv_slash") d.m_slash = move(d.m_slash);
            if (id != "conv_pierce") d.m_pierce = move(d.m_pierce);
            if (id != "conv_fire") d.m_fire = move(d.m_fire);
            if (id != "conv_frost") d.m_frost = move(d.m_frost);
            if (id != "conv_lightning") d.m_lightning = move(d.m_lightning);
            if (id != "conv_poison") d.m_poison = move(d.m_poison);
            if (id != "conv_spirit") d.m_spirit = move(d.m_spirit);
            switch (id)
            {
                case "conv_fire": d.m_fire += moved; break;
                case "conv_frost": d.m_frost += moved; break;
                case "conv_lightning": d.m_lightning += moved; break;
                case "conv_poison": d.m_poison += moved; break;
                case "conv_spirit": d.m_spirit += moved; break;
                case "conv_slash": d.m_slash += moved; break;
                case "conv_pierce": d.m_pierce += moved; break;
                case "conv_blunt": d.m_blunt += moved; break;
            }
        }

        // -------- tool edge: tier and damage of the best known pickaxe and axe
        static int pickTier, chopTier; static float pickDmg, chopDmg;
        /// <summary>
        /// Rescans ObjectDB at most once every 30 s for the best pickaxe and axe the player knows,
        /// choosing the higher tool tier first and the higher damage on a tie. It then raises the
        /// hit's tier and damage and never lowers them.
        /// </summary>
        static void ToolEdge(HitData hit)
        {
            var p = Player.m_localPlayer;
            if (Time.time - toolsAt > 30f && ObjectDB.instance != null && p != null)
            {
                toolsAt = Time.time; pickTier = chopTier = 0; pickDmg = chopDmg = 0f;
                foreach (var go in ObjectDB.instance.m_items)
                {
                    var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                    if (drop == null) continue;
                    var s = drop.m_itemData.m_shared;
                    // Items whose recipe the player doesn't know are ignored.
                    if (!p.IsRecipeKnown(s.m_name)) continue;
                    if (s.m_skillType == Skills.SkillType.Pickaxes && s.m_damages.m_pickaxe > 0f &&
                        (s.m_toolTier > pickTier || (s.m_toolTier == pickTier && s.m_damages.m_pickaxe > pickDmg))) { pickTier = s.m_toolTier; pickDmg = s.m_damages.m_pickaxe; }
                    if (s.m_skillType == Skills.SkillType.WoodCutting && s.m_damages.m_chop > 0f &&
                        (s.m_toolTier > chopTier || (s.m_toolTier == chopTier && s.m_damages.m_chop > chopDmg))) { chopTier = s.m_toolTier; chopDmg = s.m_damages.m_chop; }
                }
            }
            // Fallback damage is used when no known tool was found.
            if (pickDmg <= 0f) pickDmg = 18f;
            if (chopDmg <= 0f) chopDmg = 15f;
            // One tier covers both tools: the higher of the two best tiers.
            hit.m_toolTier = (short)Mathf.Max(hit.m_toolTier, Mathf.Max(pickTier, chopTier));
            hit.m_damage.m_pickaxe = Mathf.Max(hit.m_damage.m_pickaxe, pickDmg);
            hit.m_damage.m_chop = Mathf.Max(hit.m_damage.m_chop, chopDmg);
        }

        // -------- ward, mistform, elemental resistance (all your gear together, capped by the config)
        static void BeforeDamageTaken(Character __instance, HitData hit)
        {
            // Rolls ward and mistform on every hit the local player takes, then scales down
            // elemental damage.
            if (!Enabled.Value || hit == null || __instance != Player.m_localPlayer) return;
            TryWard((Player)__instance);
            TryMist((Player)__instance);
            // Example: a total of 25 with cap 40 gives 0.25, keep is 0.75, and fire 20 becomes 15.
            // A total of 60 is held to 0.4.
            var r = Mathf.Min(Total("elem_resist"), ResistCap.Value) / 100f;
            if (r <= 0f) return;
            var keep = 1f - Mathf.Clamp01(r);
            hit.m_damage.m_fire *= keep; hit.m_damage.m_frost *= keep; hit.m_damage.m_lightning *= keep; hit.m_damage.m_poison *= keep;
        }

        // -------- bloodthirst, second wind / eitr siphon
        static void BeforeDamageDealt(Character __instance, HitData hit)
        {
            // Runs only on living non-player targets, and only for hits whose attacker is the
            // local player.
            if (!Enabled.Value || hit == null || __instance == null || __instance.IsPlayer() || __instance.IsDead()) return;
            var p = Player.m_localPlayer;
            if (p == null || hit.GetAttacker() != p) return;
            // Bloodthirst is rolled on every hit. The kill rolls below need a lethal hit.
            TryBloodthirst(p, hit);
            // A hit counts as a kill when its total damage is at least the target's current
            // health.
            if (hit.GetTotalDamage() < __instance.GetHealth()) return;
            float sw = Total("second_wind"), es = Total("eitr_siphon");
            // A total of 30 means a 30% chance. Each resource is rolled on its own.
            if (sw > 0f && UnityEngine.Random.value * 100f < sw) p.AddStamina(p.GetMaxStamina() * 0.15f);
            if (es > 0f && UnityEngine.Random.value * 100f < es) p.AddEitr(p.GetMaxEitr() * 0.15f);
        }

        // proc durations and cooldowns
        static float mistUntil, mistReady, btUntil, btReady, wardReady;

        /// <summary>
        /// On a proc, opens a 5 s mist window and a 45 s cooldown, both counted from the proc.
        /// </summary>
        static void TryMist(Player p)
        {
            var ch = Total("mistform"); float now = Time.time;
            // Rolls fail when the total is 0, during the cooldown, or when the random value
            // misses.
            if (ch <= 0f || now < mistReady || UnityEngine.Random.value * 100f >= ch) return;
            mistUntil = now + 5f; mistReady = now + 45f;
            p.Message(MessageHud.MessageType.TopLeft, "Mistform!");
        }
        /// <summary>
        /// Multiplies the jog and run factor by 1.25 while the mist window is open.
        /// </summary>
        static void FasterInMist(Character __instance, ref float __result)
        {
            if (__instance == Player.m_localPlayer && Time.time < mistUntil) __result *= 1.25f;
        }
        // bloodthirst: chance on hit to heal for 20% of the damage for 5 s (15 s cooldown)
        static void TryBloodthirst(Player p, HitData hit)
        {
            float now = Time.time;
            // While the window is open, every hit heals 20% of its damage with no new roll.
            if (now < btUntil) { p.Heal(hit.GetTotalDamage() * 0.2f, true); return; }
            float ch = Total("bloodthirst");
            if (ch <= 0f || now < btReady || UnityEngine.Random.value * 100f >= ch) return;
            // The 15 s cooldown starts at the proc, so it includes the 5 s window.
            btUntil = now + 5f; btReady = now + 15f;
            p.Message(MessageHud.MessageType.TopLeft, "Bloodthirst!");
            // The hit that triggers the proc heals too.
            p.Heal(hit.GetTotalDamage() * 0.2f, true);
        }

        // ward: chance when hit to raise a bubble shield worth 20% of your max health for 8 s (30 s cooldown)
        static void TryWard(Player p)
        {
            // On a proc, adds a shield effect based on the Staff_shield status effect and sets a
            // 30 s cooldown.
            float ch = Total("ward"); float now = Time.time;
            if (ch <= 0f || now < wardReady || UnityEngine.Random.value * 100f >= ch || ObjectDB.instance == null) return;
            // Fields are changed on the object returned by Clone, not on the ObjectDB entry.
            var sh = ObjectDB.instance.GetStatusEffect(StringExtensionMethods.GetStableHashCode("Staff_shield"));
            var proto = sh != null ? sh.Clone() as SE_Shield : null;
            if (proto == null) return;
            // The cooldown starts only once a shield prototype was found.
            wardReady = now + 30f;
            // e.g. 200 max health gives a shield that absorbs 40.
            proto.m_absorbDamage = p.GetMaxHealth() * 0.2f;
            // Skill, world-level and item-level bonuses are zeroed, so the absorb is exactly 20%
            // and lasts exactly 8 s.
            proto.m_absorbDamagePerSkillLevel = 0f; proto.m_absorbDamageWorldLevel = 0f;
            proto.m_ttlPerItemLevel = 0;
            proto.m_levelUpSkillOnBreak = Skills.SkillType.None;
            proto.m_ttl = 8f;
            p.GetSEMan().AddStatusEffect(proto, true, 0, 0f, -1);
            p.Message(MessageHud.MessageType.TopLeft, "Ward!");
        }

        // cleanse: burning, poison, frost and shock wear off faster
        static readonly int[] Bad = { StringExtensionMethods.GetStableHashCode("Burning"), StringExtensionMethods.GetStableHashCode("Poison"), StringExtensionMethods.GetStableHashCode("Frost"), StringExtensionMethods.GetStableHashCode("Lightning") };
        // blood/spell-bound: the skill a bound weapon uses, and whether health pays for it
        static Skills.SkillType? BoundSkill(Player p, out bool blood)
        {
            // Blood-bound wins when both are present. blood tells the caller whether health pays.
            blood = false;
            if (p == null) return null;
            if (Total("blood_bound") > 0f) { blood = true; return Skills.SkillType.BloodMagic; }
            if (Total("spell_bound") > 0f) return Skills.SkillType.ElementalMagic;
            return null;
        }
        /// <summary>
        /// Swaps the skill only when it matches the current weapon's own skill and isn't Unarmed,
        /// so other skills, such as running, are left alone.
        /// </summary>
        static void SwapSkill(Player __instance, ref Skills.SkillType skill)
        {
            if (!Enabled.Value || __instance != Player.m_localPlayer) return;
            bool _;
            var bound = BoundSkill(__instance, out _);
            if (bound == null) return;
            var w = __instance.GetCurrentWeapon();
            if (w != null && w.m_shared.m_skillType == skill && skill != Skills.SkillType.Unarmed) skill = (Skills.SkillType)bound;
        }
        // whether the local player's attack is bound; blood tells which resource pays
        static bool Bound(Attack a, out bool blood)
        {
            blood = false;
            // Only the local player's attacks count as bound.
            var ch = Traverse.Create(a).Field("m_character").GetValue<Character>();
            if (ch == null || ch != Player.m_localPlayer) return false;
            return BoundSkill((Player)ch, out blood) != null;
        }

        static MethodInfo mStam;

        // the attack's stamina cost, read with AfterStamina held back
        static bool rawStamina;
        /// <summary>
        /// Calls the patched GetAttackStamina with rawStamina set, so AfterStamina leaves that one
        /// result alone. The finally resets the flag even if the call throws.
        /// </summary>
        static float RawStamina(Attack a)
        {
            rawStamina = true;
            try
            {
                if (mStam == null) mStam = AccessTools.Method(typeof(Attack), "GetAttackStamina");
                return (float)mStam.Invoke(a, null);
            }
            finally { rawStamina = false; }
        }

        /// <summary>
        /// Drops a bound attack's stamina cost to 0, but not during RawStamina's own call.
        /// </summary>
        static void AfterStamina(Attack __instance, ref float __result)
        {
            if (!Enabled.Value || rawStamina || __result <= 0f) return;
            bool blood; if (Bound(__instance, out blood)) __result = 0f;
        }
        static void AfterHealth(Attack __instance, ref float __result)
        {
            if (!Enabled.Value) return;
            // Moves the stamina cost onto health, e.g. stamina 12 costs 12 more health and 0
            // stamina.
            bool blood; if (Bound(__instance, out blood) && blood) __result += RawStamina(__instance);
        }
        static void AfterEitr(Attack __instance, ref float __result)
        {
            if (!Enabled.Value) return;
            // Spell-bound attacks add the stamina cost to the eitr cost instead.
            bool blood; if (Bound(__instance, out blood) && !blood) __result += RawStamina(__instance);
        }

        /// <summary>
        /// Cleanse moves the elapsed time of the four debuffs forward each frame. With r = 0.4 the
        /// extra is 0.667 s per second, so a 6 s burn ends after 3.6 s. Capping at 90% limits this
        /// to 10x speed.
        /// </summary>
        internal static void Tick()
        {
            if (!Enabled.Value || index.Count == 0) return;
            var p = Player.m_localPlayer; if (p == null) return;
            float r = Mathf.Clamp(Total("cleanse"), 0f, 90f) / 100f;   // capped at 90%
            if (r <= 0f) return;
            float boost = Time.deltaTime * (1f / (1f - r) - 1f);
            var sm = p.GetSEMan();
            foreach (var h in Bad)
            {
                var se = sm.GetStatusEffect(h);
                // Effects with no positive ttl are skipped.
                if (se != null && se.m_ttl > 0f) seTime(se) += boost;
            }
        }
    }
}
