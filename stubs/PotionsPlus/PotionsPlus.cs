// Stand-in for the PotionsPlus mod at 4.3.9, built against an older game: a good patch (its console
// command), two patches on the known-broken list (each on two game methods), and one whose body
// calls a game member that is gone.
using BepInEx;
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace PotionsPlus
{
    [BepInPlugin("com.odinplus.potionsplus", "PotionsPlus", "4.3.9")]
    public class PotionsPlus : BaseUnityPlugin
    {
        void Awake() { new Harmony("com.odinplus.potionsplus").PatchAll(typeof(PotionsPlus).Assembly); }

        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        static class AddCommand
        {
            static void Postfix()
            {
                new Terminal.ConsoleCommand("potions", "lists PotionsPlus' potions", args => args.Context.AddString("PotionsPlus 4.3.9: alchemy potions"));
            }
        }

        [HarmonyPatch]
        static class ApplyAlchemySkillOnAlchemyTableCrafting
        {
            static IEnumerable<MethodBase> TargetMethods() => new[] { AccessTools.Method(typeof(Player), nameof(Player.RaiseSkill), new[] { typeof(Skills.SkillType), typeof(float) }), AccessTools.Method(typeof(Player), "GetSkillFactor") };
            static void Prefix(Skills.SkillType skill) { Debug.Log("PotionsPlus: raising " + skill); }
            static void Postfix(Skills.SkillType skill) { Debug.Log("PotionsPlus: raised " + skill); }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.RaiseSkill), typeof(Skills.SkillType), typeof(float))]
        static class AlchemyXp
        {
            static void Postfix(Player __instance, Skills.SkillType skill, float value)
            {
                string name;
                switch (skill)
                {
                    case Skills.SkillType.Cooking: name = "Alchemy"; break;
                    case Skills.SkillType.Farming: name = "Herbalism"; break;
                    case Skills.SkillType.Swim: name = "Brewing"; break;
                    default: return;
                }
                __instance.RaiseSkill(name, value);
            }
        }
    }
}
