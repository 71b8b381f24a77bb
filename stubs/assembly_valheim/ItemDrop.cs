// Stand-in for the game's ItemDrop: an item prefab's component, its item data and the data shared by every copy.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, Trophy,
            TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, TwoHandedWeaponLeft, Trinket
        }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Skills.SkillType m_skillType;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public float m_movementModifier;
            public float m_armor;
            public float m_armorPerLevel;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public float m_timedBlockBonus = 1.5f;
            public int m_toolTier;
            public string m_setName = "";
            public string m_ammoType = "";
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public Sprite[] m_icons = new Sprite[0];
            public PieceTable m_buildPieces;
            public Attack m_attack = new Attack();
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public float m_durability = 100f;
        public bool m_equipped;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            // This stub makes a shallow copy, so the copy shares m_customData with the source,
            // unlike the game's Clone, which gives the copy its own dictionary.
            return (ItemData)MemberwiseClone();
        }

        public float GetMaxDurability()
        {
            // This stub ignores quality, unlike the game, which adds extra durability for each
            // quality level above one.
            return m_shared.m_maxDurability;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetWeaponLoadingTime()
        {
            if (m_shared.m_attack == null) return 0f;
            return Mathf.Max(0f, m_shared.m_attack.m_reloadTime);
        }
    }
}
