// Stand-in for the game's inventory.
public class Inventory
{
}
