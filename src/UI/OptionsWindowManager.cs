/*
 * Keeps the options window's controls, a PlayerPrefs key per setting and shared setting objects
 * (BoolValue, IntValue and similar) in step. Start runs LoadSettings, which writes defaults on
 * first run, migrates old voice-quality keys and then pushes stored values into the settings and
 * controls; OnClose runs SaveSettings, which reads the controls back into prefs and settings. The
 * ApplyExternal* methods change one setting at a time from outside, updating control, pref and
 * setting together before calling NotifyToolbarSettingsChanged, and the Toolbar* properties read
 * current values back. Navigraph link state dims the live traffic switch and decides whether it
 * may turn on, and Update animates a remaining-units bar while the panel is active.
 */
using Michsky.MUIP;
using Navigraph;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

using static SpeechEngine.SpeechGenerator;
using ControllerVoices;

namespace UI
{ 
public class OptionsWindowManager : MonoBehaviour, IMainUIPanel
{
    /// <summary>
    /// Set in Awake, so it holds the most recently awakened instance and is null before any Awake
    /// has run.
    /// </summary>
    public static OptionsWindowManager Instance { get; private set; }

    /// <summary>
    /// Evaluated in Update at the bar's normalized fill (0 to 1) to pick the remaining-units bar
    /// colour.
    /// </summary>
    [SerializeField] private Gradient voiceTimeGradiant = null;
    /// <summary>
    /// Works in 0 to 100, while the VoiceVolume pref holds the same value divided by 100.
    /// </summary>
    [SerializeField] private UnityEngine.UI.Slider voiceVolumeSlider = null;
    /// <summary>
    /// The selected item index itself, not a frame rate, is what gets stored under TargetFps;
    /// LoadSettings writes index 3 when the key is missing.
    /// </summary>
    [SerializeField] private CustomDropdown targetFpsDropdown = null;
    [SerializeField] private SwitchManager radioDegradationSwitch = null;
    [SerializeField] private SwitchManager uiSoundsSwitch = null;
    [SerializeField] private SwitchManager activeTrafficSwitch = null;
    [SerializeField] private SwitchManager preferVaAirlinesSwitch = null;
    [SerializeField] private SwitchManager historicWeatherSwitch = null;
    [SerializeField] private SwitchManager gsxDepartureSwitch = null;
    [SerializeField] private SwitchManager gsxArrivalSwitch = null;
    [SerializeField] private SwitchManager showFpsSwitch = null;
    [SerializeField] private SwitchManager shareDataAnalyticsSwitch = null;
    [SerializeField] private SwitchManager cockpitRadioControlsSwitch = null;
    [SerializeField] private SwitchManager ms24GaModelsSwitch = null;
    [SerializeField] private CommonData commonData = null;
    [SerializeField] private SwitchManager dynamicCopilotVoiceSwitch = null;
    /// <summary>
    /// May be left unassigned; every use in this class checks it for null first.
    /// </summary>
    [SerializeField] private BoolValue dynamicCopilotVoiceSetting = null;
    /// <summary>
    /// Dimmed and locked while the dynamic copilot voice is on; the gender group below is switched
    /// the opposite way by RefreshDynamicCopilotControls.
    /// </summary>
    [SerializeField] private CanvasGroup fixedCopilotVoiceCanvasGroup = null;
    [SerializeField] private CustomDropdown dynamicCopilotGenderDropdown = null;
    /// <summary>
    /// Holds a VoiceGender value cast to int, not the dropdown index; the two are converted through
    /// genderByDropdownIndex.
    /// </summary>
    [SerializeField] private IntValue dynamicCopilotGenderSetting = null;
    [SerializeField] private CanvasGroup dynamicCopilotGenderCanvasGroup = null;

    [Header("Traffic")]
    [SerializeField] private UnityEngine.UI.Slider parkedDensitySlider = null;
    [SerializeField] private UnityEngine.UI.Slider departuresDensitySlider = null;
    [SerializeField] private UnityEngine.UI.Slider arrivalsDensitySlider = null;
    [SerializeField] private UnityEngine.UI.Slider enrouteDensitySlider = null;
    /// <summary>
    /// Shown whenever the active traffic switch is off, through RefreshTrafficActiveCoverState.
    /// </summary>
    [SerializeField] private GameObject inactiveTrafficCover = null;
    /// <summary>
    /// Not serialized; ScrollOptionsToTop finds it under optionsPanel on first use and caches it.
    /// </summary>
    private UnityEngine.UI.ScrollRect optionsScrollRect = null;

    [Space]
    [SerializeField] private SwitchManager liveTrafficSwitch = null;
    /// <summary>
    /// Kept in its own pref, LiveTraffic, apart from the active traffic on/off setting.
    /// </summary>
    [SerializeField] private BoolValue liveTrafficEnabledSetting = null;
    /// <summary>
    /// Only its alpha follows the Navigraph link state; it stays interactable so a click can still
    /// start linking.
    /// </summary>
    [SerializeField] private CanvasGroup liveTrafficSwitchCanvasGroup = null;

    [SerializeField] private CustomDropdown vfrFallbackRegionDropdown = null;
    /// <summary>
    /// Holds a VfrFallbackRegion value cast to int, converted to and from the dropdown index
    /// through vfrRegionByDropdownIndex.
    /// </summary>
    [SerializeField] private IntValue vfrFallbackRegionSetting = null;

    [Space]
    [SerializeField] TextMeshProUGUI trafficParkedDensityValue = null;
    [SerializeField] TextMeshProUGUI trafficDeparturesDensityValue = null;
    [SerializeField] TextMeshProUGUI trafficArrivalsDensityValue = null;
    [SerializeField] TextMeshProUGUI trafficEnrouteDensityValue = null;

    [Space]
    [SerializeField] private IntValue trafficParkedDensitySetting = null;
    [SerializeField] private IntValue trafficDeparturesDensitySetting = null;
    [SerializeField] private IntValue trafficArrivalsDensitySetting = null;
    [SerializeField] private IntValue trafficEnrouteDensitySetting = null;

    [Space]
    [SerializeField] private SwitchManager streamerModeSwitch = null;
    /// <summary>
    /// Both ID fields switch to password display while streamer mode is on.
    /// </summary>
    [SerializeField] private TMP_InputField idFieldIFR = null;
    [SerializeField] private TMP_InputField idFieldVFR = null;

    [Space]
    [SerializeField] private GameObject optionsPanel = null;
    [SerializeField] private GameObject micDropdownObject = null;
    [SerializeField] private GameObject noMicWarningObject = null;
    [SerializeField] private CustomDropdown micInputDropdown = null;
    [SerializeField] private Sprite micIcon = null;
    /// <summary>
    /// Receives the selected microphone's device name, or an empty string when no device is listed.
    /// </summary>
    [SerializeField] private StringValue micInputSelection = null;

    [Space, Header("Guest Voices")]
    [SerializeField] private AudioSource guestVoiceAudioSource = null;
    [SerializeField] private Image guestLogo = null;
    [SerializeField] private CanvasGroup guestCanvas = null;
    [SerializeField] private GameObject voiceSampleButtonBig = null;
    [SerializeField] private GameObject youtubeLinkButton = null;
    [SerializeField] private GameObject websiteLinkButton = null;
    /// <summary>
    /// Copied from the selected guest character in OnSetAutoRespondCharacter and opened by
    /// OnOpenChannelLinkButton; empty until a guest voice has been selected.
    /// </summary>
    private string guestChannelLink = string.Empty;

    [SerializeField] private AutoRespondCharacterSet autoRespondCharacterSet = null;
    /// <summary>
    /// An index into autoRespondCharacterSet.AutoRespondCharacters, clamped to that list wherever
    /// it is set from a stored or outside value.
    /// </summary>
    [SerializeField] private IntValue autoRespondCharacterIndex = null;
    [SerializeField] private BoolValue radioDegredationSetting = null;
    [SerializeField] private BoolValue uiSoundsEnabledSetting = null;
    [SerializeField] private BoolValue preferVaAirlines = null;
    [SerializeField] private BoolValue cockpitRadioControlsSetting = null;
    [SerializeField] private BoolValue historicWeatherSetting = null;
    [SerializeField] private BoolValue activeTrafficEnabledSetting = null;
    [SerializeField] private BoolValue gsxDepartureSetting = null;
    [SerializeField] private BoolValue gsxArrivalSetting = null;
    [SerializeField] private BoolValue showFpsSetting = null;
    [SerializeField] private BoolValue useMs24GaModelsSetting = null;
    [SerializeField] private BoolValue shareDataAnalyticsSetting = null;
    [SerializeField] private IntValue targetFpsSetting = null;
    /// <summary>
    /// Its ModelPriorities array is read as four positions by SaveSettings and SwapModelPriority,
    /// position 0 being the highest priority.
    /// </summary>
    [SerializeField] private ModelPriorityValue modelPrioritySetting = null;

    [Space, Header("Controller Voice Quality")]
    [SerializeField] private VoiceQualityGroup controllerVoiceQualityGroup = null;

    [Header("Traffic Voice Quality")]
    [SerializeField] private VoiceQualityGroup trafficVoiceQualityGroup = null;

    [Space]
    [SerializeField] private VoiceSamplePool voiceTestOff = null;
    [SerializeField] private VoiceSamplePool voiceTestLocal = null;
    [SerializeField] private VoiceSamplePool voiceTestPremium = null;

    [Space]
    [SerializeField] private CustomDropdown autoRespondDropdown = null;
    [Space]
    [SerializeField] private List<ModelMatchingPriorityGroup> modelMatchingPriorityGroups = new List<ModelMatchingPriorityGroup>();
    /// <summary>
    /// Raised before each controller or traffic test sample so listeners can stop samples that are
    /// already playing.
    /// </summary>
    [SerializeField] private VoidEvent onStopAllVoiceSamples = null;
    [SerializeField] private Sprite characterIcon = null;

