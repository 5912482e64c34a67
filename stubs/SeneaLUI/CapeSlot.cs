// Working replacement of the SeneaL UI mod's cape slot: holds the cape worn beside a backpack on the shoulder.
using UnityEngine;

namespace SeneaLUI.Mods
{
    public static class CapeSlot
    {
        public static ItemDrop.ItemData Item;

        public static Humanoid _owner;

        /// <summary>The movement modifier the cape in the slot adds for its owner.</summary>
        public static float MovementModifier;

        public static void Set(Humanoid owner, ItemDrop.ItemData item, bool triggerEquipEffects)
        {
            if (Item != null && Item != item)
            {
                Item.m_equipped = false;
            }

            Item = item;
            _owner = owner;
            if (item != null)
            {
                item.m_equipped = true;
                if (triggerEquipEffects)
                {
                    Debug.Log(item.m_shared.m_name + " worn in the cape slot");
                }
            }
        }

        public static void UpdateModifiers(Humanoid owner)
        {
            MovementModifier = Item != null && owner == _owner ? Item.m_shared.m_movementModifier : 0f;
        }

        public static void UpdateEquipment(Humanoid owner, float dt)
        {
            if (Item != null && owner == _owner && Item.m_shared.m_useDurability)
            {
                Item.m_durability -= Item.m_shared.m_durabilityDrain * dt;
            }
        }
    }
}
