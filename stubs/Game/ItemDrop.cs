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

            public float m_movementModifier;

            public bool m_useDurability;

            public float m_durabilityDrain;

            public float m_equipDuration = 1f;

            public StatusEffect m_equipStatusEffect;

            public string m_description = "";

            public float m_blockPower;

            public float m_blockPowerPerLevel;

            public float m_deflectionForce;

            public int m_value;
        }

        public enum ItemType
        {
            None = 0,
            Shoulder = 17,
Material = 1,Consumable = 2,OneHandedWeapon = 3        ,Helmet = 6,Chest = 7,Ammo = 9,Legs = 11,Misc = 16,Utility = 18,AmmoNonEquipable = 23,Trinket = 24,Bow = 4,Shield = 5}

        public SharedData m_shared = new SharedData();

        public bool m_equipped;

        public int m_quality = 1;

        public float m_durability = 100f;

        public int m_variant;

        public int m_worldLevel;

        public long m_crafterID;

        public string m_crafterName = "";

        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public bool IsEquipable()
        {
            return m_shared.m_itemType == ItemType.OneHandedWeapon;
        }

        public GameObject m_dropPrefab;

        public Vector2i m_gridPos;

        /// <summary>The tooltip text: the item's name.</summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1)
        {
            return item.m_shared.m_name;
        }

        public int m_stack = 1;

        /// <summary>The base block power, raised per quality level above the first.</summary>
        public float GetBaseBlockPower(int quality)
        {
            return m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;
        }

        /// <summary>The tooltip text: the item's name and, for a shield, its block power at the quality and its deflection force.</summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting)
        {
            if (item.m_shared.m_itemType != ItemType.Shield)
            {
                return item.m_shared.m_name;
            }

            return item.m_shared.m_name + "\n$item_blockarmor: <color=orange>" + item.GetBaseBlockPower(qualityLevel) + "</color>\n$item_blockforce: <color=orange>" + item.m_shared.m_deflectionForce + "</color>";
        }
    }

    public ItemData m_itemData = new ItemData();

    public void SetQuality(int quality)
    {
        m_itemData.m_quality = quality;
    }

    /// <summary>Writes the pickup's item data to its own ZDO (index -1), where LoadFromZDO reads it back.</summary>
    public void Save()
    {
        ZNetView nview = GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid() || !nview.IsOwner())
        {
            return;
        }

        var pkg = new ZPackage();
        pkg.Write(m_itemData.m_quality);
        pkg.Write(m_itemData.m_durability);
        pkg.Write(m_itemData.m_variant);
        pkg.Write(m_itemData.m_worldLevel);
        pkg.Write(m_itemData.m_crafterID);
        pkg.Write(m_itemData.m_crafterName);
        pkg.Write(m_itemData.m_customData.Count);
        foreach (KeyValuePair<string, string> kv in m_itemData.m_customData)
        {
            pkg.Write(kv.Key);
            pkg.Write(kv.Value);
        }

        nview.GetZDO().Set(-1, pkg.GetArray());
    }

    /// <summary>Loads the item data the ZDO keeps under the index (-1: a pickup's own); where none is kept the item stays as it is.</summary>
    public static void LoadFromZDO(int index, ItemData itemData, ZDO zdo)
    {
        byte[] data = zdo.GetByteArray(index, null);
        if (data == null || data.Length == 0)
        {
            return;
        }

        var pkg = new ZPackage(data);
        itemData.m_quality = pkg.ReadInt();
        itemData.m_durability = pkg.ReadSingle();
        itemData.m_variant = pkg.ReadInt();
        itemData.m_worldLevel = pkg.ReadInt();
        itemData.m_crafterID = pkg.ReadLong();
        itemData.m_crafterName = pkg.ReadString();
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            itemData.m_customData[pkg.ReadString()] = pkg.ReadString();
        }
    }
}
