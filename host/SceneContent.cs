// What of the scene cannot be read from the code: which prefabs ProjectMaster instantiates, the main window manager's windows and the
// panels on them, the buttons nothing names, the input actions asset, and which small assets are one per field name.
using System.Collections.Generic;
using System.Linq;

namespace Host
{
    public static class SceneContent
    {
        // Small value/event assets: one asset per field name (normalised), so AutoRespond stays apart from SpeechPlaying. Every other
        // ScriptableObject type is one shared asset.
        public static readonly HashSet<string> PerFieldNameAssets = new HashSet<string>
        {
            "BoolValue", "IntValue", "FloatValue", "StringValue", "VoidEvent", "StringEvent", "BoolEvent", "IntEvent", "FloatEvent",
            "AudioSFXEvent", "VoiceQualityValue", "ModelPriorityValue", "TransmissionValue", "CommDetailsValue", "AircraftEvent",
        };

        // One asset under two field names: a field (or a path from a scene object through its parts) that holds the asset of another
        // field name, where one name is set or raised and the other read or heard.
        public static readonly Dictionary<string, string> SameAsset = new Dictionary<string, string>
        {
            ["requestSubmittedValue"] = "requestSubmitted",
            ["onTryTuneRadio"] = "onTryTuneFrequency",
            ["isApplicationReady"] = "applicationReady",
            ["isFlightPlanDownloading"] = "isFlightplanDownloading",
            ["isMicTestRunning"] = "isRunningMicTest",
            ["cockpitRadioControlsSetting"] = "cockpitRadioControls",
            ["useMs24GaModelsSetting"] = "useMS24GAModelsSetting",
            ["activeTrafficGroundDensitySetting"] = "trafficParkedDensitySetting",
            ["activeTrafficDepartureDensitySetting"] = "trafficDeparturesDensitySetting",
            ["activeTrafficArrivalDensitySetting"] = "trafficArrivalsDensitySetting",
            ["activeTrafficEnrouteDensitySetting"] = "trafficEnrouteDensitySetting",
            ["onRestoreAllDefaults"] = "restoreAllDefaults",
            ["onResetSimbriefDownloadPanel"] = "onResetSimbriefPanel",
            ["onPushToTalkButton"] = "onPushToTalk",
            ["modelPriorityValue"] = "modelPrioritySetting",
            ["transmissionFromValue"] = "transmittionTarget",
            ["playerTunedFrequencyValue"] = "tunedFrequencyValue",
            ["applicationVoiceQualitySetting"] = "controllerVoiceQuality",
            ["controllerVoiceQualityGroup.voiceQualitySetting"] = "controllerVoiceQuality",
            ["trafficVoiceQualityGroup.voiceQualitySetting"] = "trafficVoiceQuality",
            ["gsxIntegrationSetting"] = "gsxDepartureSetting",
        };

        // The scene's scripts that nothing finds or refers to (they listen to event assets), besides what the code finds (CodeScan).
        public static readonly string[] Seeds =
        {
            "UI.MainInterface", "InputSystemHandler", "ObjectLoader", "FrequencyManagement.FrequencyManager", "DynamicAirportManager",
            "FisRangeManager", "SpeechEngine.SpeechGenerator", "ATC.AudioManager", "ATC.ChimeTrigger",
            "Speech.SpeechStateHandler", "ControllerVoices.ControllerCharacterManager", "MetarDownloader", "RunwayBacktrackGenerator", "VectorPathGenerator", "AccentLookup", "Tutorial.TutorialPanel", "UI.DonutSpawner",
            "EasterEggs.SnowController", "EasterEggs.ChristmasOrnamentController", "Debugging.FpsDisplay", "TaxiMap.TaxiMapCameraController",
        };

        // Program components each owner has its own of (a validator or typewriter per panel); other program components are one in
        // the scene, made under the first owner that refers to them when they are parts of the interface.
        public static readonly HashSet<string> OwnComponents = new HashSet<string> { "UI.PasswordValidator", "UI.TypewriterEffect" };

