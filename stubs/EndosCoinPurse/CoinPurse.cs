// Stand-in for Endo's Coin Purse: coins that land in the local player's bag move into the purse's own
// inventory, unless that is blocked; the purse count is written to the player's custom data for its HUD.
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValheimMuntBuidelHUD
{
    [BepInPlugin("endo.coinpurse", "Endo's Coin Purse", "1.0.0")]
    public class EndosCoinPurseMod : BaseUnityPlugin
    {
        public static Inventory VirtueleBuidelInv = new Inventory("Buidel", null, 1, 1);
        public static string HudText = "0";

        void Awake() { new Harmony("endo.coinpurse").PatchAll(typeof(EndosCoinPurseMod).Assembly); }

        // The HUD shows the count written to the player's custom data.
        public static void UpdateBuidelCount()
        {
            Player p = Player.m_localPlayer;
            if (p != null && p.m_customData.TryGetValue("buidel_items_hud_count", out string n)) HudText = n;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData))]
    public static class InventoryPickupPatch
    {
        public static bool BlokkeerAutomatischeBuidel;

        static void Prefix(ItemDrop.ItemData item, out int __state) { __state = item.m_stack; }

        static void Postfix(Inventory __instance, ItemDrop.ItemData item, bool __result, int __state)
        {
            if (!__result || BlokkeerAutomatischeBuidel || item.m_shared.m_name != "$item_coins" || Player.m_localPlayer == null
                || __instance != Player.m_localPlayer.GetInventory()) return;
            int n = __state;
            BlokkeerAutomatischeBuidel = true;
            __instance.RemoveItem("$item_coins", n);
            BlokkeerAutomatischeBuidel = false;
            VoegMuntenToeAanBuidel(n);
        }

        // Puts that many coins in the purse and refreshes its count.
        public static void VoegMuntenToeAanBuidel(int amount)
        {
            GameObject go = ObjectDB.instance.GetItemPrefab("Coins");
            ItemDrop.ItemData coins = go.GetComponent<ItemDrop>().m_itemData.Clone();
            coins.m_dropPrefab = go;
            coins.m_stack = amount;
            EndosCoinPurseMod.VirtueleBuidelInv.AddItem(coins);
            Player.m_localPlayer.m_customData["buidel_items_hud_count"] = EndosCoinPurseMod.VirtueleBuidelInv.CountItems("$item_coins").ToString();
            EndosCoinPurseMod.UpdateBuidelCount();
        }
    }
}
