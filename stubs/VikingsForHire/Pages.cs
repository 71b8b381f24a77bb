// Stand-in for the Vikings for Hire trader's Orders catalogue (the items and prices of the Orders page)
// and its Zones window's seed-button layout.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ValheimNpc
{
    public static class OrderCatalog
    {
        public class Entry
        {
            public string Prefab;
            public ItemDrop Item;
            public int Price;
        }

        // The Orders setting's items that the game knows, each at its listed price.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<Entry> Build()
        {
            List<Entry> entries = new List<Entry>();
            foreach (string part in VikingsForHire.Orders.Value.Split(','))
            {
                string[] pair = part.Split(':');
                int price;
                if (pair.Length != 2 || !int.TryParse(pair[1].Trim(), out price) || ObjectDB.instance == null) continue;
                GameObject prefab = ObjectDB.instance.GetItemPrefab(pair[0].Trim());
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop != null) entries.Add(new Entry { Prefab = prefab.name, Item = drop, Price = price });
            }
            return entries;
        }
    }

    public static class ZoneWindow
    {
        // Lays count seed buttons out in cells across a page of that width, from top down, adding each
        // button's anchor (its cell's centre x, its cell's top) to buttons; returns the y below them.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float Row(List<Vector2> buttons, int count, float pageWidth, float top)
        {
            int perRow = Mathf.Max(1, Mathf.FloorToInt(pageWidth / 84f));
            for (int i = 0; i < count; i++)
                buttons.Add(new Vector2(i % perRow * 84f + 42f, top + i / perRow * 92f));
            int rows = (count + perRow - 1) / perRow;
            return top + rows * 92f;
        }
    }
}
