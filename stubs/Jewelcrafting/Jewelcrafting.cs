// Stand-in for the Jewelcrafting mod's plugin class.
using BepInEx;

namespace Jewelcrafting
{
    [BepInPlugin("org.bepinex.plugins.jewelcrafting", "Jewelcrafting", "1.5.0")]
    public class Jewelcrafting : BaseUnityPlugin
    {
        public static Jewelcrafting Instance;
        void Awake() { Instance = this; }
    }
}
