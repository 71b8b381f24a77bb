using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace DemigodModTweaks
{
    // Missing Text Fix.
    // FarmHeim (and similar mods) ship all their display text as "[farmheim_shop_name]".
    // The game normally replaces these with translations from the mod's files, but for those
    // mods that translation is missing/broken, so the raw key "[farmheim_shop_name]" shows.
    //
    // The mods embed a default English file "translations.English.json" INSIDE their DLL.
    // This fix reads that file itself and adds any words the game's text table is missing.
    //
    // It NEVER CHANGES YOUR LANGUAGE. The language stays whatever you chose in Valheim;
    // only phrases missing from the text table get added.
    //
    //  - Vanilla text and text a mod already fixed: untouched.
    //  - Missing words: filled with the mod's English text.
    //  - Every batch of added words is recorded in the BepInEx log.
    internal static class MissingText
    {
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Null when the field cannot be found; Tick then never finds a Localization and does
        /// nothing.
        /// </summary>
        static readonly AccessTools.FieldRef<Localization> fInstance = SafeRef();

        static AccessTools.FieldRef<Localization> SafeRef()
        {
            try { return AccessTools.StaticFieldRefAccess<Localization>(AccessTools.Field(typeof(Localization), "m_instance")); }
            catch { return null; }
        }

        static List<KeyValuePair<string, Dictionary<string, string>>> packs; // every mod's own English text
        static float nextCheck;
        static string sentinel;      // a word we know was missing and we added
        static string state = "waiting for the game's text system";

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("16 - Missing Text Fix", "Enabled", true,
                "Fixes mod labels that show as [raw_keys] (e.g. FarmHeim's shop). Reads each mod's built-in English text and " +
                "adds the words the game is missing. Never changes text that already works. Needs a restart.");
        }

        internal static string Status() { return state; }

        internal static void Patch(Harmony h)
        {
            var setup = AccessTools.Method(typeof(Localization), "SetupLanguage");
            // The postfix runs last so that text added by other patches of SetupLanguage is
            // already in the table, and this fix only fills what is still missing.
            if (setup != null)
                h.Patch(setup, postfix: new HarmonyMethod(AccessTools.Method(typeof(MissingText), nameof(AfterSetup))) { priority = Priority.Last });
        }

        static void AfterSetup(Localization __instance)
        {
            // Keeps any failure inside the game's own SetupLanguage call.
            try { Apply(__instance); }
            catch (Exception ex) { Plugin.Log.LogWarning("Missing Text Fix: " + ex.Message); }
        }

        // Safety net: some languages/mods may load at a later moment, which we cannot hook safely.
        // So while the text system is alive we re-check every few seconds, and stay idle
        // once our marker word is in.
        // Re-checking is harmless: Apply() only ever fills in words that are still missing, and never
        // touches your chosen language or anything a mod already shows correctly.
        internal static void Tick()
        {
            if (!Enabled.Value) return;
            if (Time.realtimeSinceStartup < nextCheck) return;
            // realtimeSinceStartup is not slowed by time scale or pauses. A check at 12.3 s skips
            // every call until 17.3 s.
            nextCheck = Time.realtimeSinceStartup + 5f;

            try
            {
                Localization loc = fInstance != null ? fInstance() : null;
                if (loc == null) return;                 // not ready yet, or already torn down
                Dictionary<string, string> words = Words(loc);
                if (words == null) return;               // not built yet

                // Our marker word is present -> everything is in, nothing left to do, stay asleep.
                if (sentinel != null && words.ContainsKey(sentinel)) return;

                Apply(loc);                              // missing, or the table was rebuilt -> add ours
            }
            catch (Exception ex)
            {
                // Something failed (e.g. the text system is being destroyed). Switch the fix off.
                state = "off (error, see log)";
                Plugin.Log.LogWarning("Missing Text Fix: " + ex);
                Enabled.Value = false;
            }
        }

        static Dictionary<string, string> Words(Localization loc)
        {
            return Traverse.Create(loc).Field("m_translations").GetValue<Dictionary<string, string>>();
        }

        static void Apply(Localization loc)
        {
            if (!Enabled.Value) return;                       // off = do nothing, ever
            if (loc == null) return;
            Dictionary<string, string> words = Words(loc);
            if (words == null) return;
            // Loaded once, on the first Apply. Assemblies loaded after that are never scanned.
            if (packs == null) packs = LoadPacks();

            int added = 0;
            List<string> modsUsed = new List<string>();
            foreach (var pack in packs)
            {
                int before = added;
                foreach (var kv in pack.Value)
                {
                    // Only missing keys are written, so repeated calls add nothing twice.
                    if (words.ContainsKey(kv.Key)) continue;     // vanilla or already-translated: untouched
                    words[kv.Key] = kv.Value;                    // missing: add it (English)
                    added++;
                    // The marker is the last key added. If the game rebuilds its table, the marker
                    // is gone, and Tick adds everything again.
                    sentinel = kv.Key;
                }
                // Each entry reads as assembly name plus count, e.g. "X 12".
                if (added > before) modsUsed.Add(pack.Key + " " + (added - before));
            }

            if (added > 0)
            {
                // Forget any earlier "couldn't find this" failures so the missing labels are looked up again immediately.
                try { Traverse.Create(loc).Field("m_cache").Method("EvictAll").GetValue(); } catch { }
                Plugin.Log.LogInfo("Missing Text Fix: added " + added + " missing words (" + string.Join(", ", modsUsed.ToArray()) + ").");
                state = "on (added " + added + " words: " + string.Join(", ", modsUsed.ToArray()) + ")";
            }
            else
            {
                // Nothing missing - but pick a marker word anyway so we go quiet quickly.
                if (sentinel == null)
                {
                    // Null when no pack has any key. Tick then calls Apply every five seconds,
                    // which adds nothing each time.
                    sentinel = packs.SelectMany(p => p.Value.Keys).FirstOrDefault();
                    state = "on (no mod text missing)";
                }
            }
        }

        // ---------------------------------------------------------------
        // Built-in English text for every mod (embedded in its DLL).
        // ---------------------------------------------------------------

        static List<KeyValuePair<string, Dictionary<string, string>>> LoadPacks()
        {
            var result = new List<KeyValuePair<string, Dictionary<string, string>>>();
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    if (asm.IsDynamic) continue;
                    // Only plugin DLLs - never the game's own assemblies or anything dynamic.
                    if ((asm.Location ?? "").IndexOf("plugins", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    foreach (var resName in asm.GetManifestResourceNames())
                    {
                        // EndsWith also matches names with a namespace prefix. Each matching
                        // resource becomes its own pack under the assembly's name.
                        if (!resName.EndsWith("translations.English.json", StringComparison.OrdinalIgnoreCase)) continue;
                        using (System.IO.Stream s = asm.GetManifestResourceStream(resName))
                        using (var r = new System.IO.StreamReader(s, Encoding.UTF8))
                        {
                            Dictionary<string, string> pairs = ParseFlat(r.ReadToEnd());
                            // Empty or unreadable files add no pack.
                            if (pairs.Count > 0) result.Add(new KeyValuePair<string, Dictionary<string, string>>(asm.GetName().Name, pairs));
                        }
                    }
                }
                catch (Exception ex) { Plugin.Log.LogWarning("Missing Text Fix: skipped " + asm.GetName().Name + ": " + ex.Message); }
            }
            Plugin.Log.LogInfo("Missing Text Fix: found built-in English text in " + result.Count + " mod(s): " +
                string.Join(", ", result.Select(p => p.Key + " (" + p.Value.Count + ")").ToArray()));
            return result;
        }

        // Tiny, dependency-free parser for a *flat* JSON object like {"key":"value",...}
        internal static Dictionary<string, string> ParseFlat(string t)
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            int i = 0;
            Ws(t, ref i);
            // Text that does not start with '{' gives an empty dictionary.
            if (i >= t.Length || t[i] != '{') return d;
            i++;
            while (true)
            {
                Ws(t, ref i);
                if (i >= t.Length || t[i] == '}') break;
                if (t[i] == ',') { i++; continue; }
                // Parsing stops at the first unexpected token and keeps the pairs read so far.
                if (t[i] != '"') break;
                string key = Str(t, ref i);
                Ws(t, ref i);
                if (i >= t.Length || t[i] != ':') break;
                i++; Ws(t, ref i);
                // A later duplicate key overwrites the earlier one. Empty keys and non-string
                // values are dropped.
                if (i < t.Length && t[i] == '"') { string val = Str(t, ref i); if (key.Length > 0) d[key] = val; }
                else Skip(t, ref i);
            }
            return d;
        }

        static void Ws(string t, ref int i) { while (i < t.Length && Char.IsWhiteSpace(t[i])) i++; }

        static string Str(string t, ref int i)
        {
            StringBuilder sb = new StringBuilder();
            i++; // opening quote
            while (i < t.Length && t[i] != '"')
            {
                char c = t[i++];
                if (c == '\\' && i < t.Length)
                {
                    char e = t[i++];
                    switch (e)
                    {
                        case 'n': sb.Append('\n'); break; case 't': sb.Append('\t'); break; case 'r': sb.Append('\r'); break;
                        case 'b': sb.Append('\b'); break; case 'f': sb.Append('\f'); break;
                        case 'u':
                            if (i + 4 <= t.Length) { sb.Append((char)Convert.ToInt32(t.Substring(i, 4), 16)); i += 4; }
                            break;
                        // Covers \" \\ \/ and any unknown escape by keeping the escaped character.
                        default: sb.Append(e); break;
                    }
                }
                else sb.Append(c);
            }
            // For an unterminated string this moves past the end, and every caller checks i
            // against the length.
            i++; // closing quote
            return sb.ToString();
        }

        static void Skip(string t, ref int i)
        {
            int depth = 0;
            while (i < t.Length)
            {
                char c = t[i];
                // Strings are consumed whole, so braces or commas inside them do not change depth.
                if (c == '"') { Str(t, ref i); continue; }
                if (c == '{' || c == '[') depth++;
                else if (c == '}' || c == ']') { if (depth == 0) return; depth--; }
                else if (c == ',' && depth == 0) return;
                i++;
            }
        }
    }
}
