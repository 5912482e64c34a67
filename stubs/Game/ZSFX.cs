// Stand-in for the game's sound effect component: its volume modifier.
using UnityEngine;

public class ZSFX : MonoBehaviour
{
    public float m_volumeModifier = 1f;

    public void SetVolumeModifier(float v)
    {
        m_volumeModifier = v;
    }
}