        // Program scripts whose program parts sit on their own object (AirportInstance syncs the controllers on its object).
        public static readonly HashSet<string> PartsOnOwnObject = new HashSet<string> { "AirportInstance" };

        // ProjectMaster.instantiatePrefabs: the prefab that holds the interface and the managers (so that a defaults reset, which
        // destroys the other scene roots, keeps them).
        public const string ProgramPrefab = "Program";

        // The prefabs ProjectMaster instantiates besides the program's, each a script set apart by its inspector values: the COM2 radio's
        // speech generator (SpeechGenerator.Com2Instance), which voices COM2 and writes no shared speech state.
        public static readonly (string prefab, string script, (string field, string value)[] values)[] SpawnedPrefabs =
        {
            ("SpeechEngine_Com2", "SpeechEngine.SpeechGenerator", new[] { ("channel", "Com2"), ("isProxy", "true") }),
        };

        // Inspector values of prefabs the code instantiates: (the field that holds the prefab, a field of its script, the value or the
        // spawned prefab whose script it refers to). The ATIS that PlayerAircraft plays on COM2 is the proxy, and the COM2 generator voices it.
        public static readonly (string prefab, string field, string value)[] PrefabValues =
        {
            ("PlayerAircraft.atisProxyPrefab", "isProxy", "true"),
            ("PlayerAircraft.atisProxyPrefab", "speechGenerator", "SpeechEngine_Com2"),
        };

        // Fields the scene leaves empty: the ATIS controller's broadcast engine voices nothing itself (only the proxy's engine, given
        // its generator above, hands its broadcast on), and a prefab holds no object of the scene.
        public static readonly HashSet<string> EmptyFields = new HashSet<string> { "AtisSpeechEngine.speechGenerator" };

        // The main window manager (MainInterface.windowManger): window names in the order OnWindowOpenEvent indexes them, each with the
        // MainInterface field whose component lives on that window (null: a plain window).
        public static readonly (string window, string field)[] MainWindows =
        {
            ("Updater", "updaterPanel"),
            ("Disclaimer", "disclaimerPanel"),
            ("TermsOfUse", "termsOfUseButtonGroup"),
            ("PrivacyPolicy", "privacyPolicyButtonGroup"),
            ("Login", "loginPanel"),
            ("Register", "registerPanel"),
            ("MainMenu", null),
            ("Options", "optionsWindow"),
            ("Account", "accountPanel"),
            ("Store", "storePanel"),
            ("Roadmap", "roadmapPanel"),
            ("Loading", null),
            ("ATCInterface", null),
            ("WaitingForPurchase", null),
            ("WaitSimConnection", null),
            ("MicrophoneTest", "microphoneTest"),
        };

        // Windows of the scene's other window managers: (owner type, window manager field, window names in order, the owner's list that
        // names each window's index by the enum value of the window's name, or null). The tutorial panel's menus and chapter window, and
        // the chapter's page per step type.
        public static readonly (string owner, string manager, string[] windows, string pages)[] Windows =
        {
            ("Tutorial.TutorialPanel", "windowManager", new[] { "Selection", "TutorialChapterSelection", "TrafficTutorial", "InteractiveTutorial" }, null),
            ("Tutorial.InteractiveTutorialController", "pageWindowManager", new[] { "TutorialVO", "UserRecording", "UserPlayback" }, "pagesPerStepType"),
        };

