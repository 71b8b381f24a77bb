using Jewelcrafting;

namespace DemigodModTweaks
{
    // Gem effect power, summed over the sockets that carry the effect.
    public struct GemPower
    {
        [AdditivePower] public float Power;
    }
}
