using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DemigodModTweaks
{
    // FarmHeim's farmer counts and takes coins from the bag only, so coins kept in Endo's Coin Purse
    // don't count for his shop.
    //
    // Two patches:
    //   * the farmer's own coin counter also adds the purse's coins, so his price check sees them.
    //   * Inventory.RemoveItem: when more coins are asked of the player's bag than it holds, the bag is
    //     topped up from the purse first, so the coins are taken from the bag as usual.
    //
    // On by default.
    internal static class ShopPurse
    {
        internal static ConfigEntry<bool> Enabled;

        private static string state = "off";
        internal static string Status() { return state; }

        private static FieldInfo fPurse, fBlock;
        private static MethodInfo mAddToPurse, mUpdateHud;

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("27 - Shops Use The Coin Purse", "Enabled", true,
                "The FarmHeim farmer's shop counts and spends the coins in Endo's Coin Purse," +
                " like the vanilla traders do. Needs a restart.");
        }

        internal static void Patch(Harmony h)
        {
            var purseT = AccessTools.TypeByName("ValheimMuntBuidelHUD.EndosCoinPurseMod");
            var helperT = AccessTools.TypeByName("ValheimMuntBuidelHUD.InventoryPickupPatch");
            if (purseT == null || helperT == null) { state = "off (Endo's Coin Purse not installed)"; return; }
            fPurse = AccessTools.Field(purseT, "VirtueleBuidelInv");
            fBlock = AccessTools.Field(helperT, "BlokkeerAutomatischeBuidel");
            mAddToPurse = AccessTools.Method(helperT, "VoegMuntenToeAanBuidel");
            mUpdateHud = AccessTools.Method(purseT, "UpdateBuidelCount");
            // The HUD refresh method is optional; SyncPurse skips it when null. Any other missing
            // member disables the whole feature before anything is patched.
            if (fPurse == null || fBlock == null || mAddToPurse == null)
            {
                state = "off (coin purse mod changed)";
                Plugin.Log.LogWarning("Shops Use The Coin Purse: Endo's Coin Purse changed; nothing patched. Tell Claude.");
                return;
            }

            var fh = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "FarmHeim");
            if (fh == null) { state = "off (FarmHeim not installed)"; return; }

            // Find his count method and his buy method by their parameters.
            MethodInfo count = null, buy = null;
            Type[] types;
            // A missing dependency makes GetTypes throw; take the types that did load.
            try { types = fh.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (var t in types)
                foreach (var m in t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
                {
                    // Found by parameter names, not method names; the first match in type order
                    // wins. Renamed parameters stop the match.
                    var ps = m.GetParameters().Select(p => p.Name).ToArray();
                    if (count == null && m.ReturnType == typeof(int) && ps.Length == 2 && ps[0] == "inventory" && ps[1] == "prefab"
                        && m.GetParameters()[0].ParameterType == typeof(Inventory))
                        count = m;
                    if (buy == null && ps.Length == 4 && ps[0] == "offer" && ps[1] == "sellingStack" && ps[2] == "quantity" && ps[3] == "error")
                        buy = m;
                }
            // Only the counter is required; whether a buy method was found is only logged.
            if (count == null) { state = "off (FarmHeim shop changed)"; Plugin.Log.LogWarning("Shops Use The Coin Purse: FarmHeim's shop code not found (count " + (count != null) + ", buy " + (buy != null) + "). Tell Claude."); return; }

            // If the counter can't be hooked, the RemoveItem prefix still pays for the sale out of the
            // purse; only the price check then sees just the bag's coins.
            var okCount = true;
            // A failed hook is logged and the feature stays on through the RemoveItem prefix
            // alone.
            try { h.Patch(count, postfix: new HarmonyMethod(typeof(ShopPurse), "AfterCount")); } catch (Exception e) { okCount = false; Plugin.Log.LogInfo("Shops Use The Coin Purse: the farmer's coin counter can't be hooked (" + e.Message + "); buying still pulls from the purse."); }

            // Only the (name, amount, quality, bool) overload is prefixed.
            var remove = AccessTools.Method(typeof(Inventory), "RemoveItem", new[] { typeof(string), typeof(int), typeof(int), typeof(bool) });
            if (remove != null)
                h.Patch(remove, prefix: new HarmonyMethod(typeof(ShopPurse), "BeforeRemove"));

            state = okCount ? "on (FarmHeim farmer)" : "on (pays from purse; farmer's price check may show only bag coins)";
        }

        // The coins stack in the purse's own inventory, or null.
        static ItemDrop.ItemData PurseCoins()
        {
            // Null when the purse inventory doesn't exist yet.
            var inv = fPurse.GetValue(null) as Inventory;
            return inv == null ? null : inv.GetItem("$item_coins", -1, false);
        }

        static int BagCoins(Inventory inv)
        {
            int n = 0;
            // Sums every coin stack, since coins can sit in several slots.
            foreach (var it in inv.GetAllItems())
                if (it != null && it.m_shared.m_name == "$item_coins") n += it.m_stack;
            return n;
        }

        // The prefab argument may be a name or a GameObject; compare by name.
        static bool IsCoinPrefab(object prefab)
        {
            // Anything but a string or GameObject leaves n null and is not coins.
            string n = prefab as string;
            if (n == null && prefab is GameObject) n = ((GameObject)prefab).name;
            return n == "Coins" || n == "$item_coins";
        }

        // Postfix on the farmer's coin counter: add the coins in the purse to what the player's bag holds.
        static void AfterCount(Inventory inventory, object prefab, ref int __result)
        {
            // Only coin counts for the local player's own inventory grow. A bag of 30 and a purse
            // of 70 count as 100.
            if (!Enabled.Value || Player.m_localPlayer == null || inventory != Player.m_localPlayer.GetInventory() || !IsCoinPrefab(prefab)) return;
            var pc = PurseCoins();
            if (pc != null && pc.m_stack > 0) __result += pc.m_stack;
        }

        // Write the purse count for the HUD and refresh it.
        static void SyncPurse(ItemDrop.ItemData pc)
        {
            var p = Player.m_localPlayer;
            // The HUD reads the purse count as a string from custom data. A null purse writes "0".
            if (p != null) p.m_customData["buidel_items_hud_count"] = (pc != null ? pc.m_stack : 0).ToString();
            if (mUpdateHud != null) mUpdateHud.Invoke(null, null);
        }

        static int movedIn;

        // Before a buy: as much of the purse as fits goes into the bag; movedIn is how much was moved.
        static void BeforeBuy()
        {
            movedIn = 0;
            if (!Enabled.Value) return;
            var player = Player.m_localPlayer;
            var pc = PurseCoins();
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            if (player == null || pc == null || pc.m_stack <= 0 || go == null) return;
            var inv = player.GetInventory();
            try
            {
                fBlock.SetValue(null, true);
                int before = BagCoins(inv), want = pc.m_stack;
                while (want > 0)
                {
                    int n = Math.Min(want, Math.Max(1, pc.m_shared.m_maxStackSize));
                    var item = go.GetComponent<ItemDrop>().m_itemData.Clone();
                    item.m_dropPrefab = go;
                    item.m_stack = n;
                    if (!inv.AddItem(item)) break;
                    want -= n;
                }
                movedIn = Math.Max(0, BagCoins(inv) - before);
                pc.m_stack -= movedIn;
                SyncPurse(pc);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Shops Use The Coin Purse (before): " + e.Message); }
            finally { fBlock.SetValue(null, false); }
        }

        // After a buy: move the moved coins the buy didn't spend back from the bag into the purse.
        static Exception AfterBuy(Exception __exception)
        {
            if (movedIn <= 0) return __exception;
            var player = Player.m_localPlayer;
            try
            {
                var inv = player != null ? player.GetInventory() : null;
                if (inv == null) return __exception;
                int back = Math.Min(movedIn, BagCoins(inv));
                fBlock.SetValue(null, true);                 // RemoveItem raises the inventory event
                if (back > 0) inv.RemoveItem("$item_coins", back, -1, true);
                fBlock.SetValue(null, false);
                if (back > 0) mAddToPurse.Invoke(null, new object[] { back });
                SyncPurse(PurseCoins());
            }
            catch (Exception e) { Plugin.Log.LogWarning("Shops Use The Coin Purse (after): " + e.Message); }
            finally { fBlock.SetValue(null, false); movedIn = 0; }
            return __exception;
        }

        // Prefix on Inventory.RemoveItem: when coins are taken from the player's bag and it holds too few,
        // top the bag up from the purse first; the rest is then taken from the bag as usual.
        static void BeforeRemove(Inventory __instance, string __0, int __1)
        {
            // Only positive coin removals from the local player's inventory are touched. __0 is
            // the item name and __1 the amount.
            if (!Enabled.Value || __1 <= 0 || __0 != "$item_coins" || Player.m_localPlayer == null || __instance != Player.m_localPlayer.GetInventory()) return;
            try
            {
                // Enough coins in the bag already: the purse is left alone.
                int havePurse = BagCoins(__instance); if (havePurse >= __1) return;
                var pc = PurseCoins();
                var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
                if (pc == null || pc.m_stack <= 0 || go == null) return;
                // Only the shortfall moves, capped at the purse. Asked 100 with 30 in the bag and
                // 50 in the purse: 50 move, and the bag holds 80.
                int owed = Math.Min(__1 - havePurse, pc.m_stack);
                // The block flag is held for the whole top-up and always cleared in finally, even
                // when something throws.
                fBlock.SetValue(null, true);
                int before = BagCoins(__instance);
                while (owed > 0)
                {
                    // Added in stacks no larger than the coins' max stack size, and never below 1.
                    // 250 owed at max 100 goes in as 100, 100, 50.
                    int n = Math.Min(owed, Math.Max(1, pc.m_shared.m_maxStackSize));
                    var item = go.GetComponent<ItemDrop>().m_itemData.Clone();
                    item.m_dropPrefab = go;
                    item.m_stack = n;
                    if (!__instance.AddItem(item)) break;             // bag full
                    owed -= n;
                }
                // The purse loses only what the recount shows arrived in the bag, so coins that
                // didn't fit in a full bag stay in the purse.
                pc.m_stack -= Math.Max(0, BagCoins(__instance) - before);
                SyncPurse(pc);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Shops Use The Coin Purse: " + e.Message); }
            finally { fBlock.SetValue(null, false); }
        }
    }
}
