// Stand-in for the game's MusicMan and ZSFX: the music player and the game's own sound-effect sources.
using UnityEngine;

public class MusicMan : MonoBehaviour
{
}

public class ZSFX : MonoBehaviour
{
}
