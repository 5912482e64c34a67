// Stand-in for the game's characters: Character, Humanoid and Player.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        ForestMonsters,
        Dverger,
    }

    public Faction m_faction;

    public bool m_boss;

    public bool m_tamed;

    /// <summary>Every character in the world.</summary>
    public static List<Character> GetAllCharacters()
    {
        return new List<Character>(FindObjectsByType<Character>(FindObjectsSortMode.None));
    }

    public bool IsTamed()
    {
        return m_tamed;
    }

    public bool IsBoss()
    {
        return m_boss;
    }

    public bool IsPlayer()
    {
        return this is Player;
    }

    public Faction GetFaction()
    {
        return m_faction;
    }
}

public class Humanoid : Character
{
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
}
