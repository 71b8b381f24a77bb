// Stand-in for the game's CharacterDrop and DropTable: what a creature drops, and a weighted table of drops.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new List<Drop>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> list = new List<KeyValuePair<GameObject, int>>();
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null || Random.value > drop.m_chance) continue;
            // This stub does not multiply the amount by the creature's level, unlike the game,
            // which drops more from higher-level creatures by default.
            int amount = Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return list;
    }
}

public class DropTable
{
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<GameObject> GetDropList()
    {
        List<GameObject> list = new List<GameObject>();
        foreach (DropData drop in Roll())
            for (int i = Stack(drop); i > 0; i--) list.Add(drop.m_item);
        return list;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<ItemDrop.ItemData> GetDropListItems()
    {
        List<ItemDrop.ItemData> list = new List<ItemDrop.ItemData>();
        foreach (DropData drop in Roll())
        {
            ItemDrop itemDrop = drop.m_item.GetComponent<ItemDrop>();
            if (itemDrop == null) continue;
            ItemDrop.ItemData item = itemDrop.m_itemData.Clone();
            item.m_dropPrefab = drop.m_item;
            item.m_stack = Stack(drop);
            list.Add(item);
        }
        return list;
    }

    static int Stack(DropData drop)
    {
        return Mathf.Max(1, Random.Range(drop.m_stackMin, drop.m_stackMax + 1));
    }

    List<DropData> Roll()
    {
        List<DropData> picked = new List<DropData>();
        if (m_drops.Count == 0 || Random.value > m_dropChance) return picked;
        float total = 0f;
        foreach (DropData drop in m_drops) total += drop.m_weight;
        for (int n = Random.Range(m_dropMin, m_dropMax + 1); n > 0; n--)
        {
            float r = Random.Range(0f, total);
            DropData pick = m_drops[m_drops.Count - 1];
            foreach (DropData drop in m_drops)
            {
                r -= drop.m_weight;
                if (r < 0f) { pick = drop; break; }
            }
            if (pick.m_item != null) picked.Add(pick);
        }
        return picked;
    }
}
