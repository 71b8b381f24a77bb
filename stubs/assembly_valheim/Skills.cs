// Stand-in for the game's Skills: the skill types and a character's level in each.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Unset skills read as level 0, and RaiseSkill adds the value straight to the level, clamped to
/// 0–100.
/// </summary>
public class Skills
{
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic,
        Unarmed, Pickaxes, WoodCutting, Crossbows, Jump, Sneak, Run, Swim, Cooking, Farming
    }

    readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    public float GetSkillLevel(SkillType skill)
    {
        float level;
        return m_levels.TryGetValue(skill, out level) ? level : 0f;
    }

    public void RaiseSkill(SkillType skill, float value)
    {
        m_levels[skill] = Mathf.Clamp(GetSkillLevel(skill) + value, 0f, 100f);
    }
}
