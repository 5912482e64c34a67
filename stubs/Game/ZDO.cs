// Stand-in for the game's networked object data (ZDO) and its id.
public class ZDO
{
}

public struct ZDOID
{
}
