// Stand-in for RtD Legends' Prep Table: its crafting station piece, added to ZNetScene as the scene wakes.
using HarmonyLib;
using UnityEngine;

namespace RtDLegends
{
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    static class PrepTable
    {
        static GameObject prefab;

        static void Prefix(ZNetScene __instance)
        {
            if (prefab == null)
            {
                GameObject holder = new GameObject("RtD_PrepTable");
                holder.SetActive(false);
                prefab = new GameObject("Piece_Prep_Table_RtD");
                prefab.transform.SetParent(holder.transform, false);
                prefab.AddComponent<CraftingStation>().m_name = "$piece_prep_table_rtd";
                prefab.AddComponent<Piece>().m_name = "$piece_prep_table_rtd";
            }
            if (!__instance.m_prefabs.Contains(prefab)) __instance.m_prefabs.Add(prefab);
        }
    }
}
