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
    public ZNetView m_nview;

    public bool m_running;

    public bool IsRunning()
    {
        return m_running;
    }
}

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory();

    public ItemDrop.ItemData m_shoulderItem;

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData m_rightItem;

    public ItemDrop.ItemData m_leftItem;

    public bool m_inAttack;

    /// <summary>Whether the last hide of the hand items played the sheathe animation.</summary>
    public bool m_hideAnimation;

    public bool InAttack()
    {
        return m_inAttack;
    }

    public ItemDrop.ItemData GetRightItem()
    {
        return m_rightItem;
    }

    public ItemDrop.ItemData GetLeftItem()
    {
        return m_leftItem;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && (item == m_rightItem || item == m_leftItem);
    }

    /// <summary>Empties the hands (the right one only when asked), with the sheathe animation when asked.</summary>
    public void HideHandItems(bool onlyRightHand, bool animation)
    {
        m_rightItem = null;
        if (!onlyRightHand)
        {
            m_leftItem = null;
        }

        m_hideAnimation = animation;
    }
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

    public bool m_inDodge;

    /// <summary>The equip time the last equip took.</summary>
    public float m_lastEquipDuration;

    public bool InDodge()
    {
        return m_inDodge;
    }

    /// <summary>No menu, chat or console holds the keys here, so the player always takes input.</summary>
    public bool TakeInput()
    {
        return true;
    }

    /// <summary>Accepted but left as it is during an attack; otherwise equips the item in the right hand
    /// (taking its equip time) or unequips it.</summary>
    public bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (!item.IsEquipable())
        {
            return false;
        }

        if (InAttack())
        {
            return true;
        }

        if (IsItemEquiped(item))
        {
            if (m_rightItem == item)
            {
                m_rightItem = null;
            }

            if (m_leftItem == item)
            {
                m_leftItem = null;
            }
        }
        else
        {
            m_lastEquipDuration = item.m_shared.m_equipDuration;
            m_rightItem = item;
        }

        return true;
    }
}
