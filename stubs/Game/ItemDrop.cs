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

            public float m_movementModifier;

            public bool m_useDurability;

            public float m_durabilityDrain;
        }

        public enum ItemType
        {
            None = 0,
            Shoulder = 17,
        }

        public SharedData m_shared = new SharedData();

        public bool m_equipped;

        public float m_durability;
    }
}
