// Stand-in for UnityEngine.EventSystems' raycaster and input-module bases (BaseRaycaster, BaseInputModule, BaseInput).
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    internal static class RaycasterManager
    {
        private static readonly List<BaseRaycaster> s_Raycasters = new List<BaseRaycaster>();
        public static void AddRaycaster(BaseRaycaster baseRaycaster) { if (!s_Raycasters.Contains(baseRaycaster)) s_Raycasters.Add(baseRaycaster); }
        public static List<BaseRaycaster> GetRaycasters() { s_Raycasters.RemoveAll(r => r == null); return new List<BaseRaycaster>(s_Raycasters); }
        public static void RemoveRaycasters(BaseRaycaster baseRaycaster) => s_Raycasters.Remove(baseRaycaster);
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
        [NonSerialized] private BaseRaycaster m_RootRaycaster;
        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);
        public abstract Camera eventCamera { get; }
        public virtual int sortOrderPriority => int.MinValue;
        public virtual int renderOrderPriority => int.MinValue;

        public BaseRaycaster rootRaycaster
        {
            get
            {
                if (m_RootRaycaster == null)
                {
                    var baseRaycasters = GetComponentsInParent<BaseRaycaster>();
                    if (baseRaycasters.Length != 0) m_RootRaycaster = baseRaycasters[baseRaycasters.Length - 1];
                }
                return m_RootRaycaster;
            }
        }

        public override string ToString() => "Name: " + gameObject + "\neventCamera: " + eventCamera + "\nsortOrderPriority: " + sortOrderPriority + "\nrenderOrderPriority: " + renderOrderPriority;

        protected override void OnEnable() { base.OnEnable(); RaycasterManager.AddRaycaster(this); }
        protected override void OnDisable() { RaycasterManager.RemoveRaycasters(this); base.OnDisable(); }
        protected override void OnTransformParentChanged() { base.OnTransformParentChanged(); m_RootRaycaster = null; }
    }

    /// <summary>Where the UI reads the pointer from; the legacy Input state by default.</summary>
    public class BaseInput : UIBehaviour
    {
        private static BaseInput s_Default;
        internal static BaseInput current
        {
            get
            {
                var es = EventSystem.current;
                if (es != null && es.currentInputModule != null) return es.currentInputModule.input;
                if (s_Default == null) s_Default = es.gameObject.AddComponent<BaseInput>();
                return s_Default;
            }
        }

        public virtual Vector2 mousePosition => Input.mousePosition;
    }

    public abstract class BaseInputModule : UIBehaviour
    {
        protected List<RaycastResult> m_RaycastResultCache = new List<RaycastResult>();
        [NonSerialized] private EventSystem m_EventSystem;
        [NonSerialized] private BaseInput m_DefaultInput;
        protected BaseInput m_InputOverride;

        public BaseInput input
        {
            get
            {
                if (m_InputOverride != null) return m_InputOverride;
                if (m_DefaultInput == null)
                {
                    m_DefaultInput = GetComponent<BaseInput>();
                    if (m_DefaultInput == null) m_DefaultInput = gameObject.AddComponent<BaseInput>();
                }
                return m_DefaultInput;
            }
        }

        public BaseInput inputOverride { get => m_InputOverride; set => m_InputOverride = value; }
        protected EventSystem eventSystem => m_EventSystem;

        protected override void OnEnable()
        {
            base.OnEnable();
            m_EventSystem = GetComponent<EventSystem>();
            if (m_EventSystem != null) m_EventSystem.UpdateModules();
        }

        protected override void OnDisable()
        {
            if (m_EventSystem != null) m_EventSystem.UpdateModules();
            base.OnDisable();
        }

        public abstract void Process();

        protected static RaycastResult FindFirstRaycast(List<RaycastResult> candidates)
        {
            foreach (var c in candidates)
                if (c.gameObject != null) return c;
            return new RaycastResult();
        }

        public virtual bool IsPointerOverGameObject(int pointerId)
        {
            var data = new PointerEventData(m_EventSystem ?? EventSystem.current) { pointerId = pointerId, position = input.mousePosition };
            m_RaycastResultCache.Clear();
            (m_EventSystem ?? EventSystem.current).RaycastAll(data, m_RaycastResultCache);
            return m_RaycastResultCache.Count > 0;
        }

        public virtual bool ShouldActivateModule() => enabled && gameObject.activeInHierarchy;
        public virtual void DeactivateModule() { }
        public virtual void ActivateModule() { }
        public virtual void UpdateModule() { }
        public virtual bool IsModuleSupported() => true;
    }
}
