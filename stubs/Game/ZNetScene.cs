// Stand-in for the game's scene of networked objects and prefabs.
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetPrefab(string name)
    {
        return m_prefabs.Find(prefab => prefab != null && prefab.name == name);
    }
}
