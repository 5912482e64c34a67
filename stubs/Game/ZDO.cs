// Stand-in for the game's networked object data (ZDO) and its id.
public class ZDO
{
    public long m_owner;

    public bool IsOwner()
    {
        return m_owner == ZDOMan.GetSessionID();
    }
}

public struct ZDOID
{
}
