// Stand-in for the game's manager of networked object data.
public class ZDOMan
{
    public static ZDOMan instance;

    public static long s_sessionID = 1;

    public readonly System.Collections.Generic.Dictionary<ZDOID, ZDO> m_objectsByID = new System.Collections.Generic.Dictionary<ZDOID, ZDO>();

    public uint m_nextUid = 1;

    public ZDOMan()
    {
        instance = this;
    }

    public static long GetSessionID()
    {
        return s_sessionID;
    }

    public ZDO CreateNewZDO(UnityEngine.Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(s_sessionID, m_nextUid++), m_position = position, m_prefab = prefabHash, m_owner = s_sessionID };
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    /// <summary>Removes the ZDO; the scene removes the object it belongs to.</summary>
    public void DestroyZDO(ZDO zdo)
    {
        // Unlike the game's manager, this removes the ZDO whoever owns it, tells no peers, and
        // destroys its scene object directly.
        m_objectsByID.Remove(zdo.m_uid);
        UnityEngine.GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo.m_uid) : null;
        if (go != null)
        {
            UnityEngine.Object.Destroy(go);
        }
    }
}
