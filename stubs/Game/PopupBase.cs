// Stand-in for the game's popup base type.
public class PopupBase
{
}