        // Parts that sit within another part of their owner, shown and hidden with it: (owner type, the other part, or a window of its
        // window manager field, "field/window"; the parts, fields or buttons made under the owner).
        public static readonly (string owner, string parent, string[] parts)[] PartsWithin =
        {
            ("Tutorial.TutorialPanel", "windowManager/Selection", new[] { "interactiveTutorialButton", "wikiButton", "fbwInstallerButton", "trafficTutorialButton" }),
            ("Tutorial.TutorialPanel", "windowManager/TutorialChapterSelection", new[] { "startTutorialButton", "backButton" }),
            ("Tutorial.TutorialPanel", "windowManager/TrafficTutorial", new[] { "trafficBackButton" }),
            ("Tutorial.TutorialPanel", "windowManager/InteractiveTutorial", new[] { "interactiveTutorialController" }),
            ("Tutorial.InteractiveTutorialController", "pageWindowManager/TutorialVO", new[] { "voFillbar", "exampleImage", "exampleImageCanvas" }),
            ("Tutorial.InteractiveTutorialController", "pageWindowManager/UserRecording", new[] { "recordingTextToRead", "microphoneIconAnimator",
                "startRecordingButton", "stopRecordingButton", "recordingSavedCover", "clickStartRecordingButton", "clickStopRecordingButton" }),
            ("Tutorial.InteractiveTutorialController", "pageWindowManager/UserPlayback", new[] { "playbackFillbar", "replayRecordingButton", "retryRecordingButton" }),
            ("Debugging.FpsDisplay", "fpsObject", new[] { "fpsText" }),
        };

        // Objects of the scene that an owner's list of objects holds: (owner type, list field, object or "parent/object").
        public static readonly (string owner, string list, string path)[] ListedObjects =
        {
            ("UI.MainInterface", "donutButtons", "MainMenu/donutButton"),
        };

        // Scripts of the main windows that the interface does not refer to: they live on that window.
        public static readonly (string window, string[] scripts)[] WindowScripts =
        {
            ("ATCInterface", new[] { "CommunicationActionPanel", "UI.MoveableKeyboardController", "UI.ActionOverlay", "MicInputIcon", "UI.MicrophoneIcon", "UI.MidAirFlightPanel" }),
        };

        // Buttons of the main windows that no field holds: (window, button, MainInterface method, or "field.Method"
        // of a part or asset it holds, or "Type.Method" of the scene's script of that type; its argument; parent object below the
        // window). A button named twice calls both, in order: the account's legal buttons open a page to return to the account. The menu's
        // buttons sit on the windows they serve: the main menu's, the options' also on the ATC screen (closing the options returns there in
        // a flight), and the way back to the main menu on the account, store and roadmap. So do the "...Button" methods' buttons placed
        // here: the options' close, the microphone test's on the windows it is opened from (the menu or a flight), and the discord link and
        // the VFR plan file's browse on the main menu (its flight setup).
        public static readonly (string window, string button, string method, string argument, string parent)[] WindowButtons =
        {
            ("TermsOfUse", "acceptButton", "ContinueFromTermsOfUse", null, "group2"),
            ("TermsOfUse", "declineButton", "DeclineAgreements", null, "group2"),
            ("TermsOfUse", "backButton", "ContinueFromTermsOfUse", null, "group1"),
            ("PrivacyPolicy", "acceptButton", "ContinueFromPrivacyPolicy", null, "group2"),
            ("PrivacyPolicy", "declineButton", "DeclineAgreements", null, "group2"),
            ("PrivacyPolicy", "backButton", "ContinueFromPrivacyPolicy", null, "group1"),
            ("Options", "deletePlayerPrefsButton", "DeletePlayerPrefs", null, null),
            ("Options", "resetAudioDefaultsButton", "optionsWindow.ResetAudioDefaults", null, null),
            ("Options", "restoreAllDefaultsButton", "restoreAllDefaults.Invoke", null, null),
            ("MainMenu", "donutButton", "UI.DonutSpawner.OnSpawnDonut", null, null),
            ("MainMenu", "optionsButton", "OpenWindow", "Options", null),
            ("MainMenu", "accountButton", "OpenWindow", "Account", null),
            ("MainMenu", "storeButton", "OpenWindow", "Store", null),
            ("MainMenu", "roadmapButton", "OpenWindow", "Roadmap", null),
            ("ATCInterface", "optionsButton", "OpenWindow", "Options", null),
            ("Account", "mainMenuButton", "OpenWindow", "MainMenu", null),
            ("Store", "mainMenuButton", "OpenWindow", "MainMenu", null),
            ("Roadmap", "mainMenuButton", "OpenWindow", "MainMenu", null),
            ("Options", "closeOptionsButton", "CloseOptionsButton", null, null),
            ("MainMenu", "microphoneTestButton", "MicrophoneTestButton", null, null),
            ("ATCInterface", "microphoneTestButton", "MicrophoneTestButton", null, null),
            ("MainMenu", "discordButton", "OnDiscordButton", null, null),
            ("MainMenu", "browsePlanFileButton", "OnBrowsePlanFileButton", null, null),
            ("Account", "termsOfUseButton", "OpenLegal", null, null),
            ("Account", "termsOfUseButton", "OpenWindow", "TermsOfUse", null),
            ("Account", "privacyPolicyButton", "OpenLegal", null, null),
            ("Account", "privacyPolicyButton", "OpenWindow", "PrivacyPolicy", null),
        };

