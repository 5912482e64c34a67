// Working replacement of EpicLoot's per-item data: the item's components, each loaded from the item's custom data.
using System.Collections.Generic;

namespace EpicLoot.Data
{
    public class ItemInfo
    {
        private readonly ItemDrop.ItemData m_item;
        private readonly Dictionary<string, CustomItemData> m_components = new Dictionary<string, CustomItemData>();

        public ItemInfo(ItemDrop.ItemData item)
        {
            m_item = item;
        }

        /// <summary>Loads every component again from the item's custom data.</summary>
        public void LoadAll()
        {
            foreach (CustomItemData component in m_components.Values)
            {
                component.Load();
            }
        }

        /// <summary>The component of type T under the key, made (not yet loaded) on first ask.</summary>
        public T Get<T>(string key) where T : CustomItemData, new()
        {
            string id = typeof(T).FullName + key;
            if (!m_components.TryGetValue(id, out CustomItemData component))
            {
                component = new T { Item = m_item, Id = id };
                m_components[id] = component;
            }

            return (T)component;
        }
    }
}
