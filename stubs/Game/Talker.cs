// Stand-in for the game's talker and its kinds of chat line.
using UnityEngine;

public class Talker : MonoBehaviour
{
    public enum Type
    {
        Whisper,
        Normal,
        Shout,
        Ping,
    }
}
