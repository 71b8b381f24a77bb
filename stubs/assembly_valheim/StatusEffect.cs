// Stand-in for the game's StatusEffect and SE_Shield: a timed effect on a character, and the absorbing shield.
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public float m_ttl;
    internal float m_time;

    public StatusEffect Clone()
    {
        return (StatusEffect)MemberwiseClone();
    }

    public int NameHash()
    {
        return name.GetStableHashCode();
    }

    public virtual void ModifyRaiseSkill(Skills.SkillType skill, ref float value)
    {
    }

    public virtual void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
    }

    public virtual void ModifyStaminaRegen(ref float staminaRegen)
    {
    }

    public virtual void ModifyEitrRegen(ref float eitrRegen)
    {
    }

    public virtual void ModifyHealthRegen(ref float regenMultiplier)
    {
    }

    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
    }
}

/// <summary>
/// Only holds settings in this stub. The game's shield also absorbs incoming damage.
/// </summary>
public class SE_Shield : StatusEffect
{
    public float m_absorbDamage = 100f;
    public float m_absorbDamagePerSkillLevel;
    public float m_absorbDamageWorldLevel;
    public int m_ttlPerItemLevel;
    public Skills.SkillType m_levelUpSkillOnBreak;
}
