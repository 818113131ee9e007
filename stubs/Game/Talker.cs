// Stand-in for the game's Talker (not the game): only the kinds of spoken text.
using UnityEngine;

public class Talker : MonoBehaviour
{
    public enum Type { Whisper, Normal, Shout, Ping }
}
