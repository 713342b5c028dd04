// Stand-in for UnityEngine.Microphone: no device here, unless the setting UNITY_MICROPHONE_WAV names a WAV file, which then
// is the one device; each recording plays that file into the clip in real time from its start, then silence.
using System;
using System.Diagnostics;
using System.IO;

namespace UnityEngine
{
    public sealed class Microphone
    {
        public const string WavSetting = "UNITY_MICROPHONE_WAV";

        sealed class Recording
        {
            public AudioClip clip;
            public bool loop;
            public int frequency;
            public float[] source;     // the file, mono, at the recording frequency
            public long written;       // frames recorded so far
            public Stopwatch clock;
            public bool recording;

            // Brings the clip up to the frames that real time says have been recorded. A device hands
            // its samples on in whole buffers (10 ms), so the position stays 0 until the first is in.
            public void Fill()
            {
                if (!recording) return;
                long total = clip.samples;
                long target = (long)(clock.Elapsed.TotalSeconds * 100) * frequency / 100;
                if (!loop && target >= total) { target = total; }
                if (target <= written) return;
                float[] data = clip.RawData;
                long from = Math.Max(written, target - total);
                for (long f = from; f < target; f++)
                    data[f % total] = f < source.LongLength ? source[f] : 0f;
                written = target;
                if (!loop && written >= total) recording = false;
            }

            public int Position
            {
                get
                {
                    long total = clip.samples;
                    if (loop) return (int)(written % total);
                    return (int)Math.Min(written, total - 1);
                }
            }
        }

        static Recording s_Recording;

        static string WavPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable(WavSetting);
                return string.IsNullOrWhiteSpace(path) ? null : path.Trim();
            }
        }

        static string DeviceName(string path) => "WAV " + Path.GetFileName(path);

        public static string[] devices
        {
            get
            {
                string path = WavPath;
                return path == null ? Array.Empty<string>() : new[] { DeviceName(path) };
            }
        }

        static bool IsDevice(string deviceName)
        {
            string path = WavPath;
            if (path == null) return false;
            return string.IsNullOrEmpty(deviceName) || deviceName == DeviceName(path);
        }

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            if (!IsDevice(deviceName))
            {
                Debug.LogError("Microphone.Start: no microphone device" + (string.IsNullOrEmpty(deviceName) ? "" : " named " + deviceName));
                return null;
            }
            if (lengthSec <= 0) throw new ArgumentException("Length of recording must be greater than zero seconds");
            if (frequency <= 0) throw new ArgumentException("Frequency of recording must be greater than zero");
            End(deviceName);

            string path = WavPath;
            float[] source = Array.Empty<float>();
            try
            {
                byte[] bytes = File.ReadAllBytes(path);
                float[] samples = WavCodec.Decode(bytes, out int channels, out int rate);
                source = Resample(ToMono(samples, channels), rate, frequency);
            }
            catch (Exception e)
            {
                Debug.LogWarning("Microphone: cannot read " + path + " (" + e.Message + "); recording silence");
            }

            var clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
            var rec = new Recording
            {
                clip = clip,
                loop = loop,
                frequency = frequency,
                source = source,
                clock = Stopwatch.StartNew(),
                recording = true
            };
            clip.m_BeforeRead = rec.Fill;
            s_Recording = rec;
            return clip;
        }

        public static void End(string deviceName)
        {
            var rec = s_Recording;
            if (rec == null || !IsDevice(deviceName)) return;
            rec.Fill();
            rec.recording = false;
            rec.clip.m_BeforeRead = null;
            s_Recording = null;
        }

        public static int GetPosition(string deviceName)
        {
            var rec = s_Recording;
            if (rec == null || !IsDevice(deviceName)) return 0;
            rec.Fill();
            return rec.Position;
        }

        static float[] ToMono(float[] samples, int channels)
        {
            if (channels <= 1) return samples;
            var mono = new float[samples.Length / channels];
            for (int f = 0; f < mono.Length; f++)
            {
                float sum = 0f;
                for (int c = 0; c < channels; c++) sum += samples[f * channels + c];
                mono[f] = sum / channels;
            }
            return mono;
        }

        static float[] Resample(float[] samples, int fromRate, int toRate)
        {
            if (fromRate == toRate || samples.Length == 0) return samples;
            long count = (long)Math.Round((double)samples.Length * toRate / fromRate);
            var result = new float[count];
            double step = (double)fromRate / toRate;
            for (long i = 0; i < count; i++)
            {
                double pos = i * step;
                long a = (long)pos;
                double t = pos - a;
                float x = samples[Math.Min(a, samples.Length - 1)];
                float y = samples[Math.Min(a + 1, samples.Length - 1)];
                result[i] = (float)(x + (y - x) * t);
            }
            return result;
        }
    }
}
