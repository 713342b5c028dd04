// Stand-in for UnityEngine.Splines.SplineContainer: a component holding splines, evaluated in world space through its transform.
using System;
using Unity.Mathematics;

namespace UnityEngine.Splines
{
    public class SplineContainer : MonoBehaviour
    {
        [SerializeField] private Spline[] m_Splines = { new Spline() };

        [NonSerialized] private NativeSpline m_WorldSpline;
        [NonSerialized] private Spline m_WorldSource;
        [NonSerialized] private int m_WorldVersion = -1;
        [NonSerialized] private Matrix4x4 m_WorldMatrix;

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

        public float CalculateLength() => CalculateLength(0);
        public float CalculateLength(int splineIndex)
            => splineIndex >= 0 && splineIndex < m_Splines.Length && m_Splines[splineIndex] != null ? WorldSpline(splineIndex).GetLength() : 0f;
    }
}
