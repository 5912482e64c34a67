// Stand-in for the game's sound effect component.
using UnityEngine;

public class ZSFX : MonoBehaviour
{
    public bool m_playOnAwake = true;

    public float m_minVol = 1f;

    public float m_maxVol = 1f;
}