        // The scene's persistent calls from a part's event to its owner: (owner type, path of the event from the owner through its fields,
        // method of the owner). A validator's fields report their edits; a panel hears its validator's commit and cancel, its modal's close;
        // the message of the day's arrows page it.
        public static readonly (string owner, string @event, string method)[] Events =
        {
            ("UI.PasswordValidator", "passwordBase.inputText.onValueChanged", "OnPasswordValueChanged"),
            ("UI.PasswordValidator", "passwordConfirm.inputText.onValueChanged", "OnPasswordValueChanged"),
            ("UI.EmailValidator", "emailBase.inputText.onValueChanged", "OnEmailValueChanged"),
            ("UI.EmailValidator", "emailConfirm.inputText.onValueChanged", "OnEmailValueChanged"),
            ("UI.RegisterPanel", "passwordValidator.onCommitEvent", "OnRegisterButton"),
            ("UI.RegisterPanel", "passwordValidator.onCancelEvent", "OnCancelRegistrationButton"),
            ("UI.RegisterPanel", "registrationCompleteModal.onClose", "OnModalClosed"),
            ("UI.AccountManagementPanel", "passwordValidator.onCommitEvent", "OnChangePasswordButton"),
            ("UI.AccountManagementPanel", "passwordValidator.onCancelEvent", "OnCloseChangePasswordModal"),
            ("UI.AccountManagementPanel", "emailValidator.onCommitEvent", "OnSubmitUpdateEmail"),
            ("UI.AccountManagementPanel", "emailValidator.onCancelEvent", "OnCloseUpdateEmailModal"),
            ("UI.AccountManagementPanel", "emailUpdateConfirmModal.onClose", "OnModalClosed"),
            ("UI.AccountManagementPanel", "versionDropdown.onValueChanged", "OnSelectNewVersion"),
            ("UI.MainInterface", "introModal.onConfirm", "CloseIntroModal"),
            ("UI.MainInterface", "basePackageUpsellModal.onConfirm", "UpsellBuyNowButton"),
            ("UI.MainInterface", "basePackageUpsellModal.onCancel", "UpsellCancelButton"),
            ("UI.MainInterface", "dataAnalyticsModal.onConfirm", "ConfirmDataAnalyticsModal"),
            ("UI.MainInterface", "dataAnalyticsModal.onCancel", "CloseDataAnalyticsModal"),
            ("UI.MainInterface", "purchaseConfirmationModalWindow.onClose", "OnPurchaseViewedCloseModal"),
            ("UI.MainInterface", "closeApplicationModal.onConfirm", "OnConfirmCloseApplication"),
            ("UI.MainInterfaceErrorHandler", "fatalErrorModal.onClose", "OnErrorDialogClosed"),
            ("UI.OptionsWindowManager", "voiceVolumeSlider.onValueChanged", "OnSetMasterVolume"),
            ("UI.OptionsWindowManager", "parkedDensitySlider.onValueChanged", "OnParkedDensityChanged"),
            ("UI.OptionsWindowManager", "departuresDensitySlider.onValueChanged", "OnDepartureDensityChanged"),
            ("UI.OptionsWindowManager", "arrivalsDensitySlider.onValueChanged", "OnArrivalDensityChanged"),
            ("UI.OptionsWindowManager", "enrouteDensitySlider.onValueChanged", "OnEnrouteDensityChanged"),
            ("UI.OptionsWindowManager", "activeTrafficSwitch.onValueChanged", "RefreshTrafficActiveCoverState"),
            ("UI.OptionsWindowManager", "autoRespondDropdown.onValueChanged", "OnSetAutoRespondCharacter"),
            ("UI.OptionsWindowManager", "micInputDropdown.onValueChanged", "MicDropdownValueChanged"),
            ("UI.OptionsWindowManager", "controllerVoiceQualityGroup.voiceQualityDropdown.onValueChanged", "OnControllerQualityChanged"),
            ("UI.OptionsWindowManager", "trafficVoiceQualityGroup.voiceQualityDropdown.onValueChanged", "OnTrafficQualityChanged"),
            ("UI.ProductItem", "selectionToggle.onValueChanged", "OnProductSelected"),
            ("UI.RoadmapItem", "selectionToggle.onValueChanged", "OnProductSelected"),
            ("UI.CommunicationAction", "button.onClick", "OnButtonPress"),
            ("MessageOfTheDayBox", "scrollArrowLeft.onClick", "TryScrollLeft"),
            ("MessageOfTheDayBox", "scrollArrowRight.onClick", "TryScrollRight"),
        };

