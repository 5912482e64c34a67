// Working replacement of EpicLoot's effect cache: the magic items each player's effect totals were drawn from, until reset.
using System.Collections.Generic;

namespace EpicLoot
{
    public static class EquipmentEffectCache
    {
        public static readonly Dictionary<Player, List<ItemDrop.ItemData>> Items = new Dictionary<Player, List<ItemDrop.ItemData>>();

        public static void Reset(Player player)
        {
            Items.Remove(player);
        }
    }
}
