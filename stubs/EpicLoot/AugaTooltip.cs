// Working replacement of EpicLoot's tooltip rows for the Auga interface.
using System;

namespace EpicLoot
{
    public static class AugaTooltip
    {
        /// <summary>The stat row of the item as Auga shows it: its label and its value.</summary>
        public static Tuple<string, string> PreprocessTooltipStat(ItemDrop.ItemData item, string label, string value)
        {
            return Tuple.Create(label, value);
        }
    }
}
