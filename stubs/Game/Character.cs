// Stand-in for the game's characters: Character, Humanoid and Player.
using UnityEngine;

public class Character : MonoBehaviour
{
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
