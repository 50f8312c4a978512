// Stand-in for the engine's audio: clips hold their samples, sources hold their settings and
// know whether they are playing. Nothing is heard.
namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    using UnityEngine.Audio;

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        private float[] m_Data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        /// <summary>
        /// The stream argument is ignored in this stub, which always makes a clip whose samples are
        /// all held in m_Data, while Unity makes a streamed clip when it is true.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                m_Data = new float[lengthSamples * channels]
            };

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0) return false;
            int count = System.Math.Min(data.Length, m_Data.Length - offsetSamples * channels);
            if (count < 0) return false;
            System.Array.Copy(data, 0, m_Data, offsetSamples * channels, count);
            return true;
        }

    }

    public sealed class AudioSource : Behaviour
    {
        private bool m_Playing;
        private float m_StartedAt;

        public AudioClip clip { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; }

        /// <summary>A one-shot play ends when its clip has run out at the current pitch.</summary>
        public bool isPlaying
        {
            get
            {
                if (!m_Playing || clip == null || !isActiveAndEnabled) return false;
                if (loop) return true;
                return Time.time - m_StartedAt < clip.length / Mathf.Max(0.01f, Mathf.Abs(pitch));
            }
        }

        public void Play()
        {
            m_Playing = true;
            m_StartedAt = Time.time;
        }

        public void Stop() => m_Playing = false;

        internal override void OnEngineEnable()
        {
            if (playOnAwake && clip != null) Play();
        }
    }
}
