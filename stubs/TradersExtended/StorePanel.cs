// Working replacement of TradersExtended's store panel: the item picked to sell, and its sale.
namespace TradersExtended
{
    public static class StorePanel
    {
        public class ItemToSell
        {
            public ItemDrop.ItemData item;
        }

        public static ItemToSell selectedItem;

        /// <summary>Takes the picked item from the local player's inventory, pays its value in the store's coins and refills the store's list.</summary>
        public static void SellSelectedItem(StoreGui storeGui)
        {
            if (selectedItem == null || Player.m_localPlayer == null)
            {
                return;
            }

            Player.m_localPlayer.GetInventory().RemoveItem(selectedItem.item);
            Player.m_localPlayer.GetInventory().AddItem(storeGui.m_coinPrefab.gameObject.name, selectedItem.item.m_shared.m_value * selectedItem.item.m_stack, storeGui.m_coinPrefab.m_itemData.m_quality, storeGui.m_coinPrefab.m_itemData.m_variant, 0L, "");
            selectedItem = null;
            storeGui.FillList();
        }
    }
}
