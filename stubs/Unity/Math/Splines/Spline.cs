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

        private readonly Dictionary<string, SplineData<float>> m_FloatData = new Dictionary<string, SplineData<float>>();

        /// <summary>Raised after a spline is changed, with the knot index concerned (-1 for the whole spline).</summary>
        public static event Action<Spline, int, SplineModification> Changed;

        public Spline() { }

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

        // ---- data channels ----

        public SplineData<float> GetOrCreateFloatData(string key) => GetOrCreate(m_FloatData, key);

        public void SetFloatData(string key, SplineData<float> value) => m_FloatData[key] = value;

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
}
