// Stand-in for the game's Attack: one attack of a humanoid with a weapon, its costs, ammo and level damage.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Attack
{
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public ItemDrop.ItemData m_ammoItem;
    public float m_attackStamina = 10f;
    public float m_attackHealth;
    public float m_attackEitr;
    public float m_reloadTime = 2f;
    public float m_drawDurationMin = 1f;
    public float m_animationSpeed = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetLevelDamageFactor()
    {
        int level = m_character != null ? m_character.GetLevel() : 1;
        return 1f + Mathf.Max(0, level - 1) * 0.5f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseAmmo(out ItemDrop.ItemData ammoItem)
    {
        ammoItem = null;
        if (m_weapon == null || string.IsNullOrEmpty(m_weapon.m_shared.m_ammoType)) return true;
        Inventory inventory = m_character.GetInventory();
        ItemDrop.ItemData ammo = inventory.GetAmmoItem(m_weapon.m_shared.m_ammoType);
        if (ammo == null) return false;
        inventory.RemoveItem(ammo.m_shared.m_name, 1, ammo.m_quality, false);
        m_ammoItem = ammo;
        ammoItem = ammo;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackStamina()
    {
        // This stub returns the raw cost with no reduction from the attacker's skill or status
        // effects, unlike the game, which lowers the stamina cost as the weapon skill rises.
        return Mathf.Max(0f, m_attackStamina);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackHealth()
    {
        return Mathf.Max(0f, m_attackHealth);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackEitr()
    {
        return Mathf.Max(0f, m_attackEitr);
    }
}
