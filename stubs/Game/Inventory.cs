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
}
