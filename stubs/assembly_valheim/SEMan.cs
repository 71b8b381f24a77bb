// Stand-in for the game's SEMan: the status effects on a character and the modifiers they apply.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public class SEMan
{
    Character m_character;
    readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character)
    {
        m_character = character;
    }

    /// <summary>
    /// itemLevel, skillLevel and worldLevel are ignored in this stub, unlike the game, which passes
    /// them to the new effect to set its level.
    /// </summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int worldLevel = -1)
    {
        if (statusEffect == null) return null;
        StatusEffect have = GetStatusEffect(statusEffect.NameHash());
        if (have != null)
        {
            if (resetTime) have.m_time = 0f;
            return have;
        }
        StatusEffect se = statusEffect.Clone();
        se.m_time = 0f;
        m_statusEffects.Add(se);
        return se;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_statusEffects)
            if (se.NameHash() == nameHash) return se;
        return null;
    }

    /// <summary>
    /// Only advances timers and drops expired effects. The game also runs each effect's own update
    /// here.
    /// </summary>
    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects) se.m_time += dt;
        m_statusEffects.RemoveAll(se => se.m_ttl > 0f && se.m_time >= se.m_ttl);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyRaiseSkill(Skills.SkillType skill, ref float multiplier)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyRaiseSkill(skill, ref multiplier);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifySkillLevel(skill, ref level);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyStaminaRegen(ref float staminaMultiplier)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyStaminaRegen(ref staminaMultiplier);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyEitrRegen(ref float eitrMultiplier)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyEitrRegen(ref eitrMultiplier);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyHealthRegen(ref float regenMultiplier)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyHealthRegen(ref regenMultiplier);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyAttack(skill, ref hitData);
    }
}
