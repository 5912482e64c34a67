// Stand-in for the game's networked object data (ZDO) and its id.
public class ZDO
{
    private static uint s_nextId;

    private readonly System.Collections.Generic.Dictionary<int, string> m_strings = new System.Collections.Generic.Dictionary<int, string>();

    public ZDOID m_uid = new ZDOID(ZDOMan.GetSessionID(), ++s_nextId);

    /// <summary>The session that owns the object.</summary>
    public long m_owner = ZDOMan.GetSessionID();

    public UnityEngine.Vector3 m_position;

    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public void Set(int hash, string value)
    {
        m_strings[hash] = value;
    }

    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string value) ? value : defaultValue;

    public void SetPosition(UnityEngine.Vector3 pos)
    {
        m_position = pos;
    }
}

public struct ZDOID
{
    public long UserID;

    public uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }
}
