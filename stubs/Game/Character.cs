// Stand-in for the game's characters: Character, Humanoid and Player.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    public SEMan m_seman = new SEMan();

    /// <summary>The messages shown to this character, oldest first.</summary>
    public readonly List<string> m_messages = new List<string>();

    public SEMan GetSEMan()
    {
        return m_seman;
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        m_messages.Add(msg);
    }
}

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory();

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && item.m_equipped;
    }

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null)
        {
            return false;
        }

        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item != null)
        {
            item.m_equipped = false;
        }
    }

    /// <summary>Takes the item out of the inventory (unequipped first); the ground is not modelled.</summary>
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (item.m_equipped)
        {
            UnequipItem(item, false);
        }

        return inventory.m_inventory.Remove(item);
    }

    public void DrainEquipedItemDurability(ItemDrop.ItemData item, float dt)
    {
        item.m_durability -= dt;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
}
