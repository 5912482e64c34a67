// Stand-in for the game's text input dialog: whether it is shown.
using UnityEngine;

public class TextInput : MonoBehaviour
{
    public static bool visible;

    public static bool IsVisible()
    {
        return visible;
    }
}