        // "...Button" methods that the scene's buttons of other names call: the fly buttons start the flight, and they are
        // interactable only when the product is owned; the tutorial's next button goes on once a step allows it. The upsell's buy and
        // cancel are only its modal's confirm and cancel (Events).
        public static readonly Dictionary<string, string[]> ButtonsOfMethod = new Dictionary<string, string[]>
        {
            ["OnStartProgramButton"] = new[] { "ifrFlyButton", "vfrFlyButton" },
            ["OnNextStepButton"] = new[] { "nextButton" },
            ["UpsellBuyNowButton"] = new string[0],
            ["UpsellCancelButton"] = new string[0],
        };

        // Buttons of the scene that call a method of their owner with a fixed argument (or none), besides the "...Button" methods:
        // (owner type, button made under the owner, method, argument).
        public static readonly (string owner, string button, string method, string argument)[] Buttons =
        {
            ("UI.AccountManagementPanel", "changePasswordButton", "OnOpenChangePasswordModal", null),
            ("UI.AccountManagementPanel", "updateEmailButton", "OnOpenUpdateEmailModal", null),
            ("UI.KeyRebindElement", "rebindButton", "StartRebinding", null),
            ("UI.MicrophoneTest", "startTestButton", "StartTest", null),
            ("UI.MicrophoneTest", "concludeTestButton", "ConcludeTest", null),
            ("Tutorial.TutorialPanel", "startTutorialButton", "OnStartInteractiveTutorial", "0"),
            ("Tutorial.TutorialPanel", "backButton", "ResetSelectionPanel", null),
            ("UI.TaxiMap.TaxiMapPanel", "taxiMapButton", "TogglePanelState", null),
            ("UI.AirportRadioListPanel", "radioListButton", "TogglePanelState", null),
        };

        // Toggles of the scene that call a method of their owner with their state: (owner type, toggle made under the owner, method).
        // The ATC window's keyboard button shows and hides the typed-request keyboard.
        public static readonly (string owner, string toggle, string method)[] Toggles =
        {
            ("UI.MoveableKeyboardController", "keyboardButton", "OnSetKeyboardState"),
        };

