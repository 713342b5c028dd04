// Stand-in for UnityEngine.InputSystem.InputAction: bindings to controls, and the started/performed/canceled phases driven by
// the controls' values (default interactions only; interactions, processors and composites are kept as text and not applied).
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }

    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }

    [Serializable]
    public sealed class InputAction : ICloneable, IDisposable
    {
        internal string m_Name;
        internal InputActionType m_Type;
        internal string m_ExpectedControlType;
        internal Guid m_Id;
        internal string m_Processors;
        internal string m_Interactions;
        internal bool m_InitialStateCheck;
        internal InputBinding[] m_Bindings = Array.Empty<InputBinding>();
        internal InputActionMap m_ActionMap;

        bool m_Enabled;
        InputActionPhase m_Phase = InputActionPhase.Disabled;
        InputControl m_ActiveControl;
        double m_StartTime;
        int m_PerformedFrame = -1;
        int m_PressedFrame = -1;
        int m_ReleasedFrame = -1;

        public InputAction() : this(null) { }

        public InputAction(string name = null, InputActionType type = default, string binding = null, string interactions = null,
            string processors = null, string expectedControlType = null)
        {
            m_Name = name;
            m_Type = type;
            m_Interactions = interactions;
            m_Processors = processors;
            m_ExpectedControlType = expectedControlType;
            m_Id = Guid.NewGuid();
            if (!string.IsNullOrEmpty(binding)) AddBindingInternal(new InputBinding(binding, name, null, processors, interactions));
        }

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public string name => m_Name;
        public Guid id => m_Id;
        public string expectedControlType { get => m_ExpectedControlType; set => m_ExpectedControlType = value; }
        public InputActionMap actionMap => m_ActionMap;
        public ReadOnlyArray<InputBinding> bindings => m_Bindings;
        public bool enabled => m_Enabled;
        public InputControl activeControl => m_ActiveControl;
        public bool wantsInitialStateCheck { get => m_InitialStateCheck || m_Type == InputActionType.Value; set => m_InitialStateCheck = value; }

        // The controls of the present devices that the bindings resolve to.
        public ReadOnlyArray<InputControl> controls
        {
            get
            {
                var found = new List<InputControl>();
                foreach (var b in m_Bindings)
                {
                    if (b.isComposite || string.IsNullOrEmpty(b.effectivePath)) continue;
                    foreach (var c in InputSystem.FindControls(b.effectivePath))
                        if (!found.Contains(c)) found.Add(c);
                }
                return found.ToArray();
            }
        }

        public void Enable()
        {
            if (m_Enabled) return;
            m_Enabled = true;
            m_Phase = InputActionPhase.Waiting;
            InputSystem.RegisterEnabled(this);
            if (wantsInitialStateCheck)
            {
                foreach (var control in controls)
                    if (control.IsActuated()) { OnControlChanged(control); if (m_Phase != InputActionPhase.Waiting) break; }
            }
        }

        public void Disable()
        {
            if (!m_Enabled) return;
            if (m_Phase == InputActionPhase.Started || m_Phase == InputActionPhase.Performed)
            {
                var control = m_ActiveControl;
                m_Phase = InputActionPhase.Canceled;
                Fire(canceled, control);
            }
            m_Enabled = false;
            m_Phase = InputActionPhase.Disabled;
            m_ActiveControl = null;
            InputSystem.UnregisterEnabled(this);
        }

        public bool IsInProgress() => m_Phase == InputActionPhase.Started || m_Phase == InputActionPhase.Performed;

        public InputAction Clone()
        {
            var clone = new InputAction(m_Name, m_Type)
            {
                m_ExpectedControlType = m_ExpectedControlType,
                m_Processors = m_Processors,
                m_Interactions = m_Interactions,
                m_InitialStateCheck = m_InitialStateCheck,
                m_Bindings = (InputBinding[])m_Bindings.Clone(),
            };
            return clone;
        }

        object ICloneable.Clone() => Clone();

        public void Dispose() => Disable();

        public override string ToString()
        {
            string text = m_ActionMap != null && !string.IsNullOrEmpty(m_ActionMap.name) ? m_ActionMap.name + "/" + m_Name : m_Name ?? "<Unnamed>";
            var found = controls;
            if (found.Count == 0) return text;
            var names = new List<string>();
            foreach (var c in found) names.Add(c.path);
            return text + "[" + string.Join(",", names) + "]";
        }

        // ---- inside the stand-in ----
        internal int AddBindingInternal(InputBinding binding)
        {
            if (binding.id == default) binding.id = Guid.NewGuid();
            if (string.IsNullOrEmpty(binding.action)) binding.action = m_Name;
            var list = new List<InputBinding>(m_Bindings) { binding };
            m_Bindings = list.ToArray();
            return m_Bindings.Length - 1;
        }

        internal bool IsBoundTo(InputControl control)
        {
            foreach (var b in m_Bindings)
            {
                if (b.isComposite) continue;
                string p = b.effectivePath;
                if (!string.IsNullOrEmpty(p) && InputControlPath.Matches(p, control)) return true;
            }
            return false;
        }

        // A bound control changed its value: run the default interaction of the action's type.
        internal void OnControlChanged(InputControl control)
        {
            if (!m_Enabled) return;
            float magnitude = control.EvaluateMagnitude();
            switch (m_Type)
            {
                case InputActionType.Button:
                {
                    bool pressed = magnitude >= PressPoint(control);
                    if (pressed && m_Phase == InputActionPhase.Waiting)
                    {
                        if (Begin(control)) Perform(control);
                    }
                    else if (!pressed && control == m_ActiveControl && IsInProgress()) Cancel(control);
                    break;
                }
                case InputActionType.Value:
                {
                    bool actuated = magnitude > 0f;
                    if (actuated)
                    {
                        if (m_Phase == InputActionPhase.Waiting)
                        {
                            if (!Begin(control)) return;
                        }
                        else if (control != m_ActiveControl)
                        {
                            // The most actuated of the bound controls drives the action.
                            if (m_ActiveControl != null && m_ActiveControl.EvaluateMagnitude() >= magnitude) return;
                            m_ActiveControl = control;
                        }
                        Perform(control);
                    }
                    else if (control == m_ActiveControl && IsInProgress()) Cancel(control);
                    break;
                }
                default:
                {
                    m_ActiveControl = control;
                    if (magnitude >= ButtonControl.kDefaultButtonPressPoint) m_PressedFrame = Time.frameCount;
                    Perform(control);
                    break;
                }
            }
        }

        // Starts the action on the control; false when a started handler ended it.
        bool Begin(InputControl control)
        {
            m_ActiveControl = control;
            m_StartTime = Now;
            m_PressedFrame = Time.frameCount;
            m_Phase = InputActionPhase.Started;
            Fire(started, control);
            return m_Phase == InputActionPhase.Started;
        }

        void Perform(InputControl control)
        {
            m_Phase = InputActionPhase.Performed;
            m_PerformedFrame = Time.frameCount;
            Fire(performed, control);
        }

        void Cancel(InputControl control)
        {
            m_ReleasedFrame = Time.frameCount;
            m_Phase = InputActionPhase.Canceled;
            Fire(canceled, control);
            if (m_Phase == InputActionPhase.Canceled) m_Phase = InputActionPhase.Waiting;
            m_ActiveControl = null;
        }

        static float PressPoint(InputControl control) => control is ButtonControl b ? b.pressPointOrDefault : ButtonControl.kDefaultButtonPressPoint;

        static double Now => Time.realtimeSinceStartupAsDouble;

        void Fire(Action<CallbackContext> handlers, InputControl control)
        {
            var context = new CallbackContext(this, control, m_Phase, Now, m_StartTime);
            InvokeSafely(handlers, context);
            m_ActionMap?.RaiseActionTriggered(context);
        }

        internal static void InvokeSafely(Action<CallbackContext> handlers, CallbackContext context)
        {
            if (handlers == null) return;
            foreach (Action<CallbackContext> h in handlers.GetInvocationList())
            {
                try { h(context); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal static TValue ConvertValue<TValue>(InputControl control, InputAction action) where TValue : struct
        {
            object value = control.ReadValueAsObject();
            if (value is TValue typed) return typed;
            if (typeof(TValue) == typeof(float) && value is IConvertible) return (TValue)(object)Convert.ToSingle(value);
            if (typeof(TValue) == typeof(double) && value is IConvertible) return (TValue)(object)Convert.ToDouble(value);
            if (typeof(TValue) == typeof(int) && value is IConvertible) return (TValue)(object)(int)Math.Round(Convert.ToDouble(value));
            throw new InvalidOperationException(
                $"Cannot read value of type '{typeof(TValue).Name}' from control '{control.path}' bound to action '{action}' (control is a '{control.GetType().Name}' with value type '{control.valueType.Name}')");
        }

        public struct CallbackContext
        {
            readonly InputAction m_Action;
            readonly InputControl m_Control;
            readonly InputActionPhase m_Phase;
            readonly double m_Time;
            readonly double m_StartTime;
            readonly object m_Value;

            internal CallbackContext(InputAction action, InputControl control, InputActionPhase phase, double time, double startTime)
            {
                m_Action = action;
                m_Control = control;
                m_Phase = phase;
                m_Time = time;
                m_StartTime = startTime;
                m_Value = control?.ReadValueAsObject();
            }

            public InputAction action => m_Action;
            public InputControl control => m_Control;
            public bool started => m_Phase == InputActionPhase.Started;
            public bool performed => m_Phase == InputActionPhase.Performed;
            public bool canceled => m_Phase == InputActionPhase.Canceled;

            public TValue ReadValue<TValue>() where TValue : struct
            {
                if (m_Control == null) return default;
                if (m_Value is TValue typed) return typed;
                return ConvertValue<TValue>(m_Control, m_Action);
            }

            public object ReadValueAsObject() => m_Value;

            public override string ToString() => $"{{ action={m_Action} phase={m_Phase} time={m_Time} control={m_Control} value={m_Value} }}";
        }
    }
}
