// Stand-in for CoreWood Extras' containers: a stack whose parts show as its container fills, and
// containers restricted (by their name) to listed items.
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CoreWoodExtras.Containers
{
    public class VisualStack : MonoBehaviour
    {
        public List<MeshRenderer> stackMeshes = new List<MeshRenderer>();

        void Update()
        {
            Container c = GetComponentInParent<Container>();
            Inventory inv = c != null ? c.GetInventory() : null;
            if (inv == null) return;
            int shown = Mathf.CeilToInt(stackMeshes.Count * inv.GetAllItems().Count / (float)(c.m_width * c.m_height));
            for (int i = 0; i < stackMeshes.Count; i++) stackMeshes[i].gameObject.SetActive(i < shown);
        }
    }

    public static class RestrictContainers
    {
        static readonly Dictionary<string, List<string>> restrictions = new Dictionary<string, List<string>>();

        public static void SetRestriction(string containerName, List<string> allowedItems)
        {
            restrictions[containerName] = allowedItems;
        }

        internal static bool Allows(Inventory inventory, ItemDrop.ItemData item)
        {
            List<string> allowed;
            foreach (Container c in Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
                if (c.GetInventory() == inventory && restrictions.TryGetValue(c.m_name, out allowed))
                    return item.m_dropPrefab != null && allowed.Contains(item.m_dropPrefab.name);
            return true;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData))]
    static class EnforceRestriction
    {
        static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (RestrictContainers.Allows(__instance, item)) return true;
            __result = false;
            return false;
        }
    }
}
