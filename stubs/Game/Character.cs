// Stand-in for the game's characters: Character, Humanoid and Player.
using UnityEngine;

public class Character : MonoBehaviour
{
}

public class Humanoid : Character
{
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
}
