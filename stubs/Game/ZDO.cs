// Stand-in for the game's networked object data (ZDO) and its id.
using System.Collections.Generic;

public class ZDO
{
    private readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();

    private long m_owner = ZDOMan.GetSessionID();

    public void Set(int hash, byte[] value)
    {
        m_byteArrays[hash] = value;
    }

    public byte[] GetByteArray(int hash, byte[] defaultValue = null)
    {
        return m_byteArrays.TryGetValue(hash, out byte[] value) ? value : defaultValue;
    }

    public void SetOwner(long uid)
    {
        m_owner = uid;
    }

    /// <summary>Owned by this machine's session.</summary>
    public bool IsOwner()
    {
        return m_owner == ZDOMan.GetSessionID();
    }
}

public struct ZDOID
{
}
