// Stand-in for UnityEngine.Sprite: a rectangle of a texture with its pixels-per-unit (no atlas packing).
namespace UnityEngine
{
    public sealed class Sprite : Object
    {
        private Texture2D m_Texture;
        private Rect m_Rect;
        private float m_PixelsPerUnit = 100f;

        private Sprite() { }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => texture == null ? null : new Sprite { m_Texture = texture, m_Rect = rect };

        public Texture2D texture => m_Texture;
        public Rect rect => m_Rect;
        public float pixelsPerUnit => m_PixelsPerUnit;
    }
}
