// Stand-in for the Star Level System mod's plugin class.
using BepInEx;
using BepInEx.Logging;

namespace StarLevelSystem
{
    [BepInPlugin("MidnightsFX.StarLevelSystem", "StarLevelSystem", "0.9.0")]
    public class StarLevelSystem : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        void Awake() { Log = Logger; }
    }
}
