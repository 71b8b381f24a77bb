using Jewelcrafting;

namespace DemigodModTweaks
{
    // Gem effect powers, each summed over the sockets that carry the effect.
    public struct GemCare
    {
        [AdditivePower] public float Repair;
        [AdditivePower] public float Wear;
    }
}
