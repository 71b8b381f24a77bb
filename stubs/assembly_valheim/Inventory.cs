// Stand-in for the game's Inventory: a grid-sized list of item stacks that adds, counts, finds and removes items.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Inventory
{
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    readonly int m_width;
    readonly int m_height;

    /// <summary>
    /// This stub drops the name and background, unlike the game, which keeps them for the inventory
    /// screen.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    public List<ItemDrop.ItemData> GetEquippedItems()
    {
        return m_inventory.FindAll(item => item.m_equipped);
    }

    public void GetAllPieceTables(List<PieceTable> tables)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_buildPieces != null && !tables.Contains(item.m_shared.m_buildPieces)) tables.Add(item.m_shared.m_buildPieces);
    }

    public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && item.m_shared.m_ammoType == ammoName
                && (matchPrefabName == null || (item.m_dropPrefab != null && item.m_dropPrefab.name == matchPrefabName)))
                return item;
        return null;
    }

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            string itemName = isPrefabName ? (item.m_dropPrefab != null ? item.m_dropPrefab.name : null) : item.m_shared.m_name;
            if (itemName == name && (quality < 0 || item.m_quality == quality)) return item;
        }
        return null;
    }

    public int CountItems(string name, int quality = -1)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)) count += item.m_stack;
        return count;
    }

    static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        return a != b && a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int room = (m_width * m_height - m_inventory.Count) * max;
        foreach (ItemDrop.ItemData have in m_inventory)
            if (Stacks(have, item)) room += Mathf.Max(0, max - have.m_stack);
        if (room < item.m_stack) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData have in m_inventory)
        {
            if (left <= 0 || !Stacks(have, item)) continue;
            int n = Mathf.Min(left, max - have.m_stack);
            if (n <= 0) continue;
            have.m_stack += n;
            left -= n;
        }
        while (left > 0)
        {
            ItemDrop.ItemData part = left > max ? item.Clone() : item;
            part.m_stack = Mathf.Min(left, max);
            left -= part.m_stack;
            m_inventory.Add(part);
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        for (int i = m_inventory.Count - 1; i >= 0 && amount > 0; i--)
        {
            ItemDrop.ItemData item = m_inventory[i];
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)) continue;
            int n = Mathf.Min(item.m_stack, amount);
            item.m_stack -= n;
            amount -= n;
            if (item.m_stack <= 0) m_inventory.RemoveAt(i);
        }
    }
}
