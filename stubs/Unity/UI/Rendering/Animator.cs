// Stand-in for UnityEngine.Animator: holds its parameters and the state it was told to play (no clips are evaluated).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, UnscaledTime = 2 }
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    public sealed class AnimationClip : Object
    {
        public float length { get; set; } = 1f;
        public float frameRate { get; set; } = 60f;
        public bool isLooping { get; set; }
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

        public int fullPathHash => m_FullPath;
        public int nameHash => m_Path;
        public int shortNameHash => m_Name;
        public float normalizedTime => m_NormalizedTime;
        public float length => m_Length;
        public float speed => m_Speed;
        public float speedMultiplier => 1f;
    }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; }
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<int, float> m_Floats = new Dictionary<int, float>();
        private readonly Dictionary<int, int> m_Ints = new Dictionary<int, int>();
        private readonly Dictionary<int, bool> m_Bools = new Dictionary<int, bool>();
        private readonly HashSet<int> m_Triggers = new HashSet<int>();
        private readonly Dictionary<int, string> m_Names = new Dictionary<int, string>();
        private readonly Dictionary<int, float> m_LayerWeights = new Dictionary<int, float>();
        private readonly Dictionary<int, (int hash, float time)> m_States = new Dictionary<int, (int, float)>();

        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public bool keepAnimatorStateOnDisable { get; set; }
        public bool fireEvents { get; set; } = true;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool hasBoundPlayables => false;
        public bool isInitialized => runtimeAnimatorController != null;
        public int layerCount => 1;

        public static int StringToHash(string name) => (int)Crc32.Compute(name);

        private int Hash(string name)
        {
            int h = StringToHash(name);
            m_Names[h] = name;
            return h;
        }

        public AnimatorControllerParameter[] parameters
        {
            get
            {
                var list = new List<AnimatorControllerParameter>();
                foreach (var kv in m_Floats) list.Add(new AnimatorControllerParameter { name = Name(kv.Key), type = AnimatorControllerParameterType.Float, defaultFloat = kv.Value });
                foreach (var kv in m_Ints) list.Add(new AnimatorControllerParameter { name = Name(kv.Key), type = AnimatorControllerParameterType.Int, defaultInt = kv.Value });
                foreach (var kv in m_Bools) list.Add(new AnimatorControllerParameter { name = Name(kv.Key), type = AnimatorControllerParameterType.Bool, defaultBool = kv.Value });
                foreach (var t in m_Triggers) list.Add(new AnimatorControllerParameter { name = Name(t), type = AnimatorControllerParameterType.Trigger, defaultBool = true });
                return list.ToArray();
            }
        }

        public int parameterCount => parameters.Length;
        private string Name(int hash) => m_Names.TryGetValue(hash, out var n) ? n : hash.ToString();

        public void SetFloat(string name, float value) => m_Floats[Hash(name)] = value;
        public void SetFloat(int id, float value) => m_Floats[id] = value;
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(Hash(name), value, dampTime, deltaTime);

        /// <summary>Moves the float towards <paramref name="value"/> with the damping time, as one step of Unity's damped set.</summary>
        public void SetFloat(int id, float value, float dampTime, float deltaTime)
        {
            float current = GetFloat(id);
            float t = dampTime <= 0f ? 1f : Mathf.Clamp01(deltaTime / dampTime);
            m_Floats[id] = Mathf.Lerp(current, value, t);
        }

        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => m_Floats.TryGetValue(id, out var v) ? v : 0f;
        public void SetInteger(string name, int value) => m_Ints[Hash(name)] = value;
        public void SetInteger(int id, int value) => m_Ints[id] = value;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => m_Ints.TryGetValue(id, out var v) ? v : 0;
        public void SetBool(string name, bool value) => m_Bools[Hash(name)] = value;
        public void SetBool(int id, bool value) => m_Bools[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => m_Bools.TryGetValue(id, out var v) && v;
        public void SetTrigger(string name) => m_Triggers.Add(Hash(name));
        public void SetTrigger(int id) => m_Triggers.Add(id);
        public void ResetTrigger(string name) => m_Triggers.Remove(StringToHash(name));
        public void ResetTrigger(int id) => m_Triggers.Remove(id);
        public bool IsParameterControlledByCurve(string name) => false;

        public float GetLayerWeight(int layerIndex) => m_LayerWeights.TryGetValue(layerIndex, out var w) ? w : (layerIndex == 0 ? 1f : 0f);
        public void SetLayerWeight(int layerIndex, float weight) => m_LayerWeights[layerIndex] = weight;
        public string GetLayerName(int layerIndex) => layerIndex == 0 ? "Base Layer" : null;
        public int GetLayerIndex(string layerName) => layerName == "Base Layer" ? 0 : -1;

        public void Play(string stateName) => Play(Hash(stateName), -1, float.NegativeInfinity);
        public void Play(string stateName, int layer) => Play(Hash(stateName), layer, float.NegativeInfinity);
        public void Play(string stateName, int layer, float normalizedTime) => Play(Hash(stateName), layer, normalizedTime);
        public void Play(int stateNameHash) => Play(stateNameHash, -1, float.NegativeInfinity);
        public void Play(int stateNameHash, int layer) => Play(stateNameHash, layer, float.NegativeInfinity);

        /// <summary>Enters the state; a time of -infinity restarts it unless it is already playing.</summary>
        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            int l = layer < 0 ? 0 : layer;
            if (float.IsNegativeInfinity(normalizedTime))
                normalizedTime = m_States.TryGetValue(l, out var cur) && cur.hash == stateNameHash ? cur.time : 0f;
            m_States[l] = (stateNameHash, normalizedTime);
        }

        public void PlayInFixedTime(string stateName, int layer = -1, float fixedTime = float.NegativeInfinity) => Play(stateName, layer, float.IsNegativeInfinity(fixedTime) ? fixedTime : fixedTime / StateLength);
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity) => Play(stateName, layer, normalizedTimeOffset);
        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity) => Play(stateHashName, layer, normalizedTimeOffset);
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f) => Play(stateName, layer, fixedTimeOffset / StateLength);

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

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        public bool IsInTransition(int layerIndex) => false;
        public bool HasState(int layerIndex, int stateID) => m_States.TryGetValue(layerIndex, out var s) && s.hash == stateID;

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

        public void Rebind()
        {
            m_States.Clear();
            m_Triggers.Clear();
        }

        public void WriteDefaultValues() { }
    }
}
