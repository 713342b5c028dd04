// Stand-in for UnityEngine.InputSystem.InputSystem: the devices (a keyboard and a mouse, plus any the host adds), the event
// stream (each change goes through onEvent as a state event before it is applied) and the actions listening to controls.
// No device is read here: the host presses controls or actions by name (TriggerAction, PressControl/ReleaseControl/
// SetControlValue), from any thread; the changes are applied at the next input update, which runs at the start of each
// frame's Update.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        static readonly object s_Lock = new object();
        static readonly List<InputDevice> s_Devices = new List<InputDevice>();
        static readonly List<InputAction> s_EnabledActions = new List<InputAction>();
        static readonly List<InputActionRebindingExtensions.RebindingOperation> s_Rebinds = new List<InputActionRebindingExtensions.RebindingOperation>();
        static readonly ConcurrentQueue<Action> s_Pending = new ConcurrentQueue<Action>();
        static readonly Dictionary<string, InputDevice> s_Prototypes = new Dictionary<string, InputDevice>(StringComparer.OrdinalIgnoreCase);
        static int s_NextDeviceId = 1;
        static int s_NextEventId = 1;
        static int s_LastResetFrame = -1;
        static bool s_UpdaterRequested;
        static bool s_InUpdate;

        static InputSystem()
        {
            AddDevice<Keyboard>();
            AddDevice<Mouse>();
        }

        // Touching the class sets up the default devices (its static constructor).
        internal static void EnsureInitialized() { }

        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;
        public static event Action<InputEventPtr, InputDevice> onEvent;
        public static event Action onBeforeUpdate;
        public static event Action onAfterUpdate;

        public static ReadOnlyArray<InputDevice> devices
        {
            get { lock (s_Lock) return s_Devices.ToArray(); }
        }

        // ---- devices ----
        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice, new()
        {
            var device = new TDevice();
            AddDevice(device, name);
            return device;
        }

        static void AddDevice(InputDevice device, string name)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            if (device.m_Added) return;
            device.FinishSetup();
            lock (s_Lock)
            {
                string baseName = string.IsNullOrEmpty(name) ? device.m_Layout : name;
                string unique = baseName;
                for (int n = 1; s_Devices.Exists(d => string.Equals(d.m_Name, unique, StringComparison.OrdinalIgnoreCase)); n++) unique = baseName + n;
                device.m_Name = unique;
                device.m_DeviceId = s_NextDeviceId++;
                s_Devices.Add(device);
            }
            device.NotifyAdded();
            device.MakeCurrent();
            RaiseDeviceChange(device, InputDeviceChange.Added);
        }

        public static InputDevice GetDeviceById(int deviceId)
        {
            lock (s_Lock) return s_Devices.Find(d => d.m_DeviceId == deviceId);
        }

        public static InputControl FindControl(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            foreach (var device in devices)
            {
                var control = InputControlPath.TryFindControl(device, path);
                if (control != null) return control;
            }
            return null;
        }

        public static InputControlList<InputControl> FindControls(string path)
        {
            var list = new InputControlList<InputControl>(Array.Empty<InputControl>());
            if (string.IsNullOrEmpty(path)) return list;
            foreach (var device in devices)
                foreach (var c in InputControlPath.TryFindControls(device, path))
                    list.Add(c);
            return list;
        }

        static InputDevice CreateDevice(string layout)
        {
            if (string.IsNullOrEmpty(layout)) return null;
            switch (layout.ToLowerInvariant())
            {
                case "keyboard": return new Keyboard();
                case "mouse": return new Mouse();
                case "pointer": return new Pointer();
                case "joystick": return new Joystick();
                case "hid": return new HID.HID();
                default: return null;
            }
        }

        // A device of the layout the binding names, for display names when no such device is present.
        internal static InputDevice FindDeviceForPart(InputControlPath.Part part)
        {
            foreach (var device in devices)
                if (part.Matches(device)) return device;
            string layout = part.layout ?? part.name;
            if (string.IsNullOrEmpty(layout) || layout == InputControlPath.Wildcard) return null;
            lock (s_Prototypes)
            {
                if (!s_Prototypes.TryGetValue(layout, out var prototype))
                {
                    prototype = CreateDevice(layout);
                    prototype?.FinishSetup();
                    s_Prototypes[layout] = prototype;
                }
                return prototype;
            }
        }

        static void RaiseDeviceChange(InputDevice device, InputDeviceChange change)
        {
            var handlers = onDeviceChange;
            if (handlers == null) return;
            foreach (Action<InputDevice, InputDeviceChange> h in handlers.GetInvocationList())
            {
                try { h(device, change); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        // ---- what the host feeds in ----

        // A press and release in one input update: started, performed, then canceled.
        public static void TriggerAction(string actionName) => Queue(() => { if (SetAction(actionName, true)) SetAction(actionName, false); });

        public static void PressControl(string path) => SetControlValue(path, 1f);
        public static void ReleaseControl(string path) => SetControlValue(path, 0f);

        public static void SetControlValue(string path, float value)
        {
            Queue(() =>
            {
                var control = FindOrAddControl(path);
                if (control == null) { Debug.LogWarning($"Input: no control matches '{path}'"); return; }
                SetValue(control, value);
            });
        }

        static void Queue(Action change)
        {
            s_Pending.Enqueue(change);
            EnsureUpdater();
        }

        // Presses (or releases) the first control bound to the enabled action named "Action" or "Map/Action" (a device of the
        // binding's layout is added when none is present); logs a warning when no enabled action has that name.
        static bool SetAction(string actionName, bool down)
        {
            InputAction action = FindEnabledAction(actionName);
            if (action == null) { Debug.LogWarning($"Input: no enabled action named '{actionName}'"); return false; }
            InputControl control = down ? null : action.activeControl;
            if (control == null)
            {
                foreach (var b in action.bindings)
                {
                    if (b.isComposite || string.IsNullOrEmpty(b.effectivePath)) continue;
                    control = FindOrAddControl(b.effectivePath);
                    if (control != null) break;
                }
            }
            if (control == null) { Debug.LogWarning($"Input: action '{actionName}' has no binding to a control here"); return false; }
            SetValue(control, down ? 1f : 0f);
            return true;
        }

        static InputAction FindEnabledAction(string actionName)
        {
            if (string.IsNullOrEmpty(actionName)) return null;
            InputAction[] enabled;
            lock (s_Lock) enabled = s_EnabledActions.ToArray();
            foreach (var a in enabled)
            {
                string full = a.actionMap != null ? a.actionMap.name + "/" + a.name : a.name;
                if (string.Equals(full, actionName, StringComparison.OrdinalIgnoreCase)) return a;
            }
            foreach (var a in enabled)
                if (string.Equals(a.name, actionName, StringComparison.OrdinalIgnoreCase)) return a;
            return null;
        }

        static InputControl FindOrAddControl(string path)
        {
            var control = FindControl(path);
            if (control != null) return control;
            var parts = InputControlPath.Parse(path);
            string layout = parts?[0].layout ?? parts?[0].name;
            var device = CreateDevice(layout);
            if (device == null) return null;
            AddDevice(device, null);
            return FindControl(path);
        }

        // Sets a control: a leaf takes the value, a 2D control sets its x (and y to 0), a device is left alone.
        static void SetValue(InputControl control, float value)
        {
            switch (control)
            {
                case AxisControl axis: ApplyValue(axis, value); break;
                case Vector2Control v2: ApplyValue(v2.x, value); ApplyValue(v2.y, 0f); break;
                default:
                    foreach (var child in control.m_Children)
                        if (child is AxisControl a) { ApplyValue(a, value); break; }
                    break;
            }
        }

        // ---- the input update ----

        // Applies what the host fed in since the last update. Deltas (mouse delta and scroll) go back to zero once a frame.
        public static void Update()
        {
            if (s_InUpdate) return;
            s_InUpdate = true;
            try
            {
                InvokeSafely(onBeforeUpdate);
                if (s_LastResetFrame != Time.frameCount)
                {
                    s_LastResetFrame = Time.frameCount;
                    foreach (var device in devices)
                        if (device is Pointer pointer)
                        {
                            ResetDelta(pointer.delta);
                            if (pointer is Mouse mouse) ResetDelta(mouse.scroll);
                        }
                }
                int n = s_Pending.Count;
                while (n-- > 0 && s_Pending.TryDequeue(out var change))
                {
                    try { change(); }
                    catch (Exception e) { Debug.LogException(e); }
                }
                InvokeSafely(onAfterUpdate);
            }
            finally { s_InUpdate = false; }
        }

        static void ResetDelta(Vector2Control control)
        {
            if (control.x.m_Value != 0f) ApplyValue(control.x, 0f);
            if (control.y.m_Value != 0f) ApplyValue(control.y, 0f);
        }

        static void InvokeSafely(Action handlers)
        {
            if (handlers == null) return;
            foreach (Action h in handlers.GetInvocationList())
            {
                try { h(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        // One leaf changes: a delta state event goes to onEvent listeners; unless one of them handles (or voids) it,
        // the value is applied and the actions and rebinding operations listening to the control hear of it.
        internal static unsafe void ApplyValue(AxisControl control, float value)
        {
            InputDevice device = control.device;
            if (device == null) return;

            int size = DeltaStateEvent.kStateDataOffset + sizeof(float);
            var memory = (byte*)NativeMemory.AllocZeroed((nuint)size);
            bool apply;
            try
            {
                var ev = (DeltaStateEvent*)memory;
                ev->baseEvent = new InputEvent(new FourCC(DeltaStateEvent.Type), size, device.deviceId, Time.realtimeSinceStartupAsDouble);
                ev->baseEvent.eventId = s_NextEventId++;
                ev->stateFormat = device.m_StateFormat;
                ev->stateOffset = (uint)(Math.Max(0, control.m_StateIndex) * sizeof(float));
                *(float*)ev->deltaState = value;

                var handlers = onEvent;
                if (handlers != null)
                {
                    var ptr = new InputEventPtr((InputEvent*)memory);
                    foreach (Action<InputEventPtr, InputDevice> h in handlers.GetInvocationList())
                    {
                        try { h(ptr, device); }
                        catch (Exception e) { Debug.LogException(e); }
                    }
                }
                apply = !ev->baseEvent.handled && (int)ev->baseEvent.type == DeltaStateEvent.Type;
                if (apply) value = *(float*)ev->deltaState;
            }
            finally { NativeMemory.Free(memory); }
            if (!apply) return;

            float old = control.m_Value;
            if (old == value) return;
            control.m_Value = value;
            device.m_LastUpdateTime = Time.realtimeSinceStartupAsDouble;
            device.m_LastUpdateFrame = Time.frameCount;
            if (control is ButtonControl button)
            {
                bool was = button.IsValueConsideredPressed(old), now = button.IsValueConsideredPressed(value);
                if (now && !was) button.m_PressedFrame = Time.frameCount;
                if (!now && was) button.m_ReleasedFrame = Time.frameCount;
            }
            if (!control.synthetic) device.MakeCurrent();
            device.OnStateChanged(control);

            // The control and the controls above it (a stick for its axis) have changed.
            for (InputControl c = control; c != null && !(c is InputDevice); c = c.parent)
                Dispatch(c);
        }

        static void Dispatch(InputControl control)
        {
            InputAction[] actions;
            InputActionRebindingExtensions.RebindingOperation[] rebinds;
            lock (s_Lock)
            {
                actions = s_EnabledActions.ToArray();
                rebinds = s_Rebinds.ToArray();
            }
            foreach (var op in rebinds) op.OnControlChanged(control);
            foreach (var action in actions)
                if (action.enabled && action.IsBoundTo(control)) action.OnControlChanged(control);
        }

        internal static void RegisterEnabled(InputAction action)
        {
            lock (s_Lock) if (!s_EnabledActions.Contains(action)) s_EnabledActions.Add(action);
            EnsureUpdater();
        }

        internal static void UnregisterEnabled(InputAction action)
        {
            lock (s_Lock) s_EnabledActions.Remove(action);
        }

        internal static void RegisterRebind(InputActionRebindingExtensions.RebindingOperation op)
        {
            lock (s_Lock) if (!s_Rebinds.Contains(op)) s_Rebinds.Add(op);
            EnsureUpdater();
        }

        internal static void UnregisterRebind(InputActionRebindingExtensions.RebindingOperation op)
        {
            lock (s_Lock) s_Rebinds.Remove(op);
        }

        // The input update runs first in each frame's Update, from a hidden object made on the main thread.
        static void EnsureUpdater()
        {
            if (PlayerLoop.IsMainThread) { InputSystemUpdater.Create(); return; }
            if (s_UpdaterRequested) return;
            s_UpdaterRequested = true;
            PlayerLoop.Post(() => { s_UpdaterRequested = false; InputSystemUpdater.Create(); });
        }
    }

    [DefaultExecutionOrder(-32000)]
    internal sealed class InputSystemUpdater : MonoBehaviour
    {
        static InputSystemUpdater s_Instance;

        internal static void Create()
        {
            if (s_Instance != null) return;
            var go = new GameObject("InputSystem") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            s_Instance = go.AddComponent<InputSystemUpdater>();
        }

        void Update()
        {
            InputSystem.Update();
        }
    }
}
