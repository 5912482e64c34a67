// Stand-in for the game's networked object data (ZDO) and its id.
using System.Collections.Generic;

public class ZDO
{
    private readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();

    /// <summary>
    /// Unlike the game's ZDO, a Set here raises no data revision, so nothing marks the change to be
    /// sent to peers.
    /// </summary>
    public void Set(int hash, byte[] value)
    {
        m_byteArrays[hash] = value;
    }

    public byte[] GetByteArray(int hash, byte[] defaultValue = null)
    {
        return m_byteArrays.TryGetValue(hash, out byte[] value) ? value : defaultValue;
    }

    public ZDOID m_uid = new ZDOID(ZDOMan.GetSessionID(), ++s_nextId);

    public UnityEngine.Vector3 m_position;

    public int m_prefab;

    public long m_owner = ZDOMan.GetSessionID();

    public readonly System.Collections.Generic.Dictionary<int, bool> m_bools = new System.Collections.Generic.Dictionary<int, bool>();

    /// <summary>Kept in the world save instead of being removed when no one is near.</summary>
    public bool Persistent { get; set; }

    public UnityEngine.Vector3 GetPosition()
    {
        return m_position;
    }

    public int GetPrefab()
    {
        return m_prefab;
    }

    public void SetOwner(long uid)
    {
        m_owner = uid;
    }

    public void Set(int hash, bool value)
    {
        m_bools[hash] = value;
    }

    public bool GetBool(int hash, bool defaultValue = false)
    {
        return m_bools.TryGetValue(hash, out bool value) ? value : defaultValue;
    }

    /// <summary>Owned by this machine's session.</summary>
    public bool IsOwner()
    {
        return m_owner == ZDOMan.GetSessionID();
    }

    private static uint s_nextId;

    private readonly System.Collections.Generic.Dictionary<int, string> m_strings = new System.Collections.Generic.Dictionary<int, string>();

    public void Set(int hash, string value)
    {
        m_strings[hash] = value;
    }

    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string value) ? value : defaultValue;

    public void SetPosition(UnityEngine.Vector3 pos)
    {
        m_position = pos;
    }

    public long GetOwner()
    {
        return m_owner;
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
