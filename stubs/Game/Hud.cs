// Stand-in for the game's on-screen parts: the message hud, the hud, the menu and the chat.
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;

    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }
}

public class Hud : MonoBehaviour
{
}

public class Menu : MonoBehaviour
{
    public static bool visible;

    public static bool IsVisible() => visible;
}

public class Chat : Terminal
{
    public static Chat instance;

    public bool m_focused;

    private void Awake()
    {
        instance = this;
    }

    public bool HasFocus() => m_focused;
}
