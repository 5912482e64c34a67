// Stand-in for the game's manager of networked object data.
public class ZDOMan
{
}
