// Working replacement of the SeneaL UI mod's key pouch: the free key cell, and telling the inventory it changed.
namespace SeneaLUI.Inv
{
    public static class Pouch
    {
        /// <summary>The first empty key cell; (-1, -1) when none is free.</summary>
        public static Vector2i FreeKey(Inventory inv)
        {
            for (int x = 0; x < Slots.KeySlotCount; x++)
            {
                if (inv.GetItemAt(x, Slots.EqRow(inv) + 1) == null)
                {
                    return new Vector2i(x, Slots.EqRow(inv) + 1);
                }
            }

            return new Vector2i(-1, -1);
        }

        public static void Changed(Inventory inv)
        {
            inv.Changed();
        }
    }
}
