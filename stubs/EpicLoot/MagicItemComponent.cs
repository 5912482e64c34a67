// Working replacement of EpicLoot's magic item component: an item's enchantment, kept in its custom data.
using EpicLoot.Data;

namespace EpicLoot
{
    public class MagicItemComponent : CustomItemData
    {
        /// <summary>The enchantment as last loaded; null when the item has none.</summary>
        public string Enchantment;

        public override void Load()
        {
            Item.m_customData.TryGetValue(Id, out Enchantment);
        }
    }
}
