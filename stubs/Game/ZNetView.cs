// Stand-in for the game's networked-object view.
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;

    public bool IsValid()
    {
        return m_zdo != null;
    }

    public bool IsOwner()
    {
        return IsValid() && m_zdo.IsOwner();
    }
}
