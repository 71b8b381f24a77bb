// Stand-in for the FarmHeim mod: its plugin, the farm location with the farmer on its prefab, and
// the farmer's shop, which counts and takes coins from the bag only. Its words are $farmheim_ keys,
// with English text embedded as translations.English.json.
using BepInEx;
using HarmonyLib;
using UnityEngine;

[BepInPlugin("FarmHeim", "FarmHeim", "1.0.0")]
public class FarmHeimPlugin : BaseUnityPlugin
{
    void Awake() { new Harmony("FarmHeim").PatchAll(typeof(FarmHeimPlugin).Assembly); }
}

[HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.GenerateLocations))]
static class FarmLocation
{
    static void Prefix(ZoneSystem __instance)
    {
        GameObject prefab = new GameObject("FarmHeim_Farm");
        prefab.SetActive(false);
        new GameObject("Farmer").transform.SetParent(prefab.transform, false);
        prefab.transform.GetChild(0).gameObject.AddComponent<FarmHeimFarmer>();
        __instance.m_locations.Add(new ZoneSystem.ZoneLocation
        {
            m_prefabName = "FarmHeim_Farm", m_prefab = new SoftReference<GameObject>(prefab), m_biome = Heightmap.Biome.Meadows,
            m_minDistanceFromCenter = 400f, m_maxDistanceFromCenter = 1500f, m_quantity = 4
        });
    }
}

public class FarmHeimFarmer : MonoBehaviour
{
    public class Offer
    {
        public string m_name;
        public int m_price;
    }

    // The coins of that prefab in the inventory.
    public int CountCoins(Inventory inventory, GameObject prefab)
    {
        return inventory.CountItems(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
    }

    // Buys quantity times the offered stack for its price from the local player's bag.
    public bool Buy(Offer offer, ItemDrop.ItemData sellingStack, int quantity, out string error)
    {
        Inventory inv = Player.m_localPlayer.GetInventory();
        GameObject coins = ObjectDB.instance.GetItemPrefab("Coins");
        int price = offer.m_price * quantity;
        error = null;
        if (CountCoins(inv, coins) < price) error = "$farmheim_not_enough_coins";
        else
        {
            inv.RemoveItem(coins.GetComponent<ItemDrop>().m_itemData.m_shared.m_name, price);
            ItemDrop.ItemData item = sellingStack.Clone();
            item.m_stack = sellingStack.m_stack * quantity;
            if (!inv.AddItem(item)) error = "$farmheim_bag_full";
        }
        return error == null;
    }
}
