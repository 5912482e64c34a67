// Working replacement of the SeneaL UI mod's backpack support: on while a backpack mod is present, knows its backpack items by name.
using System.Collections.Generic;

namespace SeneaLUI.Mods
{
    public static class Backpacks
    {
        /// <summary>Set while a backpack mod is present; none is here, so it starts off.</summary>
        public static bool On;

        /// <summary>Item names of the backpacks the backpack mod adds.</summary>
        public static readonly HashSet<string> Names = new HashSet<string>();

        public static bool IsBackpack(ItemDrop.ItemData item)
        {
            return item?.m_shared != null && Names.Contains(item.m_shared.m_name);
        }
    }
}
