// Stand-in for UnityEngine.UI.Image and RawImage: a sprite or texture with tint, fill amount and native size.
using System;

namespace UnityEngine.UI
{
    public class Image : MaskableGraphic, ILayoutElement
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
        public enum FillMethod { Horizontal = 0, Vertical = 1, Radial90 = 2, Radial180 = 3, Radial360 = 4 }

        [SerializeField] private Sprite m_Sprite;
        [NonSerialized] private Sprite m_OverrideSprite;
        [SerializeField] private Type m_Type = Type.Simple;
        [SerializeField] private bool m_PreserveAspect;
        [SerializeField] private FillMethod m_FillMethod = FillMethod.Radial360;
        [Range(0, 1)] [SerializeField] private float m_FillAmount = 1.0f;
        [SerializeField] private int m_FillOrigin;

        protected Image() { useLegacyMeshGeneration = false; }

        public Sprite sprite
        {
            get => m_Sprite;
            set
            {
                if (m_Sprite == value) return;
                m_Sprite = value;
                SetAllDirty();
            }
        }

        public Sprite overrideSprite
        {
            get => activeSprite;
            set
            {
                if (m_OverrideSprite == value) return;
                m_OverrideSprite = value;
                SetAllDirty();
            }
        }

        private Sprite activeSprite => m_OverrideSprite != null ? m_OverrideSprite : sprite;

        public Type type { get => m_Type; set { if (m_Type == value) return; m_Type = value; SetVerticesDirty(); } }
        public FillMethod fillMethod { get => m_FillMethod; set { if (m_FillMethod == value) return; m_FillMethod = value; SetVerticesDirty(); m_FillOrigin = 0; } }

        public float fillAmount
        {
            get => m_FillAmount;
            set
            {
                float v = Mathf.Clamp01(value);
                if (m_FillAmount == v) return;
                m_FillAmount = v;
                SetVerticesDirty();
            }
        }

        public override Texture mainTexture
        {
            get
            {
                if (activeSprite != null) return activeSprite.texture;
                if (material != null && material.mainTexture != null) return material.mainTexture;
                return Texture2D.whiteTexture;
            }
        }

        public float pixelsPerUnit
        {
            get
            {
                float spritePixelsPerUnit = 100;
                if (activeSprite) spritePixelsPerUnit = activeSprite.pixelsPerUnit;
                float referencePixelsPerUnit = canvas ? canvas.referencePixelsPerUnit : 100;
                return spritePixelsPerUnit / referencePixelsPerUnit;
            }
        }

        /// <summary>Sizes the element to its sprite's pixel size.</summary>
        public override void SetNativeSize()
        {
            if (activeSprite == null) return;
            float w = activeSprite.rect.width / pixelsPerUnit;
            float h = activeSprite.rect.height / pixelsPerUnit;
            rectTransform.anchorMax = rectTransform.anchorMin;
            rectTransform.sizeDelta = new Vector2(w, h);
            SetAllDirty();
        }

        protected override void OnPopulateMesh(VertexHelper toFill)
        {
            if (activeSprite == null && type != Type.Filled)
            {
                base.OnPopulateMesh(toFill);
                return;
            }
            toFill.Clear();
            Rect r = GetDrawingRect();
            float x0 = r.xMin, y0 = r.yMin, x1 = r.xMax, y1 = r.yMax;
            float u0 = 0f, v0 = 0f, u1 = 1f, v1 = 1f;
            if (type == Type.Filled && (fillMethod == FillMethod.Horizontal || fillMethod == FillMethod.Vertical))
            {
                if (fillAmount < 0.001f) return;
                if (fillMethod == FillMethod.Horizontal)
                {
                    float w = (x1 - x0) * fillAmount;
                    if (m_FillOrigin == 1) { x0 = x1 - w; u0 = 1f - fillAmount; }
                    else { x1 = x0 + w; u1 = fillAmount; }
                }
                else
                {
                    float h = (y1 - y0) * fillAmount;
                    if (m_FillOrigin == 1) { y0 = y1 - h; v0 = 1f - fillAmount; }
                    else { y1 = y0 + h; v1 = fillAmount; }
                }
            }
            else if (type == Type.Filled && fillAmount < 0.001f)
            {
                return;
            }
            Color32 c = color;
            toFill.AddVert(new Vector3(x0, y0), c, new Vector2(u0, v0));
            toFill.AddVert(new Vector3(x0, y1), c, new Vector2(u0, v1));
            toFill.AddVert(new Vector3(x1, y1), c, new Vector2(u1, v1));
            toFill.AddVert(new Vector3(x1, y0), c, new Vector2(u1, v0));
            toFill.AddTriangle(0, 1, 2);
            toFill.AddTriangle(2, 3, 0);
        }

        private Rect GetDrawingRect()
        {
            Rect r = GetPixelAdjustedRect();
            if (!m_PreserveAspect || activeSprite == null || activeSprite.rect.height <= 0 || r.height <= 0) return r;
            float spriteRatio = activeSprite.rect.width / activeSprite.rect.height;
            float rectRatio = r.width / r.height;
            var pivot = rectTransform.pivot;
            if (spriteRatio > rectRatio)
            {
                float oldHeight = r.height;
                r.height = r.width * (1.0f / spriteRatio);
                r.y += (oldHeight - r.height) * pivot.y;
            }
            else
            {
                float oldWidth = r.width;
                r.width = r.height * spriteRatio;
                r.x += (oldWidth - r.width) * pivot.x;
            }
            return r;
        }

        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
    }

    public class RawImage : MaskableGraphic
    {
        [SerializeField] private Texture m_Texture;
        [SerializeField] private Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);

        protected RawImage() { useLegacyMeshGeneration = false; }

        public override Texture mainTexture
        {
            get
            {
                if (m_Texture == null)
                {
                    if (material != null && material.mainTexture != null) return material.mainTexture;
                    return Texture2D.whiteTexture;
                }
                return m_Texture;
            }
        }

        public Texture texture
        {
            get => m_Texture;
            set
            {
                if (m_Texture == value) return;
                m_Texture = value;
                SetVerticesDirty();
                SetMaterialDirty();
            }
        }

        public Rect uvRect
        {
            get => m_UVRect;
            set
            {
                if (m_UVRect == value) return;
                m_UVRect = value;
                SetVerticesDirty();
            }
        }

        public override void SetNativeSize()
        {
            Texture tex = mainTexture;
            if (tex == null) return;
            int w = Mathf.RoundToInt(tex.width * uvRect.width);
            int h = Mathf.RoundToInt(tex.height * uvRect.height);
            rectTransform.anchorMax = rectTransform.anchorMin;
            rectTransform.sizeDelta = new Vector2(w, h);
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var r = GetPixelAdjustedRect();
            var v = new Vector4(r.x, r.y, r.x + r.width, r.y + r.height);
            Color32 c = color;
            vh.AddVert(new Vector3(v.x, v.y), c, new Vector2(m_UVRect.xMin, m_UVRect.yMin));
            vh.AddVert(new Vector3(v.x, v.w), c, new Vector2(m_UVRect.xMin, m_UVRect.yMax));
            vh.AddVert(new Vector3(v.z, v.w), c, new Vector2(m_UVRect.xMax, m_UVRect.yMax));
            vh.AddVert(new Vector3(v.z, v.y), c, new Vector2(m_UVRect.xMax, m_UVRect.yMin));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }
    }
}
