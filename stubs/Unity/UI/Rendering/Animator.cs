// Stand-in for UnityEngine.Animator: holds its parameters and the state it was told to play (no clips are evaluated).
using System.Collections.Generic;

namespace UnityEngine
{
    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    public sealed class AnimationClip : Object
    {
        public float length { get; set; } = 1f;
    }

    public struct AnimatorStateInfo
    {
        internal int m_Name;
        internal int m_Path;
        internal int m_FullPath;
        internal float m_NormalizedTime;
        internal float m_Length;
        internal float m_Speed;

        public bool IsName(string name)
        {
            int hash = Animator.StringToHash(name);
            return hash == m_FullPath || hash == m_Name || hash == m_Path;
        }

        public float normalizedTime => m_NormalizedTime;
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<int, bool> m_Bools = new Dictionary<int, bool>();
        private readonly HashSet<int> m_Triggers = new HashSet<int>();
        private readonly Dictionary<int, string> m_Names = new Dictionary<int, string>();
        private readonly Dictionary<int, (int hash, float time)> m_States = new Dictionary<int, (int, float)>();

        public float speed { get; set; } = 1f;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        public static int StringToHash(string name) => (int)System.IO.Hashing.Crc32.HashToUInt32(System.Text.Encoding.UTF8.GetBytes(name ?? ""));   // the CRC-32 of the name

        private int Hash(string name)
        {
            int h = StringToHash(name);
            m_Names[h] = name;
            return h;
        }

        private string Name(int hash) => m_Names.TryGetValue(hash, out var n) ? n : hash.ToString();

        public void SetBool(string name, bool value) => m_Bools[Hash(name)] = value;
        public void SetTrigger(string name) => m_Triggers.Add(Hash(name));
        public void ResetTrigger(string name) => m_Triggers.Remove(StringToHash(name));

        public string GetLayerName(int layerIndex) => layerIndex == 0 ? "Base Layer" : null;

        public void Play(string stateName) => Play(Hash(stateName), -1, float.NegativeInfinity);

        /// <summary>Enters the state; a time of -infinity restarts it unless it is already playing.</summary>
        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            int l = layer < 0 ? 0 : layer;
            if (float.IsNegativeInfinity(normalizedTime))
                normalizedTime = m_States.TryGetValue(l, out var cur) && cur.hash == stateNameHash ? cur.time : 0f;
            m_States[l] = (stateNameHash, normalizedTime);
        }

        private float StateLength
        {
            get
            {
                var clips = runtimeAnimatorController != null ? runtimeAnimatorController.animationClips : null;
                return clips != null && clips.Length > 0 && clips[0] != null && clips[0].length > 0f ? clips[0].length : 1f;
            }
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            m_States.TryGetValue(layerIndex, out var state);
            return new AnimatorStateInfo { m_Name = state.hash, m_Path = state.hash, m_FullPath = StringToHash(GetLayerName(0) + "." + Name(state.hash)), m_NormalizedTime = state.time, m_Length = StateLength, m_Speed = speed };
        }

        /// <summary>Advances the current states by <paramref name="deltaTime"/> seconds at the animator's speed.</summary>
        public void Update(float deltaTime)
        {
            if (!isActiveAndEnabled) return;
            foreach (var key in new List<int>(m_States.Keys))
            {
                var s = m_States[key];
                m_States[key] = (s.hash, s.time + deltaTime * speed / StateLength);
            }
        }
    }
}
