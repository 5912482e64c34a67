// Stand-in for the game's input: named buttons bound to keys, read through the engine's Input.
using System.Collections.Generic;
using UnityEngine;

public static class ZInput
{
    public static readonly Dictionary<string, KeyCode> m_buttons = new Dictionary<string, KeyCode> { { "Hide", KeyCode.R } };

    public static bool GetButtonDown(string name)
    {
        return m_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);
    }
}
