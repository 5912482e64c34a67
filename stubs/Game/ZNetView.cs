// Stand-in for the game's networked-object view.
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    /// <summary>This machine owns every object of the local world.</summary>
    public bool IsOwner()
    {
        return true;
    }

    public ZDO m_zdo = new ZDO();

    public ZDO GetZDO()
    {
        return m_zdo;
    }
}
