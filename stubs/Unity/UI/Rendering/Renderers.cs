// Stand-in for UnityEngine's renderers (Renderer, MeshRenderer, MeshFilter, SpriteRenderer, LineRenderer): they hold what would be drawn and draw nothing.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum SpriteDrawMode { Simple = 0, Sliced = 1, Tiled = 2 }
    public enum SpriteMaskInteraction { None = 0, VisibleInsideMask = 1, VisibleOutsideMask = 2 }
    public enum LineAlignment { View = 0, TransformZ = 1 }
    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3 }

    public class Renderer : Component
    {
        private bool m_Enabled = true;
        private Material[] m_SharedMaterials = Array.Empty<Material>();
        [NonSerialized] private bool m_MaterialsInstanced;
        private MaterialPropertyBlock m_PropertyBlock;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        /// <summary>Nothing is drawn here, so no camera ever sees a renderer.</summary>
        public bool isVisible => false;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public int rendererPriority { get; set; }
        public uint renderingLayerMask { get; set; } = 1;
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public int lightmapIndex { get; set; } = -1;

        public Material sharedMaterial
        {
            get => m_SharedMaterials.Length > 0 ? m_SharedMaterials[0] : null;
            set
            {
                if (m_SharedMaterials.Length == 0) m_SharedMaterials = new Material[1];
                m_SharedMaterials[0] = value;
                m_MaterialsInstanced = false;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_SharedMaterials.Clone();
            set { m_SharedMaterials = value != null ? (Material[])value.Clone() : Array.Empty<Material>(); m_MaterialsInstanced = false; }
        }

        /// <summary>The renderer's own copies of its materials, made on first use as Unity does.</summary>
        public Material material
        {
            get { InstanceMaterials(); return sharedMaterial; }
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get { InstanceMaterials(); return sharedMaterials; }
            set => sharedMaterials = value;
        }

        private void InstanceMaterials()
        {
            if (m_MaterialsInstanced) return;
            for (int i = 0; i < m_SharedMaterials.Length; i++)
            {
                var src = m_SharedMaterials[i];
                if (src != null) m_SharedMaterials[i] = new Material(src) { name = src.name + " (Instance)" };
            }
            m_MaterialsInstanced = true;
        }

        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(m_SharedMaterials); }
        public void GetMaterials(List<Material> m) { InstanceMaterials(); GetSharedMaterials(m); }

        public bool HasPropertyBlock() => m_PropertyBlock != null && !m_PropertyBlock.isEmpty;
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { m_PropertyBlock = null; return; }
            m_PropertyBlock ??= new MaterialPropertyBlock();
            m_PropertyBlock.CopyFrom(properties);
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            if (m_PropertyBlock != null) dest.CopyFrom(m_PropertyBlock);
        }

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

    public sealed class MeshFilter : Component
    {
        private Mesh m_Mesh;
        [NonSerialized] private bool m_Instanced;

        public Mesh sharedMesh { get => m_Mesh; set { m_Mesh = value; m_Instanced = false; } }

        /// <summary>The filter's own copy of its mesh, made on first use as Unity does.</summary>
        public Mesh mesh
        {
            get
            {
                if (!m_Instanced)
                {
                    var copy = new Mesh { name = m_Mesh != null ? m_Mesh.name + " Instance" : "" };
                    if (m_Mesh != null)
                    {
                        copy.vertices = m_Mesh.vertices;
                        copy.normals = m_Mesh.normals;
                        copy.uv = m_Mesh.uv;
                        copy.colors = m_Mesh.colors;
                        copy.subMeshCount = m_Mesh.subMeshCount;
                        for (int i = 0; i < m_Mesh.subMeshCount; i++) copy.SetTriangles(m_Mesh.GetTriangles(i), i);
                    }
                    m_Mesh = copy;
                    m_Instanced = true;
                }
                return m_Mesh;
            }
            set => sharedMesh = value;
        }
    }

    public class MeshRenderer : Renderer
    {
        public Mesh additionalVertexStreams { get; set; }

        public override Bounds localBounds
        {
            get
            {
                var filter = GetComponent<MeshFilter>();
                return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : base.localBounds;
            }
        }
    }

    public sealed class SpriteRenderer : Renderer
    {
        private Vector2 m_Size;

        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public SpriteDrawMode drawMode { get; set; }
        public SpriteMaskInteraction maskInteraction { get; set; }

        public Vector2 size
        {
            get => drawMode == SpriteDrawMode.Simple && sprite != null ? (Vector2)sprite.bounds.size : m_Size;
            set => m_Size = value;
        }

        public override Bounds localBounds
        {
            get
            {
                if (sprite == null) return base.localBounds;
                if (drawMode == SpriteDrawMode.Simple) return sprite.bounds;
                return new Bounds(Vector3.zero, new Vector3(m_Size.x, m_Size.y, 0f));
            }
        }
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] m_Positions = new Vector3[2];
        private AnimationCurve m_WidthCurve;
        private Gradient m_ColorGradient;
        private float m_StartWidth = 1f, m_EndWidth = 1f;
        private Color m_StartColor = Color.white, m_EndColor = Color.white;

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int numCornerVertices { get; set; }
        public int numCapVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public bool generateLightingData { get; set; }
        public float shadowBias { get; set; } = 0.5f;
        public float widthMultiplier { get; set; } = 1f;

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

        public Vector3 GetPosition(int index)
        {
            if (index < 0 || index >= m_Positions.Length)
            {
                Debug.LogError("LineRenderer.GetPosition index out of bounds!");
                return Vector3.zero;
            }
            return m_Positions[index];
        }

        public void SetPositions(Vector3[] positions)
        {
            if (positions == null) return;
            Array.Copy(positions, m_Positions, Math.Min(positions.Length, m_Positions.Length));
        }

        public int GetPositions(Vector3[] positions)
        {
            if (positions == null) return 0;
            int n = Math.Min(positions.Length, m_Positions.Length);
            Array.Copy(m_Positions, positions, n);
            return n;
        }

        public float startWidth { get => m_WidthCurve != null ? m_WidthCurve.Evaluate(0f) : m_StartWidth; set { m_StartWidth = value; if (m_WidthCurve != null) { m_EndWidth = m_WidthCurve.Evaluate(1f); m_WidthCurve = null; } } }
        public float endWidth { get => m_WidthCurve != null ? m_WidthCurve.Evaluate(1f) : m_EndWidth; set { m_EndWidth = value; if (m_WidthCurve != null) { m_StartWidth = m_WidthCurve.Evaluate(0f); m_WidthCurve = null; } } }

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

        public Color startColor { get => m_ColorGradient != null ? m_ColorGradient.Evaluate(0f) : m_StartColor; set { m_StartColor = value; m_ColorGradient = null; } }
        public Color endColor { get => m_ColorGradient != null ? m_ColorGradient.Evaluate(1f) : m_EndColor; set { m_EndColor = value; m_ColorGradient = null; } }

        public Gradient colorGradient
        {
            get
            {
                if (m_ColorGradient != null) return m_ColorGradient;
                var g = new Gradient();
                g.SetKeys(new[] { new GradientColorKey(m_StartColor, 0f), new GradientColorKey(m_EndColor, 1f) },
                          new[] { new GradientAlphaKey(m_StartColor.a, 0f), new GradientAlphaKey(m_EndColor.a, 1f) });
                return g;
            }
            set => m_ColorGradient = value;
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

        /// <summary>Drops points that lie within <paramref name="tolerance"/> of the line through their neighbours (Ramer-Douglas-Peucker).</summary>
        public void Simplify(float tolerance)
        {
            if (m_Positions.Length < 3) return;
            var keep = new bool[m_Positions.Length];
            keep[0] = keep[m_Positions.Length - 1] = true;
            var stack = new Stack<(int, int)>();
            stack.Push((0, m_Positions.Length - 1));
            while (stack.Count > 0)
            {
                var (a, b) = stack.Pop();
                float maxD = 0f;
                int idx = -1;
                Vector3 ab = m_Positions[b] - m_Positions[a];
                for (int i = a + 1; i < b; i++)
                {
                    Vector3 ap = m_Positions[i] - m_Positions[a];
                    float d = ab.sqrMagnitude > 0f ? Vector3.Cross(ab, ap).magnitude / ab.magnitude : ap.magnitude;
                    if (d > maxD) { maxD = d; idx = i; }
                }
                if (idx >= 0 && maxD > tolerance)
                {
                    keep[idx] = true;
                    stack.Push((a, idx));
                    stack.Push((idx, b));
                }
            }
            var result = new List<Vector3>();
            for (int i = 0; i < m_Positions.Length; i++) if (keep[i]) result.Add(m_Positions[i]);
            m_Positions = result.ToArray();
        }
    }
}
