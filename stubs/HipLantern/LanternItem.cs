// Working replacement of the Hip Lantern mod's lantern item: recognising it, its light state in the item's data, and its slot.
using System;

namespace HipLantern
{
    public static class LanternItem
    {
        /// <summary>The custom-data key the lantern keeps its state under, as JSON.</summary>
        public const string StateKey = "HipLanternState";

        public static bool IsLanternItem(ItemDrop.ItemData item)
        {
            return item?.m_shared != null && item.m_shared.m_name == "$item_hiplantern";
        }

        /// <summary>A lantern with no saved state is lit.</summary>
        public static bool IsLightEnabled(ItemDrop.ItemData item)
        {
            return !item.m_customData.TryGetValue(StateKey, out string state) || state.IndexOf("\"lightEnabled\":false", StringComparison.Ordinal) < 0;
        }

        public static bool SetLightEnabled(ItemDrop.ItemData item, bool enabled)
        {
            if (!IsLanternItem(item))
            {
                return false;
            }

            item.m_customData[StateKey] = enabled ? "{\"lightEnabled\":true}" : "{\"lightEnabled\":false}";
            return true;
        }

        public static ItemDrop.ItemData GetEquippedLantern(Player player)
        {
            return player == null ? null : player.GetInventory().m_inventory.Find(item => item.m_equipped && IsLanternItem(item));
        }

        /// <summary>Gives the worn lantern the utility slot, or the item type itemSlotType names.</summary>
        public static void PatchLanternItemOnConfigChange()
        {
            ItemDrop.ItemData lantern = GetEquippedLantern(Player.m_localPlayer);
            if (lantern != null)
            {
                lantern.m_shared.m_itemType = HipLantern.itemSlotUtility.Value ? ItemDrop.ItemData.ItemType.Utility : HipLantern.itemSlotType.Value;
            }
        }
    }
}
