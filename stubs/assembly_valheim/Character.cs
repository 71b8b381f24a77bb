// Stand-in for the game's Character: a creature or player with health, level, faction and status effects.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { AnimalsVeg, Players, ForestMonsters, Undead, Boss, TrainingDummy }

    static readonly List<Character> s_characters = new List<Character>();

    public float m_health = 10f;
    public int m_level = 1;
    public bool m_boss;
    public bool m_tamed;
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_groundContact = true;

    float m_currentHealth = -1f;
    SEMan m_seman;

    protected virtual void Awake()
    {
        m_seman = new SEMan(this);
        s_characters.Add(this);
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    protected virtual void Update()
    {
        GetSEMan().Update(Time.deltaTime);
    }

    public static List<Character> GetAllCharacters()
    {
        return s_characters;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null || IsDead()) return;
        // This stub applies the hit by calling RPC_Damage directly with sender 0, unlike the game,
        // which sends the damage as an RPC through the character's network view to the owner of
        // the character.
        RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead()) return;
        if (IsBlocking() && BlockAttack(hit, hit.GetAttacker()) && hit.GetTotalDamage() <= 0f) return;
        SetHealth(GetHealth() - hit.GetTotalDamage());
    }

    protected virtual bool BlockAttack(HitData hit, Character attacker)
    {
        return false;
    }

    public float GetHealth()
    {
        return m_currentHealth < 0f ? GetMaxHealth() : m_currentHealth;
    }

    void SetHealth(float hp)
    {
        m_currentHealth = Mathf.Clamp(hp, 0f, GetMaxHealth());
    }

    public virtual float GetMaxHealth()
    {
        return m_health;
    }

    public void Heal(float hp, bool showText = true)
    {
        if (hp > 0f && !IsDead()) SetHealth(GetHealth() + hp);
    }

    public bool IsDead()
    {
        return GetHealth() <= 0f;
    }

    public int GetLevel()
    {
        return m_level;
    }

    public bool IsBoss()
    {
        return m_boss;
    }

    public bool IsTamed()
    {
        return m_tamed;
    }

    public virtual bool IsPlayer()
    {
        return false;
    }

    public SEMan GetSEMan()
    {
        return m_seman ?? (m_seman = new SEMan(this));
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }

    public Vector3 GetEyePoint()
    {
        // This stub uses a fixed point 1.6 units above the root, unlike the game, which reads the
        // position of the character's eye transform.
        return transform.position + Vector3.up * 1.6f;
    }

    public virtual bool IsAttached()
    {
        return false;
    }

    public virtual bool InAttack()
    {
        return false;
    }

    public virtual bool IsBlocking()
    {
        return false;
    }

    public bool IsOnGround()
    {
        return m_groundContact && !IsAttached();
    }
}
