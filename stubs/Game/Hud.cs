// Stand-in for the game's on-screen parts: the message hud, the hud, the menu and the chat.
using UnityEngine;

public class MessageHud : MonoBehaviour
{
}

public class Hud : MonoBehaviour
{
}

public class Menu : MonoBehaviour
{
}

public class Chat : Terminal
{
}
