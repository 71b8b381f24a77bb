// Stand-in for the Jewelcrafting mod's plugin class: its settings, its own gem effects and the
// patch that adds its gem items to ObjectDB.
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace Jewelcrafting
{
    /// <summary>
    /// Awake sets the Instance that API.IsLoaded checks, binds the break chance, loads its gem
    /// effects and hooks GemStones.AddItems to run after ObjectDB.Awake.
    /// </summary>
    [BepInPlugin("org.bepinex.plugins.jewelcrafting", "Jewelcrafting", "1.5.0")]
    public class Jewelcrafting : BaseUnityPlugin
    {
        public static Jewelcrafting Instance;
        internal ConfigEntry<float> BreakChance;

        const string OwnEffects =
            "fire starter:\n  slot: [ sword, axe, club, knife ]\n  gem: red\n  power: [ 10, 15, 20 ]\n" +
            "vitality:\n  slot: [ head, chest, legs ]\n  gem: red\n  power: [ 4, 6, 8 ]\n" +
            "stag strike:\n  slot: [ sword, axe, club, knife, polearm, spear ]\n  gem: eikthyr\n  power: [ 12 ]\n" +
            "root grip:\n  slot: shield\n  gem: elder\n  power: [ 10 ]\n";

        void Awake()
        {
            Instance = this;
            BreakChance = Config.Bind("Socket System", "Gem break chance", 100f, "Chance in percent that a gem taken out of a socket breaks. Boss gems never break.");
            API.AddGemConfig(OwnEffects);
            new Harmony(Info.Metadata.GUID).Patch(AccessTools.Method(typeof(ObjectDB), "Awake"), postfix: new HarmonyMethod(AccessTools.Method(typeof(GemStones), nameof(GemStones.AddItems))));
        }
    }
}
