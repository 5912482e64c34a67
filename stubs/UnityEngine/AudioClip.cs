// Stand-in for the engine's AudioClip: a named clip holding the samples it was given.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private float[] m_data;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, m_data = new float[lengthSamples * channels] };
        }

        /// <summary>Copies the samples into the clip from the offset on.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, m_data, offsetSamples, Math.Min(data.Length, m_data.Length - offsetSamples));
            return true;
        }
    }
}
