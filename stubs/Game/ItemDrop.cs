// Stand-in for the game's item pickup and its item data.
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name;

            public ItemType m_itemType;

            public StatusEffect m_equipStatusEffect;
        }

        public enum ItemType
        {
            Helmet = 6,
            Chest = 7,
            Ammo = 9,
            Legs = 11,
            Misc = 16,
            Shoulder = 17,
            Utility = 18,
            AmmoNonEquipable = 23,
            Trinket = 24,
        }

        public SharedData m_shared = new SharedData();

        public GameObject m_dropPrefab;

        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public int m_variant;

        public Vector2i m_gridPos;

        public bool m_equipped;

        public float m_durability = 100f;

        /// <summary>The tooltip text: the item's name.</summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1)
        {
            return item.m_shared.m_name;
        }
    }

    public ItemData m_itemData = new ItemData();
}