    [Space]
    [SerializeField] private Image voiceTimeFillBar = null;
    [SerializeField] private TextMeshProUGUI valueTime = null;
    /// <summary>
    /// Supplies StandardUnits and StandardUnitsMax to both the Update bar and the toolbar
    /// properties.
    /// </summary>
    [SerializeField] private SessionInformationAsset sessionAsset = null;

    [Space]
    [SerializeField] private VoidEvent onSetMasterVolume = null;

    // Voice related fields
    const float fillBarSpeed = 3f;
    /// <summary>
    /// The smoothed, displayed unit count; OnPanelOpened resets it to 0 so the bar grows from empty
    /// each time the panel opens.
    /// </summary>
    float voiceTimeFillValueCurrent = 0f;
    /// <summary>
    /// Prevents subscribing twice to the Navigraph events; cleared in OnDisable so a later enable
    /// subscribes again.
    /// </summary>
    private bool navigraphSubscribed;

    /// <summary>
    /// Public so the nested VoiceQualityGroup can reach the test pools through its optionsWindow
    /// reference.
    /// </summary>
    public VoiceSamplePool VoiceTestOff { get { return this.voiceTestOff; } }
    public VoiceSamplePool VoiceTestLocal { get { return this.voiceTestLocal; } }
    public VoiceSamplePool VoiceTestPremium { get { return this.voiceTestPremium; } }

    /// <summary>Restores Voice and Audio toolbar category controls to defaults (matches SetDefaultPrefs).</summary>
    public void ResetAudioDefaults()
    {
        // Only the controls change here; prefs and settings follow through the controls' own
        // listeners or the next SaveSettings.
        voiceVolumeSlider.value = 100;
        uiSoundsSwitch.SetOn();
    }

    #region Public Methods

    // Called externally by the options window panel
    public void OnPanelOpened()
    {
        // Starting from zero makes Update animate the remaining-units bar up to its real value on
        // every open.
        voiceTimeFillValueCurrent = 0;
        ScrollOptionsToTop();
    }

    /// <summary>Resets the options scroll position to the top.</summary>
    private void ScrollOptionsToTop()
    {
        // The ScrollRect is looked up once, including inactive children, and the method returns
        // quietly when either the panel or the ScrollRect is missing.
        if (optionsScrollRect == null)
        {
            if (optionsPanel == null) return;
            optionsScrollRect = optionsPanel.GetComponentInChildren<ScrollRect>(true);
            if (optionsScrollRect == null) return;
        }

        // Rebuilds pending canvas layout first, so the position below applies to the current
        // content size rather than a stale one.
        Canvas.ForceUpdateCanvases();
        // In a ScrollRect, a vertical normalized position of 1 means the top.
        optionsScrollRect.verticalNormalizedPosition = 1f;
    }

    public void OnClose()
    {
        // Closing commits every control's current state to prefs and settings.
        SaveSettings();
    }

    // When the voice volume slider changes, store the normalized volume and notify listeners
    public void OnSetMasterVolume(float value)
    {
        // Slider volume is 0 to 100 converted to normalized value
        float newValue = Mathf.Clamp01(value / 100);
        // Example: a slider value of 75 is stored as 0.75; 150 would clamp to 1.
        PlayerPrefs.SetFloat("VoiceVolume", newValue);

        // The pref is written first so listeners of this event read the new volume.
        onSetMasterVolume.Invoke();
        NotifyToolbarSettingsChanged();
    }

    /// <summary>Master voice volume as the options slider integer 0–100 (not the stored 0–1 float).</summary>
    public int ToolbarVoiceVolume
    {
        // Converts the stored fraction back to the slider scale, e.g. 0.75 gives 75; a missing key
        // counts as 1, giving 100.
        get { return Mathf.RoundToInt(PlayerPrefs.GetFloat("VoiceVolume", 1f) * 100f); }
    }

    public bool ToolbarUiSounds
    {
        get { return uiSoundsEnabledSetting.Value; }
    }

    public string ToolbarControllerVoice
    {
        // Reports the quality currently held by the group's setting, as "Off", "Local" or
        // "Premium".
        get { return QualityToToolbarString(controllerVoiceQualityGroup.QualityValue); }
    }

    public string ToolbarTrafficVoice
    {
        get { return QualityToToolbarString(trafficVoiceQualityGroup.QualityValue); }
    }

    public bool ToolbarTrafficOn
    {
        get { return activeTrafficEnabledSetting.Value; }
    }

    public int ToolbarParkedDensity => trafficParkedDensitySetting.Value;

    public int ToolbarDeparturesDensity => trafficDeparturesDensitySetting.Value;

    public int ToolbarArrivalsDensity => trafficArrivalsDensitySetting.Value;

    public int ToolbarEnrouteDensity => trafficEnrouteDensitySetting.Value;

    public bool ToolbarLiveTraffic
    {
        // A missing setting object reads as off instead of throwing.
        get { return liveTrafficEnabledSetting != null && liveTrafficEnabledSetting.Value; }
    }

    public bool ToolbarDynamicVoice
    {
        get { return dynamicCopilotVoiceSetting != null && dynamicCopilotVoiceSetting.Value; }
    }

    /// <summary>Premium character units remaining (same value as the Session Information panel).</summary>
    public long ToolbarPremiumUnits
    {
        // Reports 0 when no session asset is assigned.
        get { return sessionAsset != null ? sessionAsset.StandardUnits : 0; }
    }

    /// <summary>Maximum premium character units this flight (cap shown on remaining bar).</summary>
    public long ToolbarPremiumUnitsMax
    {
        get { return sessionAsset != null ? sessionAsset.StandardUnitsMax : 0; }
    }

    public int ToolbarDynamicVoiceGender
    {
        get
        {
            // Without a gender setting, index 0 (Any) is reported.
            if (dynamicCopilotGenderSetting == null)
            {
                return 0;
            }

            // The stored VoiceGender value is turned back into its dropdown position; a value
            // found nowhere in the table gives 0.
            return DropdownIndexForGender(dynamicCopilotGenderSetting.Value);
        }
    }

    public int ToolbarAutoRespondVoice => autoRespondCharacterIndex.Value;

    public List<string> ToolbarAutoRespondVoiceOptions
    {
        get
        {
            List<string> names = new List<string>();
            // Names come out in the set's order, so a list position is the same index
            // ApplyExternalAutoRespondVoice accepts.
            foreach (AutoRespondCharacterSet.AutoRespondCharacter character in autoRespondCharacterSet.AutoRespondCharacters)
            {
                names.Add(character.displayTitle);
            }

            return names;
        }
    }

    /// <summary>
    /// Anything other than Off or Premium is reported as Local, matching QualityToDropdownIndex.
    /// </summary>
    private static string QualityToToolbarString(SpeechVoiceQuality quality)
    {
        switch (quality)
        {
            case SpeechVoiceQuality.Off: return "Off";
            case SpeechVoiceQuality.Premium: return "Premium";
            default: return "Local";
        }
    }

    public List<object> ToolbarVoiceQualityOptions
    {
        get
        {
            // Each entry's value string is one that ApplyExternalVoiceQuality recognises.
            return new List<object>
            {
                new { value = "Off", label = "Off (No Cost)" },
                new { value = "Local", label = "Local (No Cost)" },
                new { value = "Premium", label = "Premium (Higher Cost)" },
            };
        }
    }

    public List<object> ToolbarVoiceGenderOptions
    {
        get
        {
            List<object> options = new List<object>();
            if (dynamicCopilotGenderDropdown == null) return options;
            // When the dropdown's item count differs from the mapping table, no options are
            // offered, so every index sent back maps through genderByDropdownIndex.
            if (dynamicCopilotGenderDropdown.items.Count != genderByDropdownIndex.Length) return options;
            for (int i = 0; i < dynamicCopilotGenderDropdown.items.Count; i++)
            {
                // The value is the dropdown position as a string, which is what
                // ApplyExternalDynamicVoiceGender takes back as genderIndex.
                options.Add(new { value = i.ToString(), label = dynamicCopilotGenderDropdown.items[i].itemName });
            }
            return options;
        }
    }

    public void ApplyExternalVoiceVolume(float value0to100)
    {
        // Out-of-range input is pinned, e.g. 140 becomes 100 and -5 becomes 0.
        float clamped = Mathf.Clamp(value0to100, 0f, 100f);
        voiceVolumeSlider.value = clamped;
        // OnSetMasterVolume stores the fraction, raises onSetMasterVolume and notifies the
        // toolbar.
        OnSetMasterVolume(clamped);
    }

    public void ApplyExternalUiSounds(bool value)
    {
        // The switch, the pref and the setting are each updated here so all three agree without
        // waiting for SaveSettings.
        uiSoundsSwitch.SetStateNoMessages(value);
        PlayerPrefs.SetInt("UISounds", value ? 1 : 0);
        uiSoundsEnabledSetting.SetValue(value);
        NotifyToolbarSettingsChanged();
    }

    public void ApplyExternalTrafficOn(bool value)
    {
        activeTrafficSwitch.SetStateNoMessages(value);
        PlayerPrefs.SetInt("ActiveTrafficIsOn", value ? 1 : 0);
        activeTrafficEnabledSetting.SetValue(value);
        // The cover reads the switch state just set above, so the switch must be updated first.
        RefreshTrafficActiveCoverState();
        NotifyToolbarSettingsChanged();
    }

    public void ApplyExternalVoiceQuality(bool isController, string model)
    {
        // Any string other than "Off" or "Premium" selects index 1 (Local), e.g. "local" in lower
        // case also gives 1.
        int idx = model == "Off" ? 0 : (model == "Premium" ? 2 : 1);
        if (isController)
        {
            OnControllerQualityChanged(idx);
            // The pref stores the group's resulting quality enum value, not the dropdown index.
            PlayerPrefs.SetInt("ControllerVoiceQualityV3", (int)controllerVoiceQualityGroup.QualityValue);
        }
        else
        {
            OnTrafficQualityChanged(idx);
            PlayerPrefs.SetInt("TrafficVoiceQualityV3", (int)trafficVoiceQualityGroup.QualityValue);
        }
        NotifyToolbarSettingsChanged();
    }

