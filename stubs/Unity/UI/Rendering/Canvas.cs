// Stand-in for UnityEngine.Canvas, CanvasGroup and CanvasRenderer: the UI root, group alpha/interaction, and per-element render state (nothing is drawn).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        private static readonly List<Canvas> s_Canvases = new List<Canvas>();

        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases preWillRenderCanvases;
        public static event WillRenderCanvases willRenderCanvases;

        private RenderMode m_RenderMode = RenderMode.ScreenSpaceOverlay;
        private float m_ScaleFactor = 1f;
        private float m_ReferencePixelsPerUnit = 100f;

        public RenderMode renderMode { get => m_RenderMode; set { m_RenderMode = value; FitToScreen(); } }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public int sortingOrder { get; set; }

        public float scaleFactor
        {
            get => m_ScaleFactor;
            set { if (value > 0f && value != m_ScaleFactor) { m_ScaleFactor = value; FitToScreen(); } }
        }

        private void OnEnable()
        {
            if (!s_Canvases.Contains(this)) s_Canvases.Add(this);
            FitToScreen();
        }

        private void OnDisable() => s_Canvases.Remove(this);

        /// <summary>A root screen-space canvas covers the screen: its rect is the screen size over the scale factor.</summary>
        internal void FitToScreen()
        {
            if (renderMode == RenderMode.WorldSpace || !(transform is RectTransform rt) || !isRootCanvas) return;
            Rect px = pixelRect;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(px.width / m_ScaleFactor, px.height / m_ScaleFactor);
            Camera cam = renderMode == RenderMode.ScreenSpaceCamera ? worldCamera : null;
            if (cam == null)
            {
                rt.localScale = new Vector3(m_ScaleFactor, m_ScaleFactor, m_ScaleFactor);
                rt.rotation = Quaternion.identity;
                rt.position = new Vector3(px.x + px.width * 0.5f, px.y + px.height * 0.5f, 0f);
                return;
            }
            // In front of the camera at planeDistance, scaled so that the canvas fills the view.
            float worldHeight = cam.orthographic ? cam.orthographicSize * 2f : 2f * planeDistance * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float s = px.height > 0f ? worldHeight / px.height * m_ScaleFactor : 1f;
            rt.localScale = new Vector3(s, s, s);
            rt.rotation = cam.transform.rotation;
            rt.position = cam.transform.position + cam.transform.forward * planeDistance;
        }

        public float referencePixelsPerUnit { get => m_ReferencePixelsPerUnit; set => m_ReferencePixelsPerUnit = value; }

        public bool isRootCanvas
        {
            get
            {
                Transform p = transform.parent;
                return p == null || p.GetComponentInParent<Canvas>() == null;
            }
        }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                Transform p = transform.parent;
                while (p != null)
                {
                    var c = p.GetComponent<Canvas>();
                    if (c != null) root = c;
                    p = p.parent;
                }
                return root;
            }
        }

        public int renderOrder
        {
            get
            {
                var all = s_Canvases.FindAll(c => c != null);
                all.Sort((a, b) => a.sortingOrder.CompareTo(b.sortingOrder));
                return all.IndexOf(this);
            }
        }

        public Rect pixelRect
        {
            get
            {
                if (renderMode == RenderMode.ScreenSpaceCamera && worldCamera != null) return worldCamera.pixelRect;
                return new Rect(0, 0, Screen.width, Screen.height);
            }
        }

        /// <summary>Runs the pending layout and graphic rebuilds, as Unity does before drawing.</summary>
        public static void ForceUpdateCanvases()
        {
            foreach (var c in s_Canvases.ToArray()) if (c != null) c.FitToScreen();
            preWillRenderCanvases?.Invoke();
            willRenderCanvases?.Invoke();
            UnityEngine.UI.CanvasUpdateRegistry.PerformUpdate();
        }

        private static Material s_DefaultMaterial;
        public static Material GetDefaultCanvasMaterial()
        {
            if (s_DefaultMaterial == null) s_DefaultMaterial = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" };
            return s_DefaultMaterial;
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        private float m_Alpha = 1f;
        private bool m_Interactable = true;
        private bool m_BlocksRaycasts = true;
        private bool m_IgnoreParentGroups;

        public float alpha { get => m_Alpha; set => m_Alpha = Mathf.Clamp01(value); }
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public bool blocksRaycasts { get => m_BlocksRaycasts; set => m_BlocksRaycasts = value; }
        public bool ignoreParentGroups { get => m_IgnoreParentGroups; set => m_IgnoreParentGroups = value; }

        /// <summary>Walks the groups above <paramref name="t"/> as Unity does: the nearest enabled groups, until one ignores its parents.</summary>
        internal static IEnumerable<CanvasGroup> GroupsAbove(Transform t)
        {
            while (t != null)
            {
                bool stop = false;
                foreach (var g in t.GetComponents<CanvasGroup>())
                {
                    if (!g.enabled) continue;
                    yield return g;
                    if (g.ignoreParentGroups) stop = true;
                }
                if (stop) yield break;
                t = t.parent;
            }
        }

        internal static bool AllowsInteraction(Transform t)
        {
            foreach (var g in GroupsAbove(t))
                if (!g.interactable) return false;
            return true;
        }
    }

    public sealed class CanvasRenderer : Component
    {
        private Color m_Color = Color.white;
        private readonly List<Material> m_Materials = new List<Material>();
        private Texture m_Texture;
        private Texture m_AlphaTexture;

        public bool cull { get; set; }

        public int materialCount
        {
            get => m_Materials.Count;
            set
            {
                while (m_Materials.Count < value) m_Materials.Add(null);
                if (m_Materials.Count > value) m_Materials.RemoveRange(value, m_Materials.Count - value);
            }
        }

        public void SetColor(Color color) => m_Color = color;
        public Color GetColor() => m_Color;

        public void SetMaterial(Material material, int index)
        {
            if (materialCount <= index) materialCount = index + 1;
            m_Materials[index] = material;
        }

        public void SetTexture(Texture texture) => m_Texture = texture;

        public void Clear()
        {
            m_Materials.Clear();
            m_Texture = null;
            m_AlphaTexture = null;
        }
    }
}
