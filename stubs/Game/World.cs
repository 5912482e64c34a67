// Stand-in for the game's network session and characters: the parts a plug-in reaches.
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public bool m_isServer = true;

    private void Awake()
    {
        instance = this;
    }

    public bool IsServer()
    {
        return m_isServer;
    }

    public bool IsDedicated()
    {
        return false;
    }
}
