using BepInEx.Configuration;
using HarmonyLib;
using System;
using UnityEngine;

namespace DemigodModTweaks
{
    // One global cap on attack speed, regardless of where the bonuses come from.
    //
    // Right after CharacterAnimEvent.CustomFixedUpdate has set the animator's speed, and only for the local
    // player while attacking, Animator.speed is clamped to 1 + the configured bonus. Each attack sets the
    // speed anew, so nothing persists, and turning this off hands everything back to the game.
    internal static class AttackSpeedCap
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> MaxBonus;

        // snapshots of the last capped attack, for the status line
        private static float lastSeen, lastCapped;

        // cached field accessors: this runs on every CharacterAnimEvent, every frame
        private static AccessTools.FieldRef<CharacterAnimEvent, Animator> fAnim;
        private static AccessTools.FieldRef<CharacterAnimEvent, Character> fChar;
        private static AccessTools.FieldRef<Humanoid, Attack> fAttack;

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("25 - Attack Speed Cap", "Enabled", true, "One cap on attack speed from ALL sources together (infusions, gems, attributes...). Needs a restart.");
            // 50 means a cap of 1.5x speed. The range limits the cap to between 1.0x and 4.0x.
            MaxBonus = cfg.Bind("25 - Attack Speed Cap", "Max attack speed bonus (%)", 50f, new ConfigDescription("Your weapon attacks can be at most this much faster than normal, however many bonuses you stack. 50 = up to 1.5x speed. Works right away.", new AcceptableValueRange<float>(0f, 300f)));
        }

        internal static string Status()
        {
            // Both snapshots stay 0 until an attack runs faster than 1.001x, so a fresh session
            // shows only the cap.
            return "on (max +" + MaxBonus.Value.ToString("0") + "%" + (lastSeen > 0 ? ", last attack wanted x" + lastSeen.ToString("0.00") + (lastCapped > 0 ? ", capped to x" + lastCapped.ToString("0.00") : "") : "") + ")";
        }

        internal static void Patch(Harmony h)
        {
            fAnim = AccessTools.FieldRefAccess<CharacterAnimEvent, Animator>("m_animator");
            fChar = AccessTools.FieldRefAccess<CharacterAnimEvent, Character>("m_character");
            fAttack = AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");

            // Priority Last: runs after the other postfixes on this method, so it sees the final speed.
            var post = new HarmonyMethod(AccessTools.Method(typeof(AttackSpeedCap), nameof(After))) { priority = Priority.Last };

            // The postfix is installed even when Enabled is off. After checks Enabled on every
            // call, which is why the bonus setting works at once.
            h.Patch(AccessTools.Method(typeof(CharacterAnimEvent), "CustomFixedUpdate"), /*prefix*/ null, post);
        }

        private static void After(CharacterAnimEvent __instance)
        {
            if (!Enabled.Value || __instance == null) return;
            try
            {
                Character ch = fChar(__instance);
                // Other players and creatures are never clamped, only the local player's own
                // attacks.
                if (ch == null || ch != Player.m_localPlayer || !ch.InAttack()) return;          // only the local player is ever slowed down
                Humanoid player = ch as Humanoid;
                if (player == null || fAttack(player) == null) return;
                Animator anim = fAnim(__instance);
                if (anim == null) return;

                // Example: a bonus of 50 gives 1 + 0.5 = 1.5. A negative value is treated as 0,
                // giving a cap of 1.0.
                float cap = 1f + Mathf.Max(0f, MaxBonus.Value) / 100f;
                float seen = anim.speed;
                // The 1.001 margin keeps normal-speed frames from overwriting the snapshot.
                if (seen > 1.001f) lastSeen = seen;
                // Only this frame's speed is lowered. The game sets it again on the next update.
                if (seen > cap) { anim.speed = cap; lastCapped = cap; }
                else if (seen > 1.001f) lastCapped = 0f;                                          // faster, but under the cap: nothing capped
            }
            catch (Exception e) { Plugin.Log.LogWarning("Attack Speed Cap: " + e.Message); Enabled.Value = false; }
        }
    }
}