    public void ApplyExternalDensity(string which, int value)
    {
        // Densities are pinned to the slider range, e.g. 12 becomes 10.
        int v = Mathf.Clamp(value, 0, 10);
        Slider slider;
        string prefsKey;
        IntValue setting;
        switch (which)
        {
            case "parkedDensity":
                slider = parkedDensitySlider;
                prefsKey = "TrafficParked";
                setting = trafficParkedDensitySetting;
                break;
            case "departuresDensity":
                slider = departuresDensitySlider;
                prefsKey = "TrafficDepartures";
                setting = trafficDeparturesDensitySetting;
                break;
            case "arrivalsDensity":
                slider = arrivalsDensitySlider;
                prefsKey = "TrafficArrivals";
                setting = trafficArrivalsDensitySetting;
                break;
            case "enrouteDensity":
                slider = enrouteDensitySlider;
                prefsKey = "TrafficEnroute";
                setting = trafficEnrouteDensitySetting;
                break;
            default:
                // An unknown name returns without any change and without notifying the toolbar.
                return;
        }

        slider.value = v;
        // Matches existing save path: PlayerPrefs storage is normalized 0–1.
        PlayerPrefs.SetFloat(prefsKey, v / 10f);
        setting.SetValue(v);
        NotifyToolbarSettingsChanged();
    }

    public bool ApplyExternalLiveTraffic(bool value)
    {
        // Turning live traffic on is refused unless a Navigraph manager exists and is linked;
        // turning it off is always allowed. The toolbar is still notified so it can show the
        // unchanged state, and false tells the caller the request was refused.
        if (value && (!NavigraphAuthManager.exists || !NavigraphAuthManager.main.IsLinked))
        {
            NotifyToolbarSettingsChanged();
            return false;
        }

        // The switch and setting may be missing, but the pref is written either way.
        if (liveTrafficSwitch != null)
        {
            liveTrafficSwitch.SetStateNoMessages(value);
        }

        PlayerPrefs.SetInt("LiveTraffic", value ? 1 : 0);
        if (liveTrafficEnabledSetting != null)
        {
            liveTrafficEnabledSetting.SetValue(value);
        }

        NotifyToolbarSettingsChanged();
        return true;
    }

    public void ApplyExternalDynamicVoice(bool value)
    {
        // Without both the switch and the setting nothing changes, though the toolbar is still
        // told to refresh.
        if (dynamicCopilotVoiceSwitch == null || dynamicCopilotVoiceSetting == null)
        {
            NotifyToolbarSettingsChanged();
            return;
        }

        dynamicCopilotVoiceSwitch.SetStateNoMessages(value);
        PlayerPrefs.SetInt("DynamicCopilotVoice", value ? 1 : 0);
        dynamicCopilotVoiceSetting.SetValue(value);
        // Same follow-up as HandleDynamicCopilotToggle: the dependent controls are refreshed and
        // the player aircraft, when present, releases its current copilot voice.
        RefreshDynamicCopilotControls(value);

        PlayerAircraft playerAircraft = commonData != null && commonData.PlayerData != null
            ? commonData.PlayerData.playerAircraft
            : null;
        if (playerAircraft != null)
        {
            playerAircraft.ReleaseDynamicCopilotVoice();
        }

        NotifyToolbarSettingsChanged();
    }

    public void ApplyExternalDynamicVoiceGender(int genderIndex)
    {
        if (dynamicCopilotGenderDropdown == null || dynamicCopilotGenderSetting == null)
        {
            NotifyToolbarSettingsChanged();
            return;
        }

        // Out-of-range positions are pinned, e.g. 5 becomes 2 (Male) and -1 becomes 0 (Any).
        int clampedDropdownIndex = Mathf.Clamp(genderIndex, 0, genderByDropdownIndex.Length - 1);
        dynamicCopilotGenderDropdown.SetDropdownIndex(clampedDropdownIndex);
        // The VoiceGender value at that position, not the position, is what gets stored.
        int genderValue = (int)genderByDropdownIndex[clampedDropdownIndex];
        PlayerPrefs.SetInt("DynamicCopilotGender", genderValue);
        dynamicCopilotGenderSetting.SetValue(genderValue);
        NotifyToolbarSettingsChanged();
    }

    public void ApplyExternalAutoRespondVoice(int index)
    {
        // Example: with four characters, an index of 9 becomes 3.
        int clampedIndex = Mathf.Clamp(index, 0, autoRespondCharacterSet.AutoRespondCharacters.Count - 1);
        autoRespondDropdown.SetDropdownIndex(clampedIndex);
        PlayerPrefs.SetInt("AutoRespondVoice", clampedIndex);
        autoRespondCharacterIndex.SetValue(clampedIndex);
        // Swaps the sample clip and shows or hides the guest panel for the chosen character.
        OnSetAutoRespondCharacter(clampedIndex);
        NotifyToolbarSettingsChanged();
    }

    private static void NotifyToolbarSettingsChanged()
    {
        // ToolbarServer is optional; without it the change is simply not reported.
        if (ToolbarServer.exists)
        {
            ToolbarServer.main.OnSettingsMutated();
        }
    }

    // Called by the On Restore Defaults Button to return the Screen Resolution to Default
    public void OnRestoreDefaultScreenSizeButton()
    {
        // Delegates entirely to ProjectMaster.RestoreDefaultScreenSize.
        ProjectMaster.RestoreDefaultScreenSize();
    }

