// Plain stand-in of Unity's AudioClip and AudioSource for building and running the plug-in off
// the game. Nothing is heard: AudioSource.Played records every PlayOneShot.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private float[] m_Data;
        private AudioClip() { }
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels <= 0) throw new ArgumentException("Number of channels must be greater than zero.");
            if (frequency <= 0) throw new ArgumentException("Frequency must be greater than zero.");
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0.");
            // The stream flag is ignored and no overload takes a PCMReaderCallback, so the clip
            // holds zeroed samples until SetData writes them. In Unity, stream and the callback
            // overloads let a clip produce its data when it is read.
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_Data = new float[lengthSamples * channels] };
        }
        /// <summary>Copies interleaved samples starting at offsetSamples; false when they do not fit.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples * channels + data.Length > m_Data.Length) return false;
            Array.Copy(data, 0, m_Data, offsetSamples * channels, data.Length);
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        /// <summary>Stand-in record of one play request.</summary>
        public readonly struct PlayRecord
        {
            public readonly AudioClip clip; public readonly float volumeScale, volume;
            public PlayRecord(AudioClip clip, float volumeScale, float volume) { this.clip = clip; this.volumeScale = volumeScale; this.volume = volume; }
        }
        private float m_Volume = 1f;
        /// <summary>Stand-in: every PlayOneShot call, in order.</summary>
        public List<PlayRecord> Played { get; } = new List<PlayRecord>();

        public float volume { get => m_Volume; set => m_Volume = Mathf.Clamp01(value); }
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public bool ignoreListenerPause { get; set; }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) { Debug.LogWarning("PlayOneShot was called with a null AudioClip."); return; }
            Played.Add(new PlayRecord(clip, volumeScale, m_Volume));
        }
    }
}
