// Stand-in for the game's armor stand: an item queued for a slot is hung there, and taken off again as a pickup.
using UnityEngine;

public class ArmorStand : MonoBehaviour
{
    public ZNetView m_nview;

    private ItemDrop.ItemData m_queuedItem;

    private int m_queuedSlot;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>On the owner, hangs the queued item in its slot: the queue empties.</summary>
    public void UpdateAttach()
    {
        if (m_queuedItem == null || !m_nview.IsOwner())
        {
            return;
        }

        m_queuedItem = null;
    }

    /// <summary>Takes the slot's item off: a new pickup whose item data is loaded from what the stand's ZDO keeps for the slot.</summary>
    public void DropItem(int index)
    {
        ItemDrop pickup = new GameObject("Item", typeof(ZNetView), typeof(ItemDrop)).GetComponent<ItemDrop>();
        pickup.transform.position = transform.position;
        ItemDrop.LoadFromZDO(index, pickup.m_itemData, m_nview.GetZDO());
    }
}
