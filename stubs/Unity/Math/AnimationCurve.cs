// Stand-in for UnityEngine.AnimationCurve and Keyframe: keyed curves evaluated with cubic Hermite segments.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8, Clamp = 1 }

    public enum WeightedMode { None = 0, In = 1, Out = 2, Both = In | Out }

    [Serializable]
    public struct Keyframe
    {
        [SerializeField] private float m_Time;
        [SerializeField] private float m_Value;
        [SerializeField] private float m_InTangent;
        [SerializeField] private float m_OutTangent;
        [SerializeField] private int m_WeightedMode;
        [SerializeField] private float m_InWeight;
        [SerializeField] private float m_OutWeight;

        public Keyframe(float time, float value) : this(time, value, 0, 0, 1f / 3f, 1f / 3f) { m_WeightedMode = 0; }
        public Keyframe(float time, float value, float inTangent, float outTangent) : this(time, value, inTangent, outTangent, 1f / 3f, 1f / 3f) { m_WeightedMode = 0; }
        public Keyframe(float time, float value, float inTangent, float outTangent, float inWeight, float outWeight)
        {
            m_Time = time;
            m_Value = value;
            m_InTangent = inTangent;
            m_OutTangent = outTangent;
            m_WeightedMode = (int)WeightedMode.Both;
            m_InWeight = inWeight;
            m_OutWeight = outWeight;
        }

        public float time { get => m_Time; set => m_Time = value; }
        public float value { get => m_Value; set => m_Value = value; }
        public float inTangent { get => m_InTangent; set => m_InTangent = value; }
        public float outTangent { get => m_OutTangent; set => m_OutTangent = value; }
        public float inWeight { get => m_InWeight; set => m_InWeight = value; }
        public float outWeight { get => m_OutWeight; set => m_OutWeight = value; }
        public WeightedMode weightedMode { get => (WeightedMode)m_WeightedMode; set => m_WeightedMode = (int)value; }
    }

    [Serializable]
    public class AnimationCurve : IEquatable<AnimationCurve>
    {
        [SerializeField] private List<Keyframe> m_Keys = new List<Keyframe>();
        [SerializeField] private WrapMode m_PreInfinity = WrapMode.ClampForever;
        [SerializeField] private WrapMode m_PostInfinity = WrapMode.ClampForever;

        public AnimationCurve() { }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

        public WrapMode preWrapMode { get => m_PreInfinity; set => m_PreInfinity = value; }
        public WrapMode postWrapMode { get => m_PostInfinity; set => m_PostInfinity = value; }

        public Keyframe[] keys
        {
            get => m_Keys.ToArray();
            set
            {
                m_Keys.Clear();
                if (value != null) m_Keys.AddRange(value);
                m_Keys.Sort((a, b) => a.time.CompareTo(b.time));
            }
        }
        public int length => m_Keys.Count;

        public int AddKey(float time, float value)
        {
            int index = AddKey(new Keyframe(time, value));
            if (index >= 0) SmoothTangents(index, 0f);
            return index;
        }
        public int AddKey(Keyframe key)
        {
            for (int i = 0; i < m_Keys.Count; i++)
            {
                if (m_Keys[i].time == key.time) return -1;
                if (m_Keys[i].time > key.time)
                {
                    m_Keys.Insert(i, key);
                    return i;
                }
            }
            m_Keys.Add(key);
            return m_Keys.Count - 1;
        }

        // Sets both tangents of a key from its neighbours (Catmull-Rom style slope), blended towards flat by weight.
        public void SmoothTangents(int index, float weight)
        {
            if (index < 0 || index >= m_Keys.Count) return;
            Keyframe k = m_Keys[index];
            float slope = 0f;
            if (m_Keys.Count > 1)
            {
                if (index == 0)
                {
                    Keyframe n = m_Keys[1];
                    slope = (n.value - k.value) / (n.time - k.time);
                }
                else if (index == m_Keys.Count - 1)
                {
                    Keyframe p = m_Keys[index - 1];
                    slope = (k.value - p.value) / (k.time - p.time);
                }
                else
                {
                    Keyframe p = m_Keys[index - 1], n = m_Keys[index + 1];
                    float dtIn = k.time - p.time, dtOut = n.time - k.time;
                    float sIn = (k.value - p.value) / dtIn, sOut = (n.value - k.value) / dtOut;
                    slope = (sIn * dtOut + sOut * dtIn) / (dtIn + dtOut);
                }
            }
            slope *= 1f - Mathf.Clamp01(weight);
            k.inTangent = slope;
            k.outTangent = slope;
            m_Keys[index] = k;
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float tangent = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0.0f, tangent), new Keyframe(timeEnd, valueEnd, tangent, 0.0f));
        }
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0.0f, 0.0f), new Keyframe(timeEnd, valueEnd, 0.0f, 0.0f));
        }

        static float WrapTime(float time, float start, float end, WrapMode mode)
        {
            float length = end - start;
            if (length <= 0f) return start;
            switch (mode)
            {
                case WrapMode.Loop: return start + Mathf.Repeat(time - start, length);
                case WrapMode.PingPong: return start + Mathf.PingPong(time - start, length);
                default: return Mathf.Clamp(time, start, end);
            }
        }

        public float Evaluate(float time)
        {
            int count = m_Keys.Count;
            if (count == 0) return 0f;
            if (count == 1) return m_Keys[0].value;
            float start = m_Keys[0].time, end = m_Keys[count - 1].time;
            if (time < start) time = WrapTime(time, start, end, preWrapMode);
            else if (time > end) time = WrapTime(time, start, end, postWrapMode);
            if (time <= start) return m_Keys[0].value;
            if (time >= end) return m_Keys[count - 1].value;

            int lo = 0, hi = count - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) >> 1;
                if (m_Keys[mid].time <= time) lo = mid;
                else hi = mid;
            }
            return EvaluateSegment(m_Keys[lo], m_Keys[hi], time);
        }

        static float EvaluateSegment(Keyframe k0, Keyframe k1, float time)
        {
            float dt = k1.time - k0.time;
            if (dt <= 0f) return k0.value;
            if (float.IsInfinity(k0.outTangent) || float.IsInfinity(k1.inTangent)) return k0.value;

            bool outW = (k0.weightedMode & WeightedMode.Out) != 0;
            bool inW = (k1.weightedMode & WeightedMode.In) != 0;
            float t = (time - k0.time) / dt;
            if (!outW && !inW)
            {
                float m0 = k0.outTangent * dt, m1 = k1.inTangent * dt;
                float t2 = t * t, t3 = t2 * t;
                float a = 2f * t3 - 3f * t2 + 1f, b = t3 - 2f * t2 + t, c = t3 - t2, d = -2f * t3 + 3f * t2;
                return a * k0.value + b * m0 + c * m1 + d * k1.value;
            }

            // Weighted: cubic Bezier in (time, value) whose control points sit at the tangent weights.
            float w0 = outW ? k0.outWeight : 1f / 3f;
            float w1 = inW ? k1.inWeight : 1f / 3f;
            float x1 = w0, x2 = 1f - w1;
            float y0 = k0.value, y1 = k0.value + k0.outTangent * dt * w0, y2 = k1.value - k1.inTangent * dt * w1, y3 = k1.value;
            float u = BezierSolve(x1, x2, t);
            float iu = 1f - u;
            return iu * iu * iu * y0 + 3f * iu * iu * u * y1 + 3f * iu * u * u * y2 + u * u * u * y3;
        }

        // Finds the Bezier parameter whose x (with end points 0 and 1) equals x.
        static float BezierSolve(float x1, float x2, float x)
        {
            float lo = 0f, hi = 1f, u = x;
            for (int i = 0; i < 40; i++)
            {
                float iu = 1f - u;
                float bx = 3f * iu * iu * u * x1 + 3f * iu * u * u * x2 + u * u * u;
                if (Math.Abs(bx - x) < 1e-6f) break;
                if (bx < x) lo = u; else hi = u;
                u = 0.5f * (lo + hi);
            }
            return u;
        }

        public bool Equals(AnimationCurve other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(this, other)) return true;
            if (m_Keys.Count != other.m_Keys.Count || preWrapMode != other.preWrapMode || postWrapMode != other.postWrapMode) return false;
            for (int i = 0; i < m_Keys.Count; i++)
                if (!m_Keys[i].Equals(other.m_Keys[i])) return false;
            return true;
        }
        public override bool Equals(object o) => o is AnimationCurve c && Equals(c);
        public override int GetHashCode() => m_Keys.Count.GetHashCode();
    }
}
