// Stand-in for the game's armor stand: an item used on it is queued for a free slot and hung there by the owner;
// the stand keeps only each slot's item name, and takes the item off again as a pickup of that item.
using UnityEngine;

public class ArmorStand : MonoBehaviour
{
    public ZNetView m_nview;

    public int m_slotCount = 4;

    private ItemDrop.ItemData m_queuedItem;

    private int m_queuedSlot;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private static int SlotKey(int index)
    {
        return (index + "_item").GetHashCode();
    }

    /// <summary>The user puts the item on the stand: it leaves the user's inventory and is queued for the first free slot, which the owner hangs it in.</summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        for (int index = 0; index < m_slotCount; index++)
        {
            if (m_nview.GetZDO().GetString(SlotKey(index)) == "")
            {
                user.GetInventory().RemoveItem(item);
                m_queuedItem = item;
                m_queuedSlot = index;
                UpdateAttach();
                return true;
            }
        }

        return false;
    }

    /// <summary>On the owner, hangs the queued item in its slot: the stand keeps its name, and the queue empties.</summary>
    public void UpdateAttach()
    {
        if (m_queuedItem == null || !m_nview.IsOwner())
        {
            return;
        }

        m_nview.GetZDO().Set(SlotKey(m_queuedSlot), m_queuedItem.m_shared.m_name);
        m_queuedItem = null;
    }

    /// <summary>Takes the slot's item off: a new pickup of the item named there, whose item data is loaded from what the stand's ZDO keeps for the slot; the slot empties.</summary>
    public void DropItem(int index)
    {
        string name = m_nview.GetZDO().GetString(SlotKey(index));
        if (name == "")
        {
            return;
        }

        ItemDrop pickup = new GameObject(name, typeof(ZNetView), typeof(ItemDrop)).GetComponent<ItemDrop>();
        pickup.m_itemData.m_shared.m_name = name;
        pickup.transform.position = transform.position;
        ItemDrop.LoadFromZDO(index, pickup.m_itemData, m_nview.GetZDO());
        m_nview.GetZDO().Set(SlotKey(index), "");
    }
}
