// Stand-in for UnityEngine's renderers (Renderer, LineRenderer): they hold what would be drawn and draw nothing.
using System;

namespace UnityEngine
{
    public class Renderer : Component
    {
        /// <summary>The local-space box of what this renderer holds.</summary>
        public virtual Bounds localBounds => new Bounds(Vector3.zero, Vector3.zero);

        /// <summary>The world-space axis-aligned box around <see cref="localBounds"/>.</summary>
        public virtual Bounds bounds => TransformBounds(localBounds, transform);

        internal static Bounds TransformBounds(Bounds local, Transform t)
        {
            Vector3 min = local.min, max = local.max;
            Bounds result = new Bounds(t.TransformPoint(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
            {
                var corner = new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z);
                result.Encapsulate(t.TransformPoint(corner));
            }
            return result;
        }
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] m_Positions = new Vector3[2];
        private AnimationCurve m_WidthCurve;
        private float m_StartWidth = 1f, m_EndWidth = 1f;

        public bool useWorldSpace { get; set; } = true;

        public int positionCount
        {
            get => m_Positions.Length;
            set
            {
                if (value < 0) value = 0;
                Array.Resize(ref m_Positions, value);
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_Positions.Length)
            {
                Debug.LogError("LineRenderer.SetPosition index out of bounds!");
                return;
            }
            m_Positions[index] = position;
        }

        /// <summary>The width along the line (0 = start, 1 = end); a straight ramp from startWidth to endWidth unless a curve is given.</summary>
        public AnimationCurve widthCurve
        {
            get => m_WidthCurve ?? new AnimationCurve(new Keyframe(0f, m_StartWidth), new Keyframe(1f, m_EndWidth));
            set
            {
                m_WidthCurve = value;
                if (value != null) { m_StartWidth = value.Evaluate(0f); m_EndWidth = value.Evaluate(1f); }
            }
        }

        public override Bounds localBounds
        {
            get
            {
                if (m_Positions.Length == 0) return base.localBounds;
                Vector3 first = useWorldSpace ? transform.InverseTransformPoint(m_Positions[0]) : m_Positions[0];
                var b = new Bounds(first, Vector3.zero);
                foreach (var p in m_Positions) b.Encapsulate(useWorldSpace ? transform.InverseTransformPoint(p) : p);
                return b;
            }
        }

        public override Bounds bounds
        {
            get
            {
                if (!useWorldSpace || m_Positions.Length == 0) return base.bounds;
                var b = new Bounds(m_Positions[0], Vector3.zero);
                foreach (var p in m_Positions) b.Encapsulate(p);
                return b;
            }
        }
    }
}
