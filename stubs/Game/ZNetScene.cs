// Stand-in for the game's scene of networked objects and prefabs.
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public System.Collections.Generic.List<GameObject> m_prefabs = new System.Collections.Generic.List<GameObject>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p != null && p.name == name);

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
