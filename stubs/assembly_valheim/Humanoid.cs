// Stand-in for the game's Humanoid: a character with an inventory, equipped weapons, attacks and blocking.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : Character
{
    public Attack m_currentAttack;
    public bool m_blocking;

    protected Inventory m_inventory;
    float m_blockTimer = -1f;
    float m_attackDrawTime;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    protected override void Update()
    {
        base.Update();
        m_blockTimer = m_blocking ? Mathf.Max(0f, m_blockTimer) + Time.deltaTime : -1f;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        bool drawing = InAttack() && weapon != null && weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;
        m_attackDrawTime = drawing ? m_attackDrawTime + Time.deltaTime : 0f;
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetEquippedItems())
        {
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.Torch:
                    return item;
            }
        }
        return null;
    }

    ItemDrop.ItemData GetCurrentBlocker()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetEquippedItems())
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) return item;
        return GetCurrentWeapon();
    }

    public override bool InAttack()
    {
        return m_currentAttack != null;
    }

    public override bool IsBlocking()
    {
        return m_blocking;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackDrawPercentage()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || weapon.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Bow) return 0f;
        return Mathf.Clamp01(m_attackDrawTime / Mathf.Max(0.01f, weapon.m_shared.m_attack.m_drawDurationMin));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool BlockAttack(HitData hit, Character attacker)
    {
        // In this stub blocking only scales the damage down, unlike the game, where a block also
        // costs stamina, raises the blocking skill and can stagger the attacker.
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (blocker == null) return false;
        bool parry = blocker.m_shared.m_timedBlockBonus > 1f && m_blockTimer >= 0f && m_blockTimer < 0.25f;
        float power = blocker.m_shared.m_blockPower * (parry ? blocker.m_shared.m_timedBlockBonus : 1f);
        float total = hit.GetTotalDamage();
        hit.m_damage.Modify(total > 0f ? Mathf.Max(0f, total - power) / total : 0f);
        return true;
    }
}
