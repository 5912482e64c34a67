// Stand-in for the game's network package.
public class ZPackage
{
}
