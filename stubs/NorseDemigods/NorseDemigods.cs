// Stand-in for the Norse Demigods mod: its plugin with the demigod skill, and its Helper's airborne check.
using System.Runtime.CompilerServices;
using BepInEx;

namespace NorseDemigods
{
    [BepInPlugin("NorseDemigods", "Norse Demigods", "1.0.0")]
    public class NorseDemigods : BaseUnityPlugin
    {
        public static NorseDemigods Instance;
        public Skills.SkillType SkillDemigod = (Skills.SkillType)"Demigod".GetStableHashCode();

        void Awake() { Instance = this; }
    }

    public static class Helper
    {
        // Off the ground counts as airborne, which is also true while attached (no ground contact).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsPlayerAirborne(Character character)
        {
            return character != null && !character.IsOnGround();
        }
    }
}
