// Stand-in for the game's manager of networked object data.
public class ZDOMan
{
    private static readonly long s_sessionID = 1L;

    /// <summary>This machine's session.</summary>
    public static long GetSessionID() => s_sessionID;
}
