// Stand-in for UnityEngine.AudioClip: interleaved float samples held in memory (no audio device here).
using System;

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }

    public enum AudioClipLoadType { DecompressOnLoad, CompressedInMemory, Streaming }

    public enum AudioType
    {
        UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17,
        WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24
    }

    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);

        float[] m_Data = Array.Empty<float>();
        int m_Samples;
        int m_Channels = 1;
        int m_Frequency = 44100;
        AudioDataLoadState m_LoadState = AudioDataLoadState.Loaded;

        // A recording microphone brings the clip up to date before it is read.
        internal Action m_BeforeRead;

        internal AudioClip() { }

        public int samples => m_Samples;
        public int channels => m_Channels;
        public int frequency => m_Frequency;
        public float length => m_Frequency > 0 ? (float)m_Samples / m_Frequency : 0f;
        public AudioDataLoadState loadState => m_LoadState;
        public AudioClipLoadType loadType { get; private set; } = AudioClipLoadType.DecompressOnLoad;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => Create(name, lengthSamples, channels, frequency, stream, null, null);

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            var clip = new AudioClip
            {
                name = name,
                m_Samples = lengthSamples,
                m_Channels = channels,
                m_Frequency = frequency,
                m_Data = new float[(long)lengthSamples * channels],
                loadType = stream ? AudioClipLoadType.Streaming : AudioClipLoadType.DecompressOnLoad
            };
            if (pcmreadercallback != null)
            {
                // The whole clip is read from the callback at once, in blocks as the engine would ask for them.
                pcmsetpositioncallback?.Invoke(0);
                const int block = 4096;
                var buffer = new float[block * channels];
                for (int frame = 0; frame < lengthSamples; frame += block)
                {
                    int frames = Math.Min(block, lengthSamples - frame);
                    if (buffer.Length != frames * channels) buffer = new float[frames * channels];
                    Array.Clear(buffer, 0, buffer.Length);
                    pcmreadercallback(buffer);
                    Array.Copy(buffer, 0, clip.m_Data, (long)frame * channels, buffer.Length);
                }
            }
            return clip;
        }

        // Reads data.Length values from frame offsetSamples on, wrapping round the end of the clip.
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (m_Destroyed || m_Samples == 0) return false;
            if (m_LoadState != AudioDataLoadState.Loaded) return false;
            m_BeforeRead?.Invoke();
            if (offsetSamples < 0 || offsetSamples >= m_Samples) offsetSamples = ((offsetSamples % m_Samples) + m_Samples) % m_Samples;
            long total = m_Data.LongLength;
            long src = (long)offsetSamples * m_Channels;
            long done = 0;
            while (done < data.LongLength)
            {
                long n = Math.Min(data.LongLength - done, total - src);
                Array.Copy(m_Data, src, data, done, n);
                done += n;
                src = 0;
            }
            return true;
        }

        // Writes data.Length values from frame offsetSamples on, wrapping round the end of the clip.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (m_Destroyed || m_Samples == 0) return false;
            if (offsetSamples < 0 || offsetSamples >= m_Samples) offsetSamples = ((offsetSamples % m_Samples) + m_Samples) % m_Samples;
            long total = m_Data.LongLength;
            long dst = (long)offsetSamples * m_Channels;
            long done = 0;
            long count = Math.Min(data.LongLength, total);
            while (done < count)
            {
                long n = Math.Min(count - done, total - dst);
                Array.Copy(data, done, m_Data, dst, n);
                done += n;
                dst = 0;
            }
            return true;
        }

        // ---- inside the stand-in ----
        internal static AudioClip FromSamples(string name, float[] interleaved, int channels, int frequency)
        {
            var clip = new AudioClip
            {
                name = name ?? "",
                m_Channels = Math.Max(1, channels),
                m_Frequency = frequency,
                m_Data = interleaved ?? Array.Empty<float>()
            };
            clip.m_Samples = (int)(clip.m_Data.LongLength / clip.m_Channels);
            return clip;
        }

        internal float[] RawData => m_Data;

        internal float SampleAt(long frame, int channel)
        {
            if (m_Samples == 0) return 0f;
            if (channel < 0 || channel >= m_Channels) channel = 0;
            return m_Data[frame * m_Channels + channel];
        }
    }
}
