// Stand-in for UnityEngine.Mesh: vertex, index, UV and colour arrays with bounds and normals worked out on the CPU.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] m_Vertices = Array.Empty<Vector3>();
        private Vector3[] m_Normals = Array.Empty<Vector3>();
        private Vector4[] m_Tangents = Array.Empty<Vector4>();
        private Vector2[] m_UV = Array.Empty<Vector2>();
        private Vector2[] m_UV2 = Array.Empty<Vector2>();
        private Color[] m_Colors = Array.Empty<Color>();
        private List<int[]> m_SubMeshes = new List<int[]> { Array.Empty<int>() };
        private Bounds m_Bounds;

        public Mesh() { name = ""; }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(Array.Empty<int>());
                if (value >= 0 && m_SubMeshes.Count > value) m_SubMeshes.RemoveRange(value, m_SubMeshes.Count - value);
            }
        }

        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set { m_Vertices = value != null ? (Vector3[])value.Clone() : Array.Empty<Vector3>(); RecalculateBounds(); }
        }

        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = Checked(value); }
        public Vector4[] tangents { get => (Vector4[])m_Tangents.Clone(); set => m_Tangents = Checked(value); }
        public Vector2[] uv { get => (Vector2[])m_UV.Clone(); set => m_UV = Checked(value); }
        public Vector2[] uv2 { get => (Vector2[])m_UV2.Clone(); set => m_UV2 = Checked(value); }

        public Color32[] colors32
        {
            get { var a = new Color32[m_Colors.Length]; for (int i = 0; i < a.Length; i++) a[i] = m_Colors[i]; return a; }
            set { if (value == null) { m_Colors = Array.Empty<Color>(); return; } var a = new Color[value.Length]; for (int i = 0; i < a.Length; i++) a[i] = value[i]; m_Colors = Checked(a); }
        }

        private T[] Checked<T>(T[] value)
        {
            if (value == null || value.Length == 0) return Array.Empty<T>();
            if (value.Length != m_Vertices.Length)
            {
                Debug.LogError("Mesh.SetVertexAttribute: The supplied array size (" + value.Length + ") does not match the vertex count (" + m_Vertices.Length + ").");
                return Array.Empty<T>();
            }
            return (T[])value.Clone();
        }

        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout)
        {
            m_Vertices = Array.Empty<Vector3>();
            m_Normals = Array.Empty<Vector3>();
            m_Tangents = Array.Empty<Vector4>();
            m_UV = Array.Empty<Vector2>();
            m_UV2 = Array.Empty<Vector2>();
            m_Colors = Array.Empty<Color>();
            m_SubMeshes = new List<int[]> { Array.Empty<int>() };
            m_Bounds = default;
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray();
        public void SetTangents(List<Vector4> inTangents) => tangents = inTangents?.ToArray();
        public void SetColors(List<Color32> inColors) => colors32 = inColors?.ToArray();

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel == 0) uv = uvs?.ToArray();
            else if (channel == 1) uv2 = uvs?.ToArray();
        }

        public void SetUVs(int channel, List<Vector4> uvs)
        {
            if (uvs == null) { SetUVs(channel, (List<Vector2>)null); return; }
            var l = new List<Vector2>(uvs.Count);
            foreach (var v in uvs) l.Add(new Vector2(v.x, v.y));
            SetUVs(channel, l);
        }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= subMeshCount)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            triangles ??= Array.Empty<int>();
            foreach (int i in triangles)
                if (i < 0 || i >= m_Vertices.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                    return;
                }
            m_SubMeshes[submesh] = (int[])triangles.Clone();
            if (calculateBounds) RecalculateBounds();
        }

        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles?.ToArray(), submesh, true);

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = default; return; }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (var v in m_Vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            m_Bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }
}
