// Stand-in for the game's HitData: one hit's damage by type, its skill, tool tier and attacker.
public class HitData
{
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }
    }

    public DamageTypes m_damage;
    public Skills.SkillType m_skill;
    public short m_toolTier;
    /// <summary>
    /// Kept here as the Character itself; the game's HitData holds the attacker's ZDOID, and
    /// GetAttacker looks that up in the scene.
    /// </summary>
    public Character m_attacker;

    public Character GetAttacker()
    {
        return m_attacker;
    }

    public float GetTotalDamage()
    {
        DamageTypes d = m_damage;
        return d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
    }
}