        // Toggles of the ATC screen that hold a setting the toolbar shares: (owner type, toggle field, the value asset the toggle sets, the
        // ToolbarServer event asset through which the toolbar sets the toggle, the ToolbarServer method that tells the toolbar of a change).
        public static readonly (string owner, string toggle, string value, string @event, string report)[] SettingToggles =
        {
            ("UI.MainInterface", "autoTuneToggle", "AutoTuneRadio", "onSetAutoTuneRadioToggle", "SendAutoTune"),
            ("UI.MainInterface", "autoRespondToggle", "AutoRespond", "onSetAutoRespondToggle", "SendAutoRespond"),
        };

        // Slider ranges the scene sets: (owner type, slider field, min, max).
        public static readonly (string owner, string slider, float min, float max)[] Sliders =
        {
            ("UI.OptionsWindowManager", "voiceVolumeSlider", 0, 100),
            ("UI.OptionsWindowManager", "parkedDensitySlider", 0, 10),
            ("UI.OptionsWindowManager", "departuresDensitySlider", 0, 10),
            ("UI.OptionsWindowManager", "arrivalsDensitySlider", 0, 10),
            ("UI.OptionsWindowManager", "enrouteDensitySlider", 0, 10),
        };

        // Items of the scene's dropdowns that the code does not fill: (owner type, path of the dropdown from the owner, item names).
        public static readonly (string owner, string dropdown, string[] items)[] DropdownItems =
        {
            ("UI.OptionsWindowManager", "targetFpsDropdown", new[] { "24", "30", "45", "60", "75", "90", "120", "144" }),
            ("UI.OptionsWindowManager", "vfrFallbackRegionDropdown", new[] { "Auto", "US", "UK", "AU" }),
            ("UI.OptionsWindowManager", "controllerVoiceQualityGroup.voiceQualityDropdown", new[] { "Off", "Local", "Premium" }),
            ("UI.OptionsWindowManager", "trafficVoiceQualityGroup.voiceQualityDropdown", new[] { "Off", "Local", "Premium" }),
        };

        // Parts two scripts share in the scene (one audio source the tutorial plays the voice-over and the recording through, one the
        // microphone is monitored through, the analytics switch that the menu's consent turns on and the options save): (owner type, field)
        // holds what (other type, field) holds.
        public static readonly (string owner, string field, string from, string fromField)[] SharedFields =
        {
            ("Tutorial.TutorialMicrophoneController", "speechPlayback", "Tutorial.InteractiveTutorialController", "voPlaybackSource"),
            ("Tutorial.TutorialWaveformDrawer", "recordingSource", "Tutorial.TutorialMicrophoneController", "micRecognition"),
            ("UI.MainInterface", "shareDataAnalyticsSwitch", "UI.OptionsWindowManager", "shareDataAnalyticsSwitch"),
        };

        // Animation events: (owner type, animator field, state, method of the owner called when the state has played through once).
        public static readonly (string owner, string animator, string state, string method)[] AnimationEvents =
        {
            ("UI.MainInterface", "welcomeAnimator", "Welcome_Transition", "OnMainMenuAnimationComplete"),
        };

        // Fields of library components that the scene fills (the rest they make or find themselves); "=field" holds a component on
        // the component's own object, "field" a child object of that name.
        public static readonly Dictionary<string, string[]> LibraryFields = new Dictionary<string, string[]>
        {
            ["Michsky.MUIP.ModalWindowManager"] = new[] { "confirmButton", "cancelButton" },
            ["Michsky.MUIP.CustomInputField"] = new[] { "=inputText" },
            ["Michsky.MUIP.ButtonManager"] = new[] { "=buttonVar" },
            ["Michsky.MUIP.SwitchManager"] = new[] { "=switchButton" },
        };

