// Stand-in for the game's network session and characters: the parts a plug-in reaches.
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public bool m_isServer = true;

    private void Awake()
    {
        instance = this;
    }

    public bool IsServer()
    {
        return m_isServer;
    }

    public readonly System.Collections.Generic.List<ZNetPeer> m_peers = new System.Collections.Generic.List<ZNetPeer>();

    /// <summary>The local player's character.</summary>
    public ZDOID m_characterID;

    public System.Collections.Generic.List<ZNetPeer> GetPeers()
    {
        return m_peers;
    }

    /// <summary>The networked objects of the players' characters: the local one and each ready peer's.</summary>
    public System.Collections.Generic.List<ZDO> GetAllCharacterZDOS()
    {
        var ids = new System.Collections.Generic.List<ZDOID> { m_characterID };
        foreach (ZNetPeer peer in m_peers)
        {
            if (peer.IsReady())
            {
                ids.Add(peer.m_characterID);
            }
        }

        var list = new System.Collections.Generic.List<ZDO>();
        foreach (ZDOID id in ids)
        {
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo != null)
            {
                list.Add(zdo);
            }
        }

        return list;
    }
}
