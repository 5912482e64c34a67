// Stand-in for the game's table of ZDO value keys, each the hash of its name.
public static class ZDOVars
{
    public static int s_eventCreature = "eventCreature".GetHashCode();

    public static int s_tamed = "tamed".GetHashCode();
    public static readonly int s_follow = "follow".GetHashCode();
}
