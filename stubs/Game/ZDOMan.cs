// Stand-in for the game's manager of networked object data.
public class ZDOMan
{
    private static readonly long s_sessionID = 1;

    public static long GetSessionID()
    {
        return s_sessionID;
    }
}
