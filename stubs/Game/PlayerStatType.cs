// Stand-in for the game's player statistics.
public enum PlayerStatType
{
    Pets,
}
