// Working replacement of the SeneaL UI mod's inventory cells: the equipment row, the key cells, and the checks and moves on them.
using System;

namespace SeneaLUI.Inv
{
    /// <summary>
    /// SeneaL keeps the last two rows of the player's inventory: the equipment row (EqRow), one cell
    /// per slot (head 0, cape 1, chest 2, belt 3, legs 4, trinket 5, charm 7), and under it the key
    /// cells, KeySlotCount of them from the left. The rows above it are the main rows.
    /// </summary>
    public static class Slots
    {
        public const int CharmSlot = 7;

        public static int KeySlotCount = 2;

        public static bool KeysOn => KeySlotCount > 0;

        public static bool IsPlayer(Inventory inv)
        {
            Player player = Player.m_localPlayer;
            return inv != null && player != null && player.GetInventory() == inv;
        }

        /// <summary>The layout needs a main row above its own two rows.</summary>
        public static bool Ready(Inventory inv)
        {
            return inv != null && inv.m_height > 2;
        }

        public static void Changed(Inventory inv)
        {
            inv.Changed();
        }

        public static int EqRow(Inventory inv)
        {
            return inv.m_height - 2;
        }

        public static bool IsEquipCell(Inventory inv, int x, int y)
        {
            return y == EqRow(inv) && x >= 0 && x <= CharmSlot;
        }

        public static bool IsKeyCell(Inventory inv, int x, int y)
        {
            return y == EqRow(inv) + 1 && x >= 0 && x < KeySlotCount;
        }

        public static Vector2i SlotCell(Inventory inv, int slot)
        {
            return new Vector2i(slot, EqRow(inv));
        }

        public static bool Shown(int slot)
        {
            return slot >= 0 && slot <= CharmSlot;
        }

        /// <summary>A charm is a wisplight.</summary>
        public static bool IsCharm(ItemDrop.ItemData item)
        {
            return item?.m_shared?.m_equipStatusEffect is SE_Demister;
        }

        public static bool IsKey(ItemDrop.ItemData item)
        {
            return item?.m_shared?.m_name != null && item.m_shared.m_name.EndsWith("key", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The equipment slot an item takes, or -1 for none.</summary>
        public static int SlotFor(ItemDrop.ItemData item)
        {
            if (IsCharm(item))
            {
                return CharmSlot;
            }

            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet: return 0;
                case ItemDrop.ItemData.ItemType.Shoulder: return 1;
                case ItemDrop.ItemData.ItemType.Chest: return 2;
                case ItemDrop.ItemData.ItemType.Utility: return 3;
                case ItemDrop.ItemData.ItemType.Legs: return 4;
                case ItemDrop.ItemData.ItemType.Trinket: return 5;
                default: return -1;
            }
        }

        /// <summary>A key cell takes a dungeon key, an equipment cell the item of its slot, a main cell anything.</summary>
        public static bool Fits(Inventory inv, ItemDrop.ItemData item, int x, int y)
        {
            if (IsKeyCell(inv, x, y))
            {
                return item.m_shared.m_name != null && item.m_shared.m_name.EndsWith("key", StringComparison.OrdinalIgnoreCase);
            }

            if (IsEquipCell(inv, x, y))
            {
                return SlotFor(item) == x;
            }

            return y < EqRow(inv);
        }

        /// <summary>Moves the item into its slot's cell; an item already there is evicted.</summary>
        public static void Relocate(Inventory inv, ItemDrop.ItemData item)
        {
            int slot = SlotFor(item);
            if (slot < 0)
            {
                return;
            }

            Vector2i cell = SlotCell(inv, slot);
            ItemDrop.ItemData held = inv.GetItemAt(cell.x, cell.y);
            if (held != null && held != item)
            {
                Evict(inv, held);
            }

            item.m_gridPos = cell;
        }

        /// <summary>Moves the item to a free main cell, if there is one.</summary>
        public static void Evict(Inventory inv, ItemDrop.ItemData item)
        {
            Vector2i cell = FindMain(inv, true);
            if (cell.x >= 0)
            {
                item.m_gridPos = cell;
            }
        }

        /// <summary>The first free main cell, past the hotbar row when asked; (-1, -1) when none is free.</summary>
        public static Vector2i FindMain(Inventory inv, bool skipHotbar)
        {
            for (int y = skipHotbar ? 1 : 0; y < EqRow(inv); y++)
            {
                for (int x = 0; x < inv.m_width; x++)
                {
                    if (inv.GetItemAt(x, y) == null)
                    {
                        return new Vector2i(x, y);
                    }
                }
            }

            return new Vector2i(-1, -1);
        }
    }
}
