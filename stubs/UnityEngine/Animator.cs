// Stand-in for Unity's Animator: a playback speed. Nothing animates.
namespace UnityEngine
{
    public class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
    }
}
