// Stand-in for UnityEngine.Splines.Spline and ISpline: a list of Bezier knots with tangent modes, cached curve lengths and keyed data channels.
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Mathematics;

namespace UnityEngine.Splines
{
    public enum SplineModification { Default, ClosedModified, KnotModified, KnotInserted, KnotRemoved, KnotReordered }

    public interface ISpline : IReadOnlyList<BezierKnot>
    {
        bool Closed { get; }
        float GetLength();
        BezierCurve GetCurve(int index);
        float GetCurveLength(int index);
        float3 GetCurveUpVector(int index, float t);
        float GetCurveInterpolation(int curveIndex, float curveDistance);
    }

    [Serializable]
    public class Spline : ISpline, IList<BezierKnot>
    {
        const int k_CurveDistanceLutResolution = 30;

        [Serializable]
        struct MetaData
        {
            public TangentMode Mode;
            public float Tension;
            public MetaData(TangentMode mode, float tension) { Mode = mode; Tension = tension; }
        }

        static MetaData DefaultMetaData => new MetaData(TangentMode.Broken, SplineUtility.DefaultTension);

        [SerializeField] private List<BezierKnot> m_Knots = new List<BezierKnot>();
        [SerializeField] private List<MetaData> m_MetaData = new List<MetaData>();
        [SerializeField] private bool m_Closed;
        [NonSerialized] private float m_Length = -1f;
        [NonSerialized] private int m_Version;
        private readonly List<DistanceToInterpolation[]> m_CurveLuts = new List<DistanceToInterpolation[]>();

        private readonly Dictionary<string, SplineData<int>> m_IntData = new Dictionary<string, SplineData<int>>();
        private readonly Dictionary<string, SplineData<float>> m_FloatData = new Dictionary<string, SplineData<float>>();
        private readonly Dictionary<string, SplineData<float4>> m_Float4Data = new Dictionary<string, SplineData<float4>>();
        private readonly Dictionary<string, SplineData<Object>> m_ObjectData = new Dictionary<string, SplineData<Object>>();

        /// <summary>Raised after a spline is changed, with the knot index concerned (-1 for the whole spline).</summary>
        public static event Action<Spline, int, SplineModification> Changed;

        public Spline() { }
        public Spline(int knotCapacity, bool closed = false)
        {
            m_Knots = new List<BezierKnot>(knotCapacity);
            m_MetaData = new List<MetaData>(knotCapacity);
            m_Closed = closed;
        }
        public Spline(IEnumerable<BezierKnot> knots, bool closed = false)
        {
            m_Knots = new List<BezierKnot>(knots);
            m_MetaData = new List<MetaData>(m_Knots.Count);
            for (int i = 0; i < m_Knots.Count; i++) m_MetaData.Add(DefaultMetaData);
            m_Closed = closed;
        }
        public Spline(IEnumerable<float3> knotPositions, TangentMode tangentMode = TangentMode.AutoSmooth, bool closed = false)
        {
            m_Closed = closed;
            foreach (float3 p in knotPositions) Add(new BezierKnot(p), tangentMode);
        }
        public Spline(Spline spline)
        {
            m_Knots = new List<BezierKnot>(spline.m_Knots);
            m_MetaData = new List<MetaData>(spline.m_MetaData);
            m_Closed = spline.m_Closed;
            foreach (var kv in spline.m_IntData) m_IntData[kv.Key] = new SplineData<int>(kv.Value);
            foreach (var kv in spline.m_FloatData) m_FloatData[kv.Key] = new SplineData<float>(kv.Value);
            foreach (var kv in spline.m_Float4Data) m_Float4Data[kv.Key] = new SplineData<float4>(kv.Value);
            foreach (var kv in spline.m_ObjectData) m_ObjectData[kv.Key] = new SplineData<Object>(kv.Value);
        }

        public int Count => m_Knots.Count;
        public bool IsReadOnly => false;

        public bool Closed
        {
            get => m_Closed;
            set
            {
                if (m_Closed == value) return;
                m_Closed = value;
                ApplyAutoSmoothAt(0);
                ApplyAutoSmoothAt(Count - 1);
                SetDirty(SplineModification.ClosedModified);
            }
        }

        public IEnumerable<BezierKnot> Knots
        {
            get => m_Knots;
            set
            {
                m_Knots = new List<BezierKnot>(value);
                m_MetaData = new List<MetaData>(m_Knots.Count);
                for (int i = 0; i < m_Knots.Count; i++) m_MetaData.Add(DefaultMetaData);
                SetDirty(SplineModification.Default);
            }
        }

