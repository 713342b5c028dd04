// Stand-in for UnityEngine.Splines.NativeSpline: a read-only copy of a spline with its knots moved through a matrix (e.g. into world space).
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Mathematics;

namespace UnityEngine.Splines
{
    public struct NativeSpline : ISpline, IDisposable
    {
        const int k_CurveDistanceLutResolution = 30;

        private BezierKnot[] m_Knots;
        private BezierCurve[] m_Curves;
        private DistanceToInterpolation[][] m_Luts;
        private bool m_Closed;
        private float m_Length;

        public NativeSpline(ISpline spline, float4x4 transform, Allocator allocator = Allocator.Temp)
        {
            this = default;
            Build(spline, spline?.Closed ?? false, transform);
        }

        private void Build(IReadOnlyList<BezierKnot> knots, bool closed, float4x4 transform)
        {
            int count = knots?.Count ?? 0;
            m_Knots = new BezierKnot[count];
            for (int i = 0; i < count; i++) m_Knots[i] = knots[i].Transform(transform);
            m_Closed = closed;
            int curveCount = count < 2 ? 0 : (closed ? count : count - 1);
            m_Curves = new BezierCurve[curveCount];
            m_Luts = new DistanceToInterpolation[curveCount][];
            m_Length = 0f;
            for (int i = 0; i < curveCount; i++)
            {
                m_Curves[i] = new BezierCurve(m_Knots[i], m_Knots[(i + 1) % count]);
                var lut = new DistanceToInterpolation[k_CurveDistanceLutResolution];
                CurveUtility.CalculateCurveLengths(m_Curves[i], lut);
                m_Luts[i] = lut;
                m_Length += lut[lut.Length - 1].Distance;
            }
        }

        public bool Closed => m_Closed;
        public int Count => m_Knots?.Length ?? 0;
        public BezierKnot this[int index] => m_Knots[index];

        public IEnumerator<BezierKnot> GetEnumerator() => ((IEnumerable<BezierKnot>)(m_Knots ?? Array.Empty<BezierKnot>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public float GetLength() => m_Length;

        public BezierCurve GetCurve(int index)
        {
            if (m_Curves.Length == 0) return new BezierCurve(m_Knots[0], m_Knots[0]);
            return m_Curves[Math.Min(Math.Max(index, 0), m_Curves.Length - 1)];
        }

        public float GetCurveLength(int curveIndex)
        {
            if (curveIndex < 0 || m_Luts == null || curveIndex >= m_Luts.Length) return 0f;
            var lut = m_Luts[curveIndex];
            return lut[lut.Length - 1].Distance;
        }

        public float GetCurveInterpolation(int curveIndex, float curveDistance)
        {
            if (curveIndex < 0 || m_Luts == null || curveIndex >= m_Luts.Length) return 0f;
            return CurveUtility.GetDistanceToInterpolation(m_Luts[curveIndex], curveDistance);
        }

        public float3 GetCurveUpVector(int index, float t) => CurveUtility.GetCurveUpVector(this, index, t);

        public void Dispose()
        {
            m_Knots = null;
            m_Curves = null;
            m_Luts = null;
        }
    }
}
