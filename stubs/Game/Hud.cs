// Stand-in for the game's on-screen parts: the message hud, the menu and the chat.
using System.Collections.Generic;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;

    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }

    /// <summary>The messages shown, oldest first.</summary>
    public readonly List<string> Messages = new List<string>();

    private void Awake()
    {
        instance = this;
    }

    public void ShowMessage(MessageType type, string text)
    {
        Messages.Add(text);
    }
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

    public float m_hideTimer;

    public RectTransform m_chatWindow;
}
