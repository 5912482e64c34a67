// Stand-in for the game's keys of networked object data.
public static class ZDOVars
{
    public static readonly int s_follow = "follow".GetHashCode();
}