    // Save settings from the toggle switches, sliders and dropdowns
    public void SaveSettings()
    {

        // Set UI sounds enabled bool
        bool uiSounds = uiSoundsSwitch.isOn;
        // Each block below writes the pref and then the matching setting from the control's
        // current state.
        PlayerPrefs.SetInt("UISounds", uiSounds ? 1 : 0);
        uiSoundsEnabledSetting.SetValue(uiSounds);

        // Set radio degradation enabled bool
        bool radioDegredation = radioDegradationSwitch.isOn;
        PlayerPrefs.SetInt("RadioDegredation", radioDegredation ? 1 : 0);
        radioDegredationSetting.SetValue(radioDegredation);
        
        // Set target fps index number
        int targetFps = targetFpsDropdown.selectedItemIndex;
        // The dropdown index is saved as is.
        PlayerPrefs.SetInt("TargetFps", targetFps);
        targetFpsSetting.SetValue(targetFps);

        bool preferVa = preferVaAirlinesSwitch.isOn;
        PlayerPrefs.SetInt("PreferVaAirlines", preferVa ? 1 : 0);
        preferVaAirlines.SetValue(preferVa);

        bool cockpitRadioControls = cockpitRadioControlsSwitch.isOn;
        PlayerPrefs.SetInt("CockpitRadioControls", cockpitRadioControls ? 1 : 0);
        cockpitRadioControlsSetting.SetValue(cockpitRadioControls);

        // Set GSX Arrival Handling enabled bool
        bool gsxArrivalHandling = gsxArrivalSwitch.isOn;
        PlayerPrefs.SetInt("GsxArrivalHandling", gsxArrivalHandling ? 1 : 0);
        gsxArrivalSetting.SetValue(gsxArrivalHandling);

        // Set GSX Departure Handling enabled bool
        bool gsxDepartureHandling = gsxDepartureSwitch.isOn;
        PlayerPrefs.SetInt("GsxDepartureHandling", gsxDepartureHandling ? 1 : 0);
        gsxDepartureSetting.SetValue(gsxDepartureHandling);

        // Set Historic Weather lookback enabled bool.
        bool historicWeather = historicWeatherSwitch.isOn;
        PlayerPrefs.SetInt("HistoricWeather", historicWeather ? 1 : 0);
        historicWeatherSetting.SetValue(historicWeather);
        
        // Set FPS bool
        bool showFps = showFpsSwitch.isOn;
        PlayerPrefs.SetInt("ShowFps", showFps ? 1 : 0);
        showFpsSetting.SetValue(showFps);

        // Set MSFS 2024 GA models enabled bool
        bool useMs24GaModels = ms24GaModelsSwitch.isOn;
        PlayerPrefs.SetInt("Msfs24GaModels", useMs24GaModels ? 1 : 0);
        useMs24GaModelsSetting.SetValue(useMs24GaModels);

        // Set share data analytics enabled bool
        bool shareDataAnalytics = shareDataAnalyticsSwitch.isOn;
        PlayerPrefs.SetInt("ShareDataAnalytics", shareDataAnalytics ? 1 : 0);
        shareDataAnalyticsSetting.SetValue(shareDataAnalytics);

        // Set Streamer Mode enabled bool
        bool streamerModeEnabled = streamerModeSwitch.isOn;
        // Streamer mode has no setting object; only the ID field masking and the pref are updated.
        SetIdFieldsStreamerMode(streamerModeEnabled);
        PlayerPrefs.SetInt("StreamerMode", streamerModeEnabled ? 1 : 0);

        // The dynamic copilot controls are optional and skipped when not assigned.
        if (dynamicCopilotVoiceSwitch != null && dynamicCopilotVoiceSetting != null)
        {
            bool dynamicCopilotVoiceEnabled = dynamicCopilotVoiceSwitch.isOn;
            PlayerPrefs.SetInt("DynamicCopilotVoice", dynamicCopilotVoiceEnabled ? 1 : 0);
            dynamicCopilotVoiceSetting.SetValue(dynamicCopilotVoiceEnabled);
        }

        if (dynamicCopilotGenderDropdown != null && dynamicCopilotGenderSetting != null)
        {
            // The selected position is pinned to the table and stored as a VoiceGender value, e.g.
            // position 1 stores Female.
            int clampedDropdownIndex = Mathf.Clamp(dynamicCopilotGenderDropdown.selectedItemIndex, 0, genderByDropdownIndex.Length - 1);
            int genderValue = (int)genderByDropdownIndex[clampedDropdownIndex];
            PlayerPrefs.SetInt("DynamicCopilotGender", genderValue);
            dynamicCopilotGenderSetting.SetValue(genderValue);
        }
        

        // copilot voice settings
        int autoRespondVoice = autoRespondDropdown.selectedItemIndex;
        // Only the index is stored here; the sample clip and guest panel were already updated when
        // the selection changed.
        PlayerPrefs.SetInt("AutoRespondVoice", autoRespondVoice);
        autoRespondCharacterIndex.SetValue(autoRespondVoice);
        // No need to perform the switch since it will already be set in game

        // Set the master volume
        float normalizedVoice = Mathf.Clamp01(voiceVolumeSlider.value / 100);
        // Recomputed from the slider, e.g. 60 stores 0.6.
        PlayerPrefs.SetFloat("VoiceVolume", normalizedVoice);
        onSetMasterVolume.Invoke();

        // Set the on off bool values for active traffic separate from live traffic
        bool activeOn = activeTrafficSwitch.isOn;
        PlayerPrefs.SetInt("ActiveTrafficIsOn", activeOn ? 1 : 0);
        // The inactive traffic cover is refreshed further down, after the densities.
        activeTrafficEnabledSetting.SetValue(activeOn);

        // Set live traffic separately so it never shares a single pref with on/off.
        if (liveTrafficSwitch != null && liveTrafficEnabledSetting != null)
        {
            bool liveOn = liveTrafficSwitch.isOn;
            PlayerPrefs.SetInt("LiveTraffic", liveOn ? 1 : 0);
            liveTrafficEnabledSetting.SetValue(liveOn);
        }

        if (vfrFallbackRegionSetting != null)
        {
            if (vfrFallbackRegionDropdown != null)
            {
                vfrFallbackRegionSetting.SetValue(
                    RegionValueForDropdownIndex(vfrFallbackRegionDropdown.selectedItemIndex));
            }
            // The pref is written from the setting even without a dropdown, keeping the setting's
            // current value.
            PlayerPrefs.SetInt("VfrFallbackRegion", vfrFallbackRegionSetting.Value);
        }

        float value;

        // Example: a slider at 6.4 stores 0.64 in the pref, then the slider snaps to 6 and the
        // setting gets 6; the pref keeps the unrounded value.
        value = parkedDensitySlider.value;
        PlayerPrefs.SetFloat("TrafficParked", value / 10f);
        parkedDensitySlider.value = Mathf.RoundToInt(value);
        trafficParkedDensitySetting.SetValue(Mathf.RoundToInt(value));

        value = departuresDensitySlider.value;
        PlayerPrefs.SetFloat("TrafficDepartures", value / 10f);
        departuresDensitySlider.value = Mathf.RoundToInt(value);
        trafficDeparturesDensitySetting.SetValue(Mathf.RoundToInt(value));

        value = arrivalsDensitySlider.value;
        PlayerPrefs.SetFloat("TrafficArrivals", value / 10f);
        arrivalsDensitySlider.value = Mathf.RoundToInt(value);
        trafficArrivalsDensitySetting.SetValue(Mathf.RoundToInt(value));

        value = enrouteDensitySlider.value;
        PlayerPrefs.SetFloat("TrafficEnroute", value / 10f);
        enrouteDensitySlider.value = Mathf.RoundToInt(value);
        trafficEnrouteDensitySetting.SetValue(Mathf.RoundToInt(value));

        // Brings the inactive traffic cover in line with the saved on/off state.
        RefreshTrafficActiveCoverState();


        // ModelPriorities[0] to [3] are written to modelMatchingPriority1 to 4, in priority order.
        int modelMatchingPriority = modelPrioritySetting.ModelPriorities[0];
        PlayerPrefs.SetInt("modelMatchingPriority1", modelMatchingPriority);
        modelMatchingPriority = modelPrioritySetting.ModelPriorities[1];
        PlayerPrefs.SetInt("modelMatchingPriority2", modelMatchingPriority);
        modelMatchingPriority = modelPrioritySetting.ModelPriorities[2];
        PlayerPrefs.SetInt("modelMatchingPriority3", modelMatchingPriority);
        modelMatchingPriority = modelPrioritySetting.ModelPriorities[3];
        PlayerPrefs.SetInt("modelMatchingPriority4", modelMatchingPriority);

        // Microphone input setting
        string[] devices = Microphone.devices;
        // Only an existing microphone with a populated dropdown is saved; otherwise the pref is
        // cleared below.
        if (devices.Length > 0 && micInputDropdown.items.Count > 0)
        {
            // A selection past the device count, e.g. index 2 when only two devices exist, is
            // reset to the first item.
            if (micInputDropdown.selectedItemIndex > devices.Length-1)
            {
                micInputDropdown.SetDropdownIndex(0);
            }

            string deviceName = micInputDropdown.items[micInputDropdown.selectedItemIndex].itemName;
            // An empty item name leaves the previously saved device name in place.
            if (!string.IsNullOrEmpty(deviceName))
            {
                PlayerPrefs.SetString("MicrophoneInput", deviceName);
            }
        }
        else
        {
            PlayerPrefs.SetString("MicrophoneInput", string.Empty);
        }

        // Both voice qualities are saved as their enum values under the V3 keys.
        PlayerPrefs.SetInt("ControllerVoiceQualityV3", (int)controllerVoiceQualityGroup.QualityValue);
        PlayerPrefs.SetInt("TrafficVoiceQualityV3", (int)trafficVoiceQualityGroup.QualityValue);

        NotifyToolbarSettingsChanged();
    }

