// Stand-in for Unity's audio (stubs/Unity): only the members this project calls; clips keep their samples, sources record their plays and count as playing for the clip's length at their pitch.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        float[] m_Data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_Data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, m_Data, offsetSamples * channels, Math.Min(data.Length, m_Data.Length - offsetSamples * channels));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            // A read that runs past the clip's end is cut short here, whereas Unity wraps around
            // and goes on from the clip's start; this stub also always returns true.
            Array.Copy(m_Data, offsetSamples * channels, data, 0, Math.Min(data.Length, m_Data.Length - offsetSamples * channels));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        // Every Play and PlayOneShot, in order, for the host to read.
        public static readonly List<(AudioSource source, AudioClip clip, float volume, float pitch, float time, bool oneShot)> Plays
            = new List<(AudioSource, AudioClip, float, float, float, bool)>();

        float m_End = float.NegativeInfinity, m_OneShotEnd = float.NegativeInfinity;
        bool m_Playing;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;

        float End(AudioClip c) => Time.time + (pitch != 0f ? c.length / Math.Abs(pitch) : float.PositiveInfinity);

        public void Play()
        {
            if (clip == null) return;
            m_Playing = true;
            m_End = End(clip);
            Plays.Add((this, clip, volume, pitch, Time.time, false));
        }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip == null) return;
            m_OneShotEnd = Math.Max(m_OneShotEnd, End(clip));
            Plays.Add((this, clip, volume * volumeScale, pitch, Time.time, true));
        }
    }
}
