// Stand-in for the game's Talker: the player's voice chat hook. Nothing calls into it; it exists so
// the player prefab carries it and the helper prefab can remove it.
using UnityEngine;

public class Talker : MonoBehaviour
{
}