    // Load all of the PlayerPref settings that were saved in the SaveSettings method
    public void LoadSettings()
    {

        // Check if this is the first time booting this program
        if (!PlayerPrefs.HasKey("FirstStartOptions"))
        {
            // Defaults are written only when the first-start marker is absent; the marker stops
            // them being written again.
            SetDefaultPrefs();
            PlayerPrefs.SetInt("FirstStartOptions", 1);
        }

        // Ensure some default values that are expected but may not exist.
        if (!PlayerPrefs.HasKey("TargetFps"))
        {
            // These keys are filled independently of the first-start marker, so they get defaults
            // even when the marker exists but the key does not.
            PlayerPrefs.SetInt("TargetFps", 3);
        }
        if (!PlayerPrefs.HasKey("Msfs24GaModels"))
        {
            PlayerPrefs.SetInt("Msfs24GaModels", 1);
        }
        if (!PlayerPrefs.HasKey("HistoricWeather"))
        {
            PlayerPrefs.SetInt("HistoricWeather", 1);
        }

        // Target Fps Loading 
        int fpsSelection = PlayerPrefs.GetInt("TargetFps");
        // The stored index is applied without range checks.
        targetFpsDropdown.SetDropdownIndex(fpsSelection);
        targetFpsSetting.SetValue(fpsSelection);

        // Misc / plugin compatibility
        bool preferVa = (PlayerPrefs.GetInt("PreferVaAirlines") == 1);
        // PlayerPrefs.GetInt returns 0 for a missing key, so any flag never saved loads as off.
        preferVaAirlines.SetValue(preferVa);
        preferVaAirlinesSwitch.SetStateNoMessages(preferVa);

        bool cockpitRadioControls = (PlayerPrefs.GetInt("CockpitRadioControls") == 1);
        cockpitRadioControlsSetting.SetValue(cockpitRadioControls);
        cockpitRadioControlsSwitch.SetStateNoMessages(cockpitRadioControls);


        // Model matching
        bool useMs24GaModels = (PlayerPrefs.GetInt("Msfs24GaModels") == 1);
        useMs24GaModelsSetting.SetValue(useMs24GaModels);
        ms24GaModelsSwitch.SetStateNoMessages(useMs24GaModels);


        // GSX Arrival Handling bool loading
        bool gsxArrivalEnabled = (PlayerPrefs.GetInt("GsxArrivalHandling") == 1);
        gsxArrivalSetting.SetValue(gsxArrivalEnabled);
        gsxArrivalSwitch.SetStateNoMessages(gsxArrivalEnabled);

        // GSX Departure Handling bool loading
        bool gsxDepartureEnabled = (PlayerPrefs.GetInt("GsxDepartureHandling") == 1);
        gsxDepartureSetting.SetValue(gsxDepartureEnabled);
        gsxDepartureSwitch.SetStateNoMessages(gsxDepartureEnabled);

        // Historic Weather bool loading
        bool historicWeatherEnabled = (PlayerPrefs.GetInt("HistoricWeather") == 1);
        historicWeatherSetting.SetValue(historicWeatherEnabled);
        historicWeatherSwitch.SetStateNoMessages(historicWeatherEnabled);

        // Show FPS bool loading
        bool showFpsEnabled = (PlayerPrefs.GetInt("ShowFps") == 1);
        showFpsSetting.SetValue(showFpsEnabled);
        showFpsSwitch.SetStateNoMessages(showFpsEnabled);

        // Sharing data for analytics bool loading
        bool shareDataAnalytics = (PlayerPrefs.GetInt("ShareDataAnalytics") == 1);
        shareDataAnalyticsSetting.SetValue(shareDataAnalytics);
        shareDataAnalyticsSwitch.SetStateNoMessages(shareDataAnalytics);

        // Streamer mode bool loading
        bool streamerMode = (PlayerPrefs.GetInt("StreamerMode") == 1);
        // The ID field masking is applied here directly, since streamer mode has no setting
        // object.
        SetIdFieldsStreamerMode(streamerMode);
        streamerModeSwitch.SetStateNoMessages(streamerMode);

        // Voice Volume loading
        float vvolume = Mathf.Clamp(PlayerPrefs.GetFloat("VoiceVolume") * 100f, 0f, 100f);
        // The fraction is scaled back, e.g. 0.75 gives 75; a missing key reads as 0, but first-run
        // defaults write 1.
        voiceVolumeSlider.value = vvolume;
        onSetMasterVolume.Invoke();

        bool activeTrafficOn = (PlayerPrefs.GetInt("ActiveTrafficIsOn") == 1);
        activeTrafficEnabledSetting.SetValue(activeTrafficOn);
        activeTrafficSwitch.SetStateNoMessages(activeTrafficOn);
        
        // Live Traffic becomes its own separate pref (will be empty initially) and is not controlled by the active traffic toggle.
        if (liveTrafficSwitch != null && liveTrafficEnabledSetting != null)
        {
            // A missing LiveTraffic key reads as 0, so live traffic starts off.
            bool liveTrafficOn = PlayerPrefs.GetInt("LiveTraffic") == 1;
            liveTrafficEnabledSetting.SetValue(liveTrafficOn);
            liveTrafficSwitch.SetStateNoMessages(liveTrafficOn);
        }

        // Dims the live traffic switch when Navigraph is not linked.
        RefreshLiveTrafficSwitchInteractability();

        if (vfrFallbackRegionSetting != null)
        {
            // A missing key gives 0; DropdownIndexForRegion maps any value not in the table to
            // position 0 (Auto).
            int savedRegion = PlayerPrefs.GetInt("VfrFallbackRegion", 0);
            vfrFallbackRegionSetting.SetValue(savedRegion);
            if (vfrFallbackRegionDropdown != null && vfrFallbackRegionDropdown.items.Count > 0)
            {
                vfrFallbackRegionDropdown.SetDropdownIndex(DropdownIndexForRegion(savedRegion));
            }
        }

        // Traffic Density Loading Section
        int value;

        // Parked Density
        value = Mathf.RoundToInt(Mathf.Clamp(PlayerPrefs.GetFloat("TrafficParked"), 0f, 1f) * 10f);
        // Example: a stored 0.64 gives round(6.4) = 6; the first-run default 0.5 gives 5.
        // Out-of-range prefs are clamped to 0 to 1 first.
        parkedDensitySlider.value = value;
        trafficParkedDensitySetting.SetValue(value);

        // Departures Density
        value = Mathf.RoundToInt(Mathf.Clamp(PlayerPrefs.GetFloat("TrafficDepartures"), 0f, 1f) * 10f);
        departuresDensitySlider.value = value;
        trafficDeparturesDensitySetting.SetValue(value);

        // Arrivals Density
        value = Mathf.RoundToInt(Mathf.Clamp(PlayerPrefs.GetFloat("TrafficArrivals"), 0f, 1f) * 10f);
        arrivalsDensitySlider.value = value;
        trafficArrivalsDensitySetting.SetValue(value);

        // Enroute Density
        value = Mathf.RoundToInt(Mathf.Clamp(PlayerPrefs.GetFloat("TrafficEnroute"), 0f, 1f) * 10f);
        enrouteDensitySlider.value = value;
        trafficEnrouteDensitySetting.SetValue(value);


        // The rebuilt order goes both into the setting and onto the display rows, so
        // SwapModelPriority later swaps values that match what is shown.
        int[] loadedModelMatchingPriorityOrder = BuildModelMatchingPriorityOrder();
        modelPrioritySetting.SetValue(loadedModelMatchingPriorityOrder);
        SyncModelMatchingPriorityGroups(loadedModelMatchingPriorityOrder);

        // Checked against 1 exactly, so any other stored number counts as off.
        bool uiSoundsEnabled = (PlayerPrefs.GetInt("UISounds") == 1);
        uiSoundsEnabledSetting.SetValue(uiSoundsEnabled);
        uiSoundsSwitch.SetStateNoMessages(uiSoundsEnabled);

        bool radioDegradationEnabled = (PlayerPrefs.GetInt("RadioDegredation") == 1);
        radioDegredationSetting.SetValue(radioDegradationEnabled);
        radioDegradationSwitch.SetStateNoMessages(radioDegradationEnabled);

        // Copilot voice autoresponder setting
        int autoRespondSetting = PlayerPrefs.GetInt("AutoRespondVoice");
            
        // The dropdown is rebuilt from the character set on every load so its positions match the
        // set's indices.
        autoRespondDropdown.items.Clear();
        foreach (AutoRespondCharacterSet.AutoRespondCharacter character in autoRespondCharacterSet.AutoRespondCharacters)
        {
            autoRespondDropdown.CreateNewItem(character.displayTitle, characterIcon, false);
        }
        autoRespondDropdown.SetupDropdown();
        // The saved index is pinned to the character list, e.g. a stored 9 with four characters
        // becomes 3.
        autoRespondSetting = Mathf.Clamp(autoRespondSetting, 0, autoRespondCharacterSet.AutoRespondCharacters.Count - 1);
        autoRespondDropdown.SetDropdownIndex(autoRespondSetting);

        // Store this instantly into the settings list without performing the switch.
        autoRespondCharacterIndex.SetValue(autoRespondSetting);
        // Updates the sample clip and the guest panel for the loaded character.
        OnSetAutoRespondCharacter(autoRespondSetting);

        // When the switch or the setting is missing, the whole block is skipped, gender dropdown
        // included.
        if (dynamicCopilotVoiceSwitch != null && dynamicCopilotVoiceSetting != null)
        {
            bool dynamicCopilotVoiceOn = PlayerPrefs.GetInt("DynamicCopilotVoice") == 1;
            dynamicCopilotVoiceSetting.SetValue(dynamicCopilotVoiceOn);
            dynamicCopilotVoiceSwitch.SetStateNoMessages(dynamicCopilotVoiceOn);

            if (dynamicCopilotGenderDropdown != null && dynamicCopilotGenderSetting != null)
            {
                // The stored value is a VoiceGender int, set on the setting before the dropdown is
                // rebuilt.
                int genderValue = PlayerPrefs.GetInt("DynamicCopilotGender");
                dynamicCopilotGenderSetting.SetValue(genderValue);

                // The three items are created in the same order as genderByDropdownIndex, which
                // both index conversions rely on.
                dynamicCopilotGenderDropdown.items.Clear();
                dynamicCopilotGenderDropdown.CreateNewItem("Any", characterIcon, false);
                dynamicCopilotGenderDropdown.CreateNewItem("Female", characterIcon, false);
                dynamicCopilotGenderDropdown.CreateNewItem("Male", characterIcon, false);
                dynamicCopilotGenderDropdown.SetupDropdown();
                // A stored gender not in the table shows as Any.
                dynamicCopilotGenderDropdown.SetDropdownIndex(DropdownIndexForGender(genderValue));
            }

            RefreshDynamicCopilotControls(dynamicCopilotVoiceOn);
        }

        // Microphone Loading section
        string[] devices = Microphone.devices;
        // Without any device, the dropdown is hidden and a warning shown instead.
        bool microphoneFound = devices.Length > 0;
        micDropdownObject.SetActive(microphoneFound);
        noMicWarningObject.SetActive(!microphoneFound);

        if (microphoneFound)
        {
            micInputDropdown.items.Clear();
            string prefsMic = PlayerPrefs.GetString("MicrophoneInput");
            // Stays -1 when the saved name matches no current device; the dropdown's own selection
            // is then left as is.
            int micInputIndex = -1;
            for (int i = 0; i < devices.Length; i++)
            {
                micInputDropdown.CreateNewItem(devices[i], micIcon, false);

                // Matches the saved name exactly and case-sensitively; when names repeat, the last
                // match wins.
                if (devices[i].Equals(prefsMic))
                {
                    micInputIndex = i;
                }
            }
            micInputDropdown.SetupDropdown();
            if (micInputIndex != -1)
            {
                micInputDropdown.SetDropdownIndex(micInputIndex);
            }

            if (micInputDropdown.items.Count > 0)
            {
                // The selection is published whether it came from the saved name or the dropdown's
                // own selection.
                micInputSelection.SetValue(micInputDropdown.items[micInputDropdown.selectedItemIndex].itemName);
            }
            else
            {
                micInputSelection.SetValue(string.Empty);
            }
        }
        else
        {
            micInputSelection.SetValue(string.Empty);
        }

        // Migrate legacy voice quality prefs to the V2 keys.
        MigrateVoiceQualityPref("ControllerVoiceQuality", "ControllerVoiceQualityV2");
        // V1 keys are converted first so that a value found only under a V1 key reaches V2 within
        // this same load.
        MigrateVoiceQualityPref("TrafficVoiceQuality", "TrafficVoiceQualityV2");
        // Remap V2 values onto the V3 keys.
        MigrateVoiceQualityPrefV2ToV3("ControllerVoiceQualityV2", "ControllerVoiceQualityV3");
        // Running after the V1 step lets a legacy value pass through both steps at once, e.g.
        // legacy 3 becomes V2 2 and then Premium.
        MigrateVoiceQualityPrefV2ToV3("TrafficVoiceQualityV2", "TrafficVoiceQualityV3");

        // Voice Quality values and dropdowns (loaded from PlayerPrefs)
        SpeechVoiceQuality controllerQuality = (SpeechVoiceQuality)PlayerPrefs.GetInt("ControllerVoiceQualityV3");
        // The stored enum is turned into a dropdown index and the group sets its quality from
        // that; any stored value other than Off or Premium ends up as Local.
        controllerVoiceQualityGroup.SetVoiceQuality(VoiceQualityGroup.QualityToDropdownIndex(controllerQuality));
        SpeechVoiceQuality trafficQuality = (SpeechVoiceQuality)PlayerPrefs.GetInt("TrafficVoiceQualityV3");
        trafficVoiceQualityGroup.SetVoiceQuality(VoiceQualityGroup.QualityToDropdownIndex(trafficQuality));

        // Keep GSX toggles disabled if this platform does not support GSX integration.
        bool gsxSupported = commonData.VersionMaster.BuildVersion.EnableGsxIntegration;
        // Disabling the switch components blocks changes while GSX is unsupported.
        gsxDepartureSwitch.enabled = gsxSupported;
        gsxArrivalSwitch.enabled = gsxSupported;
        if (!gsxSupported)
        {
            // Both GSX options are forced off and saved that way, whatever was stored before.
            PlayerPrefs.SetInt("GsxArrivalHandling", 0);
            gsxArrivalSetting.SetValue(false);
            gsxArrivalSwitch.SetStateNoMessages(false);
            PlayerPrefs.SetInt("GsxDepartureHandling", 0);
            gsxDepartureSetting.SetValue(false);
            gsxDepartureSwitch.SetStateNoMessages(false);
        }
    }

