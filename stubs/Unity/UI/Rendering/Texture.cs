// Stand-in for UnityEngine.Texture, Texture2D and RenderTexture: textures that keep their pixels in memory (no GPU).
using System;

namespace UnityEngine
{
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12,
        RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20,
        R8 = 63, RG16 = 62
    }

    public class Texture : Object
    {
        protected int m_Width;
        protected int m_Height;

        public virtual int width { get => m_Width; set => throw new NotSupportedException("Can't set width of this texture type"); }
        public virtual int height { get => m_Height; set => throw new NotSupportedException("Can't set height of this texture type"); }
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public uint updateCount { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        private Color[] m_Pixels;
        private TextureFormat m_Format;
        private bool m_MipChain;
        private bool m_Readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive");
            m_Width = width;
            m_Height = height;
            m_Format = textureFormat;
            m_MipChain = mipChain;
            m_Pixels = new Color[width * height];
            var initial = new Color(205f / 255f, 205f / 255f, 205f / 255f, 205f / 255f);
            for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = initial;
        }

        private static Texture2D s_White;
        private static Texture2D Solid(ref Texture2D cache, Color c, string name)
        {
            if (cache == null)
            {
                cache = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
                for (int i = 0; i < cache.m_Pixels.Length; i++) cache.m_Pixels[i] = c;
            }
            return cache;
        }
        public static Texture2D whiteTexture => Solid(ref s_White, Color.white, "UnityWhite");

        private void CheckReadable()
        {
            if (!m_Readable) throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
        }

        private int Wrap(int v, int size)
        {
            switch (wrapMode)
            {
                case TextureWrapMode.Clamp:
                    return v < 0 ? 0 : (v >= size ? size - 1 : v);
                case TextureWrapMode.Mirror:
                {
                    int period = size * 2;
                    int m = ((v % period) + period) % period;
                    return m < size ? m : period - 1 - m;
                }
                case TextureWrapMode.MirrorOnce:
                {
                    int m = v < 0 ? -v - 1 : v;
                    return m >= size ? size - 1 : m;
                }
                default:
                    return ((v % size) + size) % size;
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height) return;
            m_Pixels[y * m_Width + x] = color;
        }

        public Color GetPixel(int x, int y)
        {
            CheckReadable();
            return m_Pixels[Wrap(y, m_Height) * m_Width + Wrap(x, m_Width)];
        }

        public void SetPixels(Color[] colors) => SetPixels(0, 0, m_Width, m_Height, colors);

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            CheckReadable();
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            if (x < 0 || y < 0 || x + blockWidth > m_Width || y + blockHeight > m_Height)
                throw new ArgumentException("Texture rectangle is out of bounds");
            for (int row = 0; row < blockHeight; row++)
                Array.Copy(colors, row * blockWidth, m_Pixels, (y + row) * m_Width + x, blockWidth);
        }

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            updateCount++;
            if (makeNoLongerReadable) m_Readable = false;
        }
    }

    public class RenderTexture : Texture
    {
        private bool m_Created;

        public override int width { get => m_Width; set { if (m_Created) Debug.LogError("Setting the size of an already created render texture is not supported"); else m_Width = value; } }
        public override int height { get => m_Height; set { if (m_Created) Debug.LogError("Setting the size of an already created render texture is not supported"); else m_Height = value; } }
    }
}
