// Stand-in for the game's connection to another player.
using UnityEngine;

public class ZNetPeer
{
    public long m_uid;

    /// <summary>Where the peer's player is, as the peer last reported it.</summary>
    public Vector3 m_refPos;

    public ZDOID m_characterID;

    /// <summary>Ready once the peer has been given its id.</summary>
    public bool IsReady()
    {
        return m_uid != 0L;
    }
}
