using System.Collections.Generic;
using Michsky.MUIP;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

namespace UI
{
    /// <summary>
    /// One rebindable key row: captures a new button, saves every override to PlayerPrefs and keeps
    /// the monitor-side key mapping in step.
    /// </summary>
    public class KeyRebindElement : MonoBehaviour
    {
        [SerializeField] private int itemIndex;
        [SerializeField] private int bindingIndex;
        [SerializeField] private InputActionReference bindingAction; 
        [SerializeField] private TMP_Text bindingDisplayNameText;
        [SerializeField] private ModalWindowManager keyRebindModal;
        [SerializeField] private ErrorEvent onDisplayError;
        
        /// <summary>
        /// Only one capture is live per element; every exit path disposes it and sets it to null.
        /// </summary>
        private InputActionRebindingExtensions.RebindingOperation rebindingOperation;

        // Snapshot taken at StartRebinding: any control already past the actuation
        // threshold at this moment is rejected, so a still-held key can't register
        // itself as the new binding on the very first frame.
        private readonly HashSet<InputControl> _actuatedAtRebindStart = new HashSet<InputControl>();
        private readonly HashSet<InputControl> _rejectionsLogged = new HashSet<InputControl>();

        /// <summary>
        /// Magnitude above which a control counts as already held when a capture begins.
        /// </summary>
        private const float StuckControlThreshold = 0.15f;

        // Whether StartRebinding disabled this binding's InputAction itself (it was
        // enabled at that point), so it is re-enabled when the capture ends.
        private bool _rebindDisabledAction;

        public const string rebindPrefKeyPrefix = "KeyBindings";
        
        public void StartRebinding()
        {
            InputAction action = bindingAction.action;
            // The action is disabled during capture so the key being bound does not also trigger
            // it.
            if (action != null && action.enabled)
            {
                action.Disable();
                _rebindDisabledAction = true;
            }
            else
            {
                _rebindDisabledAction = false;
            }
            
            // The modal's description is overwritten with the formatted text, so placeholders are
            // consumed on the first rebind and later calls find none to fill.
            keyRebindModal.descriptionText = string.Format(keyRebindModal.descriptionText, itemIndex);
            keyRebindModal.Open();

            BeginRebind();
        }

        public void ClearBindingButton()
        {
            // Record myself in the file with a blank value
            bindingAction.action.ApplyBindingOverride(itemIndex, "");
            bindingDisplayNameText.text = string.Empty;
            
            SaveAllBindings();
            
            // Make sure to wipe the data on the monitor side
            KeyBindingMapper.ClearBindingAndAlertMonitor(bindingIndex);
        }

        public void SaveAllBindings()
        {
            // Serialises overrides for every action, not just this one, under a single PlayerPrefs
            // key shared by all elements.
            string bindingsToSave = InputActionRebindingExtensions.SaveBindingOverridesAsJson(Singleton<InputManager>.main.PlayerInput.actions);
            PlayerPrefs.SetString(rebindPrefKeyPrefix, bindingsToSave);
        }

        public void LoadAllBindings()
        {
            string currentBindings = PlayerPrefs.GetString(rebindPrefKeyPrefix, string.Empty);

            // Prefs actually contains data, let's cool then
            if (!string.IsNullOrEmpty(currentBindings))
            {
                // load and apply it to physical inputs
                Singleton<InputManager>.main.PlayerInput.actions.LoadBindingOverridesFromJson(currentBindings);

                // JsonUtility parses the same JSON a second time to get each overridden path and
                // push its device id to InputBindingInstance.
                BindingsData bindingsData = JsonUtility.FromJson<BindingsData>(currentBindings);
                if (bindingsData != null && bindingsData.bindings != null)
                {
                    foreach (BindingsData.BindingData b in bindingsData.bindings)
                    {
                        string actionName = b.action;
                        string path       = b.path;

                        // find the right deviceId
                        if (!string.IsNullOrEmpty(path))
                        {
                            InputControl control = InputSystem.FindControl(path);
                            // FindControl returns null when no connected device matches, and that
                            // entry is then skipped.
                            if (control != null)
                            {
                                int deviceId = control.device.deviceId;
                                InputBindingInstance.Instance.UpdateDeviceId(actionName, deviceId);
                            }
                        }
                    }
                }
            }

            // effectivePath takes into account any overrides we changed
            string effectivePath = bindingAction.action.bindings[itemIndex].effectivePath;
            
            // Make sure that we're actually binding a keyboard button and not a joystick prompt or something
            if (!string.IsNullOrEmpty(effectivePath) && effectivePath.ToLower().Contains("keyboard"))
            {
                KeyBindingMapper.SaveBindingsAndAlertMonitor(effectivePath, bindingIndex, onDisplayError);
            }
            else
            {
                // Make sure to wipe the data on the monitor side
                KeyBindingMapper.ClearBindingAndAlertMonitor(bindingIndex);
            }

            bindingDisplayNameText.text = StringUtilities.CapitalizeFirstLetterInAllWords(
                InputControlPath.ToHumanReadableString(
                    bindingAction.action.bindings[itemIndex].effectivePath,
                    InputControlPath.HumanReadableStringOptions.OmitDevice));
        }

