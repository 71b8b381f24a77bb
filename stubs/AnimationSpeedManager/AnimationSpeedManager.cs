// Stand-in for the AnimationSpeedManager mod: other mods add handlers that turn a character's
// attack animation speed into a new one; after the game sets the animator's speed each step, the
// handlers run over it, highest priority first.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

[BepInPlugin("AnimationSpeedManager", "AnimationSpeedManager", "1.0.0")]
public class AnimationSpeedManager : BaseUnityPlugin
{
    public delegate double Handler(Character character, double speed);

    static readonly List<KeyValuePair<int, Handler>> handlers = new List<KeyValuePair<int, Handler>>();

    public static void Add(Handler handler, int priority = 400)
    {
        int at = handlers.FindIndex(h => h.Key < priority);
        handlers.Insert(at < 0 ? handlers.Count : at, new KeyValuePair<int, Handler>(priority, handler));
    }

    void Awake()
    {
        new Harmony(Info.Metadata.GUID).Patch(AccessTools.Method(typeof(CharacterAnimEvent), "CustomFixedUpdate"),
            postfix: new HarmonyMethod(AccessTools.Method(typeof(AnimationSpeedManager), nameof(After))));
    }

    static void After(Character ___m_character, Animator ___m_animator)
    {
        if (___m_character == null || ___m_animator == null || !___m_character.InAttack()) return;
        double speed = ___m_animator.speed;
        foreach (var h in handlers) speed = h.Value(___m_character, speed);
        ___m_animator.speed = (float)speed;
    }
}
