// Stand-in for the Vikings for Hire mod's plugin class: its settings (the bounty trust threshold and
// the trader's Orders list) and the trust titles.
using BepInEx;
using BepInEx.Configuration;

namespace ValheimNpc
{
    [BepInPlugin("com.valheimnpc.vikings", "Vikings for Hire", "0.9.0")]
    public class VikingsForHire : BaseUnityPlugin
    {
        internal static ConfigEntry<int> BountyTrustThreshold;
        internal static ConfigEntry<string> Orders;

        void Awake()
        {
            BountyTrustThreshold = Config.Bind("Reputation", "BountyTrustThreshold", -25,
                "Bounty hunters come after a player whose trust is at or below this.");
            Orders = Config.Bind("Trader", "Orders", "SwordBronze:60,ShieldBronzeBuckler:50,HelmetBronze:40",
                "Items on the trader's Orders page, as prefab:price, comma-separated.");
        }
    }

    public static class Reputation
    {
        public static string Title(int trust)
        {
            if (trust <= -50) return "Outlaw";
            if (trust <= -10) return "Distrusted";
            if (trust < 0) return "Doubted";
            if (trust < 25) return "Newcomer";
            if (trust < 75) return "Trusted";
            return "Shield-friend";
        }
    }
}