        public BezierKnot this[int index]
        {
            get => m_Knots[index];
            set => SetKnot(index, value);
        }

        public IEnumerator<BezierKnot> GetEnumerator() => m_Knots.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => m_Knots.GetEnumerator();

        // ---- change tracking ----

        void SetDirty(SplineModification modification, int knotIndex = -1)
        {
            SetDirtyNoNotify();
            Changed?.Invoke(this, knotIndex, modification);
        }

        // Drops the cached lengths without raising Changed; the *NoNotify edits use it.
        internal void SetDirtyNoNotify()
        {
            m_Version++;
            m_Length = -1f;
            m_CurveLuts.Clear();
        }

        // Bumped on every change, so cached world-space copies know when to rebuild.
        internal int Version => m_Version;

        int CurveCount => m_Knots.Count < 2 ? 0 : (m_Closed ? m_Knots.Count : m_Knots.Count - 1);

        // ---- knot list editing ----

        public void Add(BezierKnot item) => Add(item, TangentMode.Broken);
        public void Add(BezierKnot item, TangentMode mode) => Insert(Count, item, mode);
        public void Add(BezierKnot item, TangentMode mode, float tension) => Insert(Count, item, mode, tension);
        public void Add(float3 knotPosition, TangentMode tangentMode = TangentMode.AutoSmooth) => Add(new BezierKnot(knotPosition), tangentMode);
        public void Add(Spline spline)
        {
            for (int i = 0; i < spline.Count; i++) Insert(Count, spline.m_Knots[i], spline.m_MetaData[i].Mode, spline.m_MetaData[i].Tension);
        }

        public void Insert(int index, BezierKnot knot) => Insert(index, knot, TangentMode.Broken);
        public void Insert(int index, BezierKnot knot, TangentMode mode) => Insert(index, knot, mode, SplineUtility.DefaultTension);
        public void Insert(int index, BezierKnot knot, TangentMode mode, float tension)
        {
            m_Knots.Insert(index, knot);
            m_MetaData.Insert(index, new MetaData(mode, tension));
            ApplyTangentModeNoNotify(index);
            ApplyAutoSmoothAt(SplineUtility.PreviousIndex(index, Count, m_Closed));
            ApplyAutoSmoothAt(SplineUtility.NextIndex(index, Count, m_Closed));
            SetDirty(SplineModification.KnotInserted, index);
        }

        public void RemoveAt(int index)
        {
            m_Knots.RemoveAt(index);
            m_MetaData.RemoveAt(index);
            if (Count > 0)
            {
                int next = Math.Min(index, Count - 1);
                ApplyAutoSmoothAt(next);
                ApplyAutoSmoothAt(SplineUtility.PreviousIndex(next, Count, m_Closed));
            }
            SetDirty(SplineModification.KnotRemoved, index);
        }

        public bool Remove(BezierKnot item)
        {
            int index = IndexOf(item);
            if (index < 0) return false;
            RemoveAt(index);
            return true;
        }

        public void Clear()
        {
            m_Knots.Clear();
            m_MetaData.Clear();
            SetDirty(SplineModification.KnotRemoved);
        }

        public int IndexOf(BezierKnot item) => m_Knots.IndexOf(item);
        public bool Contains(BezierKnot item) => m_Knots.Contains(item);
        public void CopyTo(BezierKnot[] array, int arrayIndex) => m_Knots.CopyTo(array, arrayIndex);
        public BezierKnot[] ToArray() => m_Knots.ToArray();
        public void Resize(int newSize)
        {
            while (Count > newSize) { m_Knots.RemoveAt(Count - 1); m_MetaData.RemoveAt(m_MetaData.Count - 1); }
            while (Count < newSize) { m_Knots.Add(default(BezierKnot).WithIdentity()); m_MetaData.Add(DefaultMetaData); }
            SetDirty(SplineModification.Default);
        }
        public void Reverse()
        {
            m_Knots.Reverse();
            m_MetaData.Reverse();
            for (int i = 0; i < m_Knots.Count; i++)
            {
                BezierKnot k = m_Knots[i];
                float3 forward = math.rotate(k.Rotation, math.forward());
                float3 up = math.rotate(k.Rotation, math.up());
                quaternion rotation = quaternion.LookRotationSafe(-forward, up);
                m_Knots[i] = new BezierKnot(k.Position, -k.TangentOut, -k.TangentIn, rotation);
            }
            SetDirty(SplineModification.KnotReordered);
        }

