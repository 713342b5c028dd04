// Stand-in for UnityEngine.Shader and Material: named shaders and materials that hold their properties (no GPU).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> s_PropertyIds = new Dictionary<string, int>();
        private static readonly List<string> s_PropertyNames = new List<string>();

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
    }

    /// <summary>Named property values keyed by property id, as a Material holds them.</summary>
    internal sealed class PropertySheet
    {
        public readonly Dictionary<int, object> Values = new Dictionary<int, object>();

        public void Set(int id, object v) => Values[id] = v;
        public T Get<T>(int id, T fallback) => Values.TryGetValue(id, out var v) && v is T t ? t : fallback;
    }

    public class Material : Object
    {
        private static readonly int s_MainTex = Shader.PropertyToID("_MainTex");

        private Shader m_Shader;
        private PropertySheet m_Props = new PropertySheet();

        public Material(Shader shader)
        {
            m_Shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Texture mainTexture { get => GetTexture(s_MainTex); set => SetTexture(s_MainTex, value); }

        public void SetTexture(int nameID, Texture value) => m_Props.Set(nameID, value);
        public Texture GetTexture(int nameID) => m_Props.Get<Texture>(nameID, null);
    }
}
