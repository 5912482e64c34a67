// Stand-in for the game's networked-object view.
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo = new ZDO();

    /// <summary>Creates the object's networked data where the world has a ZDOMan.</summary>
    private void Awake()
    {
        if (ZDOMan.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, name.GetHashCode());
        }
    }

    public bool IsValid()
    {
        return m_zdo != null;
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    /// <summary>Removes the object and its networked data.</summary>
    public void Destroy()
    {
        ZDOMan.instance.DestroyZDO(m_zdo);
        m_zdo = null;
        Object.Destroy(gameObject);
    }

    public bool IsOwner()
    {
        return IsValid() && m_zdo.IsOwner();
    }
}