    // Select the auto respond character voice filter
    public void OnSetAutoRespondCharacter(int index)
    {
        // The index must already be valid for the character list; callers in this class clamp it
        // first.
        AutoRespondCharacterSet.AutoRespondCharacter theCharacter = autoRespondCharacterSet.AutoRespondCharacters[index];

        // OnPlayGuestVoiceSampleButton later plays whichever clip is set here.
        guestVoiceAudioSource.clip = theCharacter.voiceSample;

        // Also determine if we are linking a guest voice contributor and display their info
        if (theCharacter.IsGuestVoice)
        {
            // The guest panel is shown and made clickable, with its link and promo image taken
            // from the character.
            guestCanvas.alpha = 1f;
            guestCanvas.interactable = true;
            guestChannelLink = theCharacter.channelLink;
            guestLogo.sprite = theCharacter.promoImage;

            // Exactly one of the two link buttons is shown, chosen by isYoutubeLink.
            youtubeLinkButton.SetActive(theCharacter.isYoutubeLink);
            websiteLinkButton.SetActive(!theCharacter.isYoutubeLink);

            // The big sample button is hidden while the guest panel is on screen and shown again
            // otherwise.
            voiceSampleButtonBig.SetActive(false);
        }
        else
        {
            // For a non-guest voice the panel is hidden and made non-interactive.
            guestCanvas.alpha = 0f;
            guestCanvas.interactable = false;
            voiceSampleButtonBig.SetActive(true);
        }
    }

    // Play the auto respond voice selection sample
    public void OnPlayGuestVoiceSampleButton()
    {
        guestVoiceAudioSource.Play();
    }

    // Called by the guest channel link overlay button
    public void OnOpenChannelLinkButton()
    {
        // Nothing opens while no link has been set.
        if (string.IsNullOrEmpty(guestChannelLink)) return;
        Application.OpenURL(guestChannelLink);
    }

    // If streamer mode is enabled, do not show IDs for IFR and VFR
    public void SetIdFieldsStreamerMode(bool isStreamerMode)
    {
        // Password content type masks the IDs; Alphanumeric shows them.
        idFieldIFR.contentType = (isStreamerMode ? TMP_InputField.ContentType.Password : TMP_InputField.ContentType.Alphanumeric);
        idFieldVFR.contentType = (isStreamerMode ? TMP_InputField.ContentType.Password : TMP_InputField.ContentType.Alphanumeric);
        // Forces the already entered text to redraw with the new content type.
        idFieldIFR.ForceLabelUpdate();
        idFieldVFR.ForceLabelUpdate();
    }

    // Change the mic input label in the TMP text box
    public void MicDropdownValueChanged()
    {
        // Assumes the dropdown has items and a valid selection.
        micInputSelection.SetValue(micInputDropdown.items[micInputDropdown.selectedItemIndex].itemName);
    }

    public void OnControllerVoiceSampleButton()
    {
        // Raises the stop event first so a new test sample does not overlap a playing one.
        onStopAllVoiceSamples.Invoke();
        controllerVoiceQualityGroup.OnTestVoiceButton();
    }

    // Saved priority order (top = highest priority). Missing or duplicate services are appended in enum order.
    private int[] BuildModelMatchingPriorityOrder()
    {
        // Service values are treated as 0 to n-1, where n is the number of
        // ModelMatchingPriorityService values.
        int numServices = System.Enum.GetValues(typeof(ModelPriorityValue.ModelMatchingPriorityService)).Length;
        List<int> ordered = new List<int>(numServices);
        bool[] used = new bool[numServices];

        // Keys are read in priority order; missing keys are skipped.
        foreach (string key in s_modelMatchingPriorityKeys)
        {
            if (PlayerPrefs.HasKey(key))
            {
                int serviceValue = PlayerPrefs.GetInt(key);
                // Values that are out of range or already used are dropped, e.g. stored 2, 2, 0
                // and a missing fourth key give [2, 0] here.
                if (serviceValue >= 0 && serviceValue < numServices && !used[serviceValue])
                {
                    used[serviceValue] = true;
                    ordered.Add(serviceValue);
                }
            }
        }

        // Unused services are appended in ascending order, so the example above becomes [2, 0, 1,
        // 3] and every service appears exactly once.
        for (int v = 0; v < numServices; v++)
        {
            if (!used[v])
            {
                ordered.Add(v);
            }
        }

        return ordered.ToArray();
    }

    private void SyncModelMatchingPriorityGroups(int[] order)
    {
        // Only rows that have both a display group and an order entry are updated.
        int count = Mathf.Min(modelMatchingPriorityGroups.Count, order.Length);
        for (int row = 0; row < count; row++)
        {
            // The enum value at position order[row] supplies the name the row displays.
            string serviceName = System.Enum.GetValues(typeof(ModelPriorityValue.ModelMatchingPriorityService))
                .GetValue(order[row]).ToString();
            modelMatchingPriorityGroups[row].Sync(serviceName);
        }
    }

    // Called by the row move buttons; swaps the priority at index with the one at index + indexDelta
    public void SwapModelPriority(int index, int indexDelta)
    {
        // Example: index 1 with delta -1 swaps positions 1 and 0. The change stays in memory until
        // SaveSettings writes the four priority prefs.
        int otherIndex = index + indexDelta;

        // Swap the value of modelPrioritySetting member at index by index + indexDelta
        int holdingInt = modelPrioritySetting.ModelPriorities[index];
        int holdingInt2 = modelPrioritySetting.ModelPriorities[otherIndex];
        modelPrioritySetting.ModelPriorities[index] = holdingInt2;
        modelPrioritySetting.ModelPriorities[otherIndex] = holdingInt;

        // Set the correct model matching priority group display names at each index and index + index delta
        modelMatchingPriorityGroups[index].Sync(System.Enum.GetValues(typeof(ModelPriorityValue.ModelMatchingPriorityService)).GetValue(holdingInt2).ToString());
        // Both rows are redrawn from the swapped values so the display matches ModelPriorities.
        modelMatchingPriorityGroups[otherIndex].Sync(System.Enum.GetValues(typeof(ModelPriorityValue.ModelMatchingPriorityService)).GetValue(holdingInt).ToString());
    }

    public void OnTrafficVoiceSampleButton()
    {
        onStopAllVoiceSamples.Invoke();
        trafficVoiceQualityGroup.OnTestVoiceButton();
    }

    public void OnParkedDensityChanged(float value)
    {
        // The label shows the rounded slider value, e.g. 6.4 shows as "6".
        trafficParkedDensityValue.text = string.Format("{0}", Mathf.RoundToInt(value));
    }
    public void OnDepartureDensityChanged(float value)
    {
        trafficDeparturesDensityValue.text = string.Format("{0}", Mathf.RoundToInt(value));
    }
    public void OnArrivalDensityChanged(float value)
    {
        trafficArrivalsDensityValue.text = string.Format("{0}", Mathf.RoundToInt(value));
    }
    public void OnEnrouteDensityChanged(float value)
    {
        trafficEnrouteDensityValue.text = string.Format("{0}", Mathf.RoundToInt(value));
    }

    // Called when the QUALITY dropdown value is changed
    public void OnControllerQualityChanged(int index)
    {
        // The index is forwarded as is; an unknown index makes the group fall back to Local.
        controllerVoiceQualityGroup.SetVoiceQuality(index);
    }

    // Called when the QUALITY dropdown value is changed
    public void OnTrafficQualityChanged(int index)
    {
        trafficVoiceQualityGroup.SetVoiceQuality(index);
    }

    // Called when the Active Traffic toggle is changed
    public void RefreshTrafficActiveCoverState()
    {
        // The cover is shown exactly when the active traffic switch is off.
        inactiveTrafficCover.SetActive(!activeTrafficSwitch.isOn);
    }

    #endregion

    #region Handle Player Prefs

    // Copies a legacy v1 PlayerPrefs value (ints 0-3 including old 'Basic') to the v2
    // key (0 Off, 1 Local, 2 Premium). Runs once per key.
    private void MigrateVoiceQualityPref(string legacyKey, string currentKey)
    {
        // Skips when the V2 key already exists, so an existing V2 value is never overwritten and
        // the conversion happens only once.
        if (PlayerPrefs.HasKey(currentKey)) return;
        if (!PlayerPrefs.HasKey(legacyKey)) return;

        int legacy = PlayerPrefs.GetInt(legacyKey);
        int converted;
        // Example mappings: 0 to 0, 1 to 1, 2 to 1, 3 to 2; any other value is pinned to 0 or 1,
        // e.g. 5 to 1 and -4 to 0.
        switch (legacy)
        {
            case 2: // old Basic -> Local
                converted = 1;
                break;
            case 3: // old Premium -> Premium
                converted = 2;
                break;
            default:
                converted = Mathf.Clamp(legacy, 0, 1); // Off or Local
                break;
        }
        PlayerPrefs.SetInt(currentKey, converted);
    }

