// Stand-in for UnityEngine.EventSystems' raycaster and input-module bases (BaseRaycaster, BaseInputModule).
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    internal static class RaycasterManager
    {
        private static readonly List<BaseRaycaster> s_Raycasters = new List<BaseRaycaster>();
        public static void AddRaycaster(BaseRaycaster baseRaycaster) { if (!s_Raycasters.Contains(baseRaycaster)) s_Raycasters.Add(baseRaycaster); }
        public static void RemoveRaycasters(BaseRaycaster baseRaycaster) => s_Raycasters.Remove(baseRaycaster);
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
        public abstract Camera eventCamera { get; }
        public virtual int sortOrderPriority => int.MinValue;
        public virtual int renderOrderPriority => int.MinValue;

        public override string ToString() => "Name: " + gameObject + "\neventCamera: " + eventCamera + "\nsortOrderPriority: " + sortOrderPriority + "\nrenderOrderPriority: " + renderOrderPriority;

        protected override void OnEnable() { base.OnEnable(); RaycasterManager.AddRaycaster(this); }
        protected override void OnDisable() { RaycasterManager.RemoveRaycasters(this); base.OnDisable(); }
    }

    public abstract class BaseInputModule : UIBehaviour
    {
        [NonSerialized] private EventSystem m_EventSystem;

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
    }
}
