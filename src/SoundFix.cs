using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Audio;

namespace DemigodModTweaks
{
    // A mod's sound made with a plain AudioSource has no mixer group and so ignores the game's volume
    // sliders. Every three seconds this sends such sources to the game's sound-effects group. Just
    // routing: no level changes. On by default; a personal setting.
    internal static class SoundFix
    {
        internal static ConfigEntry<bool> Enabled;

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("6 - Sound Fix", "Enabled", true,
                "Routes mod sounds that ignore Valheim's volume sliders (e.g. Jewelcrafting's" +
                " Celestial Bone weapons) through the game's sound-effects channel, so the SFX" +
                " slider controls them. Personal setting.");
        }

        private static AudioMixerGroup sfxGroup;
        private static float nextScan = 0f;
        private static int fixedCount = 0;

        internal static void Tick()
        {
            // Unscaled time keeps the three-second pace while the game is paused or slowed.
            if (!Enabled.Value || Time.unscaledTime < nextScan) return;
            nextScan = Time.unscaledTime + 3f;
            // Any error pushes the next scan out to 30 seconds instead of three.
            try
            {
                // The group search repeats each scan until one is found, then the result is kept.
                if (sfxGroup == null) sfxGroup = FindSfxGroup();
                if (sfxGroup == null) return;
                foreach (var a in Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
                {
                    // Sources that already have a group are never changed, so each source is
                    // routed only once.
                    if (a == null || a.outputAudioMixerGroup != null) continue;
                    if (a.GetComponentInParent<MusicMan>() != null) continue;   // no music to SFX
                    a.outputAudioMixerGroup = sfxGroup;
                    // Only the first 20 are logged; routing itself continues.
                    if (fixedCount++ < 20) Plugin.Log.LogInfo("Sound Fix: routed '" + Path(a.transform) + "' to the SFX channel.");
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Sound Fix: " + e.Message); nextScan = Time.unscaledTime + 30f; }
        }

        // Among the game's own ZSFX sources, take the first group named like "sfx"; failing that, the
        // group most of them use, if at least three do.
        private static AudioMixerGroup FindSfxGroup()
        {
            var votes = new System.Collections.Generic.Dictionary<AudioMixerGroup, int>();
            foreach (var z in Object.FindObjectsByType<ZSFX>(FindObjectsSortMode.None))
            {
                var src = z.GetComponent<AudioSource>();
                if (src == null || src.outputAudioMixerGroup == null) continue;
                if (src.GetComponentInParent<MusicMan>() != null) continue;     // music is no SFX default
                var g = src.outputAudioMixerGroup;
                if (g.name.IndexOf("sfx", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    Plugin.Log.LogInfo("Sound Fix: using mixer group '" + g.name + "'.");
                    return g;
                }
                // A group seen for the first time starts from 0.
                votes.TryGetValue(g, out int n);
                votes[g] = n + 1;
            }
            AudioMixerGroup best = null; int bestN = 0;
            foreach (var kv in votes) if (kv.Value > bestN) { best = kv.Key; bestN = kv.Value; }
            // With fewer than three votes nothing is chosen, and Tick searches again next scan.
            if (best != null && bestN >= 3) { Plugin.Log.LogInfo("Sound Fix: using mixer group '" + best.name + "'."); return best; }
            return null;
        }

        private static string Path(Transform t)
        {
            string s = t.name;
            // Up to three parents are prefixed, e.g. "A/B/C/Source".
            for (int i = 0; i < 3 && t.parent != null; i++) { t = t.parent; s = t.name + "/" + s; }
            return s;
        }
    }
}
