// Stand-in for UnityEngine.Shader, Material and MaterialPropertyBlock: named shaders and materials that hold their properties (no GPU).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> s_PropertyIds = new Dictionary<string, int>();
        private static readonly List<string> s_PropertyNames = new List<string>();
        private static readonly Dictionary<int, object> s_Globals = new Dictionary<int, object>();

        private Shader() { }

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (s_Shaders)
            {
                if (!s_Shaders.TryGetValue(name, out var shader) || shader == null)
                {
                    shader = new Shader { name = name };
                    s_Shaders[name] = shader;
                }
                return shader;
            }
        }

        public static int PropertyToID(string name)
        {
            lock (s_PropertyIds)
            {
                if (!s_PropertyIds.TryGetValue(name ?? "", out int id))
                {
                    id = s_PropertyNames.Count;
                    s_PropertyNames.Add(name ?? "");
                    s_PropertyIds[name ?? ""] = id;
                }
                return id;
            }
        }

        internal static string IdToName(int id)
        {
            lock (s_PropertyIds) return id >= 0 && id < s_PropertyNames.Count ? s_PropertyNames[id] : null;
        }

        public bool isSupported => true;
        public int renderQueue { get; internal set; } = 2000;
        public int maximumLOD { get; set; } = -1;

        public static void SetGlobalFloat(string name, float value) => s_Globals[PropertyToID(name)] = value;
        public static void SetGlobalFloat(int nameID, float value) => s_Globals[nameID] = value;
        public static float GetGlobalFloat(string name) => s_Globals.TryGetValue(PropertyToID(name), out var v) && v is float f ? f : 0f;
        public static void SetGlobalColor(string name, Color value) => s_Globals[PropertyToID(name)] = value;
        public static Color GetGlobalColor(string name) => s_Globals.TryGetValue(PropertyToID(name), out var v) && v is Color c ? c : default;
        public static void SetGlobalVector(string name, Vector4 value) => s_Globals[PropertyToID(name)] = value;
        public static Vector4 GetGlobalVector(string name) => s_Globals.TryGetValue(PropertyToID(name), out var v) && v is Vector4 c ? c : default;
    }

    /// <summary>Named property values keyed by property id; shared by Material and MaterialPropertyBlock.</summary>
    internal sealed class PropertySheet
    {
        public readonly Dictionary<int, object> Values = new Dictionary<int, object>();

        public void Set(int id, object v) => Values[id] = v;
        public T Get<T>(int id, T fallback) => Values.TryGetValue(id, out var v) && v is T t ? t : fallback;
        public bool Has(int id) => Values.ContainsKey(id);
        public PropertySheet Clone()
        {
            var s = new PropertySheet();
            foreach (var kv in Values) s.Values[kv.Key] = kv.Value is float[] fa ? (float[])fa.Clone() : kv.Value;
            return s;
        }
    }

    public class Material : Object
    {
        private static readonly int s_Color = Shader.PropertyToID("_Color");
        private static readonly int s_MainTex = Shader.PropertyToID("_MainTex");
        private static readonly int s_MainTexST = Shader.PropertyToID("_MainTex_ST");

        private Shader m_Shader;
        private PropertySheet m_Props = new PropertySheet();
        private readonly HashSet<string> m_Keywords = new HashSet<string>();
        private int m_RenderQueue = -1;

        public Material(Shader shader)
        {
            m_Shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            if (source == null) return;
            m_Shader = source.m_Shader;
            m_Props = source.m_Props.Clone();
            foreach (var k in source.m_Keywords) m_Keywords.Add(k);
            m_RenderQueue = source.m_RenderQueue;
            name = source.name;
        }

        public Shader shader { get => m_Shader; set => m_Shader = value; }
        public int renderQueue { get => m_RenderQueue >= 0 ? m_RenderQueue : (m_Shader != null ? m_Shader.renderQueue : 2000); set => m_RenderQueue = value; }
        public int passCount => 1;
        public bool enableInstancing { get; set; }
        public bool doubleSidedGI { get; set; }

        public Color color { get => GetColor(s_Color); set => SetColor(s_Color, value); }
        public Texture mainTexture { get => GetTexture(s_MainTex); set => SetTexture(s_MainTex, value); }

        public Vector2 mainTextureOffset
        {
            get { Vector4 st = m_Props.Get(s_MainTexST, new Vector4(1, 1, 0, 0)); return new Vector2(st.z, st.w); }
            set { Vector4 st = m_Props.Get(s_MainTexST, new Vector4(1, 1, 0, 0)); m_Props.Set(s_MainTexST, new Vector4(st.x, st.y, value.x, value.y)); }
        }

        public Vector2 mainTextureScale
        {
            get { Vector4 st = m_Props.Get(s_MainTexST, new Vector4(1, 1, 0, 0)); return new Vector2(st.x, st.y); }
            set { Vector4 st = m_Props.Get(s_MainTexST, new Vector4(1, 1, 0, 0)); m_Props.Set(s_MainTexST, new Vector4(value.x, value.y, st.z, st.w)); }
        }

        public string[] shaderKeywords
        {
            get { var a = new string[m_Keywords.Count]; m_Keywords.CopyTo(a); return a; }
            set { m_Keywords.Clear(); if (value != null) foreach (var k in value) m_Keywords.Add(k); }
        }

        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);

        public bool HasProperty(string name) => m_Props.Has(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => m_Props.Has(nameID);

        public void SetColor(string name, Color value) => m_Props.Set(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => m_Props.Set(nameID, value);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => m_Props.Get(nameID, nameID == s_Color ? Color.white : new Color(0, 0, 0, 0));

        public void SetFloat(string name, float value) => m_Props.Set(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => m_Props.Set(nameID, value);
        public float GetFloat(string name) => m_Props.Get(Shader.PropertyToID(name), 0f);
        public float GetFloat(int nameID) => m_Props.Get(nameID, 0f);

        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int nameID) => (int)GetFloat(nameID);
        public void SetInteger(string name, int value) => SetFloat(name, value);
        public void SetInteger(int nameID, int value) => SetFloat(nameID, value);
        public int GetInteger(string name) => (int)GetFloat(name);
        public int GetInteger(int nameID) => (int)GetFloat(nameID);

        public void SetVector(string name, Vector4 value) => m_Props.Set(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => m_Props.Set(nameID, value);
        public Vector4 GetVector(string name) => m_Props.Get(Shader.PropertyToID(name), Vector4.zero);
        public Vector4 GetVector(int nameID) => m_Props.Get(nameID, Vector4.zero);

        public void SetTexture(string name, Texture value) => m_Props.Set(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => m_Props.Set(nameID, value);
        public Texture GetTexture(string name) => m_Props.Get<Texture>(Shader.PropertyToID(name), null);
        public Texture GetTexture(int nameID) => m_Props.Get<Texture>(nameID, null);

        public void SetMatrix(string name, Matrix4x4 value) => m_Props.Set(Shader.PropertyToID(name), value);
        public Matrix4x4 GetMatrix(string name) => m_Props.Get(Shader.PropertyToID(name), Matrix4x4.identity);

        public void SetFloatArray(string name, float[] values) => m_Props.Set(Shader.PropertyToID(name), values == null ? null : (float[])values.Clone());
        public float[] GetFloatArray(string name) => m_Props.Get<float[]>(Shader.PropertyToID(name), null);

        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat == null) return;
            m_Props = mat.m_Props.Clone();
            shaderKeywords = mat.shaderKeywords;
        }

        public void Lerp(Material start, Material end, float t)
        {
            foreach (var kv in start.m_Props.Values)
            {
                if (!end.m_Props.Values.TryGetValue(kv.Key, out var e)) continue;
                if (kv.Value is float fa && e is float fb) m_Props.Set(kv.Key, Mathf.Lerp(fa, fb, t));
                else if (kv.Value is Color ca && e is Color cb) m_Props.Set(kv.Key, Color.Lerp(ca, cb, t));
                else if (kv.Value is Vector4 va && e is Vector4 vb) m_Props.Set(kv.Key, Vector4.Lerp(va, vb, t));
            }
        }
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly PropertySheet m_Props = new PropertySheet();

        public bool isEmpty => m_Props.Values.Count == 0;
        public void Clear() => m_Props.Values.Clear();
        internal void CopyFrom(MaterialPropertyBlock other) { m_Props.Values.Clear(); foreach (var kv in other.m_Props.Values) m_Props.Values[kv.Key] = kv.Value; }

        public void SetColor(string name, Color value) => m_Props.Set(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => m_Props.Set(nameID, value);
        public Color GetColor(string name) => m_Props.Get(Shader.PropertyToID(name), default(Color));
        public Color GetColor(int nameID) => m_Props.Get(nameID, default(Color));
        public void SetFloat(string name, float value) => m_Props.Set(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => m_Props.Set(nameID, value);
        public float GetFloat(string name) => m_Props.Get(Shader.PropertyToID(name), 0f);
        public float GetFloat(int nameID) => m_Props.Get(nameID, 0f);
        public void SetVector(string name, Vector4 value) => m_Props.Set(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => m_Props.Set(nameID, value);
        public Vector4 GetVector(string name) => m_Props.Get(Shader.PropertyToID(name), Vector4.zero);
        public void SetTexture(string name, Texture value) => m_Props.Set(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => m_Props.Set(nameID, value);
        public Texture GetTexture(string name) => m_Props.Get<Texture>(Shader.PropertyToID(name), null);
        public bool HasProperty(string name) => m_Props.Has(Shader.PropertyToID(name));
    }
}
