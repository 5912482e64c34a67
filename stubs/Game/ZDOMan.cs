// Stand-in for the game's manager of networked object data.
public class ZDOMan
{
    /// <summary>This machine's session id, the owner id of the objects it owns.</summary>
    public static long s_sessionID = 1;

    public static long GetSessionID()
    {
        return s_sessionID;
    }
}
