// Stand-in for the game's light flicker: the base intensity it flickers around.
using UnityEngine;

public class LightFlicker : MonoBehaviour
{
    public float m_baseIntensity = 1f;
}