        // ---- knots and tangent modes ----

        public void SetKnot(int index, BezierKnot value, BezierTangent main = BezierTangent.Out)
        {
            if (SetKnotNoNotify(index, value, main))
                SetDirty(SplineModification.KnotModified, index);
        }

        public bool SetKnotNoNotify(int index, BezierKnot value, BezierTangent main = BezierTangent.Out)
        {
            BezierKnot current = m_Knots[index];
            m_Knots[index] = value;
            ApplyTangentModeNoNotify(index, main);
            // A moved knot changes the tangents of auto-smooth neighbours.
            ApplyAutoSmoothAt(SplineUtility.PreviousIndex(index, Count, m_Closed));
            ApplyAutoSmoothAt(SplineUtility.NextIndex(index, Count, m_Closed));
            SetDirtyNoNotify();
            return !current.Equals(m_Knots[index]);
        }

        public TangentMode GetTangentMode(int index) => m_MetaData.Count > 0 ? m_MetaData[index % m_MetaData.Count].Mode : TangentMode.Broken;

        public void SetTangentMode(TangentMode mode) => SetTangentMode(new SplineRange(0, Count), mode);
        public void SetTangentMode(SplineRange range, TangentMode mode, BezierTangent main = BezierTangent.Out)
        {
            foreach (int index in range) SetTangentModeNoNotify(index, mode, main);
            SetDirty(SplineModification.KnotModified);
        }
        public void SetTangentMode(int index, TangentMode mode, BezierTangent main = BezierTangent.Out)
        {
            if (GetTangentMode(index) == mode) return;
            SetTangentModeNoNotify(index, mode, main);
            SetDirty(SplineModification.KnotModified, index);
        }

        public void SetTangentModeNoNotify(int index, TangentMode mode, BezierTangent main = BezierTangent.Out)
        {
            BezierKnot knot = m_Knots[index];
            // Coming from Linear (zero-length tangents), start the tangents a third of the way to the neighbours.
            if (m_MetaData[index].Mode == TangentMode.Linear && mode >= TangentMode.Mirrored)
            {
                knot.TangentIn = SplineUtility.GetExplicitLinearTangent(knot, m_Knots[SplineUtility.PreviousIndex(index, Count, m_Closed)]);
                knot.TangentOut = SplineUtility.GetExplicitLinearTangent(knot, m_Knots[SplineUtility.NextIndex(index, Count, m_Closed)]);
            }
            MetaData meta = m_MetaData[index];
            meta.Mode = mode;
            m_MetaData[index] = meta;
            m_Knots[index] = knot;
            ApplyTangentModeNoNotify(index, main);
            SetDirtyNoNotify();
        }

        public float GetAutoSmoothTension(int index) => m_MetaData[index].Tension;

        public void SetAutoSmoothTension(int index, float tension)
        {
            SetAutoSmoothTensionNoNotify(index, tension);
            SetDirty(SplineModification.KnotModified, index);
        }
        public void SetAutoSmoothTension(SplineRange range, float tension)
        {
            foreach (int index in range) SetAutoSmoothTensionNoNotify(index, tension);
            SetDirty(SplineModification.KnotModified);
        }
        public void SetAutoSmoothTensionNoNotify(int index, float tension)
        {
            MetaData meta = m_MetaData[index];
            meta.Tension = tension;
            m_MetaData[index] = meta;
            ApplyAutoSmoothAt(index);
            SetDirtyNoNotify();
        }

        void ApplyAutoSmoothAt(int index)
        {
            if (index < 0 || index >= Count) return;
            if (m_MetaData[index].Mode == TangentMode.AutoSmooth) ApplyTangentModeNoNotify(index);
        }

        void ApplyTangentModeNoNotify(int index, BezierTangent main = BezierTangent.Out)
        {
            BezierKnot knot = m_Knots[index];
            switch (m_MetaData[index].Mode)
            {
                case TangentMode.Continuous:
                    knot = knot.BakeTangentDirectionToRotation(false, main);
                    break;
                case TangentMode.Mirrored:
                    knot = knot.BakeTangentDirectionToRotation(true, main);
                    break;
                case TangentMode.Linear:
                    knot.TangentIn = float3.zero;
                    knot.TangentOut = float3.zero;
                    break;
                case TangentMode.AutoSmooth:
                    knot = SplineUtility.GetAutoSmoothKnot(knot.Position,
                        m_Knots[SplineUtility.PreviousIndex(index, Count, m_Closed)].Position,
                        m_Knots[SplineUtility.NextIndex(index, Count, m_Closed)].Position,
                        math.mul(knot.Rotation, math.up()),
                        m_MetaData[index].Tension);
                    break;
            }
            m_Knots[index] = knot;
        }

