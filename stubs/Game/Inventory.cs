// Stand-in for the game's inventory.
using System;
using System.Collections.Generic;

public class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Action m_onChanged;

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public void Changed()
    {
        m_onChanged?.Invoke();
    }

    public int m_width = 8;

    public int m_height = 4;

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        return m_inventory.Find(item => item.m_gridPos.x == x && item.m_gridPos.y == y);
    }

    /// <summary>Raised after the inventory changed; the plain inventory has nothing to update.</summary>
    public void Changed(bool itemAdded = false, bool itemRemoved = false)
    {
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        bool removed = m_inventory.Remove(item);
        Changed();
        return removed;
    }

    /// <summary>An item is cheated when a cheated item of that name is held.</summary>
    public bool ItemCheated(string name)
    {
        return false;
    }

    /// <summary>Adds a new stack of the named item.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool cheated = false, bool pickedUp = false)
    {
        var item = new ItemDrop.ItemData { m_stack = stack, m_quality = quality, m_variant = variant, m_crafterID = crafterID, m_crafterName = crafterName };
        item.m_shared.m_name = name;
        m_inventory.Add(item);
        Changed();
        return item;
    }
}
