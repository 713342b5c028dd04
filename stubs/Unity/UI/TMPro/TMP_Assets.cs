// Stand-in for TextMeshPro's assets (TMP_Asset, TMP_FontAsset, TMP_SpriteAsset): named assets with a material; glyphs are not rasterised.
using System.Collections.Generic;
using UnityEngine;

namespace TMPro
{
    public abstract class TMP_Asset : ScriptableObject
    {
        public int hashCode;
        public Material material;
        public int materialHashCode;
        public int instanceID => GetInstanceID();
    }

    public class TMP_FontAsset : TMP_Asset
    {
        private static TMP_FontAsset s_Default;

        public Font sourceFontFile;
        public List<TMP_FontAsset> fallbackFontAssetTable = new List<TMP_FontAsset>();
        public bool isMultiAtlasTexturesEnabled;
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

        public static TMP_FontAsset CreateFontAsset(Font font)
        {
            if (font == null) return null;
            var asset = CreateInstance<TMP_FontAsset>();
            asset.name = font.name + " SDF";
            asset.sourceFontFile = font;
            asset.material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = asset.name + " Material" };
            return asset;
        }

        public bool HasCharacter(char character) => !char.IsControl(character);
        public bool HasCharacter(char character, bool searchFallbacks) => HasCharacter(character);
        public bool HasCharacters(string text) => HasCharacters(text, out _);

        public bool HasCharacters(string text, out List<char> missingCharacters)
        {
            missingCharacters = new List<char>();
            if (text == null) return true;
            foreach (char c in text) if (!HasCharacter(c) && c != '\n' && c != '\r' && c != '\t') missingCharacters.Add(c);
            return missingCharacters.Count == 0;
        }
    }

    public class TMP_SpriteAsset : TMP_Asset
    {
        public Texture spriteSheet;
        public List<TMP_SpriteAsset> fallbackSpriteAssets = new List<TMP_SpriteAsset>();
    }

    public abstract class TMP_InputValidator : ScriptableObject
    {
        public abstract char Validate(ref string text, ref int pos, char ch);
    }
}