        // FrequencyManager.controllerAIs: a controller prefab per frequency (AWOS shares ATIS's), each with the listener assets it
        // answers by, besides the common ones every talking controller holds. A listener sits where its own conditions let it act:
        // those that read the controller's airport (the wind check, taxi, circuits, zones, the new ATIS letter) on the airport's units
        // only, as Center and FIS have none; the terminal radar's approach and VFR zone work on approach and departure units; the
        // center's clearance and hold for release (untowered fields) on Center; flight information service on FIS; the aerodrome
        // service flow on the aerodrome's information, flight service and radio stations. The ATIS only broadcasts.
        public static readonly string[] CommonListeners =
        {
            "RadioCheckRequestListener", "AircraftPirepListener", "ExtrasRequestListener", "SystemListener", "AcknowledgmentListener",
            "SimilarCallsignListener",
        };
        static readonly string[] Radar =
        {
            "CenterWithYouListener", "CenterRadarContact", "TraconRadarContact", "CenterHandoff", "CenterClimbHandler", "AircraftPathHandler", "AircraftSpeedHandler",
            "AircraftVectoringHandler", "FlightChangeRequestListener", "AircraftApproachHandler", "AircraftDescentHandlerListener",
            "AircraftOffCourseHandlerListener", "CenterDirectToAirportHandler", "IfrVfrTrafficAdvisoryListener", "SquawkVerificationListener",
            "VFR_DepartureApproachCheckInListener", "VFR_ReportDepartureZoneBoundaryListener", "VFR_ApproachRequestJoinListener", "VFR_ReportJoinVrpListener",
            "VFR_ReportAerodromeInSightListener", "VFR_FlightServiceListener", "VFR_ServiceCoverageMonitorListener", "VFR_RequestTransitListener",
            "VFR_ReportTransitVrpListener", "VFR_USDepartureRadarContactListener", "VFR_FrequencyChangeHandlerListener",
            "VFR_TrafficInformationListener", "VFR_FlightInfoBroadcastListener", "AtisUpdateHandler",
        };
        // Of the radar's listeners, those of the terminal (approach and departure) units only.
        static readonly string[] TerminalOnly =
        {
            "TraconRadarContact", "IfrVfrTrafficAdvisoryListener", "VFR_DepartureApproachCheckInListener", "VFR_ReportDepartureZoneBoundaryListener",
            "VFR_ApproachRequestJoinListener", "VFR_ReportJoinVrpListener", "VFR_ReportAerodromeInSightListener", "VFR_RequestTransitListener",
            "VFR_ReportTransitVrpListener", "VFR_USDepartureRadarContactListener", "VFR_FrequencyChangeHandlerListener", "VFR_FlightInfoBroadcastListener",
            "AtisUpdateHandler",
        };
        static readonly string[] AerodromeService = { "AerodromeServiceFlowListener", "AtisUpdateHandler" };
        public static readonly (string frequency, bool common, string[] listeners)[] ControllerPrefabs =
        {
            ("ATIS", false, new string[0]),
            ("Clearance", true, new[] { "IfrCleranceRequestListener", "FlightChangeRequestListener", "AtisUpdateHandler" }),
            ("Ground", true, new[] { "GroundPushbackRequestHandlerListener", "GroundTaxiDepartureRequestsListener", "GroundRunwayCrossingClerance",
                "GroundTaxiSituationHandler", "GroundToTowerHandoff", "GroundTaxiArrivalRequestsListener", "FlightChangeRequestListener",
                "VFR_StartupRequestListener", "VFR_TaxiRequestListener", "VFR_ArrivalTaxiRequestListener", "VFR_IntersectionDepartureRequestListener",
                "VFR_GroundToTowerHandoff", "VFR_GroundFlightFollowingListener", "WindCheckRequestListener", "AtisUpdateHandler" }),
            ("Tower", true, new[] { "TowerDepartureRequestHandlerListener", "TowerTakeoffHandler", "TowerArrivalRequestListener", "TowerLandingHandlerListener",
                "IfrVfrTrafficAdvisoryListener", "VFR_DepartureRequestListener", "VFR_IntersectionDepartureRequestListener",
                "VFR_FrequencyChangeHandlerListener", "VFR_RequestJoinRequestListener", "VFR_ReportJoinVrpListener", "VFR_ReportOverheadRequestListener",
                "VFR_ReportDeadsideRequestListener", "VFR_ReportCircuitIntentionsHandlerListener", "VFR_ChangeCircuitIntentionHandlerListener",
                "VFR_CircuitDirectionChangeRequestListener", "VFR_CircuitHoldListener", "VFR_ReportFinalRequestListener", "VFR_TowerLandingHandlerListener",
                "VFR_GoAroundRequestListener", "VFR_RunwayChangeRequestListener", "VFR_ReportTrafficInSightListener", "VFR_RequestTransitListener",
                "VFR_ReportTransitVrpListener", "WindCheckRequestListener", "AtisUpdateHandler" }),
            ("Approach", true, Radar),
            ("Departure", true, Radar),
            ("ApproachDeparture", true, Radar),
            ("Center", true, Radar.Except(TerminalOnly).Concat(new[] { "IfrCleranceRequestListener", "HoldForReleaseHandlerListener" }).ToArray()),
            ("FIS", true, new[] { "VFR_FlightServiceListener", "VFR_FisHandoffListener", "VFR_PassMessageRequestListener", "VFR_TrafficInformationListener",
                "SquawkVerificationListener" }),
            ("Information", true, AerodromeService),
            ("FlightService", true, AerodromeService),
            ("Radio", true, AerodromeService),
            ("UNICOM", false, new[] { "VFR_SelfAnnounceListener", "SystemListener" }),
        };
        // ControllerAI.proxyTaskGroups: the duties a unit takes on where its airport lacks the unit that owns them, as the traffic falls
        // back (delivery's to ground, then tower; ground's to tower; none takes a missing tower's: "no tower services available"). A group
        // holds the listeners of the missing unit's prefab that the covering unit holds in no other way (a task is a proxy by instance).
        public static readonly (string controller, string[] covers)[] ProxyGroups =
            { ("Ground", new[] { "Clearance" }), ("Tower", new[] { "Ground", "Clearance" }) };

