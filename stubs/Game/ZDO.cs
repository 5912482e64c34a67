// Stand-in for the game's networked object data (ZDO) and its id.
public class ZDO
{
    public long m_owner;

    public long GetOwner()
    {
        return m_owner;
    }
}

public struct ZDOID
{
}
