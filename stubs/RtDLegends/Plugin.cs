// Stand-in for the RtD Legends content mod's plugin class: patches its content into the game.
using BepInEx;
using HarmonyLib;

namespace RtDLegends
{
    [BepInPlugin("RtDLegends", "RtD Legends", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        void Awake() { new Harmony("RtDLegends").PatchAll(typeof(Plugin).Assembly); }
    }
}
