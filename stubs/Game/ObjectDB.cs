// Stand-in for the game's item and status effect database.
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();

    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetItemPrefab(string name)
    {
        return m_items.Find(item => item != null && item.name == name);
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        // The game matches a stable hash of the name; this stub uses string.GetHashCode.
        return m_StatusEffects.Find(se => se != null && se.name.GetHashCode() == nameHash);
    }
}