    // Remaps a V2 value (0 Off, 1 Local, 2 Premium) onto the V3 enum value.
    private void MigrateVoiceQualityPrefV2ToV3(string v2Key, string currentKey)
    {
        // Like the V1 step, this never overwrites an existing V3 key.
        if (PlayerPrefs.HasKey(currentKey)) return;
        if (!PlayerPrefs.HasKey(v2Key)) return;

        int v2 = PlayerPrefs.GetInt(v2Key);
        SpeechVoiceQuality v3;
        // 0 becomes Off, 2 becomes Premium, and every other value becomes Local.
        switch (v2)
        {
            case 0:
                v3 = SpeechVoiceQuality.Off;
                break;
            case 2:
                v3 = SpeechVoiceQuality.Premium;
                break;
            default:
                v3 = SpeechVoiceQuality.Local;
                break;
        }
        PlayerPrefs.SetInt(currentKey, (int)v3);
    }

    private void SetDefaultPrefs()
    {
        // Runs from LoadSettings on first start only; LoadSettings then reads these values back
        // into the controls.
        PlayerPrefs.SetInt("StreamerMode", 0);

        PlayerPrefs.SetInt("UISounds", 1);

        // Radio degrade bool
        PlayerPrefs.SetInt("RadioDegredation", 1);

        // Historic Weather bool
        PlayerPrefs.SetInt("HistoricWeather", 1);

        // GSX Handling bools
        PlayerPrefs.SetInt("GsxArrivalHandling", 0);
        PlayerPrefs.SetInt("GsxDepartureHandling", 0);

        // Show FPS bool
        PlayerPrefs.SetInt("ShowFps", 0);

        PlayerPrefs.SetInt("PreferVaAirlines", 0);
        PlayerPrefs.SetInt("CockpitRadioControls", 0);

        // Voice Volume
        PlayerPrefs.SetFloat("VoiceVolume", 1f);

        PlayerPrefs.SetInt("AutoRespondVoice", 0);

        // Set Voice Quality Options
        controllerVoiceQualityGroup.SetVoiceQuality(1);
        // The group is set to dropdown index 1 while the key receives the raw enum int 3;
        // LoadSettings reads it back through QualityToDropdownIndex.
        PlayerPrefs.SetInt("ControllerVoiceQualityV3", 3);

        trafficVoiceQualityGroup.SetVoiceQuality(1);
        PlayerPrefs.SetInt("TrafficVoiceQualityV3", 3);

        // Traffic Levels
        PlayerPrefs.SetInt("ActiveTrafficIsOn", 1);
        // A stored 0.5 loads as 5 on the 0 to 10 density sliders.
        PlayerPrefs.SetFloat("TrafficParked", 0.5f);
        PlayerPrefs.SetFloat("TrafficDepartures", 0.5f);
        PlayerPrefs.SetFloat("TrafficArrivals", 0.5f);
        PlayerPrefs.SetFloat("TrafficEnroute", 0.5f);

        PlayerPrefs.SetInt("Msfs24GaModels", 1);

        // The default order lists services 0 to 3 from highest to lowest priority.
        PlayerPrefs.SetInt("modelMatchingPriority1", 0);
        PlayerPrefs.SetInt("modelMatchingPriority2", 1);
        PlayerPrefs.SetInt("modelMatchingPriority3", 2);
        PlayerPrefs.SetInt("modelMatchingPriority4", 3);

        // The setting is also filled here, though LoadSettings rebuilds it from these prefs
        // afterwards.
        modelPrioritySetting.SetValue(new int[] { 0, 1, 2, 3 });

        PlayerPrefs.SetInt("ShareDataAnalytics", 0);
    }
    #endregion

    #region Unity Methods
    private void Start()
    {

        // Settings load before the groups get their window reference; that reference is used only
        // by OnTestVoiceButton.
        LoadSettings();
        controllerVoiceQualityGroup.Initialize(this);
        trafficVoiceQualityGroup.Initialize(this);
    }

    private void Awake()
    {
        // Runs before Start, so Instance is set before LoadSettings runs.
        Instance = this;
    }

    // Update is called once per frame
    void Update()
    {
        // Subscription is retried every frame, even while the panel is hidden, until a Navigraph
        // manager exists.
        EnsureNavigraphSubscription();

        if (!optionsPanel.activeInHierarchy)
        {
            return;
        }

        // Max with 1 avoids dividing by zero when no maximum is known, e.g. a max of 0 is treated
        // as 1.
        float maxTime = Mathf.Max(sessionAsset.StandardUnitsMax, 1f);
        float actualTime = sessionAsset.StandardUnits;
        // Moves the shown value part of the way toward the real one each frame, giving a smooth
        // fill.
        voiceTimeFillValueCurrent = Mathf.Lerp(voiceTimeFillValueCurrent, actualTime, Time.deltaTime * fillBarSpeed);

        // Example: a max of 10000 and a shown value of 2500 fill the bar to 0.25.
        float normalized = Mathf.Clamp01(voiceTimeFillValueCurrent / maxTime);
        voiceTimeFillBar.fillAmount = normalized;
        Color barColor = voiceTimeGradiant.Evaluate(normalized);
        voiceTimeFillBar.color = barColor;

        // The real value is printed, not the smoothed one; N0 gives a group-separated whole
        // number.
        valueTime.text = actualTime == 0f ? "No Time Remaining" : actualTime.ToString("N0");
    }

    private void OnEnable()
    {
        // The switch state is refreshed on enable as well, in case the link state changed while
        // disabled.
        EnsureNavigraphSubscription();
        RefreshLiveTrafficSwitchInteractability();

        if (liveTrafficSwitch != null)
        {
            // Each listener added here is removed in OnDisable, so enable and disable cycles never
            // register one twice.
            liveTrafficSwitch.onValueChanged.AddListener(HandleLiveTrafficToggleAttempt);
        }

        if (dynamicCopilotVoiceSwitch != null)
        {
            dynamicCopilotVoiceSwitch.onValueChanged.AddListener(HandleDynamicCopilotToggle);
        }

        if (dynamicCopilotGenderDropdown != null)
        {
            dynamicCopilotGenderDropdown.onValueChanged.AddListener(HandleDynamicCopilotGenderChange);
        }

        if (vfrFallbackRegionDropdown != null)
        {
            vfrFallbackRegionDropdown.onValueChanged.AddListener(HandleVfrFallbackRegionChange);
        }
    }

    private void OnDisable()
    {
        // Unsubscribes only when subscribed and the manager still exists; the flag is cleared
        // either way.
        if (navigraphSubscribed && NavigraphAuthManager.exists)
        {
            NavigraphAuthManager.main.OnLinked -= HandleNavigraphLinkChanged;
            NavigraphAuthManager.main.OnUnlinked -= HandleNavigraphLinkChanged;
        }
        navigraphSubscribed = false;

        if (liveTrafficSwitch != null)
        {
            liveTrafficSwitch.onValueChanged.RemoveListener(HandleLiveTrafficToggleAttempt);
        }

        if (dynamicCopilotVoiceSwitch != null)
        {
            dynamicCopilotVoiceSwitch.onValueChanged.RemoveListener(HandleDynamicCopilotToggle);
        }

        if (dynamicCopilotGenderDropdown != null)
        {
            dynamicCopilotGenderDropdown.onValueChanged.RemoveListener(HandleDynamicCopilotGenderChange);
        }

        if (vfrFallbackRegionDropdown != null)
        {
            vfrFallbackRegionDropdown.onValueChanged.RemoveListener(HandleVfrFallbackRegionChange);
        }
    }

    private void HandleLiveTrafficToggleAttempt(bool isOn)
    {
        // Switching off needs no check.
        if (!isOn)
        {
            return;
        }

        // When already linked, the switch is allowed to stay on.
        if (NavigraphAuthManager.exists && NavigraphAuthManager.main.IsLinked)
        {
            return;
        }

        // Keep the UI switch off until Navigraph is actually linked.
        liveTrafficSwitch.SetStateNoMessages(false);

        // Without a manager, the switch stays off and no link is attempted.
        if (!NavigraphAuthManager.exists)
        {
            return;
        }

        NavigraphLinkState state = NavigraphAuthManager.main.State;
        // No new link is started while one is already in progress.
        if (state == NavigraphLinkState.Discovering || state == NavigraphLinkState.WaitingForUser)
        {
            return;
        }

        // Starts linking; once OnLinked fires, the switch is undimmed and the user can turn it on
        // again.
        NavigraphAuthManager.main.BeginLink(null);
    }

    private void EnsureNavigraphSubscription()
    {
        // Returns early when already subscribed or no manager exists yet.
        if (navigraphSubscribed || !NavigraphAuthManager.exists)
        {
            return;
        }

        NavigraphAuthManager.main.OnLinked += HandleNavigraphLinkChanged;
        NavigraphAuthManager.main.OnUnlinked += HandleNavigraphLinkChanged;
        navigraphSubscribed = true;
        // Refreshed once at subscription so the first state is shown without waiting for a link
        // event.
        RefreshLiveTrafficSwitchInteractability();
    }

    private void HandleNavigraphLinkChanged()
    {
        RefreshLiveTrafficSwitchInteractability();
    }

    private void RefreshLiveTrafficSwitchInteractability()
    {
        if (liveTrafficSwitch == null || liveTrafficSwitchCanvasGroup == null)
        {
            return;
        }

        bool linked = NavigraphAuthManager.exists && NavigraphAuthManager.main.IsLinked;
        liveTrafficSwitchCanvasGroup.alpha = linked ? 1f : 0.5f;
        // The switch stays clickable even when dimmed, so HandleLiveTrafficToggleAttempt can start
        // linking.
        liveTrafficSwitchCanvasGroup.interactable = true;
        liveTrafficSwitchCanvasGroup.blocksRaycasts = true;
    }

