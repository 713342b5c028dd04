// Stand-in for UnityEngine.InputSystem.InputActionRebindingExtensions: binding overrides (apply, remove, save/load as JSON)
// and interactive rebinding, which listens to the controls the host actuates.
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace UnityEngine.InputSystem
{
    public static class InputActionRebindingExtensions
    {
        // ---- overrides ----
        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, string path)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            CheckIndex(action, bindingIndex);
            action.m_Bindings[bindingIndex].overridePath = path;
        }

        public static void RemoveBindingOverride(this InputAction action, int bindingIndex)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            CheckIndex(action, bindingIndex);
            action.m_Bindings[bindingIndex].overridePath = null;
            action.m_Bindings[bindingIndex].overrideInteractions = null;
            action.m_Bindings[bindingIndex].overrideProcessors = null;
        }

        public static void RemoveAllBindingOverrides(this InputAction action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            for (int i = 0; i < action.m_Bindings.Length; i++) action.RemoveBindingOverride(i);
        }

        public static void RemoveAllBindingOverrides(this IInputActionCollection2 actions)
        {
            if (actions == null) throw new ArgumentNullException(nameof(actions));
            foreach (var action in actions) action.RemoveAllBindingOverrides();
        }

        // The overrides in the engine's JSON form: {"bindings":[{"action":"Map/Action","id":"...","path":"...","interactions":"","processors":""}]}.
        public static string SaveBindingOverridesAsJson(this IInputActionCollection2 actions)
        {
            if (actions == null) throw new ArgumentNullException(nameof(actions));
            var list = new JArray();
            foreach (var action in actions) AddOverrides(action, list);
            return new JObject { ["bindings"] = list }.ToString(Newtonsoft.Json.Formatting.None);
        }

        static void AddOverrides(InputAction action, JArray list)
        {
            string actionName = action.actionMap != null && !string.IsNullOrEmpty(action.actionMap.name)
                ? action.actionMap.name + "/" + action.name
                : action.name;
            foreach (var b in action.m_Bindings)
            {
                if (!b.hasOverrides) continue;
                list.Add(new JObject
                {
                    ["action"] = actionName,
                    ["id"] = b.id.ToString(),
                    ["path"] = b.overridePath ?? "",
                    ["interactions"] = b.overrideInteractions ?? "",
                    ["processors"] = b.overrideProcessors ?? ""
                });
            }
        }

        public static void LoadBindingOverridesFromJson(this IInputActionCollection2 actions, string json, bool removeExisting = true)
        {
            if (actions == null) throw new ArgumentNullException(nameof(actions));
            if (removeExisting) actions.RemoveAllBindingOverrides();
            ApplyOverridesJson(actions, json);
        }

        static void ApplyOverridesJson(IEnumerable<InputAction> actions, string json)
        {
            if (string.IsNullOrEmpty(json)) return;
            var entries = JObject.Parse(json)["bindings"] as JArray;
            if (entries == null) return;
            foreach (JObject entry in entries)
            {
                Guid.TryParse((string)entry["id"], out Guid id);
                string actionName = (string)entry["action"];
                string path = (string)entry["path"];
                string interactions = (string)entry["interactions"];
                string processors = (string)entry["processors"];
                foreach (var action in actions)
                {
                    for (int i = 0; i < action.m_Bindings.Length; i++)
                    {
                        if (action.m_Bindings[i].id != id) continue;
                        if (!string.IsNullOrEmpty(actionName) && !NameMatches(action, actionName)) continue;
                        action.m_Bindings[i].overridePath = path;
                        action.m_Bindings[i].overrideInteractions = string.IsNullOrEmpty(interactions) ? null : interactions;
                        action.m_Bindings[i].overrideProcessors = string.IsNullOrEmpty(processors) ? null : processors;
                    }
                }
            }
        }

        static bool NameMatches(InputAction action, string actionName)
        {
            int slash = actionName.LastIndexOf('/');
            string bare = slash >= 0 ? actionName.Substring(slash + 1) : actionName;
            return string.Equals(action.name, bare, StringComparison.OrdinalIgnoreCase);
        }

        static void CheckIndex(InputAction action, int bindingIndex)
        {
            if (bindingIndex < 0 || bindingIndex >= action.m_Bindings.Length)
                throw new ArgumentOutOfRangeException(nameof(bindingIndex), $"Binding index {bindingIndex} is out of range for action '{action}' with {action.m_Bindings.Length} bindings");
        }

        // ---- interactive rebinding ----
        public static RebindingOperation PerformInteractiveRebinding(this InputAction action, int bindingIndex = -1)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            var operation = new RebindingOperation().WithAction(action);
            if (bindingIndex >= 0) operation.WithTargetBinding(bindingIndex);
            return operation;
        }

        public sealed class RebindingOperation : IDisposable
        {
            public const float kDefaultMagnitudeThreshold = 0.2f;

            InputAction m_Action;
            int m_TargetBindingIndex = -1;
            Type m_ExpectedControlType;
            readonly List<string> m_IncludePaths = new List<string>();
            readonly List<string> m_ExcludePaths = new List<string>();
            readonly List<string> m_CancelPaths = new List<string>();
            InputControlList<InputControl> m_Candidates = new InputControlList<InputControl>(Array.Empty<InputControl>());
            readonly List<float> m_Scores = new List<float>();
            float m_Threshold = kDefaultMagnitudeThreshold;
            float m_Timeout;
            double m_StartTime;
            Action<RebindingOperation> m_OnPotentialMatch;
            Action<RebindingOperation> m_OnComplete;
            Action<RebindingOperation> m_OnCancel;
            Action<RebindingOperation, string> m_OnApplyBinding;

            public InputControlList<InputControl> candidates => m_Candidates;
            public InputControl selectedControl { get; private set; }
            public bool started { get; private set; }
            public bool completed { get; private set; }
            public bool canceled { get; private set; }

            public RebindingOperation WithAction(InputAction action)
            {
                ThrowIfStarted();
                m_Action = action;
                if (m_ExpectedControlType == null && !string.IsNullOrEmpty(action?.expectedControlType)) WithExpectedControlType(action.expectedControlType);
                return this;
            }

            public RebindingOperation WithTargetBinding(int bindingIndex)
            {
                ThrowIfStarted();
                m_TargetBindingIndex = bindingIndex;
                return this;
            }

            public RebindingOperation WithExpectedControlType<TControl>() where TControl : InputControl => WithExpectedControlType(typeof(TControl));

            public RebindingOperation WithExpectedControlType(Type type)
            {
                ThrowIfStarted();
                if (type != null && !typeof(InputControl).IsAssignableFrom(type)) throw new ArgumentException($"Type '{type.Name}' is not an InputControl", nameof(type));
                m_ExpectedControlType = type;
                return this;
            }

            public RebindingOperation WithExpectedControlType(string layoutName)
            {
                ThrowIfStarted();
                if (string.IsNullOrEmpty(layoutName)) { m_ExpectedControlType = null; return this; }
                string typeName = "UnityEngine.InputSystem.Controls." + layoutName + "Control";
                m_ExpectedControlType = typeof(InputControl).Assembly.GetType(typeName, false, true)
                                        ?? (string.Equals(layoutName, "Key", StringComparison.OrdinalIgnoreCase) ? typeof(Controls.KeyControl) : null);
                return this;
            }

            public RebindingOperation WithControlsExcluding(string path)
            {
                ThrowIfStarted();
                if (!string.IsNullOrEmpty(path)) m_ExcludePaths.Add(path);
                return this;
            }

            public RebindingOperation WithCancelingThrough(string binding)
            {
                ThrowIfStarted();
                if (!string.IsNullOrEmpty(binding)) m_CancelPaths.Add(binding);
                return this;
            }

            public RebindingOperation OnPotentialMatch(Action<RebindingOperation> callback) { m_OnPotentialMatch = callback; return this; }
            public RebindingOperation OnComplete(Action<RebindingOperation> callback) { m_OnComplete = callback; return this; }
            public RebindingOperation OnCancel(Action<RebindingOperation> callback) { m_OnCancel = callback; return this; }

            public RebindingOperation Start()
            {
                if (started && !completed && !canceled) return this;
                if (m_Action == null) throw new InvalidOperationException("Must set action to rebind with WithAction()");
                if (m_Action.enabled) throw new InvalidOperationException($"Cannot rebind action '{m_Action}' while it is enabled");
                if (m_TargetBindingIndex >= m_Action.m_Bindings.Length)
                    throw new InvalidOperationException($"Binding index {m_TargetBindingIndex} is out of range for action '{m_Action}'");
                started = true;
                completed = false;
                canceled = false;
                selectedControl = null;
                m_Candidates.Clear();
                m_Scores.Clear();
                m_StartTime = Time.realtimeSinceStartupAsDouble;
                InputSystem.RegisterRebind(this);
                return this;
            }

            public void Cancel()
            {
                if (!started || completed || canceled) return;
                canceled = true;
                InputSystem.UnregisterRebind(this);
                m_OnCancel?.Invoke(this);
            }

            public void Complete()
            {
                if (!started || completed || canceled) return;
                if (m_Candidates.Count == 0) { Cancel(); return; }
                int best = 0;
                for (int i = 1; i < m_Scores.Count; i++) if (m_Scores[i] > m_Scores[best]) best = i;
                selectedControl = m_Candidates[best];
                completed = true;
                InputSystem.UnregisterRebind(this);
                string path = GeneratePath(selectedControl);
                if (m_OnApplyBinding != null) m_OnApplyBinding(this, path);
                else ApplyBinding(path);
                m_OnComplete?.Invoke(this);
            }

            public void AddCandidate(InputControl control, float score, float magnitude = -1)
            {
                if (control == null) throw new ArgumentNullException(nameof(control));
                int index = m_Candidates.IndexOf(control);
                if (index >= 0) { m_Scores[index] = score; return; }
                m_Candidates.Add(control);
                m_Scores.Add(score);
            }

            public void RemoveCandidate(InputControl control)
            {
                int index = m_Candidates.IndexOf(control);
                if (index < 0) return;
                m_Candidates.RemoveAt(index);
                m_Scores.RemoveAt(index);
            }

            public void Dispose()
            {
                InputSystem.UnregisterRebind(this);
                m_OnPotentialMatch = m_OnComplete = m_OnCancel = null;
                m_OnApplyBinding = null;
            }

            void ThrowIfStarted()
            {
                if (started && !completed && !canceled) throw new InvalidOperationException("Cannot reconfigure rebinding while operation is in progress");
            }

            void ApplyBinding(string path)
            {
                if (m_Action.m_Bindings.Length == 0)
                {
                    m_Action.AddBindingInternal(new InputBinding(path, m_Action.name));
                    return;
                }
                int index = m_TargetBindingIndex >= 0 ? m_TargetBindingIndex : 0;
                m_Action.ApplyBindingOverride(index, path);
            }

            // "<Layout>/control/path" for the selected control, as the engine writes it.
            static string GeneratePath(InputControl control)
            {
                string full = control.path;
                string devicePart = "/" + control.device.name;
                string rest = full.StartsWith(devicePart, StringComparison.Ordinal) ? full.Substring(devicePart.Length) : full;
                return "<" + control.device.layout + ">" + rest;
            }

            // A control the host actuated while the operation listens.
            internal void OnControlChanged(InputControl control)
            {
                if (!started || completed || canceled) return;
                if (m_Timeout > 0 && Time.realtimeSinceStartupAsDouble - m_StartTime > m_Timeout)
                {
                    if (m_Candidates.Count > 0) Complete(); else Cancel();
                    return;
                }
                float magnitude = control.EvaluateMagnitude();
                if (magnitude < m_Threshold) return;
                foreach (var path in m_CancelPaths)
                    if (InputControlPath.Matches(path, control)) { Cancel(); return; }
                if (control.synthetic || control.noisy || control is InputDevice) return;
                foreach (var path in m_ExcludePaths)
                    if (InputControlPath.MatchesPrefix(path, control)) return;
                if (m_IncludePaths.Count > 0 && !m_IncludePaths.Exists(p => InputControlPath.MatchesPrefix(p, control))) return;
                if (m_ExpectedControlType != null && !m_ExpectedControlType.IsInstanceOfType(control)) return;
                if (m_Candidates.Contains(control)) return;
                AddCandidate(control, magnitude);
                m_OnPotentialMatch?.Invoke(this);
                if (!started || completed || canceled) return;
                if (m_Candidates.Count > 0) Complete();
            }
        }
    }
}
