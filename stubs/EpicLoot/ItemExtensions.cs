// Working replacement of EpicLoot's item extensions: each item's EpicLoot data, one per item.
using System.Runtime.CompilerServices;

namespace EpicLoot.Data
{
    public static class ItemExtensions
    {
        private static readonly ConditionalWeakTable<ItemDrop.ItemData, ItemInfo> s_data = new ConditionalWeakTable<ItemDrop.ItemData, ItemInfo>();

        public static ItemInfo Data(this ItemDrop.ItemData item)
        {
            return s_data.GetValue(item, i => new ItemInfo(i));
        }
    }
}
