// Stand-in for the game's scene of networked objects and prefabs.
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    /// <summary>The prefabs by the hash of their name.</summary>
    public readonly System.Collections.Generic.Dictionary<int, GameObject> m_namedPrefabs = new System.Collections.Generic.Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetPrefab(int hash)
    {
        return m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    }

    public System.Collections.Generic.List<GameObject> m_prefabs = new System.Collections.Generic.List<GameObject>();

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p != null && p.name == name);

    /// <summary>Loads the object a ZDO was kept for: an instance of its prefab on that ZDO.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        ZNetView.m_initZDO = zdo;
        return Object.Instantiate(GetPrefab(zdo.GetPrefab()), zdo.GetPosition(), Quaternion.identity);
    }

    /// <summary>The object whose network data has this id.</summary>
    public GameObject FindInstance(ZDOID id)
    {
        foreach (ZNetView view in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
        {
            if (view.IsValid() && view.GetZDO().m_uid.Equals(id))
            {
                return view.gameObject;
            }
        }

        return null;
    }
}
