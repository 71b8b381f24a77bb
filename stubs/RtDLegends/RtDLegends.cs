// Stand-in for the RtD Legends mod's plugin class: each part of its content patches itself in.
using BepInEx;
using HarmonyLib;

namespace RtDLegends
{
    [BepInPlugin("RtDLegends", "RtD Legends", "1.0.0")]
    public class RtDLegendsPlugin : BaseUnityPlugin
    {
        void Awake()
        {
            new Harmony("RtDLegends").PatchAll();
        }
    }
}
