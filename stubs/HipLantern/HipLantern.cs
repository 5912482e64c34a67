// Working replacement of the Hip Lantern mod: the plug-in the loader starts under its GUID, with its slot settings.
using BepInEx;
using BepInEx.Configuration;

namespace HipLantern
{
    [BepInPlugin("shudnal.HipLantern", "Hip Lantern", "0.0.1")]
    public class HipLantern : BaseUnityPlugin
    {
        public static ConfigEntry<bool> itemSlotUtility;

        public static ConfigEntry<ItemDrop.ItemData.ItemType> itemSlotType;

        private void Awake()
        {
            itemSlotUtility = Config.Bind("Item", "Utility slot", true, "The lantern takes the utility slot. Off gives it the item type of Slot type.");
            itemSlotType = Config.Bind("Item", "Slot type", ItemDrop.ItemData.ItemType.Misc, "The lantern's item type while it is not in the utility slot.");
            itemSlotUtility.SettingChanged += (sender, args) => LanternItem.PatchLanternItemOnConfigChange();
            itemSlotType.SettingChanged += (sender, args) => LanternItem.PatchLanternItemOnConfigChange();
        }
    }
}
