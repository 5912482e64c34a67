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
    public Inventory m_inventory = new Inventory();

    public ItemDrop.ItemData m_shoulderItem;

    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public void Load(ZPackage pkg)
    {
        Debug.Log("Player " + name + " loaded");
    }

    public void OnSpawned(bool spawnValkyrie)
    {
        Debug.Log("Player " + name + " spawned" + (spawnValkyrie ? " with valkyrie" : ""));
    }

    public void OnRespawn()
    {
        Debug.Log("Player " + name + " respawned");
    }
}