        private void BeginRebind()
        {
            SnapshotActuatedControls();

            // Mouse, pen, touch and the synthetic anyKey are excluded, and Escape cancels instead
            // of binding.
            rebindingOperation = bindingAction.action.PerformInteractiveRebinding(itemIndex)
                .WithControlsExcluding("<Mouse>")
                .WithControlsExcluding("<Pen>")
                .WithControlsExcluding("<Touchscreen>")
                .WithControlsExcluding("<Keyboard>/anyKey")
                .WithExpectedControlType<ButtonControl>()
                .WithCancelingThrough("<Keyboard>/escape")

                // Drop candidates that were already actuated when the capture began.
                .OnPotentialMatch(operation =>
                {
                    // Iterates backwards because RemoveCandidate shrinks the list in place.
                    for (int i = operation.candidates.Count - 1; i >= 0; i--)
                    {
                        InputControl candidate = operation.candidates[i];
                        if (_actuatedAtRebindStart.Contains(candidate))
                        {
                            // HashSet.Add returns false on repeats, so each held control is logged
                            // once per capture.
                            if (_rejectionsLogged.Add(candidate))
                            {
                                EventLogger.Log(
                                    $"[Rebind] Rejected pre-actuated control during capture: {candidate.path} " +
                                    $"(device={candidate.device.displayName})",
                                    true);
                            }

                            operation.RemoveCandidate(candidate);
                        }
                    }
                })

                .OnComplete(operation =>
                {
                    InputControl selected = operation.selectedControl;

                    // Only button controls are accepted; anything else restarts the capture.
                    if (!(selected is ButtonControl))
                    {
                        // RestartRebind re-enables the action first so that StartRebinding sees it
                        // enabled and disables it again.
                        RestartRebind(operation);
                        return;
                    }

                    string pathOfKey = selected.path;
                    int deviceId = selected.device.deviceId;
                    
                    // Records the device under the asset's name for this binding, not the action's
                    // name.
                    InputBindingInstance.Instance.UpdateDeviceId(bindingAction.name, deviceId);
                    bindingAction.action.ApplyBindingOverride(itemIndex, pathOfKey);
                    
                    RebindComplete();
                })
                .OnCancel(operation => { RebindCanceled(); });
            
            rebindingOperation.Start();
        }

        private void SnapshotActuatedControls()
        {
            _actuatedAtRebindStart.Clear();
            _rejectionsLogged.Clear();

            foreach (InputDevice device in InputSystem.devices)
            {
                foreach (InputControl control in device.allControls)
                {
                    // Synthetic controls such as anyKey are left out of the snapshot.
                    if (control.synthetic) continue;
                    if (control.EvaluateMagnitude() > StuckControlThreshold)
                        _actuatedAtRebindStart.Add(control);
                }
            }
        }

        private void RestartRebind(InputActionRebindingExtensions.RebindingOperation op)
        {
            op.Dispose();
            rebindingOperation = null;

            if (_rebindDisabledAction && bindingAction != null && bindingAction.action != null)
            {
                bindingAction.action.Enable();
                _rebindDisabledAction = false;
            }
            
            StartRebinding();
        }

        private void RebindCanceled()
        {
            rebindingOperation?.Dispose();
            rebindingOperation = null;

            if (_rebindDisabledAction && bindingAction != null && bindingAction.action != null)
            {
                bindingAction.action.Enable();
                _rebindDisabledAction = false;
            }
            
            keyRebindModal.Close();
        }
        
        private void RebindComplete()
        {
            // Grab the binding path the system recorded
            string path = bindingAction.action.bindings[itemIndex].effectivePath;
            bindingDisplayNameText.text = InputControlPath.ToHumanReadableString(
                path,
                InputControlPath.HumanReadableStringOptions.OmitDevice);

            // Disposed before saving so the next StartRebinding starts from a null operation.
            rebindingOperation?.Dispose();
            rebindingOperation = null;
            
            SaveAllBindings();
            
            keyRebindModal.Close();
            
            // Make sure that we're actually binding a keyboard button and not a joystick prompt or something
            if (!string.IsNullOrEmpty(path) && path.ToLower().Contains("keyboard"))
            {
                KeyBindingMapper.SaveBindingsAndAlertMonitor(path, bindingIndex, onDisplayError);
            }
            else
            {
                // The key the user just bound is not a keyboard key
                KeyBindingMapper.ClearBindingAndAlertMonitor(bindingIndex);
            }

            // Re-enabled last, after the override is saved and the modal is closed.
            if (_rebindDisabledAction && bindingAction != null && bindingAction.action != null)
            {
                bindingAction.action.Enable();
                _rebindDisabledAction = false;
            }
        }

        private void Start()
        {
            LoadAllBindings();
        }

        /// <summary>
        /// Destroy does not run OnComplete or OnCancel, so this is the only cleanup when the
        /// element goes away mid-capture.
        /// </summary>
        private void OnDestroy()
        {
            // If this element is destroyed while a capture is still pending, release
            // the operation and re-enable the action so the binding isn't left dead.
            rebindingOperation?.Dispose();
            rebindingOperation = null;

            if (_rebindDisabledAction && bindingAction != null && bindingAction.action != null)
            {
                bindingAction.action.Enable();
                _rebindDisabledAction = false;
            }
        }

        // Map is used to apply the data from unity
        [System.Serializable]
        private class BindingsData
        {
            /// <summary>
            /// Field names must match the JSON keys written by SaveBindingOverridesAsJson for
            /// JsonUtility to fill them.
            /// </summary>
            public BindingData[] bindings;
            
            [System.Serializable]
            public class BindingData
            {
                public string action;
                public string id;
                public string path;
                public string interactions;
                public string processors;
                public string device;
            }
        }
    }
}