        // ---- geometry ----

        public BezierCurve GetCurve(int index)
        {
            int next = m_Closed ? (index + 1) % m_Knots.Count : Math.Min(index + 1, m_Knots.Count - 1);
            return new BezierCurve(m_Knots[index], m_Knots[next]);
        }

        DistanceToInterpolation[] GetCurveLut(int index)
        {
            int curves = CurveCount;
            if (m_CurveLuts.Count != curves)
            {
                m_CurveLuts.Clear();
                for (int i = 0; i < curves; i++) m_CurveLuts.Add(null);
            }
            DistanceToInterpolation[] lut = m_CurveLuts[index];
            if (lut == null)
            {
                lut = new DistanceToInterpolation[k_CurveDistanceLutResolution];
                CurveUtility.CalculateCurveLengths(GetCurve(index), lut);
                m_CurveLuts[index] = lut;
            }
            return lut;
        }

        public float GetCurveLength(int index)
        {
            if (index < 0 || index >= CurveCount) return 0f;
            DistanceToInterpolation[] lut = GetCurveLut(index);
            return lut[lut.Length - 1].Distance;
        }

        public float GetLength()
        {
            if (m_Length < 0f)
            {
                float length = 0f;
                for (int i = 0, c = CurveCount; i < c; i++) length += GetCurveLength(i);
                m_Length = length;
            }
            return m_Length;
        }

        public float GetCurveInterpolation(int curveIndex, float curveDistance)
        {
            if (curveIndex < 0 || curveIndex >= CurveCount) return 0f;
            return CurveUtility.GetDistanceToInterpolation(GetCurveLut(curveIndex), curveDistance);
        }

        public float3 GetCurveUpVector(int index, float t) => CurveUtility.GetCurveUpVector(this, index, t);

        public void Warmup()
        {
            GetLength();
        }

        // ---- data channels ----

        public bool TryGetIntData(string key, out SplineData<int> data) => m_IntData.TryGetValue(key, out data);
        public bool TryGetFloatData(string key, out SplineData<float> data) => m_FloatData.TryGetValue(key, out data);
        public bool TryGetFloat4Data(string key, out SplineData<float4> data) => m_Float4Data.TryGetValue(key, out data);
        public bool TryGetObjectData(string key, out SplineData<Object> data) => m_ObjectData.TryGetValue(key, out data);

        public SplineData<int> GetOrCreateIntData(string key) => GetOrCreate(m_IntData, key);
        public SplineData<float> GetOrCreateFloatData(string key) => GetOrCreate(m_FloatData, key);
        public SplineData<float4> GetOrCreateFloat4Data(string key) => GetOrCreate(m_Float4Data, key);
        public SplineData<Object> GetOrCreateObjectData(string key) => GetOrCreate(m_ObjectData, key);

        public void SetIntData(string key, SplineData<int> value) => m_IntData[key] = value;
        public void SetFloatData(string key, SplineData<float> value) => m_FloatData[key] = value;
        public void SetFloat4Data(string key, SplineData<float4> value) => m_Float4Data[key] = value;
        public void SetObjectData(string key, SplineData<Object> value) => m_ObjectData[key] = value;

        public bool RemoveIntData(string key) => m_IntData.Remove(key);
        public bool RemoveFloatData(string key) => m_FloatData.Remove(key);
        public bool RemoveFloat4Data(string key) => m_Float4Data.Remove(key);
        public bool RemoveObjectData(string key) => m_ObjectData.Remove(key);

        public IEnumerable<string> GetIntDataKeys() => m_IntData.Keys;
        public IEnumerable<string> GetFloatDataKeys() => m_FloatData.Keys;
        public IEnumerable<string> GetFloat4DataKeys() => m_Float4Data.Keys;
        public IEnumerable<string> GetObjectDataKeys() => m_ObjectData.Keys;

        static SplineData<T> GetOrCreate<T>(Dictionary<string, SplineData<T>> map, string key)
        {
            if (!map.TryGetValue(key, out SplineData<T> data))
            {
                data = new SplineData<T>();
                map[key] = data;
            }
            return data;
        }
    }

    static class BezierKnotDefaults
    {
        public static BezierKnot WithIdentity(this BezierKnot knot)
        {
            knot.Rotation = quaternion.identity;
            return knot;
        }
    }
}
