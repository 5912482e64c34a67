// Working replacement of EpicLoot's player extensions: the player's equipped magic items.
using System.Collections.Generic;

namespace EpicLoot
{
    public static class PlayerExtensions
    {
        /// <summary>The custom-data key a magic item keeps its enchantments under: its magic item component's id.</summary>
        public const string MagicItemKey = "EpicLoot." + nameof(MagicItemComponent);

        public static List<ItemDrop.ItemData> GetMagicEquipment(this Player player)
        {
            return player.GetInventory().m_inventory.FindAll(item => item.m_equipped && item.m_customData.ContainsKey(MagicItemKey));
        }
    }
}
