// Stand-in for the game's item pickup and its item data.
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name;

            public ItemType m_itemType;

            public float m_equipDuration = 1f;
        }

        public enum ItemType
        {
            None = 0,
            Material = 1,
            Consumable = 2,
            OneHandedWeapon = 3,
        }

        public SharedData m_shared = new SharedData();

        public bool IsEquipable()
        {
            return m_shared.m_itemType == ItemType.OneHandedWeapon;
        }
    }
}
