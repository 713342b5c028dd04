// Stand-in for UnityEngine.EventSystems.EventSystem: the current selection and the input modules it updates.
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> m_EventSystems = new List<EventSystem>();

        [NonSerialized] private GameObject m_CurrentSelected;
        [NonSerialized] private bool m_SelectionGuard;
        [NonSerialized] private BaseEventData m_DummyData;
        [NonSerialized] private BaseInputModule m_CurrentInputModule;
        private readonly List<BaseInputModule> m_SystemInputModules = new List<BaseInputModule>();

        /// <summary>The active event system; a scene with UI always has one, so one is made when none is live.</summary>
        public static EventSystem current
        {
            get
            {
                for (int i = m_EventSystems.Count - 1; i >= 0; i--)
                    if (m_EventSystems[i] == null) m_EventSystems.RemoveAt(i);
                if (m_EventSystems.Count == 0)
                {
                    var go = new GameObject("EventSystem");
                    var es = go.AddComponent<EventSystem>();
                    if (!m_EventSystems.Contains(es)) m_EventSystems.Add(es);
                }
                return m_EventSystems[0];
            }
            set
            {
                int index = m_EventSystems.IndexOf(value);
                if (index > 0)
                {
                    m_EventSystems.RemoveAt(index);
                    m_EventSystems.Insert(0, value);
                }
                else if (index < 0 && value != null)
                {
                    m_EventSystems.Insert(0, value);
                }
            }
        }

        /// <summary>The active event system if one is live, without making one.</summary>
        internal static EventSystem currentIfAny
        {
            get
            {
                m_EventSystems.RemoveAll(e => e == null);
                return m_EventSystems.Count > 0 ? m_EventSystems[0] : null;
            }
        }

        public GameObject currentSelectedGameObject => m_CurrentSelected;
        public bool alreadySelecting => m_SelectionGuard;

        public void UpdateModules()
        {
            m_SystemInputModules.Clear();
            foreach (var module in GetComponents<BaseInputModule>())
                if (module.IsActive()) m_SystemInputModules.Add(module);
            m_CurrentInputModule = m_SystemInputModules.Count > 0 ? m_SystemInputModules[0] : null;
        }

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (m_SelectionGuard)
            {
                Debug.LogError("Attempting to select " + selected + "while already selecting an object.");
                return;
            }
            m_SelectionGuard = true;
            if (selected == m_CurrentSelected)
            {
                m_SelectionGuard = false;
                return;
            }
            ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.deselectHandler);
            m_CurrentSelected = selected;
            ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.selectHandler);
            m_SelectionGuard = false;
        }

        private BaseEventData baseEventDataCache
        {
            get
            {
                if (m_DummyData == null) m_DummyData = new BaseEventData(this);
                return m_DummyData;
            }
        }

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, baseEventDataCache);

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!m_EventSystems.Contains(this)) m_EventSystems.Add(this);
        }

        protected override void OnDisable()
        {
            m_EventSystems.Remove(this);
            base.OnDisable();
        }

        protected virtual void Update()
        {
            if (current != this) return;
            UpdateModules();
            if (m_CurrentSelected != null)
                ExecuteEvents.Execute(m_CurrentSelected, baseEventDataCache, ExecuteEvents.updateSelectedHandler);
            if (m_CurrentInputModule != null) m_CurrentInputModule.Process();
        }

        public override string ToString() => "<b>Selected:</b>" + currentSelectedGameObject;
    }
}
