// Stand-in for the game's networked-object view.
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo = new ZDO();

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public bool IsValid()
    {
        return m_zdo != null;
    }

    public bool IsOwner()
    {
        return IsValid() && m_zdo.IsOwner();
    }
}
