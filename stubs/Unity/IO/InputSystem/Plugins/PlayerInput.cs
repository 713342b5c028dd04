// Stand-in for UnityEngine.InputSystem.PlayerInput: enables an action asset while the component is enabled and hands each
// action's started/performed/canceled to the UnityEvents wired to it (or to onActionTriggered).
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum PlayerNotifications { SendMessages, BroadcastMessages, InvokeUnityEvents, InvokeCSharpEvents }

    public class PlayerInput : MonoBehaviour
    {
        static readonly List<PlayerInput> s_All = new List<PlayerInput>();

        InputActionAsset m_Actions;
        InputActionMap m_CurrentActionMap;
        string m_DefaultActionMap;
        ActionEvent[] m_ActionEvents = Array.Empty<ActionEvent>();
        bool m_Active;
        readonly List<InputAction> m_Hooked = new List<InputAction>();

        public static ReadOnlyArray<PlayerInput> all => s_All.ToArray();

        public event Action<InputAction.CallbackContext> onActionTriggered;

        // The scene's component sends to the UnityEvents wired in the inspector.
        public PlayerNotifications notificationBehavior { get; set; } = PlayerNotifications.InvokeUnityEvents;

        public InputActionAsset actions
        {
            get => m_Actions;
            set
            {
                if (m_Actions == value) return;
                if (m_Active) DeactivateInput();
                Unhook();
                m_Actions = value;
                m_CurrentActionMap = null;
                if (isActiveAndEnabled) { Hook(); ActivateInput(); }
            }
        }

        public ReadOnlyArray<ActionEvent> actionEvents
        {
            get => m_ActionEvents;
            set => m_ActionEvents = value.ToArray();
        }

        public void ActivateInput()
        {
            if (m_Actions == null) return;
            if (m_CurrentActionMap == null && !string.IsNullOrEmpty(m_DefaultActionMap))
                m_CurrentActionMap = m_Actions.FindActionMap(m_DefaultActionMap);
            if (m_CurrentActionMap != null) m_CurrentActionMap.Enable();
            else m_Actions.Enable();
            m_Active = true;
        }

        public void DeactivateInput()
        {
            if (m_CurrentActionMap != null) m_CurrentActionMap.Disable();
            else m_Actions?.Disable();
            m_Active = false;
        }

        void OnEnable()
        {
            if (!s_All.Contains(this)) s_All.Add(this);
            Hook();
            ActivateInput();
        }

        void OnDisable()
        {
            DeactivateInput();
            Unhook();
            s_All.Remove(this);
        }

        void Hook()
        {
            if (m_Actions == null) return;
            foreach (var action in m_Actions)
            {
                if (m_Hooked.Contains(action)) continue;
                action.started += OnAction;
                action.performed += OnAction;
                action.canceled += OnAction;
                m_Hooked.Add(action);
            }
        }

        void Unhook()
        {
            foreach (var action in m_Hooked)
            {
                action.started -= OnAction;
                action.performed -= OnAction;
                action.canceled -= OnAction;
            }
            m_Hooked.Clear();
        }

        void OnAction(InputAction.CallbackContext context)
        {
            switch (notificationBehavior)
            {
                case PlayerNotifications.InvokeUnityEvents:
                    string id = context.action.id.ToString();
                    foreach (var e in m_ActionEvents)
                    {
                        if (e == null) continue;
                        if (string.Equals(e.actionId, id, StringComparison.OrdinalIgnoreCase) || NameMatches(e.actionName, context.action))
                            e.Invoke(context);
                    }
                    break;
                case PlayerNotifications.InvokeCSharpEvents:
                    InputAction.InvokeSafely(onActionTriggered, context);
                    break;
                default:
                    // Messages carry the action's value, once it is performed.
                    if (!context.performed) break;
                    string method = "On" + context.action.name;
                    if (notificationBehavior == PlayerNotifications.BroadcastMessages)
                        BroadcastMessage(method, context.ReadValueAsObject(), SendMessageOptions.DontRequireReceiver);
                    else
                        SendMessage(method, context.ReadValueAsObject(), SendMessageOptions.DontRequireReceiver);
                    break;
            }
        }

        static bool NameMatches(string actionName, InputAction action)
        {
            if (string.IsNullOrEmpty(actionName)) return false;
            string bare = actionName;
            int bracket = bare.IndexOf('[');
            if (bracket >= 0) bare = bare.Substring(0, bracket);
            if (string.Equals(bare, action.name, StringComparison.OrdinalIgnoreCase)) return true;
            return action.actionMap != null && string.Equals(bare, action.actionMap.name + "/" + action.name, StringComparison.OrdinalIgnoreCase);
        }

        [Serializable]
        public class ActionEvent : UnityEvent<InputAction.CallbackContext>
        {
            public ActionEvent() { }

            public ActionEvent(InputAction action)
            {
                if (action == null) throw new ArgumentNullException(nameof(action));
                actionId = action.id.ToString();
                actionName = action.actionMap != null ? action.actionMap.name + "/" + action.name : action.name;
            }

            public string actionId { get; set; }
            public string actionName { get; set; }
        }
    }
}
