// Stand-in for UnityEngine.UI.Graphic and MaskableGraphic: colour, material and raycast target.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public enum CanvasUpdate { Prelayout = 0, Layout = 1, PostLayout = 2, PreRender = 3, LatePreRender = 4, MaxUpdateValue = 5 }

    public interface ICanvasElement
    {
        void Rebuild(CanvasUpdate executing);
        Transform transform { get; }
        void LayoutComplete();
        void GraphicUpdateComplete();
        bool IsDestroyed();
    }

    /// <summary>Elements waiting for a layout or graphic rebuild; run when the canvases update.</summary>
    public class CanvasUpdateRegistry
    {
        private static readonly CanvasUpdateRegistry s_Instance = new CanvasUpdateRegistry();
        private readonly List<ICanvasElement> m_LayoutRebuildQueue = new List<ICanvasElement>();
        private readonly List<ICanvasElement> m_GraphicRebuildQueue = new List<ICanvasElement>();
        private bool m_PerformingLayoutUpdate;
        private bool m_PerformingGraphicUpdate;

        public static bool RegisterCanvasElementForLayoutRebuild(ICanvasElement element) => TryRegisterCanvasElementForLayoutRebuild(element);

        public static bool TryRegisterCanvasElementForLayoutRebuild(ICanvasElement element)
        {
            if (element == null || s_Instance.m_PerformingLayoutUpdate || s_Instance.m_LayoutRebuildQueue.Contains(element)) return false;
            if (s_Instance.m_LayoutRebuildQueue.Count >= 256) s_Instance.m_LayoutRebuildQueue.RemoveAll(e => !ObjectValidForUpdate(e));
            s_Instance.m_LayoutRebuildQueue.Add(element);
            return true;
        }

        public static bool RegisterCanvasElementForGraphicRebuild(ICanvasElement element) => TryRegisterCanvasElementForGraphicRebuild(element);

        public static bool TryRegisterCanvasElementForGraphicRebuild(ICanvasElement element)
        {
            if (element == null || s_Instance.m_PerformingGraphicUpdate || s_Instance.m_GraphicRebuildQueue.Contains(element)) return false;
            if (s_Instance.m_GraphicRebuildQueue.Count >= 256) s_Instance.m_GraphicRebuildQueue.RemoveAll(e => !ObjectValidForUpdate(e));
            s_Instance.m_GraphicRebuildQueue.Add(element);
            return true;
        }

        public static void UnRegisterCanvasElementForRebuild(ICanvasElement element)
        {
            s_Instance.m_LayoutRebuildQueue.Remove(element);
            s_Instance.m_GraphicRebuildQueue.Remove(element);
        }

        public static bool IsRebuildingLayout() => s_Instance.m_PerformingLayoutUpdate;

        private static bool ObjectValidForUpdate(ICanvasElement element)
        {
            if (element == null || element.IsDestroyed()) return false;
            return !(element is Object o) || o != null;
        }

        private static int ParentCount(Transform child)
        {
            int count = 0;
            for (Transform p = child != null ? child.parent : null; p != null; p = p.parent) count++;
            return count;
        }

        internal static void PerformUpdate()
        {
            var layout = new List<ICanvasElement>(s_Instance.m_LayoutRebuildQueue);
            s_Instance.m_LayoutRebuildQueue.Clear();
            layout.RemoveAll(e => !ObjectValidForUpdate(e));
            layout.Sort((a, b) => ParentCount(a.transform).CompareTo(ParentCount(b.transform)));
            s_Instance.m_PerformingLayoutUpdate = true;
            try
            {
                for (int i = (int)CanvasUpdate.Prelayout; i <= (int)CanvasUpdate.PostLayout; i++)
                    foreach (var e in layout)
                    {
                        try { e.Rebuild((CanvasUpdate)i); }
                        catch (Exception ex) { Debug.LogException(ex); }
                    }
                foreach (var e in layout) e.LayoutComplete();
            }
            finally { s_Instance.m_PerformingLayoutUpdate = false; }

            var graphics = new List<ICanvasElement>(s_Instance.m_GraphicRebuildQueue);
            s_Instance.m_GraphicRebuildQueue.Clear();
            graphics.RemoveAll(e => !ObjectValidForUpdate(e));
            s_Instance.m_PerformingGraphicUpdate = true;
            try
            {
                for (int i = (int)CanvasUpdate.PreRender; i < (int)CanvasUpdate.MaxUpdateValue; i++)
                    foreach (var e in graphics)
                    {
                        try { e.Rebuild((CanvasUpdate)i); }
                        catch (Exception ex) { Debug.LogException(ex); }
                    }
                foreach (var e in graphics) e.GraphicUpdateComplete();
            }
            finally { s_Instance.m_PerformingGraphicUpdate = false; }
        }
    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour, ICanvasElement
    {
        private static Material s_DefaultUI;

        [SerializeField] protected Material m_Material;
        [SerializeField] private Color m_Color = Color.white;

        [NonSerialized] private RectTransform m_RectTransform;
        [NonSerialized] private CanvasRenderer m_CanvasRenderer;
        [NonSerialized] private Canvas m_Canvas;
        private bool m_MaterialDirty;

        protected UnityAction m_OnDirtyLayoutCallback;
        protected UnityAction m_OnDirtyVertsCallback;
        protected UnityAction m_OnDirtyMaterialCallback;

        [NonSerialized] private Coroutine m_ColorTween;

        public static Material defaultGraphicMaterial
        {
            get
            {
                if (s_DefaultUI == null) s_DefaultUI = Canvas.GetDefaultCanvasMaterial();
                return s_DefaultUI;
            }
        }

        public virtual Color color
        {
            get => m_Color;
            set
            {
                if (m_Color == value) return;
                m_Color = value;
                SetVerticesDirty();
            }
        }

        protected bool useLegacyMeshGeneration { get; set; } = true;

        public RectTransform rectTransform
        {
            get
            {
                if (ReferenceEquals(m_RectTransform, null)) m_RectTransform = GetComponent<RectTransform>();
                return m_RectTransform;
            }
        }

        public Canvas canvas
        {
            get
            {
                if (m_Canvas == null) m_Canvas = GetComponentInParent<Canvas>();
                return m_Canvas;
            }
        }

        public CanvasRenderer canvasRenderer
        {
            get
            {
                if (ReferenceEquals(m_CanvasRenderer, null) || m_CanvasRenderer == null)
                {
                    m_CanvasRenderer = GetComponent<CanvasRenderer>();
                    if (m_CanvasRenderer == null) m_CanvasRenderer = gameObject.AddComponent<CanvasRenderer>();
                }
                return m_CanvasRenderer;
            }
        }

        public virtual Material defaultMaterial => defaultGraphicMaterial;

        public virtual Material material
        {
            get => m_Material != null ? m_Material : defaultMaterial;
            set
            {
                if (m_Material == value) return;
                m_Material = value;
                SetMaterialDirty();
            }
        }

        public virtual Material materialForRendering
        {
            get
            {
                var components = new List<Component>();
                GetComponents(components);
                Material currentMat = material;
                foreach (var c in components)
                    if (c is IMaterialModifier mod) currentMat = mod.GetModifiedMaterial(currentMat);
                return currentMat;
            }
        }

        public virtual Texture mainTexture => Texture2D.whiteTexture;

        public virtual void SetAllDirty()
        {
            SetLayoutDirty();
            SetVerticesDirty();
            SetMaterialDirty();
        }

        public virtual void SetLayoutDirty()
        {
            if (!IsActive()) return;
            LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
            m_OnDirtyLayoutCallback?.Invoke();
        }

        public virtual void SetVerticesDirty()
        {
            if (!IsActive()) return;
            CanvasUpdateRegistry.RegisterCanvasElementForGraphicRebuild(this);
            m_OnDirtyVertsCallback?.Invoke();
        }

        public virtual void SetMaterialDirty()
        {
            if (!IsActive()) return;
            m_MaterialDirty = true;
            CanvasUpdateRegistry.RegisterCanvasElementForGraphicRebuild(this);
            m_OnDirtyMaterialCallback?.Invoke();
        }

        public virtual void Rebuild(CanvasUpdate update)
        {
            if (canvasRenderer == null || canvasRenderer.cull) return;
            if (update != CanvasUpdate.PreRender) return;
            if (m_MaterialDirty)
            {
                UpdateMaterial();
                m_MaterialDirty = false;
            }
        }

        public virtual void LayoutComplete() { }
        public virtual void GraphicUpdateComplete() { }

        protected virtual void UpdateMaterial()
        {
            if (!IsActive()) return;
            canvasRenderer.materialCount = 1;
            canvasRenderer.SetMaterial(materialForRendering, 0);
            canvasRenderer.SetTexture(mainTexture);
        }

        public virtual void SetNativeSize() { }

        protected override void OnEnable()
        {
            base.OnEnable();
            m_Canvas = null;
            SetAllDirty();
        }

        protected override void OnDisable()
        {
            CanvasUpdateRegistry.UnRegisterCanvasElementForRebuild(this);
            if (!ReferenceEquals(m_CanvasRenderer, null) && m_CanvasRenderer != null) m_CanvasRenderer.Clear();
            LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
            base.OnDisable();
        }

        protected override void OnDestroy()
        {
            CanvasUpdateRegistry.UnRegisterCanvasElementForRebuild(this);
            base.OnDestroy();
        }

        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) => CrossFadeColor(targetColor, duration, ignoreTimeScale, useAlpha, true);

        /// <summary>Fades the canvas renderer's tint to <paramref name="targetColor"/> over <paramref name="duration"/> seconds.</summary>
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha, bool useRGB)
        {
            if (canvasRenderer == null || (!useRGB && !useAlpha)) return;
            Color current = canvasRenderer.GetColor();
            if (current.Equals(targetColor))
            {
                StopColorTween();
                return;
            }
            Color target = new Color(useRGB ? targetColor.r : current.r, useRGB ? targetColor.g : current.g, useRGB ? targetColor.b : current.b, useAlpha ? targetColor.a : current.a);
            StopColorTween();
            if (duration <= 0f || !isActiveAndEnabled)
            {
                canvasRenderer.SetColor(target);
                return;
            }
            m_ColorTween = StartCoroutine(ColorTween(current, target, duration, ignoreTimeScale));
        }

        private void StopColorTween()
        {
            if (m_ColorTween != null) StopCoroutine(m_ColorTween);
            m_ColorTween = null;
        }

        private IEnumerator ColorTween(Color from, Color to, float duration, bool ignoreTimeScale)
        {
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += ignoreTimeScale ? Time.unscaledDeltaTime : Time.deltaTime;
                canvasRenderer.SetColor(Color.Lerp(from, to, Mathf.Clamp01(elapsed / duration)));
                yield return null;
            }
            canvasRenderer.SetColor(to);
            m_ColorTween = null;
        }

        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) => CrossFadeColor(new Color(1f, 1f, 1f, alpha), duration, ignoreTimeScale, true, false);
    }

    public interface IMaterialModifier { Material GetModifiedMaterial(Material baseMaterial); }

    public abstract class MaskableGraphic : Graphic, IMaterialModifier
    {
        public virtual Material GetModifiedMaterial(Material baseMaterial) => baseMaterial;
    }
}
