// Stand-in for the Forge of Enchantment mod's plugin class: its settings, its catalog load, its
// forge station prefab in ZNetScene, and the per-frame refresh of the local player's enchant totals.
using BepInEx;
using BepInEx.Configuration;
using ForgeOfEnchantment.Effects;
using ForgeOfEnchantment.Integration;
using HarmonyLib;
using UnityEngine;

namespace ForgeOfEnchantment
{
    /// <summary>
    /// Awake binds the reel setting, builds an inactive, persistent forge prefab, has a
    /// ZNetScene.Awake prefix add it once to the prefab list, and loads the catalog. Update
    /// refreshes the enchant totals every frame.
    /// </summary>
    [BepInPlugin("ForgeOfEnchantment", "Forge of Enchantment", "1.4.0")]
    public class ForgeOfEnchantmentPlugin : BaseUnityPlugin
    {
        internal static ConfigEntry<int> BaseReels;
        static GameObject forge;

        void Awake()
        {
            BaseReels = Config.Bind("General", "Base reels", 3, "Enchants offered when a trophy is set (1 to 3).");
            GameObject holder = new GameObject("FoE_Prefabs");
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
            forge = new GameObject("foe_forge");
            forge.transform.SetParent(holder.transform, false);
            forge.AddComponent<CraftingStation>().m_name = "$foe_station_name";
            Piece piece = forge.AddComponent<Piece>();
            piece.m_name = "$foe_station_name";
            piece.m_category = Piece.PieceCategory.Crafting;
            piece.m_canBeRemoved = false;
            new Harmony("ForgeOfEnchantment").Patch(AccessTools.Method(typeof(ZNetScene), "Awake"),
                prefix: new HarmonyMethod(typeof(ForgeOfEnchantmentPlugin), nameof(BeforeSceneAwake)));
            CatalogLoader.Load();
        }

        static void BeforeSceneAwake(ZNetScene __instance)
        {
            if (!__instance.m_prefabs.Contains(forge)) __instance.m_prefabs.Add(forge);
        }

        void Update()
        {
            SocketEffectService.Refresh(Player.m_localPlayer);
        }
    }
}
