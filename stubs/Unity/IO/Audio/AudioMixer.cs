// Stand-in for UnityEngine.Audio's mixer assets: exposed parameters keep the values they are set to, snapshots record which is active.
using System;
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public enum AudioMixerUpdateMode { Normal, UnscaledTime }

    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> m_Values = new Dictionary<string, float>();
        internal readonly List<AudioMixerGroup> m_Groups = new List<AudioMixerGroup>();
        internal readonly List<AudioMixerSnapshot> m_Snapshots = new List<AudioMixerSnapshot>();

        // Mixers are assets; the host builds them as the scene would have loaded them.
        public AudioMixer() : this("AudioMixer") { }
        public AudioMixer(string name)
        {
            this.name = name;
            new AudioMixerGroup(this, "Master");
            activeSnapshot = new AudioMixerSnapshot(this, "Snapshot");
        }

        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public AudioMixerUpdateMode updateMode { get; set; }

        // The snapshot the last TransitionTo moved to.
        public AudioMixerSnapshot activeSnapshot { get; internal set; }

        public bool SetFloat(string name, float value)
        {
            if (string.IsNullOrEmpty(name)) return false;
            m_Values[name] = value;
            return true;
        }

        public bool GetFloat(string name, out float value)
        {
            if (name != null && m_Values.TryGetValue(name, out value)) return true;
            value = 0f;
            return false;
        }

        public bool ClearFloat(string name) => name != null && m_Values.Remove(name);

        public AudioMixerSnapshot FindSnapshot(string name) => m_Snapshots.Find(s => s.name == name);

        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            if (string.IsNullOrEmpty(subPath)) return m_Groups.ToArray();
            return m_Groups.FindAll(g => g.name.IndexOf(subPath, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
        }

        public void TransitionToSnapshots(AudioMixerSnapshot[] snapshots, float[] weights, float timeToReach)
        {
            if (snapshots == null || snapshots.Length == 0) return;
            int best = 0;
            for (int i = 1; i < snapshots.Length && weights != null && i < weights.Length; i++)
                if (weights[i] > weights[best]) best = i;
            snapshots[best]?.TransitionTo(timeToReach);
        }
    }

    public class AudioMixerGroup : Object
    {
        public AudioMixerGroup() : this(new AudioMixer(), "Group") { }

        public AudioMixerGroup(AudioMixer mixer, string name)
        {
            audioMixer = mixer;
            this.name = name;
            mixer?.m_Groups.Add(this);
        }

        public AudioMixer audioMixer { get; }
    }

    public class AudioMixerSnapshot : Object
    {
        public AudioMixerSnapshot() : this(new AudioMixer(), "Snapshot") { }

        public AudioMixerSnapshot(AudioMixer mixer, string name)
        {
            audioMixer = mixer;
            this.name = name;
            mixer?.m_Snapshots.Add(this);
        }

        public AudioMixer audioMixer { get; }

        public void TransitionTo(float timeToReach)
        {
            if (audioMixer != null) audioMixer.activeSnapshot = this;
        }
    }
}
