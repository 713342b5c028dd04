// Stand-in for UnityEngine.Audio's mixer assets: exposed parameters keep the values they are set to, snapshots record which is active.
using System.Collections.Generic;

namespace UnityEngine.Audio
{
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

        // The snapshot the last TransitionTo moved to.
        public AudioMixerSnapshot activeSnapshot { get; internal set; }

        public bool SetFloat(string name, float value)
        {
            if (string.IsNullOrEmpty(name)) return false;
            m_Values[name] = value;
            return true;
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
