// Stand-in for UnityEngine.Splines.SplineContainer and ISplineContainer: a component holding splines, evaluated in world space through its transform.
using System;
using System.Collections.Generic;
using Unity.Mathematics;

namespace UnityEngine.Splines
{
    public interface ISplineContainer
    {
        IReadOnlyList<Spline> Splines { get; set; }
    }

    public class SplineContainer : MonoBehaviour, ISplineContainer
    {
        [SerializeField] private Spline[] m_Splines = { new Spline() };

        [NonSerialized] private NativeSpline m_WorldSpline;
        [NonSerialized] private Spline m_WorldSource;
        [NonSerialized] private int m_WorldVersion = -1;
        [NonSerialized] private Matrix4x4 m_WorldMatrix;

        public static event Action<SplineContainer, int> SplineAdded;
        public static event Action<SplineContainer, int> SplineRemoved;

        public IReadOnlyList<Spline> Splines
        {
            get => m_Splines;
            set
            {
                if (value == null)
                {
                    m_Splines = Array.Empty<Spline>();
                    return;
                }
                var splines = new Spline[value.Count];
                for (int i = 0; i < splines.Length; i++) splines[i] = value[i];
                m_Splines = splines;
                m_WorldSource = null;
            }
        }

        public Spline Spline
        {
            get => m_Splines.Length > 0 ? m_Splines[0] : null;
            set
            {
                if (m_Splines.Length > 0) m_Splines[0] = value;
                else m_Splines = new[] { value };
                m_WorldSource = null;
            }
        }

        public Spline this[int index] => m_Splines[index];

        public bool IsNonUniformlyScaled
        {
            get
            {
                Vector3 scale = transform.lossyScale;
                return !Mathf.Approximately(scale.x, scale.y) || !Mathf.Approximately(scale.y, scale.z);
            }
        }

        public Spline AddSpline()
        {
            var spline = new Spline();
            var list = new List<Spline>(m_Splines) { spline };
            m_Splines = list.ToArray();
            SplineAdded?.Invoke(this, m_Splines.Length - 1);
            return spline;
        }

        public void AddSpline(Spline spline)
        {
            var list = new List<Spline>(m_Splines) { spline };
            m_Splines = list.ToArray();
            SplineAdded?.Invoke(this, m_Splines.Length - 1);
        }

        public bool RemoveSplineAt(int splineIndex)
        {
            if (splineIndex < 0 || splineIndex >= m_Splines.Length) return false;
            var list = new List<Spline>(m_Splines);
            list.RemoveAt(splineIndex);
            m_Splines = list.ToArray();
            m_WorldSource = null;
            SplineRemoved?.Invoke(this, splineIndex);
            return true;
        }

        public bool RemoveSpline(Spline spline) => RemoveSplineAt(Array.IndexOf(m_Splines, spline));

        public void Warmup()
        {
            for (int i = 0; i < m_Splines.Length; i++) m_Splines[i]?.Warmup();
        }

        // The spline in world space, rebuilt when the spline or the transform changed.
        NativeSpline WorldSpline(int splineIndex)
        {
            Spline spline = m_Splines[splineIndex];
            Matrix4x4 matrix = transform.localToWorldMatrix;
            if (!ReferenceEquals(spline, m_WorldSource) || spline.Version != m_WorldVersion || matrix != m_WorldMatrix)
            {
                m_WorldSpline = new NativeSpline(spline, matrix);
                m_WorldSource = spline;
                m_WorldVersion = spline.Version;
                m_WorldMatrix = matrix;
            }
            return m_WorldSpline;
        }

        bool IsValidSplineIndex(int index) => index >= 0 && index < m_Splines.Length && m_Splines[index] != null && m_Splines[index].Count > 0;

        public bool Evaluate(float t, out float3 position, out float3 tangent, out float3 upVector)
            => Evaluate(0, t, out position, out tangent, out upVector);

        public bool Evaluate(int splineIndex, float t, out float3 position, out float3 tangent, out float3 upVector)
        {
            if (!IsValidSplineIndex(splineIndex))
            {
                position = float3.zero;
                tangent = new float3(0f, 0f, 1f);
                upVector = new float3(0f, 1f, 0f);
                return false;
            }
            return SplineUtility.Evaluate(WorldSpline(splineIndex), t, out position, out tangent, out upVector);
        }

        public bool Evaluate<T>(T spline, float t, out float3 position, out float3 tangent, out float3 upVector) where T : ISpline
        {
            if (spline == null || spline.Count < 1)
            {
                position = float3.zero;
                tangent = new float3(0f, 0f, 1f);
                upVector = new float3(0f, 1f, 0f);
                return false;
            }
            return SplineUtility.Evaluate(new NativeSpline(spline, transform.localToWorldMatrix), t, out position, out tangent, out upVector);
        }

        public float3 EvaluatePosition(float t) => EvaluatePosition(0, t);
        public float3 EvaluatePosition(int splineIndex, float t)
            => IsValidSplineIndex(splineIndex) ? SplineUtility.EvaluatePosition(WorldSpline(splineIndex), t) : float.PositiveInfinity;
        public float3 EvaluatePosition<T>(T spline, float t) where T : ISpline
            => spline == null ? float.PositiveInfinity : SplineUtility.EvaluatePosition(new NativeSpline(spline, transform.localToWorldMatrix), t);

        public float3 EvaluateTangent(float t) => EvaluateTangent(0, t);
        public float3 EvaluateTangent(int splineIndex, float t)
            => IsValidSplineIndex(splineIndex) ? SplineUtility.EvaluateTangent(WorldSpline(splineIndex), t) : float.PositiveInfinity;
        public float3 EvaluateTangent<T>(T spline, float t) where T : ISpline
            => spline == null ? float.PositiveInfinity : SplineUtility.EvaluateTangent(new NativeSpline(spline, transform.localToWorldMatrix), t);

        public float3 EvaluateUpVector(float t) => EvaluateUpVector(0, t);
        public float3 EvaluateUpVector(int splineIndex, float t)
            => IsValidSplineIndex(splineIndex) ? SplineUtility.EvaluateUpVector(WorldSpline(splineIndex), t) : float3.zero;
        public float3 EvaluateUpVector<T>(T spline, float t) where T : ISpline
            => spline == null ? float3.zero : SplineUtility.EvaluateUpVector(new NativeSpline(spline, transform.localToWorldMatrix), t);

        public float3 EvaluateAcceleration(float t) => EvaluateAcceleration(0, t);
        public float3 EvaluateAcceleration(int splineIndex, float t)
            => IsValidSplineIndex(splineIndex) ? SplineUtility.EvaluateAcceleration(WorldSpline(splineIndex), t) : float3.zero;

        public float CalculateLength() => CalculateLength(0);
        public float CalculateLength(int splineIndex)
            => splineIndex >= 0 && splineIndex < m_Splines.Length && m_Splines[splineIndex] != null ? WorldSpline(splineIndex).GetLength() : 0f;
    }
}
