// Stand-in for the game's sound effect component: its volume modifier.
using UnityEngine;

public class ZSFX : MonoBehaviour
{
    public float m_volumeModifier = 1f;

    public void SetVolumeModifier(float v)
    {
        m_volumeModifier = v;
    }

    public bool m_playOnAwake = true;

    public float m_minVol = 1f;

    public float m_maxVol = 1f;

    public AudioClip[] m_audioClips = new AudioClip[0];

    /// <summary>Plays its audio source.</summary>
    public void Play()
    {
        AudioSource source = GetComponent<AudioSource>();
        if (source != null)
        {
            source.Play();
        }
    }
}
