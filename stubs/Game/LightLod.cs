// Stand-in for the game's light level of detail: its base range and the distance it shows at.
using UnityEngine;

public class LightLod : MonoBehaviour
{
    public float m_baseRange = 10f;

    public float m_lightDistance = 40f;
}
