/*
 * Receives Input System action callbacks and re-raises them as event invocations. Push-to-talk,
 * bring-to-front, action one and taxi arrows ignore keyboard controls and pass through
 * ValidateDeviceId, which compares the triggering device with the one stored in
 * InputBindingInstance for that action. The first three of these also require the ATC interface
 * flag to be set. Tab, Enter and Escape fire from any device when their action starts, and the
 * scroll wheel maps to zoom by its sign.
 */
using UnityEngine;
using UnityEngine.InputSystem;

public class InputManager : Singleton<InputManager>
{
    [field: SerializeField] public PlayerInput PlayerInput { get; private set; }
    [field: SerializeField] public HidFilter HidFilter  { get; private set; }
    [SerializeField] private BoolEvent onPushToTalk;
    [SerializeField] private BoolValue  pushToTalkDown;
    [SerializeField] private BoolValue  isOnAtcInterface;
    [SerializeField] private VoidEvent  onTabKeyDown;
    [SerializeField] private VoidEvent  onEnterKeyDown;
    [SerializeField] private VoidEvent  onDoActionOne;
    [SerializeField] private VoidEvent  onToggleBringToFront;
    [SerializeField] private VoidEvent  onEscapeKey;
    [SerializeField] private VoidEvent  onToggleTaxiArrows;
    [SerializeField] private SessionInformationAsset sessionAsset;
    [SerializeField] private VoidEvent onZoomIn;
    [SerializeField] private VoidEvent onZoomOut;

    public void OnPushToTalk(InputAction.CallbackContext context)
    {
        // Any control whose path contains "keyboard", in any letter case, is dropped here, so only
        // non-keyboard devices can drive this action.
        if (context.control.path.Contains("keyboard", System.StringComparison.InvariantCultureIgnoreCase))
        {
            return;
        }

        // Off the ATC interface input is ignored, with one exception: a release (canceled) while
        // pushToTalkDown is still true goes through. This lets a press that began on the interface
        // still end, so the flag and listeners do not stay in the talking state.
        if (isOnAtcInterface.Value == false && !(context.canceled && pushToTalkDown.Value))
        {
            return;
        }

        if (ValidateDeviceId(context, context.action.name) == false)
        {
            return;
        }

        // Only the started and canceled phases act, giving one true on press and one false on
        // release; performed callbacks change nothing.
        if (context.started)
        {
            pushToTalkDown.SetValue(true);
            onPushToTalk.Invoke(true);

        } else if (context.canceled)
        {
            pushToTalkDown.SetValue(false);
            onPushToTalk.Invoke(false);
        }
    }

    public void OnToggleBringToFront(InputAction.CallbackContext context)
    {
        if (context.control.path.Contains("keyboard", System.StringComparison.InvariantCultureIgnoreCase))
        {
            return;
        }

        if (isOnAtcInterface.Value == false)
        {
            return;
        }

        if (ValidateDeviceId(context, context.action.name) == false)
        {
            return;
        }

        if (context.started)
        {
            onToggleBringToFront.Invoke();
        }
    }

    public void OnDoActionOne(InputAction.CallbackContext context)
    {
        if (context.control.path.Contains("keyboard", System.StringComparison.InvariantCultureIgnoreCase))
        {
            return;
        }

        if (isOnAtcInterface.Value == false)
        {
            return;
        }

        if (ValidateDeviceId(context, context.action.name) == false)
        {
            return;
        }

        if (context.started)
        {
            onDoActionOne.Invoke();
        }
    }

    /// <summary>
    /// Tab, Enter and Escape have no keyboard filter, ATC check or device check.
    /// </summary>
    public void OnTabKey(InputAction.CallbackContext context)
    {
        if (context.started)
        {
            onTabKeyDown.Invoke();
        }
    }

    public void OnEnterKey(InputAction.CallbackContext context)
    {
        if (context.started)
        {
            onEnterKeyDown.Invoke();
        }
    }

    public void OnEscapeKey(InputAction.CallbackContext context)
    {
        if (context.started)
        {
            onEscapeKey.Invoke();
        }
    }

    public void OnToggleTaxiArrows(InputAction.CallbackContext context)
    {
        if (context.control.path.Contains("keyboard", System.StringComparison.InvariantCultureIgnoreCase))
        {
            return;
        }

        if (ValidateDeviceId(context, context.action.name) == false)
        {
            return;
        }

        if (context.started)
        {
            onToggleTaxiArrows.Invoke();
        }
    }

    /// <summary>
    /// Accepts the event when no device is stored for the action, when the IDs match, or when the
    /// stored ID no longer resolves to a device. Otherwise the two devices must have equal product,
    /// manufacturer and interface name. For example, a joystick unplugged and replugged can get a
    /// new ID but keeps its description, so it still passes.
    /// </summary>
    private bool ValidateDeviceId(InputAction.CallbackContext context, string actionName)
    {
        int contextDeviceId = context.control.device.deviceId;
        int? eventDeviceId = InputBindingInstance.Instance.GetDeviceId(actionName);

        // If we don't have a stored device ID, this action hasn't been bound yet so we proceed
        if (eventDeviceId == null)
        {
            return true;
        }

        // Device IDs are just as good as a random number when a device can be disconnected
        // Product name might not be unique, so we add Manufacturer and interface name just in case
        // and description property doesn't seem to change between connect/disconnect

        if (eventDeviceId == contextDeviceId)
        {
            return true;
        }

        // GetDeviceById gives null when no device with that ID is currently present, and that case
        // lets the new device take over.
        InputDevice eventDevice = InputSystem.GetDeviceById((int)eventDeviceId);
        if (eventDevice == null)
        {
            // This is like if we're using a touchscreen, use the game view and then come out fullscreen to use a joystick
            // We return true here to allow the context's device to take over.
            return true;
        }

        var eventDeviceDescription = eventDevice.description;
        var contextDeviceDescription = context.control.device.description;

        // All three description strings must be equal; a difference in any one rejects the event.
        return (eventDeviceDescription.product == contextDeviceDescription.product &&
            eventDeviceDescription.manufacturer == contextDeviceDescription.manufacturer &&
            eventDeviceDescription.interfaceName == contextDeviceDescription.interfaceName);
    }

    public void OnMouseScrollWheelInput(InputAction.CallbackContext context)
    {
        // Only the sign of the scroll value matters: positive invokes zoom in, negative invokes
        // zoom out, and zero invokes nothing. Each callback raises at most one event.
        float scroll = context.ReadValue<float>();
        if (scroll > 0)
        {
            onZoomIn.Invoke();
        }
        else if (scroll < 0)
        {
            onZoomOut.Invoke();
        }
    }
}
