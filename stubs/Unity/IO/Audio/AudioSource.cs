// Stand-in for UnityEngine.AudioSource: keeps its settings and a play position that runs with Time (no audio device here).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class AudioBehaviour : Behaviour { }

    public class AudioSource : AudioBehaviour
    {
        AudioClip m_Clip;
        float m_Volume = 1f;
        float m_Pitch = 1f;
        bool m_Playing;
        bool m_Paused;
        double m_Position;  // seconds into the clip at m_Anchor
        double m_Anchor;    // clock time at which the position was m_Position (later than now while a delayed start waits)
        readonly List<double> m_OneShotEnds = new List<double>();

        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;

        static double Now => Time.unscaledTime;

        public AudioClip clip
        {
            get => m_Clip;
            set
            {
                if ((object)value == m_Clip) return;
                Stop();
                m_Clip = value;
            }
        }

        public float volume
        {
            get => m_Volume;
            set => m_Volume = Mathf.Clamp01(value);
        }

        public float pitch
        {
            get => m_Pitch;
            set
            {
                Advance();
                if (m_Playing) { m_Position = Position(); m_Anchor = Math.Max(Now, m_Anchor); }
                m_Pitch = Mathf.Clamp(value, -3f, 3f);
            }
        }

        public bool isPlaying
        {
            get
            {
                Advance();
                if (m_Playing) return true;
                double now = Now;
                m_OneShotEnds.RemoveAll(end => end <= now);
                return m_OneShotEnds.Count > 0;
            }
        }

        public float time
        {
            get { Advance(); return (float)Position(); }
            set
            {
                double len = ClipLength;
                double t = Math.Max(0.0, value);
                if (len > 0 && t > len) t = len;
                m_Position = t;
                if (m_Playing) m_Anchor = Math.Max(Now, m_Anchor);
            }
        }

        public void Play()
        {
            if (m_Clip == null || !Object.IsAlive(m_Clip)) return;
            Advance();
            // Play restarts a clip that is playing or paused; a stopped source starts where time was set.
            if (m_Playing || m_Paused) m_Position = 0;
            m_Anchor = Now;
            m_Playing = true;
            m_Paused = false;
        }

        public void Stop()
        {
            m_Playing = false;
            m_Paused = false;
            m_Position = 0;
            m_OneShotEnds.Clear();
        }

        // The most recent samples.Length values of the given channel that the source has played, scaled by its volume.
        public void GetOutputData(float[] samples, int channel)
        {
            if (samples == null) throw new ArgumentNullException(nameof(samples));
            Array.Clear(samples, 0, samples.Length);
            Advance();
            if (!m_Playing || mute || m_Clip == null || !Object.IsAlive(m_Clip) || m_Clip.samples == 0) return;
            if (Now < m_Anchor) return;
            m_Clip.m_BeforeRead?.Invoke();
            long total = m_Clip.samples;
            long current = (long)(Position() * m_Clip.frequency);
            int n = samples.Length;
            for (int i = 0; i < n; i++)
            {
                long frame = current - n + 1 + i;
                if (loop) frame = ((frame % total) + total) % total;
                else if (frame < 0 || frame >= total) continue;
                samples[i] = m_Clip.SampleAt(frame, channel) * m_Volume;
            }
        }

        // ---- play position ----
        double ClipLength => m_Clip != null && Object.IsAlive(m_Clip) ? m_Clip.length : 0.0;

        double Position()
        {
            if (!m_Playing) return m_Position;
            double elapsed = Math.Max(0.0, Now - m_Anchor) * m_Pitch;
            double p = m_Position + elapsed;
            double len = ClipLength;
            if (len <= 0) return 0;
            if (loop) { p %= len; if (p < 0) p += len; return p; }
            return Math.Min(Math.Max(p, 0.0), len);
        }

        // A clip that is not looping stops when its end is reached; a destroyed clip stops the source.
        void Advance()
        {
            if (!m_Playing) return;
            if (m_Clip == null || !Object.IsAlive(m_Clip)) { m_Playing = false; m_Position = 0; return; }
            if (loop) return;
            double elapsed = Math.Max(0.0, Now - m_Anchor) * m_Pitch;
            double p = m_Position + elapsed;
            if (p >= m_Clip.length || p < 0)
            {
                m_Playing = false;
                m_Position = 0;
            }
        }

        void OnEnable()
        {
            if (playOnAwake && m_Clip != null) Play();
        }

        void OnDisable()
        {
            Stop();
        }
    }
}
