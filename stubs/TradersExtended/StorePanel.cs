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

        /// <summary>Takes the picked item from the local player's inventory and refills the store's list.</summary>
        public static void SellSelectedItem(StoreGui storeGui)
        {
            if (selectedItem == null || Player.m_localPlayer == null)
            {
                return;
            }

            Player.m_localPlayer.GetInventory().RemoveItem(selectedItem.item);
            selectedItem = null;
            storeGui.FillList();
        }
    }
}
