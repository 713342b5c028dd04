// Stand-in for TextMeshPro's assets (TMP_Asset, TMP_FontAsset): named assets with a material; glyphs are not rasterised.
using UnityEngine;

namespace TMPro
{
    public abstract class TMP_Asset : ScriptableObject
    {
        public Material material;
    }

    public class TMP_FontAsset : TMP_Asset
    {
        private static TMP_FontAsset s_Default;

        public Texture2D atlasTexture;

        /// <summary>The font asset new text components start with.</summary>
        internal static TMP_FontAsset Default
        {
            get
            {
                if (s_Default == null)
                {
                    s_Default = CreateInstance<TMP_FontAsset>();
                    s_Default.name = "LiberationSans SDF";
                    s_Default.material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "LiberationSans SDF Material" };
                }
                return s_Default;
            }
        }
    }

    public abstract class TMP_InputValidator : ScriptableObject
    {
        public abstract char Validate(ref string text, ref int pos, char ch);
    }
}
