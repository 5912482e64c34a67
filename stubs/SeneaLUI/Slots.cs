// Working replacement of the SeneaL UI mod's inventory slots: the equipment row it lays out on the local player's inventory.
using System.Collections.Generic;

namespace SeneaLUI.Inv
{
    public static class Slots
    {
        /// <summary>Items moved into each inventory's equipment row, in order.</summary>
        public static readonly Dictionary<Inventory, List<ItemDrop.ItemData>> EquipRow = new Dictionary<Inventory, List<ItemDrop.ItemData>>();

        /// <summary>The row is laid out only on the local player's inventory.</summary>
        public static bool Ready(Inventory inv)
        {
            return inv != null && Player.m_localPlayer != null && Player.m_localPlayer.GetInventory() == inv;
        }

        public static void Relocate(Inventory inv, ItemDrop.ItemData item)
        {
            if (!EquipRow.TryGetValue(inv, out List<ItemDrop.ItemData> row))
            {
                row = EquipRow[inv] = new List<ItemDrop.ItemData>();
            }

            if (!row.Contains(item))
            {
                row.Add(item);
            }
        }

        public static void Changed(Inventory inv)
        {
            inv.Changed();
        }
    }
}
