// Stand-in for the game's item pickup and its item data.
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name = "";

            public string m_description = "";

            public ItemType m_itemType;

            public float m_blockPower;

            public float m_blockPowerPerLevel;

            public float m_deflectionForce;
        }

        public enum ItemType
        {
            None = 0,
            Material = 1,
            Consumable = 2,
            OneHandedWeapon = 3,
            Bow = 4,
            Shield = 5,
        }

        public SharedData m_shared = new SharedData();

        public int m_stack = 1;

        public int m_quality = 1;

        public int m_variant;

        public GameObject m_dropPrefab;

        /// <summary>The base block power, raised per quality level above the first.</summary>
        public float GetBaseBlockPower(int quality)
        {
            return m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;
        }
    }

    public ItemData m_itemData = new ItemData();
}