        // Placeholders for the scene's media that nothing here can play or show: (owner type, field or path, count of blank clips, audio
        // sources, mixer snapshots or sprites, or width and height of a blank texture). The static noise clips (by the intensity index
        // 0-5), the background chatter sources (by the controller's chatter index 0-3) and engine sources, the accent map (every place
        // index 0), the radio's mixer snapshots (by a controller's or aircraft's snapshot index 0-4), and the ornaments' baubles.
        public static readonly (string owner, string field, int width, int height)[] BlankMedia =
        {
            ("SpeechEngine.SpeechGenerator", "staticClips", 6, 0),
            ("SpeechEngine.SpeechGenerator", "chatterBucket.sfxSources", 4, 0),
            ("SpeechEngine.SpeechGenerator", "lightPropBucket.sfxSources", 1, 0),
            ("SpeechEngine.SpeechGenerator", "turboPropBucket.sfxSources", 1, 0),
            ("SpeechEngine.SpeechGenerator", "jetBucket.sfxSources", 1, 0),
            ("AccentLookup", "accentMap", 360, 180),
            ("EasterEggs.ChristmasOrnamentController", "ornamentSprites", 3, 0),
            ("ATC.AudioManager", "standardSnapshots", 5, 0),
        };

        // The input actions asset the PlayerInput of InputManager uses; each action calls InputManager.On<Action>.
        public const string InputActionsFile = "Controls.inputactions";

        // MainInterface.rebindElements: the rebindable bindings (action, binding index) in the order of the bridge's key_bindings slots
        // (KeyBindingMapper's default file: push-to-talk's second binding on the space bar, the rest unbound for the bridge).
        public static readonly (string action, int binding)[] RebindActions =
            { ("PushToTalk", 0), ("PushToTalk", 1), ("ToggleBringToFront", 0), ("DoActionOne", 0), ("ToggleTaxiArrows", 0) };
    }
}