    /// <summary>
    /// Persists the dynamic copilot voice setting, refreshes the dependent
    /// controls and releases the player aircraft's current copilot voice.
    /// </summary>
    private void HandleDynamicCopilotToggle(bool isOn)
    {
        // The pref is written only when the setting exists; the controls and the aircraft's voice
        // are handled in either case.
        if (dynamicCopilotVoiceSetting != null)
        {
            PlayerPrefs.SetInt("DynamicCopilotVoice", isOn ? 1 : 0);
            dynamicCopilotVoiceSetting.SetValue(isOn);
        }

        RefreshDynamicCopilotControls(isOn);

        PlayerAircraft playerAircraft = commonData != null && commonData.PlayerData != null
            ? commonData.PlayerData.playerAircraft
            : null;
        if (playerAircraft != null)
        {
            playerAircraft.ReleaseDynamicCopilotVoice();
        }
    }

    /// <summary>
    /// Gender dropdown order is Any / Female / Male; it is mapped explicitly
    /// onto the VoiceGender values before being stored.
    /// </summary>
    private void HandleDynamicCopilotGenderChange(int dropdownIndex)
    {
        if (dynamicCopilotGenderSetting == null)
        {
            return;
        }

        // Out-of-range positions are pinned, e.g. 7 becomes 2 (Male).
        int clampedIndex = Mathf.Clamp(dropdownIndex, 0, genderByDropdownIndex.Length - 1);
        int genderValue = (int)genderByDropdownIndex[clampedIndex];
        PlayerPrefs.SetInt("DynamicCopilotGender", genderValue);
        dynamicCopilotGenderSetting.SetValue(genderValue);
    }

    private int DropdownIndexForGender(int genderValue)
    {
        // Returns the position of the first matching gender, or 0 (Any) when none matches.
        for (int i = 0; i < genderByDropdownIndex.Length; i++)
        {
            if ((int)genderByDropdownIndex[i] == genderValue)
            {
                return i;
            }
        }
        return 0;
    }

    // Same remapping pattern as the gender dropdown: the dropdown lists
    // Auto/US/UK/AU and is mapped explicitly onto the region enum values.
    private void HandleVfrFallbackRegionChange(int dropdownIndex)
    {
        if (vfrFallbackRegionSetting == null)
        {
            return;
        }

        // Both the pref and the setting receive the region enum value, not the dropdown position.
        int regionValue = RegionValueForDropdownIndex(dropdownIndex);
        PlayerPrefs.SetInt("VfrFallbackRegion", regionValue);
        vfrFallbackRegionSetting.SetValue(regionValue);
    }

    private static int RegionValueForDropdownIndex(int dropdownIndex)
    {
        // Out-of-range positions are pinned, e.g. 9 becomes 3 (AU).
        int clampedIndex = Mathf.Clamp(dropdownIndex, 0, vfrRegionByDropdownIndex.Length - 1);
        return (int)vfrRegionByDropdownIndex[clampedIndex];
    }

    private static int DropdownIndexForRegion(int regionValue)
    {
        // A region not in the table maps to position 0 (Auto).
        for (int i = 0; i < vfrRegionByDropdownIndex.Length; i++)
        {
            if ((int)vfrRegionByDropdownIndex[i] == regionValue)
            {
                return i;
            }
        }
        return 0;
    }

    private void RefreshDynamicCopilotControls(bool dynamicOn)
    {
        if (fixedCopilotVoiceCanvasGroup != null)
        {
            // The fixed voice controls and the gender controls are always set in opposite states,
            // so only one set can be used at a time.
            fixedCopilotVoiceCanvasGroup.alpha = dynamicOn ? 0.5f : 1f;
            fixedCopilotVoiceCanvasGroup.interactable = !dynamicOn;
            fixedCopilotVoiceCanvasGroup.blocksRaycasts = !dynamicOn;
        }

        if (dynamicCopilotGenderCanvasGroup != null)
        {
            dynamicCopilotGenderCanvasGroup.alpha = dynamicOn ? 1f : 0.5f;
            dynamicCopilotGenderCanvasGroup.interactable = dynamicOn;
            dynamicCopilotGenderCanvasGroup.blocksRaycasts = dynamicOn;
        }
    }
    #endregion

    #region Sub-class definitions

    /// <summary>
    /// Shared by the controller and traffic voices; voiceQualitySetting is the single source for
    /// QualityValue, so the dropdown, tooltip and setting are changed only together through
    /// SetVoiceQuality.
    /// </summary>
    [System.Serializable]
    private class VoiceQualityGroup
    {
        [SerializeField] CustomDropdown voiceQualityDropdown = null;
        [SerializeField] VoiceQualityValue voiceQualitySetting = null;
        [SerializeField] Michsky.MUIP.TooltipContent controllerVoiceTooltip = null;
        /// <summary>
        /// Records the last index asked for, or Local when the index was unknown.
        /// </summary>
        public int VoiceQualityIndex { get; private set; }
        /// <summary>
        /// Read directly from the setting, so it reflects whatever last wrote speechVoiceQuality.
        /// </summary>
        public SpeechVoiceQuality QualityValue { get { return this.voiceQualitySetting.speechVoiceQuality; } }

        // Dropdown indices for Off, Local and Premium.
        private const int VoiceQualityOff = 0;
        private const int VoiceQualityLocal = 1;
        private const int VoiceQualityPremium = 2;
        /// <summary>
        /// Set by Initialize from Start; OnTestVoiceButton uses it to reach the test pools.
        /// </summary>
        private OptionsWindowManager optionsWindow;

        public void Initialize(OptionsWindowManager optionsWindow)
        {
            this.optionsWindow = optionsWindow;
        }

        public static int QualityToDropdownIndex(SpeechVoiceQuality quality)
        {
            // Every quality other than Off and Premium maps to the Local index.
            switch (quality)
            {
                case SpeechVoiceQuality.Off:
                    return VoiceQualityOff;
                case SpeechVoiceQuality.Premium:
                    return VoiceQualityPremium;
                default:
                    return VoiceQualityLocal;
            }
        }

        public void SetVoiceQuality(int voiceQualityIndex)
        {
            // Stored before the switch so an unknown index can overwrite it with Local in the
            // default branch.
            this.VoiceQualityIndex = voiceQualityIndex;

            switch (voiceQualityIndex)
            {
                case VoiceQualityOff:
                    OnSetVoiceQualityOff();
                    break;
                case VoiceQualityLocal:
                    OnSetVoiceQualityLocal();
                    break;
                case VoiceQualityPremium:
                    OnSetVoiceQualityPremium();
                    break;
                // An unknown index, e.g. 5, is treated as Local.
                default:
                    this.VoiceQualityIndex = VoiceQualityLocal;
                    OnSetVoiceQualityLocal();
                    break;
            }
        }

        public void OnTestVoiceButton()
        {
            // A quality outside Off, Local and Premium plays nothing.
            switch (this.voiceQualitySetting.speechVoiceQuality)
            {
                case SpeechVoiceQuality.Off:
                    this.optionsWindow.VoiceTestOff.OnPlayFromPool();
                    break;
                case SpeechVoiceQuality.Local:
                    this.optionsWindow.VoiceTestLocal.OnPlayFromPool();
                    break;
                case SpeechVoiceQuality.Premium:
                    this.optionsWindow.VoiceTestPremium.OnPlayFromPool();
                    break;
                default:
                    break;
            }
        }

        private void OnSetVoiceQualityOff()
        {
            // Each branch sets the setting, the tooltip text and the dropdown position together.
            this.voiceQualitySetting.speechVoiceQuality = SpeechVoiceQuality.Off;
            this.controllerVoiceTooltip.description = "Turns off all voices. TorriLio will work normally but no voices will be heard. This option costs zero Premium Characters.";
            this.voiceQualityDropdown.SetDropdownIndex(VoiceQualityOff);
        }
        private void OnSetVoiceQualityLocal()
        {
            this.voiceQualitySetting.speechVoiceQuality = SpeechVoiceQuality.Local;
            this.controllerVoiceTooltip.description = @"Uses the Local Voice Model. Creates 1000+ medium quality voices with limited accents. When used, this option costs <i>zero</i> Premium Characters and does not use internet data.";
            this.voiceQualityDropdown.SetDropdownIndex(VoiceQualityLocal);
        }
        private void OnSetVoiceQualityPremium()
        {
            this.voiceQualitySetting.speechVoiceQuality = SpeechVoiceQuality.Premium;
            this.controllerVoiceTooltip.description = "Uses the Premium quality voice model. This model creates 250+ very high quality voices with the most accents from all over the world. When used, this model uses your Premium Characters.";
            this.voiceQualityDropdown.SetDropdownIndex(VoiceQualityPremium);
        }
    }
    #endregion

    /// <summary>
    /// Position is the dropdown index; the order must match the items LoadSettings creates (Any,
    /// Female, Male).
    /// </summary>
    static readonly ControllerVoices.VoiceGender[] genderByDropdownIndex = new ControllerVoices.VoiceGender[]
    {
        ControllerVoices.VoiceGender.Unspecified,
        ControllerVoices.VoiceGender.Female,
        ControllerVoices.VoiceGender.Male,
    };

    /// <summary>
    /// Position is the dropdown index; the order must match the dropdown's items (Auto, US, UK,
    /// AU).
    /// </summary>
    static readonly AICommunicationSystem.VfrFallbackRegion[] vfrRegionByDropdownIndex = new AICommunicationSystem.VfrFallbackRegion[]
    {
        AICommunicationSystem.VfrFallbackRegion.Auto,
        AICommunicationSystem.VfrFallbackRegion.US,
        AICommunicationSystem.VfrFallbackRegion.UK,
        AICommunicationSystem.VfrFallbackRegion.AU,
    };

    /// <summary>
    /// Positions 0 to 3 hold the prefs for the highest to lowest priority;
    /// BuildModelMatchingPriorityOrder reads them in this order.
    /// </summary>
    static readonly string[] s_modelMatchingPriorityKeys = new string[]
    {
        "modelMatchingPriority1",
        "modelMatchingPriority2",
        "modelMatchingPriority3",
        "modelMatchingPriority4",
    };
}
}
