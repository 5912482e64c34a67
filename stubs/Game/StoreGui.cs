// Stand-in for the game's trader store window.
using UnityEngine;

public class StoreGui : MonoBehaviour
{
    public EffectList m_sellEffects = new EffectList();

    public Trader m_trader;

    public ItemDrop m_coinPrefab;

    public void FillList()
    {
    }

    /// <summary>Sells the item the store offers to buy: takes it from the local player and pays its value in coins.</summary>
    public void SellItem()
    {
        ItemDrop.ItemData item = GetSellableItem();
        if (item == null)
        {
            return;
        }

        Inventory inventory = Player.m_localPlayer.GetInventory();
        inventory.RemoveItem(item);
        inventory.AddItem(m_coinPrefab.gameObject.name, item.m_shared.m_value * item.m_stack, m_coinPrefab.m_itemData.m_quality, m_coinPrefab.m_itemData.m_variant, 0L, "");
        m_sellEffects.Create(transform.position, Quaternion.identity);
        m_trader.OnSold();
        FillList();
    }

    /// <summary>The first item of the local player's inventory that has a value, or null.</summary>
    public ItemDrop.ItemData GetSellableItem()
    {
        return Player.m_localPlayer == null ? null : Player.m_localPlayer.GetInventory().GetAllItems().Find(item => item.m_shared.m_value > 0);
    }
}
