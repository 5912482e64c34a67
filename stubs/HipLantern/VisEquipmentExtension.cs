// Working replacement of the Hip Lantern mod's visible-equipment extension: whether a character's lantern model shows lit.
using System.Collections.Generic;

namespace HipLantern
{
    public static class VisEquipmentExtension
    {
        public static readonly Dictionary<VisEquipment, bool> Lit = new Dictionary<VisEquipment, bool>();

        public static void SetLanternState(this VisEquipment vis, ItemDrop.ItemData item)
        {
            Lit[vis] = LanternItem.IsLightEnabled(item);
        }
    }
}
