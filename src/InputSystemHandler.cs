using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.HID;
using UnityEngine.InputSystem.Utilities;

/// <summary>
/// Suppresses echoed output-report state events from specific HID devices.
///
/// Some devices echo host output reports back as input state events, which light up
/// bindings that were never pressed. The set of output reports is what the device's own
/// report descriptor declares, exposed as JSON in InputDevice.description.capabilities.
/// For every event from a configured vendor, the first byte (the report id) is compared
/// against the ids the descriptor declares as Output reports, and matching events are destroyed.
/// WinWing panels additionally have every report id 2 event destroyed.
///
/// Runs via the InputSystem.onEvent callback. Does not touch devices from other vendors.
/// </summary>
public class InputSystemHandler : MonoBehaviour
{
    // Output report ids parsed from each device's HID descriptor.
    private static Dictionary<int, HashSet<int>> _deviceIgnoreLists = new Dictionary<int, HashSet<int>>();

    /// <summary>
    /// Keyed by deviceId; a vid of 0 is cached when the descriptor is missing or unparsable, so
    /// such devices are never filtered.
    /// </summary>
    private static readonly Dictionary<int, int> _deviceVendorIds = new Dictionary<int, int>();
    /// <summary>
    /// Device id in the high 32 bits and report id in the low bits, so each device/report pair is
    /// logged once.
    /// </summary>
    private static readonly HashSet<long> _loggedDestructions = new HashSet<long>();
    private static readonly HashSet<int> _seenDevices = new HashSet<int>();

    // ---- Hardware VIDs ----
    private const int VKB_VID          = 0x231D;   // VKB
    private const int TURTLE_BEACH_VID = 0x10F5;   // Turtle Beach
    private const int WINWING_VID      = 0x4098;   // WinWing
    private const int VIRPIL_VID       = 0x3344;   // VIRPIL

    // WinWing panels echo host output reports back with report id 2 as the first byte.
    private const int WINWING_SIMAPPPRO_REPORT_ID = 0x02;

    private void Awake()
    {
        InputSystem.onEvent += OnEvent;
        InputSystem.onDeviceChange += OnDeviceChange;
    }

    private void OnDestroy()
    {
        InputSystem.onEvent -= OnEvent;
        InputSystem.onDeviceChange -= OnDeviceChange;
    }

    /// <summary>
    /// Clear cached ignore lists when a device is removed so a device that comes back
    /// gets re-parsed with a fresh descriptor and re-enters the discovery log.
    /// </summary>
    private static void OnDeviceChange(InputDevice device, InputDeviceChange change)
    {
        if (change == InputDeviceChange.Removed)
        {
            // All three caches must be cleared together, otherwise a returning device keeps a
            // stale vendor or skips the discovery log.
            _deviceIgnoreLists.Remove(device.deviceId);
            _deviceVendorIds.Remove(device.deviceId);
            _seenDevices.Remove(device.deviceId);
        }
    }

    /// <summary>
    /// Get or lazily parse the vendor ID for a device by reading its HID descriptor.
    /// Also extracts the Output Report IDs the device's own descriptor declares.
    /// </summary>
    private static int GetVendorIdCached(InputDevice device)
    {
        if (_deviceVendorIds.TryGetValue(device.deviceId, out int cached))
        {
            return cached;
        }

        int vid = 0;
        int pid = 0;
        int usage = 0;
        var outputReportIds = new HashSet<int>();

        // Non-HID devices have no descriptor JSON here and end up with vid 0 and an empty ignore
        // list.
        string capabilities = device.description.capabilities;
        if (!string.IsNullOrEmpty(capabilities))
        {
            try
            {
                var desc = HID.HIDDeviceDescriptor.FromJson(capabilities);
                vid = desc.vendorId;
                pid = desc.productId;
                usage = desc.usage;
                if (desc.elements != null)
                {
                    foreach (var el in desc.elements)
                    {
                        if (el.reportType == HID.HIDReportType.Output)
                        {
                            outputReportIds.Add(el.reportId);
                        }
                    }
                }
            }
            catch
            {
                // Descriptor parsing failed; defaults set at declaration apply
            }
        }

        // Results are cached even on failure so the JSON parse never repeats on every event.
        _deviceVendorIds[device.deviceId] = vid;
        _deviceIgnoreLists[device.deviceId] = outputReportIds;

        // One-shot discovery log per device.
        if (!_seenDevices.Contains(device.deviceId))
        {
            _seenDevices.Add(device.deviceId);
            EventLogger.Log($"[HIDFILTER] New device: devId={device.deviceId} name={device.displayName} " +
                $"layout={device.layout} type={device.GetType().Name} " +
                $"vid=0x{vid:X4} pid=0x{pid:X4} usage=0x{usage:X} outputReports=[{string.Join(",", outputReportIds)}]", true);
        }

        return vid;
    }

    private static bool IsFilteredVendor(int vid)
    {
        return vid == VKB_VID
            || vid == TURTLE_BEACH_VID
            || vid == WINWING_VID
            || vid == VIRPIL_VID;
    }

    /// <summary>
    /// Destroy HID events whose first byte is a report id that the device's own report
    /// descriptor declares as an Output report on the configured vendors.
    /// </summary>
    private static unsafe void OnEvent(InputEventPtr eventPtr, InputDevice device)
    {
        // Cached per-device: the descriptor lookup only runs once per deviceId.
        int deviceVid = GetVendorIdCached(device);
        // Other vendors return here before any event memory is read.
        if (!IsFilteredVendor(deviceVid))
        {
            return;
        }

        bool isState = eventPtr.IsA<StateEvent>();
        bool isDelta = eventPtr.IsA<DeltaStateEvent>();
        if (!isState && !isDelta)
            return;

        byte* statePtr;
        if (isState)
        {
            StateEvent* e = StateEvent.From(eventPtr);
            statePtr = (byte*)e->state;
        }
        else
        {
            DeltaStateEvent* e = DeltaStateEvent.From(eventPtr);
            // Deltas with a non-zero state offset carry no leading report id.
            if (e->stateOffset != 0)
                return;
            statePtr = (byte*)e->deltaState;
        }

        if (statePtr == null)
        {
            return;
        }

        // The first state byte is taken as the report id; devices whose reports carry no id byte
        // would be compared on ordinary data.
        int reportId = *statePtr;

        bool declaredOutputReport = _deviceIgnoreLists.TryGetValue(device.deviceId, out var ignored)
                                    && ignored.Contains(reportId);
        // Applies even when the descriptor does not declare report 2 as an output report.
        bool winWingSimAppPro = deviceVid == WINWING_VID && reportId == WINWING_SIMAPPPRO_REPORT_ID;

        if (declaredOutputReport || winWingSimAppPro)
        {
            long key = ((long)device.deviceId << 32) | (uint)reportId;
            if (_loggedDestructions.Add(key))
            {
                EventLogger.Log($"[HIDFILTER] Destroying echo events: device={device.displayName} (devId={device.deviceId} vid=0x{deviceVid:X4}) " +
                    $"reportId={reportId} reason={(declaredOutputReport ? "descriptor-output-report" : "winwing-simapppro")}", true);
            }
            // Destroy event by zeroing its type, and mark it as handled.
            ((InputEvent*)eventPtr)->type = new FourCC(0);
            eventPtr.handled = true;
        }
    }
}
