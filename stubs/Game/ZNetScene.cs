// Stand-in for the game's scene of networked objects and prefabs.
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
}
