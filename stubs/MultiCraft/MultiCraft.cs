// Stand-in for the MultiCraft mod: its plugin and the helper that counts what the player carries
// for a craft (with the flag it holds while its own container loop runs).
using System.Runtime.CompilerServices;
using BepInEx;

namespace MultiCraft
{
    [BepInPlugin("MultiCraft", "MultiCraft", "1.0.0")]
    public class MultiCraftPlugin : BaseUnityPlugin { }

    public static class Helper
    {
        public static bool CraftFromContainersRunning;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int GetAvailableItems(string itemName)
        {
            Player p = Player.m_localPlayer;
            return p != null ? p.GetInventory().CountItems(itemName) : 0;
        }
    }
}
