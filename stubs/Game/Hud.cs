// Stand-in for the game's on-screen parts: the message hud, the hud, the menu and the chat.
using System.Collections.Generic;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }

    public static MessageHud instance;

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

public class Hud : MonoBehaviour
{
}

public class Menu : MonoBehaviour
{
}

public class Chat : Terminal
{
    public static Chat instance;

    public float m_hideTimer;

    public RectTransform m_chatWindow;

    private void Awake()
    {
        instance = this;
    }
}
