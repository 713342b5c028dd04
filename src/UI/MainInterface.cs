/*
 * Drives the application's window flow from startup through the updater, legal agreements and
 * login to the main menu, then into a flight, and tears the flight back down on errors or quit.
 * Starting a flight checks the chosen flight type and Simbrief ID, launches the local
 * simconnect_ws helper on a free loopback port, and waits for it and for the simulator connection
 * under timeouts. It then runs PanelSequence to load subsystems and open the ATC window. Shared
 * flags such as serverRunning, programStarted and readyShowModals link the coroutines and
 * handlers, and Update shows one first-run modal at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Michsky.MUIP;
using RalroFen;
using CPDLCSystem;
using SpeechEngine;
using TMPro;
using UI.TaxiMap;
using UnityEngine;
using UnityEngine.Networking;
using Navigraph;
using UnityEngine.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ATC;


namespace UI
{
    public class MainInterface : MonoBehaviour
    {
        // Main Menu
        [SerializeField]
        private CustomInputField ifrSimbriefIdInput;
        [SerializeField]
        private CustomInputField vfrSimbriefIdInput;
        [SerializeField]
        private TextMeshProUGUI vfrFlightPlanPathText;
        [Space(10)]
        [SerializeField]
        private WindowManager windowManger;
        [SerializeField]
        private WindowManager flightTypeWindowManager;
        [SerializeField]
        private WindowManager vfrSourceWindowManager;
        [Space(10)]
        [SerializeField]
        private TextMeshProUGUI tuneTitle;
        [SerializeField]
        private TextMeshProUGUI version;
        [SerializeField]
        private SwitchManager runTrafficInjection;
        [SerializeField]
        private SwitchManager simConnectToggle;
        [SerializeField]
        private SwitchManager downloadFacilities;
        [SerializeField]
        private SwitchManager downloadFacilitiesTraffic;
        [SerializeField]
        private SwitchManager downloadFacilitiesProceduresOnly;
        [SerializeField]
        private SwitchManager shareDataAnalyticsSwitch;
        /// <summary>
        /// Restored from the "autoTune" PlayerPrefs key one second after the ATC window opens, so a
        /// value set before the flight starts is overwritten then.
        /// </summary>
        [SerializeField]
        private Toggle autoTuneToggle;
        [SerializeField]
        private Toggle autoRespondToggle;
        [SerializeField]
        private ProgressBar loadingBar;
        /// <summary>
        /// StartProgramAsync zeroes latitude and longitude before connecting the simconnect DLL,
        /// and PanelSequence waits until either becomes nonzero, which is how the first position
        /// report from the simulator is detected.
        /// </summary>
        [SerializeField]
        private PlayerData playerData;
        [SerializeField]
        private GameObject flightTypeButtonGroup;
        [SerializeField]
        private GameObject debugControls;
        [SerializeField]
        private GameObject debugControlsButton;

        // ATC Interface components
        [Space(10)]
        [SerializeField]
        private TransmissionLogController transmissionLogController;
        [SerializeField]
        private SimbriefDownloadPanel simbriefDownloadPanel;
        [SerializeField]
        private InfoBoxController infoBoxController;

        // All Content
        [Space(10)]
        [SerializeField]
        private GameObject baseProductPurchaseButtonWarning;
        [SerializeField]
        private GameObject allContentWindow;
        [SerializeField]
        private ButtonManager ifrFlyButton;
        [SerializeField]
        private ButtonManager vfrFlyButton;

        // Message Of The Day
        [SerializeField]
        private MessageOfTheDayBox messageOfTheDayBox;

        // Modals
        [Space(10)]
        [SerializeField]
        private ModalWindowManager exitFlightModal;
        [SerializeField]
        private ModalWindowManager cannotConnectModal;
        [SerializeField]
        private ModalWindowManager introModal;
        [SerializeField]
        private ModalWindowManager uiSoundModal;
        [SerializeField]
        private ModalWindowManager passwordUpdatedModal;
        [SerializeField]
        private ModalWindowManager basePackageUpsellModal;
        [SerializeField]
        private ModalWindowManager purchaseConfirmationModalWindow;
        [SerializeField]
        private ModalWindowManager loggedOutModal;
        [SerializeField]
        private ModalWindowManager lowTimeModal;
        [SerializeField]
        private ModalWindowManager forgotPasswordEmailModal;
        [SerializeField]
        private ModalWindowManager linkDiscordModal;
        [SerializeField]
        private ModalWindowManager dataAnalyticsModal;
        [SerializeField]
        private ModalWindowManager liveTrafficTimeModal;
        [SerializeField]
        private ModalWindowManager liveTrafficUnlinkedModal;
        [SerializeField]
        private ModalWindowManager closeApplicationModal;

        // Notifications
        [Space(10)]
        [SerializeField]
        private NotificationManager lowTimeNoification;
        [SerializeField]
        private NotificationManager noTimeNoification;

        // Legal
        [Space(10)]
        [SerializeField]
        private LegalWindowGroups termsOfUseButtonGroup;
        [SerializeField]
        private LegalWindowGroups privacyPolicyButtonGroup;

        // Animators
        [Space(10)]
        [SerializeField]
        private Animator tuneInPanelAnimator;

        // Scriptable objects
        [SerializeField]
        private CommonData commonData;

        // Audio
        [SerializeField]
        private MicrophoneTest microphoneTest;
        
        // Options
        [SerializeField]
        private OptionsWindowManager optionsWindow;

        // Key Binding
        [Space(10)]
        [SerializeField]
        private List<KeyRebindElement> rebindElements = new List<KeyRebindElement>();

        // Donut buttons
        [Space(10)]
        [SerializeField]
        private List<GameObject> donutButtons = new List<GameObject>();

        // Debug
        [SerializeField]
        private GameObject mainMenuDebugControls;

        // Game objects
        [SerializeField]
        private GameObject splashScreen;

        // Audio
        [SerializeField]
        private AudioSource connectedBark;
        [SerializeField]
        private AudioSource nofiticationSfx;

        // Error handlers
        [SerializeField]
        private MainInterfaceErrorHandler interfaceErrorHandler;

        // Session asset
        [SerializeField]
        private SessionInformationAsset sessionAsset;

        // Purchase confirmation
        [SerializeField]
        private PuchaseConfirmationModal purchaseConfirmationModal;

        // Event System Objects
        [Space(10)]
        [SerializeField]
        private VoiceQualityValue controllerVoiceQuality;
        [SerializeField]
        private VoiceQualityValue trafficVoiceQuality;

        // Panels
        [Space(10)]
        [SerializeField]
        private LoginPanel loginPanel;
        [SerializeField]
        private RegisterPanel registerPanel;
        [SerializeField]
        private AccountManagementPanel accountPanel;
        [SerializeField]
        private StorePanel storePanel;
        [SerializeField]
        private RoadmapPanel roadmapPanel;
        [SerializeField]
        private UpdaterPanel updaterPanel;
        [SerializeField]
        private DisclaimerPanel disclaimerPanel;
        [SerializeField]
        private AirportRadioListPanel radioCommsPanel;
        [SerializeField]
        private TaxiMapPanel taxiMapPanel;
        
        // Event System Arguments
        [Space(10)]
        [SerializeField]
        private StringEvent onSetRadioTitle1;
        [SerializeField]
        private StringEvent onSetRadioTitle2;
        /// <summary>
        /// Handled by AdvancePanel, which moves the main window manager one step forward and skips
        /// the index 3 window.
        /// </summary>
        [SerializeField]
        private VoidEvent onAdvanceInterface;
        [SerializeField]
        private VoidEvent onLoadObjects;
        [SerializeField]
        private VoidEvent onApplicationStart;
        [SerializeField]
        private VoidEvent onResetTraffic;
        [SerializeField]
        private VoidEvent onLowTransmissionTime;
        [SerializeField]
        private VoidEvent onNoTransmissionTime;
        [SerializeField]
        private VoidEvent restoreAllDefaults;
        [SerializeField]
        private VoidEvent onEscapeKey;
        [SerializeField]
        private VoidEvent onStopAllSpeechAndReset;

        // Facilities
        [SerializeField]
        private LoadFacilitiesDataAsset loadFacilitiesDataAsset;

        // Event System Values
        [Space(10)]
        [SerializeField]
        private StringValue simbriefId;
        [SerializeField]
        private StringValue flightPlanPath;
        /// <summary>
        /// False from Awake until PanelSequence opens the ATC window; while false, the escape key
        /// does not open the exit-flight modal.
        /// </summary>
        [SerializeField]
        private BoolValue applicationReady;
        /// <summary>
        /// Written by OpenWindow on every window change, and Update uses it to skip the main-menu
        /// modal chain while a flight is showing.
        /// </summary>
        [SerializeField]
        private BoolValue isOnAtcInterface;
        [SerializeField]
        private BoolValue IsSimconnectEnababled;
        [SerializeField]
        private BoolValue isVfrFlightTabSelected;

        // Welcome message
        [SerializeField]
        private GameObject welcomeAnimation;
        [SerializeField]
        private TextMeshProUGUI welcomeText;
        [SerializeField]
        private Animator welcomeAnimator;

        // Constants
        public const string windowUpdater = "Updater";
        /// <summary>
        /// Each of these window names is passed to WindowManager.OpenWindow, so it must equal a
        /// window name configured on windowManger; OnWindowOpenEvent separately relies on the
        /// numeric order of those windows.
        /// </summary>
        public const string windowDisclaimer = "Disclaimer";
        public const string windowPrivacyPolicy = "PrivacyPolicy";
        public const string windowTermsOfUse = "TermsOfUse";
        public const string windowNameLogin = "Login";
        public const string windowNameRegister = "Register";
        public const string windowNameLoading = "Loading";
        public const string windowNameAtc = "ATCInterface";
        public const string windowNameMainMenu = "MainMenu";
        public const string windowNameStore = "Store";
        public const string windowNameWaitPurchase = "WaitingForPurchase";
        public const string windowNameWaitSimConnection = "WaitSimConnection";
        public const string windowMicrophoneTest = "MicrophoneTest";
        public const string windowAccount = "Account";

        // Welcome constant
        private const string welcomeKey = "Welcome_Transition";

        // Private variables
        private bool serverRunning;
        /// <summary>
        /// Set when a flight starts and not read anywhere in this class.
        /// </summary>
        private bool localVoiceRunning;
        private bool programStarted;
        /// <summary>
        /// Only the first updater opening in a built player waits 2.1 seconds before the panel
        /// starts; later openings start it at once.
        /// </summary>
        private bool firstUpdater = true;
        /// <summary>
        /// True at start and again every time the login window opens, so the welcome animation
        /// plays on the first main-menu entry after each login and not on returns from a flight.
        /// </summary>
        private bool loggingIn = true;
        /// <summary>
        /// Seconds allowed for each wait in StartProgramAsync; the process wait and the websocket
        /// wait share one budget because the start time is only reset before the simconnect DLL
        /// wait.
        /// </summary>
        private const float serverWaitTimeoutDuration = 20f;
        /// <summary>
        /// Holds the Time.time value at which the current wait began, not a remaining duration.
        /// </summary>
        private float serverWaitTimeout;
        /// <summary>
        /// Saved by MicrophoneTestButton so ConcludeMicrophoneTest can reopen whichever window
        /// launched the test.
        /// </summary>
        private int micTestLastWindowIndex;

        private string radioTitle1 = string.Empty;
        private string radioTitle2 = string.Empty;
        private string _vfrPlanFilePath = string.Empty;

        /// <summary>
        /// Gate for the modal chain in Update: cleared whenever a modal opens and set again by that
        /// modal's close or button handler, so at most one first-run modal is shown at a time.
        /// </summary>
        private bool readyShowModals;
        /// <summary>
        /// Each of these flags makes its check in Update run once per application run; none is ever
        /// reset, so returning to the main menu does not repeat them.
        /// </summary>
        private bool shownPrivacyModal;
        private bool shownUpsellModal;
        private bool shownUpdateEmailModal;
        private bool shownFirstMainMenuModal;
        private bool shownDiscordLinkModal;
        private bool shownDataAnalyticsModal;
        /// <summary>
        /// Set while the live-traffic time prompt is open; PanelSequence spins until either answer
        /// path clears it.
        /// </summary>
        private bool liveTrafficModalAwaitingResponse;

        /// <summary>
        /// Ensures HandleLiveTrafficLinkSucceeded is attached to OnLinked at most once, however
        /// many times the link button is pressed.
        /// </summary>
        private bool navigraphLinkWatchSubscribed;
        private bool initializedMessageOfTheDay;

        /// <summary>
        /// Product whose confirmation modal is showing; OnPurchaseViewedCloseModalAsync marks this
        /// id as viewed on the server.
        /// </summary>
        public string showingPurchaseConfirmProductId;

        /// <summary>
        /// The integer values are written to PlayerPrefs in StartProgram and passed in as indices
        /// from the UI, so reordering the members changes what saved values and buttons mean.
        /// </summary>
        private enum VFRSource : int { Simbrief = 0, MSFS = 1, PlanFile = 2 }
        private enum UIFlightType : int { IFR = 0, VFR = 1 }
        private bool legalFromAccount;
        private UIFlightType currentFlightType;
        private VFRSource currentVFRSource;

        /// <summary>
        /// Simulator build string recorded by StartProgram: the detected version, "unknown" when
        /// none was found, or "unavailable" when reading the process failed.
        /// </summary>
        public static string LastSimBuild { get; private set; }

        /// <summary>
        /// Both toggles may be left unassigned, in which case they read as off instead of throwing.
        /// </summary>
        private bool IsDownloadFacilitiesTrafficOn =>
            downloadFacilitiesTraffic != null && downloadFacilitiesTraffic.isOn;
        private bool IsDownloadFacilitiesProceduresOnlyOn =>
            downloadFacilitiesProceduresOnly != null && downloadFacilitiesProceduresOnly.isOn;

        private string vfrPlanFilePath
        {
            get => _vfrPlanFilePath;
            // Stores the full path but shows a shortened label: a path of 46 or more characters is
            // cut to its first 46 plus "...", so a 50-character path is displayed as 49
            // characters, and a path of exactly 46 still gains the ellipsis.
            set
            {
                _vfrPlanFilePath = value;
                vfrFlightPlanPathText.text = value.Length >= 46 ? value.Substring(0, 46) + "..." : value;
            }
        }

        #region LifeCycle
        /// <summary>
        /// Starts with the ATC flag and readiness cleared, opens window index 0 (the updater in
        /// OnWindowOpenEvent's order), and kills any simconnect_ws left over from an earlier run
        /// before serverRunning is trusted as false.
        /// </summary>
        private void Awake()
        {
            isOnAtcInterface.SetValue(false);
            applicationReady.SetValue(false);
            windowManger.OpenWindowByIndex(0);
            KillAnyRunningServers();
            serverRunning = false;

            version.text = "v " + commonData.VersionMaster.BuildVersion.Version;
            debugControls.SetActive(false);
            infoBoxController.SetCommonData(commonData);
        }

        /// <summary>
        /// SetRadioTitles runs straight after the radio subscriptions so the COM label shows the
        /// off text before any title event arrives.
        /// </summary>
        private void OnEnable()
        {
            onAdvanceInterface.OnEvent += AdvancePanel;
            onSetRadioTitle1.OnEvent += SetRadioTitle1;
            onSetRadioTitle2.OnEvent += SetRadioTitle2;
            SetRadioTitles();
            onLowTransmissionTime.OnEvent += OnShowLowTimeNotification;
            onNoTransmissionTime.OnEvent += OnShowNoTimeNotification;
            onEscapeKey.OnEvent += OnTryShowExitFlightModal;

            // Lets OnWantsToQuit veto a quit while a flight is running.
            Application.wantsToQuit += OnWantsToQuit;
        }

        /// <summary>
        /// Mirrors every subscription from OnEnable; the live-traffic link watch is removed too,
        /// because it may have been attached later by LinkNavigraphFromUnlinkedModal.
        /// </summary>
        private void OnDisable()
        {
            onAdvanceInterface.OnEvent -= AdvancePanel;
            onSetRadioTitle1.OnEvent -= SetRadioTitle1;
            onSetRadioTitle2.OnEvent -= SetRadioTitle2;
            onLowTransmissionTime.OnEvent -= OnShowLowTimeNotification;
            onNoTransmissionTime.OnEvent -= OnShowNoTimeNotification;
            onEscapeKey.OnEvent -= OnTryShowExitFlightModal;

            Application.wantsToQuit -= OnWantsToQuit;

            UnsubscribeLiveTrafficLinkWatch();
        }
        #endregion

        #region Panel Events
        /// <summary>
        /// Used for errors during a flight when the simulator link is usable. Unlike
        /// OnQuitToMainMenu it also clears serverRunning, so the next flight start looks for a port
        /// and launches the helper again. StopAllCoroutines ends any running startup coroutine, and
        /// speech, traffic, the toolbar and airport data are reset before the main menu opens.
        /// </summary>
        public void OnErrorOccurredKickToMain()
        {
            programStarted = false;
            serverRunning = false;
            StopAllCoroutines();
            onStopAllSpeechAndReset.Invoke();
            onResetTraffic.Invoke();
            if (Singleton<ToolbarServer>.exists)
            {
                Singleton<ToolbarServer>.main.NotifyReturnedToMenu();
            }
            commonData.AirportData.ClearAirportData();
            OpenWindow(windowNameMainMenu);
        }

        // For if simconnect is not in use, in which case error handler should not attempt to send to main menu and subsequently
        // get stuck trying to initialize simconnect and failing
        public void OnErrorOccurredKickLogin()
        {
            // Turning off the remembered login makes the user sign in again instead of being
            // logged in automatically.
            PlayerPrefs.SetInt("rememberMe", 0);
            programStarted = false;
            StopAllCoroutines();
            onStopAllSpeechAndReset.Invoke();
            onResetTraffic.Invoke();
            if (Singleton<ToolbarServer>.exists)
            {
                Singleton<ToolbarServer>.main.NotifyReturnedToMenu();
            }
            commonData.AirportData.ClearAirportData();
            OpenWindow(windowNameLogin);
        }

        /// <summary>
        /// Leaves serverRunning as it is, so if the helper is still flagged as running the next
        /// StartProgramAsync skips both the port search and the helper launch.
        /// </summary>
        public void OnQuitToMainMenu()
        {
            programStarted = false;
            StopAllCoroutines();
            onStopAllSpeechAndReset.Invoke();
            onResetTraffic.Invoke();
            if (Singleton<ToolbarServer>.exists)
            {
                Singleton<ToolbarServer>.main.NotifyReturnedToMenu();
            }
            commonData.AirportData.ClearAirportData();
      
            OpenWindow(windowNameMainMenu);
        }

        /// <summary>
        /// Login does not go straight to the main menu: the coroutine first checks that the account
        /// may still use this build.
        /// </summary>
        public void OnLoginComplete()
        {
            StartCoroutine(EnforceVersionEntitlementThenContinue());
        }

        // When the account's entitlement set no longer includes the running build's
        // class, switch the session to the Early Access channel and open the updater.
        // Fails open - on any error this continues to the main menu.
        private IEnumerator EnforceVersionEntitlementThenContinue()
        {
            // Editor and internal builds skip the entitlement request entirely.
            if (Application.isEditor || commonData.VersionMaster.InternalBuild)
            {
                OpenWindow(windowNameMainMenu);
                yield break;
            }

            var runningClass = commonData?.VersionMaster?.BuildVersion?.VersionClass;
            // A missing version class, or a build already on the fixed class that a failed check
            // switches to, needs no check; comparing against that same identifier keeps a build on
            // that class from being forced to it again.
            if (string.IsNullOrEmpty(runningClass) || runningClass == "b371be14-fad4-4782-8018-194adba2d7e8")
            {
                OpenWindow(windowNameMainMenu);
                yield break;
            }

            // The request carries only the session id; the response is expected to be a JSON array
            // of objects with a "version_class" field.
            var url = $"https://lm.vendor.example/lm/api/v1/user_version_set?session_id={sessionAsset.SessionId}";
            var www = UnityWebRequest.Get(url);
            www.timeout = 15;
            yield return www.SendWebRequest();

            // Any transport or HTTP failure, including the 15-second timeout, opens the main menu
            // instead of blocking the user.
            if (www.result != UnityWebRequest.Result.Success)
            {
                EventLogger.Log($"[VersionGate] Entitlement check failed ({www.result}, HTTP {www.responseCode}) - failing open, staying on current version", true);
                OpenWindow(windowNameMainMenu);
                yield break;
            }

            JArray data;
            try
            {
                // Invalid JSON, or JSON whose top level is not an array, throws here and is caught
                // below.
                data = JArray.Parse(www.downloadHandler.text);
            }
            catch (Exception e)
            {
                EventLogger.Log("[VersionGate] Failed to parse entitlement response - failing open: " + e.Message, true);
                OpenWindow(windowNameMainMenu);
                yield break;
            }

            // an empty set is treated as inconclusive - stay on the current version
            if (data.Count == 0)
            {
                EventLogger.Log("[VersionGate] Entitlement set was empty - failing open, staying on current version", true);
                OpenWindow(windowNameMainMenu);
                yield break;
            }

            var entitled = false;
            // A match on any one entry is enough; entries without "version_class" give null and
            // never match.
            foreach (var item in data)
            {
                if (item["version_class"]?.ToString() == runningClass)
                {
                    entitled = true;
                    break;
                }
            }

            if (entitled)
            {
                OpenWindow(windowNameMainMenu);
                yield break;
            }

            // entitlement no longer covers this build's class: switch the session
            // to Early Access and let the updater swap to it
            EventLogger.Log($"[VersionGate] Account not entitled to running class {runningClass} - forcing switch to Early Access", true);
            // The session's version class is changed before the updater opens, so the updater
            // works against the new class.
            sessionAsset.SetSessionVersionClass("b371be14-fad4-4782-8018-194adba2d7e8");
            OpenWindow(windowUpdater);
        }

        public void TryContinueFromUpdaterPanel()
        {
            legalFromAccount = false;
            // Any nonzero stored value counts as seen; the key is set to 1 whenever the login
            // panel opens and reset to 0 when the agreements are declined.
            var agreementsSeen = PlayerPrefs.GetInt("agreementsSeen") == 0 ? 0 : 1;
            if (agreementsSeen == 1)
            {
                OpenWindow(windowNameLogin);
            }
            else
            {
                OpenWindow(windowDisclaimer);
            }
        }

        /// <summary>
        /// legalFromAccount picks the route: from the account page the legal windows return there,
        /// otherwise terms lead to privacy policy and then to login.
        /// </summary>
        public void ContinueFromTermsOfUse()
        {
            if (legalFromAccount)
            {
                OpenWindow(windowAccount);
            }
            else
            {
                OpenWindow(windowPrivacyPolicy);
            }
        }

        public void ContinueFromPrivacyPolicy()
        {
            if (legalFromAccount)
            {
                OpenWindow(windowAccount);
            }
            else
            {
                OpenWindow(windowNameLogin);
            }
        }

        public void DeclineAgreements()
        {
            // Clearing the flag makes the disclaimer show again on the next launch before the app
            // is force-quit.
            PlayerPrefs.SetInt("agreementsSeen", 0);
            ApplicationQuitGuard.ForceQuit();
        }

        public void OpenLegal()
        {
            // Marks that the legal windows were reached from the account page, which changes both
            // the button group shown and where Continue leads.
            legalFromAccount = true;
        }
        #endregion

        public void OnDiscordButton()
        {
            Application.OpenURL("https://discord.gg/vendor");
        }

        #region Server Methods

        /// <summary>
        /// Returns true when a usable port is recorded in the config file. A saved, nonzero port
        /// that can still be bound is reused unless forceNewPort is set; otherwise the candidates
        /// are shuffled and the first one that binds on loopback is written to the config. Returns
        /// false only when none of the candidates bind.
        /// </summary>
        private bool FindOpenPort(bool forceNewPort = false)
        {
            var config = KeyBindingMapper.ReadConfigFromFile();
            if (config.sim_port != 0 && IsPortAvailable(config.sim_port) && !forceNewPort)
            {
                EventLogger.Log($"Existing port open at: {config.sim_port}", false);
                return true;
            }

            int[] portRangeStarts = {
                49152, 49200, 49350, 49500, 49650, 49800, 50000, 50200, 50350, 50500,
                50700, 50850, 51000, 51200, 51400, 51600, 51800, 52000, 52200, 52400,
                52600, 52800, 53000, 53200, 53400, 53600, 53800, 54000, 54200, 54400
            };
            var rndm = new System.Random();
            // Sorting by a random key shuffles the candidates so repeated starts do not always
            // test them in the same order.
            portRangeStarts = portRangeStarts.OrderBy(x => rndm.Next()).ToArray();

            for (int i = 0; i < portRangeStarts.Length; i++)
            {
                // On a forced retry the previously saved port is skipped even if it binds now,
                // because the last connection through it failed.
                if (forceNewPort && config.sim_port == portRangeStarts[i])
                {
                    continue;
                }
                if (IsPortAvailable(portRangeStarts[i]))
                {
                    EventLogger.Log($"Found an open port at: {portRangeStarts[i]}", false);
                    KeyBindingMapper.UpdatePortInConfigFile(portRangeStarts[i]);
                    return true;
                }
            }

            return false;
        }

        #endregion
        
        public void StartProgram()
        {
            // The flight type and VFR source are stored to PlayerPrefs before any validation, so
            // they persist even when the start is rejected below.
            isVfrFlightTabSelected.SetValue(currentFlightType == UIFlightType.VFR);

            PlayerPrefs.SetInt("FlightType", (int)currentFlightType);
            PlayerPrefs.SetInt("VfrSource", (int)currentVFRSource);

            // Choosing VFR stops here with an error, so the steps below run only for IFR flights.
            if (currentFlightType == UIFlightType.VFR)
            {
                interfaceErrorHandler.DisplayError("VFR is currently being developed in the experimental branch, ensure you have purchased the supporters edition and are on the experimental branch to use VFR.\n\nVFR will be released to the EA branch for free at a later date.");
                return;
            }

            // The ID is read from the input field that belongs to the current flight type; an
            // empty field rejects the start before any process work.
            if ((currentFlightType == UIFlightType.IFR
                || (currentFlightType == UIFlightType.VFR && currentVFRSource == VFRSource.Simbrief))
                && string.IsNullOrEmpty(GetSimbriefIdContextual()))
            {
                interfaceErrorHandler.DisplayError("Must input a valid Simbrief ID!");
                return;
            }

            // Debug event logging is enabled only when the build's version class equals this fixed
            // identifier.
            EventLogger.debugEventLogging = commonData.VersionMaster.BuildVersion.VersionClass == "81fb23c1-234b-42ca-ad03-a4614db0990b";
            if( EventLogger.debugEventLogging )
            {
                EventLogger.Log( "Debug event logging enabled.", false );
            }

            // Stop request from failing due to too many active connections
            ServicePointManager.DefaultConnectionLimit = 64;
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.UseNagleAlgorithm = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
                                                   SecurityProtocolType.Tls11 |
                                                   SecurityProtocolType.Tls12;

            // The 2024 simulator counts as in use if its process is running or the debug setting
            // forces it; otherwise proc2024 is reused to hold the 2020 process list, so later
            // checks test whichever simulator was chosen.
            Process[] proc2024 = Process.GetProcessesByName("FlightSimulator2024");
            commonData.PlayerData.simIs2024 = proc2024.Length > 0 || commonData.DebugData.ForceMSFS2024;
            EventLogger.Log($"Detected Microsoft Flight Simulator {(commonData.PlayerData.simIs2024 ? "2024" : "2020")} is in use");

            // Use Microsoft Flight Simulator 2020
            if (!commonData.PlayerData.simIs2024)
            {
                proc2024 = Process.GetProcessesByName("FlightSimulator");
            }

            // With the simconnect toggle off, a missing simulator is allowed and the start goes on
            // without build detection.
            if (simConnectToggle.isOn && proc2024.Length == 0)
            {
                interfaceErrorHandler.DisplayError("Flight Simulator is not running! Please start the simulator before starting TorriLio.", true);
                return;
            }
            else if (proc2024.Length > 0)
            {
                try
                {
                    var simProcess = proc2024[0];
                    // Reading MainModule can throw, for example when the process has exited; the
                    // outer catch then records the build as "unavailable".
                    var processPath = simProcess.MainModule.FileName;

                    // Primary: file version info from the PE resource block (no extra open handle).
                    string simBuildVersion = null;
                    try
                    {
                        var fileVersionInfo = FileVersionInfo.GetVersionInfo(processPath);
                        if (!string.IsNullOrEmpty(fileVersionInfo.FileVersion))
                        {
                            simBuildVersion = fileVersionInfo.FileVersion;
                        }
                    }
                    catch
                    {
                        // Ignore metadata errors and try the path fallback below.
                    }

                    // Fallback: some binaries return an empty FileVersion (no VERSIONINFO resource);
                    // pull a dotted version string from the install path, e.g.
                    // .../MicrosoftFlightSimulator-1.38.3.0/FlightSimulator2024.exe.
                    if (string.IsNullOrEmpty(simBuildVersion))
                    {
                        // The pattern needs at least two dot-separated number groups, so a bare
                        // number such as the 2024 in the executable name does not match; the first
                        // dotted run in the path is taken.
                        var match = System.Text.RegularExpressions.Regex.Match(processPath, @"\d+(\.\d+){1,}");
                        if (match.Success)
                        {
                            simBuildVersion = match.Value;
                        }
                    }

                    // Module size mirrors the value shown in the OS process tree.
                    long simModuleSize = 0;
                    // Any failure reading the module size leaves it at 0 and is logged as 0x0.
                    try { simModuleSize = simProcess.MainModule.ModuleMemorySize; }
                    catch { /* ignore */ }

                    LastSimBuild = string.IsNullOrEmpty(simBuildVersion) ? "unknown" : simBuildVersion;
                    EventLogger.Log("Flight Simulator Build Version: " +
                                    (string.IsNullOrEmpty(simBuildVersion) ? "unknown" : simBuildVersion) +
                                    $" | module={simProcess.MainModule.ModuleName} size=0x{simModuleSize:X}");
                }
                catch (Exception ex)
                {
                    LastSimBuild = "unavailable";
                    EventLogger.Log($"Flight Simulator Build Version: unavailable ({ex.GetType().Name})");
                }
            }

            DatabaseConnection.LogVersion();
            // This coroutine sets serverRunning once it sees the helper process, and
            // StartProgramAsync polls that flag, so both are started together.
            StartCoroutine(WaitForSeverRunningAsync());
            localVoiceRunning = true;

            if (Singleton<ToolbarServer>.exists)
            {
                // Notifies the toolbar before the async start, so it learns of the start even if
                // the start later fails.
                Singleton<ToolbarServer>.main.NotifyFlightStarting();
            }

            StartCoroutine(StartProgramAsync());
        }

        // Launches the flight as if FLY had been clicked - shared by the app UI and toolbar FLY paths
        public void StartFlightFromToolbar(bool vfr, bool msfsSource)
        {
            // Ignored while a flight is already running. The VFR source is only changed for VFR,
            // so an IFR start from the toolbar keeps the last selected VFR source.
            if (programStarted) return;
            SetUIFlightType(vfr ? (int)UIFlightType.VFR : (int)UIFlightType.IFR);
            if (vfr)
            {
                SetVFRSource(msfsSource ? (int)VFRSource.MSFS : (int)VFRSource.Simbrief);
            }
            OnStartProgramButton();
        }

        public void OnStartProgramButton()
        {
            // Premium voice on either the controller or the traffic side means paid time is being
            // used.
            var isNotTrialTime = controllerVoiceQuality.speechVoiceQuality == SpeechGenerator.SpeechVoiceQuality.Premium;
            isNotTrialTime |= trafficVoiceQuality.speechVoiceQuality == SpeechGenerator.SpeechVoiceQuality.Premium;

            // With fewer than 10000 standard units and a premium voice, the low-time modal opens
            // instead of the flight; the live-traffic check and the start wait until that is
            // resolved elsewhere.
            if (sessionAsset.StandardUnits < 10000 && isNotTrialTime)
            {
                lowTimeModal.Open();
            }
            else if (ShouldWarnLiveTrafficUnlinked())
            {
                liveTrafficUnlinkedModal.Open();
            }
            else
            {
                StartProgram();
            }
        }

        /// <summary>
        /// Warns only when live traffic is enabled and the account link is absent, including when
        /// the auth manager does not exist at all.
        /// </summary>
        private bool ShouldWarnLiveTrafficUnlinked()
        {
            if (!Singleton<NavigraphTrafficFeed>.exists ||
                !Singleton<NavigraphTrafficFeed>.main.IsLiveTrafficEnabled)
            {
                return false;
            }

            return !Singleton<NavigraphAuthManager>.exists || !Singleton<NavigraphAuthManager>.main.IsLinked;
        }

        // Player chose to proceed with live traffic switched off
        public void ContinueWithoutLiveTrafficUnlinked()
        {
            // Live traffic is switched off before the start, so the unlinked warning cannot fire
            // again for this flight.
            if (Singleton<NavigraphTrafficFeed>.exists)
            {
                Singleton<NavigraphTrafficFeed>.main.DisableLiveTraffic();
            }
            UnsubscribeLiveTrafficLinkWatch();
            liveTrafficUnlinkedModal.Close();
            StartProgram();
        }

        // Player chose to link their account from the unlinked prompt, then resume the flight
        public void LinkNavigraphFromUnlinkedModal()
        {
            // Without an auth manager there is nothing to link, and the modal stays open.
            if (!Singleton<NavigraphAuthManager>.exists)
            {
                return;
            }

            if (!navigraphLinkWatchSubscribed)
            {
                Singleton<NavigraphAuthManager>.main.OnLinked += HandleLiveTrafficLinkSucceeded;
                navigraphLinkWatchSubscribed = true;
            }

            // The flight starts only when OnLinked later fires HandleLiveTrafficLinkSucceeded; if
            // linking never completes, the modal stays open.
            Singleton<NavigraphAuthManager>.main.BeginLink();
        }

        private void HandleLiveTrafficLinkSucceeded()
        {
            // Unsubscribes first, so a later link event cannot start a second flight.
            UnsubscribeLiveTrafficLinkWatch();
            liveTrafficUnlinkedModal.Close();
            StartProgram();
        }

        private void UnsubscribeLiveTrafficLinkWatch()
        {
            // Safe to call repeatedly; it only detaches when this instance attached the handler.
            if (!navigraphLinkWatchSubscribed)
            {
                return;
            }

            if (Singleton<NavigraphAuthManager>.exists)
            {
                Singleton<NavigraphAuthManager>.main.OnLinked -= HandleLiveTrafficLinkSucceeded;
            }

            navigraphLinkWatchSubscribed = false;
        }

        // Player chose to continue flying with live traffic enabled despite the time mismatch
        public void ContinueWithLiveTrafficTimeMismatch()
        {
            // Clearing the flag releases the wait loop in PanelSequence, which then continues
            // loading with live traffic on.
            liveTrafficModalAwaitingResponse = false;
        }

        // Resolves the time-mismatch warning when it is answered from the toolbar
        public void AnswerLiveTrafficTimePromptFromToolbar(bool continueWithLiveTraffic)
        {
            // Ignored unless PanelSequence is currently waiting on the time prompt, so a late
            // toolbar answer has no effect.
            if (!liveTrafficModalAwaitingResponse)
            {
                return;
            }

            liveTrafficTimeModal.Close();

            if (continueWithLiveTraffic)
            {
                ContinueWithLiveTrafficTimeMismatch();
            }
            else
            {
                DisableLiveTrafficForFlight();
            }
        }

        // Player chose to disable live traffic because their sim clock doesn't match real time
        public void DisableLiveTrafficForFlight()
        {
            if (Singleton<NavigraphTrafficFeed>.exists)
            {
                Singleton<NavigraphTrafficFeed>.main.DisableLiveTraffic();
            }
            // Disabling traffic and clearing the wait flag together lets PanelSequence resume
            // without live traffic.
            liveTrafficModalAwaitingResponse = false;
        }

        private bool ShouldWarnLiveTrafficTimeMismatch()
        {
            // Requires live traffic to be active, not just enabled.
            if (!Singleton<NavigraphTrafficFeed>.exists || !Singleton<NavigraphTrafficFeed>.main.IsLiveTrafficActive)
            {
                return false;
            }

            // Only once we're flying (or testing in the editor) with a valid sim connection,
            // and only when the offset is large enough to matter.
            var flyingOrTesting = Application.isEditor ||
                                  (Singleton<ServerCommunicator>.exists && Singleton<ServerCommunicator>.main.IsSimConnected);
            if (!flyingOrTesting)
            {
                return false;
            }

            // The warning fires only when the sim clock differs from real time by more than 300
            // seconds either way: an offset of 301 or -301 warns, exactly 300 does not.
            return Mathf.Abs(commonData.PlayerData.simZuluOffsetSeconds) > 300;
        }

        private IEnumerator StartProgramAsync()
        {
            bool isInEditor = Application.isEditor;
            string gotSimbriefId = GetSimbriefIdContextual();
            bool simbriefRequired =
                currentFlightType == UIFlightType.IFR
                || (currentFlightType == UIFlightType.VFR && currentVFRSource == VFRSource.Simbrief);
            // Outside the editor an IFR start without an ID ends quietly here; StartProgram has
            // normally already rejected this case with an error.
            if (!isInEditor && simbriefRequired && string.IsNullOrEmpty(gotSimbriefId))
            {
                yield break;
            }

            string userId = gotSimbriefId;
            simbriefId.SetValue(userId);
            // Only a numeric ID is remembered, because it is stored as an int; an ID with letters
            // is still used for this flight but is not saved.
            if (!string.IsNullOrEmpty(userId) && int.TryParse(userId, out var parsedSimbriefId))
            {
                PlayerPrefs.SetInt("simbriefId", parsedSimbriefId);
            }

            if (currentFlightType == UIFlightType.VFR && currentVFRSource == VFRSource.PlanFile)
            {
                PlayerPrefs.SetString("flightPlanFilePath", vfrPlanFilePath);
                flightPlanPath.SetValue(vfrPlanFilePath);
            }

            OpenWindow(windowNameWaitSimConnection);

            // When the helper is not flagged as running, a port must be found and saved before
            // launch; with no free port the start aborts.
            if (!serverRunning && !FindOpenPort())
            {
                interfaceErrorHandler.DisplayError("Unable to find open Port");
                yield break;
            }
            // if failed, try another port
            if (Singleton<ServerCommunicator>.main.HasFailedToConnect)
            {
                KillAnyRunningServers();
                serverRunning = false;

                EventLogger.Log("ServerCommunicator, trying another port after failure");
                FindOpenPort(forceNewPort: true);
            }

            string metarApiKey = MetarHandler.GetToken();

            Directory.CreateDirectory(Constants.terrainDonwloadPath);

            Process serverProcess = new Process();
            serverProcess.StartInfo.UseShellExecute = false;
            serverProcess.StartInfo.RedirectStandardOutput = true;
            serverProcess.StartInfo.CreateNoWindow = true;
            serverProcess.StartInfo.WorkingDirectory = Application.streamingAssetsPath;
            // The METAR token is always the first argument; an optional second argument chooses
            // the facility-download mode.
            serverProcess.StartInfo.ArgumentList.Add(metarApiKey);
            // Traffic download toggle wins when both are set; exactly one of the two modes runs
            if (IsDownloadFacilitiesTrafficOn)
            {
                serverProcess.StartInfo.ArgumentList.Add("traffic");
                if (downloadFacilities.isOn)
                {
                    EventLogger.Log("[FacilityLoad] Both facility-download toggles are on - running TRAFFIC only.");
                }
            }
            else if (downloadFacilities.isOn)
            {
                serverProcess.StartInfo.ArgumentList.Add("true");
            }

            // The config file is rewritten and run.bat is launched only when no helper is already
            // running; the argument list built above is otherwise unused.
            if (!serverRunning)
            {
                UpdateConfigFile(serverProcess.StartInfo.WorkingDirectory);
                serverProcess.StartInfo.FileName = Application.streamingAssetsPath + "/run.bat";
                serverProcess.Start();
                // Reading output asynchronously is only allowed because RedirectStandardOutput was
                // set above; with it off, BeginOutputReadLine throws.
                serverProcess.BeginOutputReadLine();
            }

            // The download modes match the launch arguments: traffic mode wins over full download,
            // and full download may be limited to procedures only. Any download mode makes the
            // communicator load the raw file only.
            if (IsDownloadFacilitiesTrafficOn)
            {
                Singleton<ServerCommunicator>.main.loadRawfileOnly = true;
                loadFacilitiesDataAsset.StartLoadTrafficFacilityData();
            }
            else if (downloadFacilities.isOn)
            {
                Singleton<ServerCommunicator>.main.loadRawfileOnly = true;
                if (IsDownloadFacilitiesProceduresOnlyOn)
                {
                    loadFacilitiesDataAsset.StartLoadProceduresOnlyFacilityData();
                }
                else
                {
                    loadFacilitiesDataAsset.StartLoadFacilityData();
                }
            }

            // One timer covers both the wait for the helper process and the websocket wait below;
            // for example, if the process appears after 15 seconds, the websocket has only about 5
            // seconds left.
            serverWaitTimeout = Time.time;
            while (!serverRunning)
            {
                // WaitForSeverRunningAsync gives up only after about 31 seconds, so this 20-second
                // limit ends the wait first.
                if (Time.time - serverWaitTimeout > serverWaitTimeoutDuration)
                {
                    interfaceErrorHandler.DisplayError("Connection cannot be made! Aborting.", true);
                    yield break;
                }
                yield return null;
            }

            // The websocket connection is only attempted after the helper process has been seen.
            Singleton<ServerCommunicator>.main.ConnectToSimConnectWS();
            while (!Singleton<ServerCommunicator>.main.IsConnected)
            {
                if (Time.time - serverWaitTimeout > serverWaitTimeoutDuration)
                {
                    interfaceErrorHandler.DisplayError("No response from TorriLio Websocket Client. Aborting.", true);
                    KillAnyRunningServers();
                    yield break;
                }

                yield return null;
            }

            if (simConnectToggle.isOn)
            {
                // Zeroing the position makes PanelSequence wait for a fresh report from the
                // simulator instead of trusting a stale one.
                playerData.playerLatitude = 0;
                playerData.playerLongitude = 0;

                Singleton<ServerCommunicator>.main.ConnectToSimconnectDLL();

                // The DLL connection gets its own full 20 seconds.
                serverWaitTimeout = Time.time;
                while (!Singleton<ServerCommunicator>.main.isInitializedDirectSimmconnect)
                {
                    if (Time.time - serverWaitTimeout > serverWaitTimeoutDuration)
                    {
                        interfaceErrorHandler.DisplayError("No response from simulator. Aborting.", true);
                        KillAnyRunningServers();
                        yield break;
                    }

                    yield return null;
                }
            }

            Singleton<GSX>.main.Setup();

            if (commonData.VersionMaster.BuildVersion.EnableCPDLC)
            {
                // The CPDLC server is marked uninitialized on every flight start, but the relay is
                // only started once per run.
                Singleton<CPDLC_Server>.main.isInitialized = false;
                if (!Singleton<CPDLC_Relay>.main.CPDLC_SERVER_STARTED)
                {
                    Singleton<CPDLC_Relay>.main.StartServer();
                }
            }

            if (!Singleton<ToolbarServer>.main.IsToolbarServerRunning)
            {
                Singleton<ToolbarServer>.main.StartServer();
            }

            foreach (var element in rebindElements)
            {
                element.LoadAllBindings();
            }

            if (commonData.DebugData.DeletePilotStorySavesOnStart)
            {
                Singleton<PilotStorySystemManager>.main.DeleteSaveData();
            }

            // Clear the old transmission log - both UI widget and live toolbar table
            infoBoxController.ClearInfoBoxes();
            transmissionLogController.ClearAllLogs();
            Singleton<ToolbarServer>.main.WipeSession();

            StartCoroutine(PanelSequence());
        }
        
        private IEnumerator WaitForSeverRunningAsync()
        {
            // The first scan waits one second to give run.bat time to start the helper.
            yield return new WaitForSeconds(1);
            var iterationCount = 0;
            while (true)
            {
                var processlist = Process.GetProcesses();

                for (var i = 0; i < processlist.Length; i++)
                {
                    var process = processlist[i];

                    try
                    {
                        // Reading HasExited or the name of a process that has exited or cannot be
                        // opened can throw; such entries are skipped.
                        if (!process.HasExited && process.ProcessName == "simconnect_ws")
                        {
                            EventLogger.Log("ServerCommunicator: server process found!", false);
                            serverRunning = true;
                            yield break;
                        }
                    }
                    catch (InvalidOperationException _)
                    {
                        // For some reason, an exception happens here sometimes?
                        // Just continue the iteration...
                    }
                }

                // About 30 seconds without finding the server, gotta give up!
                if (iterationCount++ > 5)
                {
                    break;
                }

                yield return new WaitForSeconds(5);
            }
        }

        /// <summary>
        /// Kills every process named simconnect_ws, not only the one started by this instance.
        /// </summary>
        public void KillAnyRunningServers()
        {
            var processlist = Process.GetProcesses();

            foreach (var process in processlist)
            {
                try
                {
                    if (!process.HasExited && process.ProcessName == "simconnect_ws")
                    {
                        process.Kill();
                    }
                }
                catch (InvalidOperationException _)
                {
                    // For some reason, an exception happens here sometimes?
                    // Just continue the iteration...
                }
            }
        }

        public void OnWindowOpenEvent(int index)
        {
            // The indices follow the window order on windowManger: 0 updater, 1 disclaimer, 2
            // terms of use, 3 privacy policy, 4 login, 5 register, 6 main menu, 7 options, 8
            // account, 9 store, 10 roadmap; other indices do nothing.
            switch (index)
            {
                case 0:
                    OnUpdaterPanelOpen();
                    break;
                case 1:
                    OnDisclaimerPanel();
                    break;
                case 2:
                    OnTermsOfUsePanelOpen();
                    break;
                case 3:
                    OnPrivacyPolicyOpen();
                    break;
                case 4:
                    OnLoginPanelOpen();
                    break;
                case 5:
                    OnRegisterPanelOpen();
                    break;
                case 6:
                    OnMainMenuInit();
                    break;
                case 7:
                    OnOptionsMenuPanelOpen();
                    break;
                case 8:
                    OnAccountManagementPanelOpen();
                    break;
                case 9:
                    OnStorePanelOpen();
                    break;
                case 10:
                    OnRoadmapPanelOpen();
                    break;
            }
        }

        public void DeletePlayerPrefs()
        {
            PlayerPrefs.DeleteAll();
        }

        public void MicrophoneTestButton()
        {
            micTestLastWindowIndex = windowManger.currentWindowIndex;
            OpenWindow(windowMicrophoneTest);
            microphoneTest.Inititalize();
        }

        public void ConcludeMicrophoneTest()
        {
            // Goes back by window name, so the window at the saved index must still be the one
            // that was open when the test began.
            OpenWindow(windowManger.windows[micTestLastWindowIndex].windowName);
        }

        #region UI Methods
        public void SetUIFlightType(int index)
        {
            currentFlightType = (UIFlightType)index;

            isVfrFlightTabSelected.SetValue(currentFlightType == UIFlightType.VFR);

            // Coroutines cannot start on an inactive object, so the rebuild is skipped when this
            // component is disabled.
            if (isActiveAndEnabled)
            {
                StartCoroutine(RebuildWindowLayoutNextFrame(flightTypeWindowManager));
            }
        }
        public void SetVFRSource(int index)
        {
            currentVFRSource = (VFRSource)index;

            // Unlike SetUIFlightType, this also rechecks the fly buttons, because a plan-file
            // source needs an existing file.
            if (isActiveAndEnabled)
            {
                StartCoroutine(RebuildWindowLayoutNextFrame(vfrSourceWindowManager));
            }

            SetFlyButtonValidState();
        }
        
        private IEnumerator RebuildWindowLayoutNextFrame(WindowManager windowManager)
        {
            // Waiting one frame lets the window manager finish activating the new window before
            // layouts are measured.
            yield return null;

            if (windowManager == null)
            {
                yield break;
            }

            foreach (var window in windowManager.windows)
            {
                if (window?.windowObject == null || !window.windowObject.activeInHierarchy)
                {
                    continue;
                }

                var allLayoutGroups = window.windowObject.GetComponentsInChildren<LayoutGroup>(true);
                // Child layout groups come after their parents in the returned array, so iterating
                // backwards rebuilds nested groups before the groups that contain them.
                for (var i = allLayoutGroups.Length - 1; i >= 0; i--)
                {
                    LayoutRebuilder.ForceRebuildLayoutImmediate(allLayoutGroups[i].transform as RectTransform);
                }

                LayoutRebuilder.ForceRebuildLayoutImmediate(window.windowObject.transform as RectTransform);
            }
        }
        
        public void BrowseForPlanFile(Action<string> onPathSelected)
        {
            // Each filter entry is a display name and a pattern, each ended by a null character,
            // in the Windows common file dialog format.
            const string filter = "MSFS Flight Plan (*.pln)\0*.pln\0"
                                + "Little Nav Map Plan (*.lnmpln)\0*.lnmpln\0";
            FileUtilities.OpenFileDialog("Select Flight Plan", null, filter, onPathSelected);
        }
        
        public void OnBrowsePlanFileButton()
        {
            // The chosen path goes through the vfrPlanFilePath setter, which also updates the
            // shortened label.
            BrowseForPlanFile(path => vfrPlanFilePath = path);
            SetFlyButtonValidState();
        }

        private void UpdateConfigFile(string path)
        {
            // Logs the current port and key bindings, then writes the config so the helper reads
            // it on launch; the path argument is not read.
            var config = KeyBindingMapper.ReadConfigFromFile();
            EventLogger.Log($"Configuration: Sim port {config.sim_port}, " +
                            $"Key binding {string.Join(", ", config.key_bindings)}");
            KeyBindingMapper.WriteConfigAlertServer(config);
        }
        #endregion

        #region UI Events

        public void CloseIntroModal()
        {
            // Each modal close handler restores readyShowModals so Update can go on to the next
            // check in its chain.
            readyShowModals = true;
            introModal.Close();
        }

        public void UpsellBuyNowButton()
        {
            readyShowModals = true;
            windowManger.OpenWindow(windowNameStore);
        }

        public void UpsellCancelButton()
        {
            readyShowModals = true;
        }

        public void OnOpenPricingModal()
        {
            Application.OpenURL("https://www.vendor.example/pricing");
        }

        public void OpenLoggedOutModal()
        {
            loggedOutModal.Open();
        }

        public void OnPurchaseViewedCloseModal()
        {
            OpenWindow(windowNameStore);
            // The store opens straight away, while the modal chain stays paused until the server
            // call marking the product as viewed has finished.
            StartCoroutine(OnPurchaseViewedCloseModalAsync());
        }

        private IEnumerator OnPurchaseViewedCloseModalAsync()
        {
            yield return Singleton<RemoteServerConnectionManager>.main
                .SetProductViewed(showingPurchaseConfirmProductId);
            readyShowModals = true;
        }

        public void ConfirmDataAnalyticsModal()
        {
            commonData.ShareDataAnalyticsSetting.SetValue(true);
            // The choice is stored in the settings asset and in PlayerPrefs, and the switch is
            // updated without raising its own events.
            PlayerPrefs.SetInt("ShareDataAnalytics", 1);
            shareDataAnalyticsSwitch.SetStateNoMessages(true);
            CloseDataAnalyticsModal();
        }

        public void CloseDataAnalyticsModal()
        {
            readyShowModals = true;
            dataAnalyticsModal.Close();
            // Closing the modal by either button stops it from appearing on later launches.
            PlayerPrefs.SetInt("dontShowDataAnalyticsModal", 1);
        }

        private void OnShowLowTimeNotification()
        {
            lowTimeNoification.Open();
            nofiticationSfx.Play();
        }

        private void OnShowNoTimeNotification()
        {
            noTimeNoification.Open();
            nofiticationSfx.Play();
        }

        public void CloseOptionsButton()
        {
            readyShowModals = true;
            optionsWindow.OnClose();
            // Options can be opened during a flight, so closing returns to the ATC window if a
            // flight has started and to the main menu otherwise.
            var returnToWindow = programStarted
                ? windowNameAtc
                : windowNameMainMenu;
            OpenWindow(returnToWindow);
        }

        public void ToggleDebugControls()
        {
            debugControls.SetActive(!debugControls.activeSelf);
        }

        public void OpenUISoundModal()
        {
            uiSoundModal.Open();
        }

        public void OpenPasswordUpdatedModal()
        {
            passwordUpdatedModal.Open();
        }

        public void OpenForgotPasswordEmailModal()
        {
            forgotPasswordEmailModal.Open();
        }

        public void OpenWindow(string goWindow)
        {
            // Every window change passes through here so the ATC flag always matches the open
            // window.
            isOnAtcInterface.SetValue(goWindow == windowNameAtc);
            windowManger.OpenWindow(goWindow);
        }

        public void OnMainMenuAnimationComplete()
        {
            readyShowModals = true;
        }

        public void OnUpdateEmailModalClosed()
        {
            readyShowModals = true;
        }

        public void OnToggleRadioCommsPanel()
        {
            // Showing one side panel hides the other, so the radio list and taxi map are never
            // open together.
            taxiMapPanel.SetInactive();
        }

        public void OnToggleTaxiMapPanel()
        {
            radioCommsPanel.SetInactive();
        }

        const string trafficMapRelativePath = "TrafficMap/TorriLio Traffic Map.exe";
        const string trafficMapProcessName = "TorriLio Traffic Map";

        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")]
        static extern bool IsIconic(IntPtr hWnd);
        const int SW_RESTORE = 9;

        /// <summary>
        /// Launches the bundled Traffic Map, or brings it to the
        /// front if it's already running.
        /// </summary>
        public void OnLaunchTrafficMap()
        {
            // If the map is already running, only its window is raised; a process with no main
            // window handle is left alone and no second copy is started.
            var existing = Process.GetProcessesByName(trafficMapProcessName).FirstOrDefault();
            if (existing != null)
            {
                var hwnd = existing.MainWindowHandle;
                if (hwnd != IntPtr.Zero)
                {
                    // A minimized window is restored first, since bringing it to the foreground
                    // alone would leave it minimized.
                    if (IsIconic(hwnd)) ShowWindow(hwnd, SW_RESTORE);
                    SetForegroundWindow(hwnd);
                }
                return;
            }

            var exePath = Path.Combine(Application.streamingAssetsPath, trafficMapRelativePath);
            if (!File.Exists(exePath))
            {
                EventLogger.Log($"[MainInterface] Traffic Map exe not found at: {exePath}");
                return;
            }

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = exePath,
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(exePath),
                });
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[MainInterface] Failed to launch Traffic Map: {ex.Message}");
            }
        }
        #endregion

        // Loads we need when the app starts up
        private IEnumerator PanelSequence()
        {
            // First, set the panel to seeing if we can connect with Simconnect
            var startTime = Time.realtimeSinceStartup;

            // If Simconnect checkbox is on, wait!
            var simConnectActive = false;
            // Latitude and longitude are truncated to whole degrees, so the wait lasts until
            // either reaches at least one degree from zero; for example 0.7 and 0.3 still count as
            // no position, while 1.2 and 0.0 end the wait.
            while (simConnectToggle.isOn && ((int)playerData.playerLatitude == 0
                   && (int)playerData.playerLongitude == 0))
            {
                if (!simConnectActive)
                {
                    OpenWindow(windowNameWaitSimConnection);
                    simConnectActive = true;
                }

                yield return null;

                // After 30 real-time seconds the cannot-connect modal opens and loading stops; the
                // wait window stays open.
                if (Time.realtimeSinceStartup - startTime > 30)
                {
                    cannotConnectModal.Open();
                    yield break;
                }
            }

            IsSimconnectEnababled.SetValue(simConnectToggle.isOn);

            onApplicationStart.Invoke();
            OpenWindow(windowNameLoading);

            yield return new WaitForSeconds(1);

            loadingBar.SetPercent(0);
            yield return null;

            // Load all the things

            loadingBar.SetPercent(25);
            yield return null;

            // Loading pauses at 25 percent until the time-mismatch prompt is answered in the app
            // or on the toolbar.
            if (ShouldWarnLiveTrafficTimeMismatch())
            {
                liveTrafficModalAwaitingResponse = true;
                liveTrafficTimeModal.Open();

                // Mirror the prompt on the toolbar so it can be answered there too
                if (Singleton<ToolbarServer>.exists)
                {
                    Singleton<ToolbarServer>.main.SetAppPrompt(
                        "liveTrafficTime",
                        "Live Traffic Enabled",
                        "Live traffic is on, but your sim clock doesn't match real-world time. " +
                        "Live traffic shows aircraft flying right now, so it may not fit your sim's time of day." +
                        "\n\nContinue anyway, or choose No to disable live traffic for this session.",
                        "Yes, Continue",
                        "No");
                }

                while (liveTrafficModalAwaitingResponse)
                {
                    yield return null;
                }

                if (Singleton<ToolbarServer>.exists)
                {
                    Singleton<ToolbarServer>.main.ClearAppPrompt();
                }
            }

            EventLogger.Log($"Checking if the runTrafficInjection.isOn", false);
            // With traffic injection on, spawning is allowed but loading is marked incomplete;
            // with it off, traffic loading is marked complete at once.
            if (runTrafficInjection.isOn)
            {
                // Let the Traffic know it can spawn in now, even if everything exploded!
                commonData.TrafficReadyForSpawning.SetValue(true);
                commonData.TrafficLoadingComplete.SetValue(false);
            }
            else
            {
                // No need to dynamically spawn traffic, it said no!
                commonData.TrafficLoadingComplete.SetValue(true);
            }

            loadingBar.SetPercent(70);

            yield return null;

            AirspaceData.Initialize(commonData.VersionMaster.BuildVersion.EnableEnrouteSectors);

            loadingBar.SetPercent(80);

            yield return null;

            Singleton<RalroFen.RalroFen>.main.Initialize();

            loadingBar.SetPercent(100);
            yield return null;

            yield return new WaitForSeconds(0.2f);

            onLoadObjects.Invoke();

            connectedBark.Play();
            simbriefDownloadPanel.OnInitializePanel();
            // Simbrief-based flights download the briefing, a plan-file VFR flight calls the
            // import button, and an MSFS-source VFR flight calls neither.
            var wantsSimbrief =
                currentFlightType == UIFlightType.IFR
                || (currentFlightType == UIFlightType.VFR && currentVFRSource == VFRSource.Simbrief);
            if (wantsSimbrief)
            {
                simbriefDownloadPanel.OnDownloadSimbriefButton();
            }
            else if (currentVFRSource == VFRSource.PlanFile)
            {
                simbriefDownloadPanel.OnImportFromMsfsButton();
            }

            OpenWindow(windowNameAtc);
            // programStarted becomes true only here, once the ATC window is shown, so quit
            // protection and the toolbar start guard apply only from this point.
            programStarted = true;
            applicationReady.SetValue(true);

            // Give everything a second to settle
            yield return new WaitForSeconds(1);

            // A missing key reads as 0, so both toggles default to off.
            var autoTune = PlayerPrefs.GetInt("autoTune") == 1;
            var autoRespond = PlayerPrefs.GetInt("autoRespond") == 1;

            autoTuneToggle.isOn = autoTune;
            autoRespondToggle.isOn = autoRespond;

            debugControlsButton.SetActive(Application.isEditor);
        }

        private void AdvancePanel()
        {
            // Advancing onto index 3 (privacy policy) opens index 4 (login) instead, so the
            // privacy policy is skipped on this path.
            if (windowManger.currentWindowIndex + 1 == 3)
            {
                windowManger.OpenWindowByIndex(4);
            }
            else
            {
                windowManger.NextWindow();
            }
        }

        private void SetRadioTitle1(string text)
        {
            tuneInPanelAnimator.Play("TuneIn");
            radioTitle1 = text;
            // Only COM1 changes are reported to the toolbar as the tuned facility.
            Singleton<ToolbarServer>.main.UpdateFacility(text);
            SetRadioTitles();
        }

        private void SetRadioTitle2(string text)
        {
            tuneInPanelAnimator.Play("TuneIn");
            radioTitle2 = text;
            SetRadioTitles();
        }

        private void SetRadioTitles()
        {
            // An empty title shows the off text for that radio; the COM2 text, off text included,
            // is sent to the toolbar as the monitored station.
            string radioText1 = string.IsNullOrEmpty(radioTitle1) ? Constants.radio1Off : radioTitle1;
            string radioText2 = string.IsNullOrEmpty(radioTitle2) ? Constants.radio2Off : radioTitle2;

            // The <br> tag is a TextMeshPro line break, putting COM1 and COM2 on separate lines.
            tuneTitle.text = $"COM1: {radioText1}<br>COM2: {radioText2}";

            if (Singleton<ToolbarServer>.exists)
            {
                Singleton<ToolbarServer>.main.UpdateMonitorStation(radioText2);
            }
        }

        private void OnDisclaimerPanel()
        {
            disclaimerPanel.Initialize();
        }

        private void OnTermsOfUsePanelOpen()
        {
            // The first button group is used from the account page and the second during first-run
            // setup, matching the routing in ContinueFromTermsOfUse.
            if (legalFromAccount)
            {
                termsOfUseButtonGroup.SetFirstGroup();
            }
            else
            {
                termsOfUseButtonGroup.SetSecondGroup();
            }
        }

        private void OnPrivacyPolicyOpen()
        {
            if (legalFromAccount)
            {
                privacyPolicyButtonGroup.SetFirstGroup();
            }
            else
            {
                privacyPolicyButtonGroup.SetSecondGroup();
            }
        }

        private void OnUpdaterPanelOpen()
        {
            StartCoroutine(OpenUpdatePanelAsync());
        }

        private IEnumerator OpenUpdatePanelAsync()
        {
            // In the editor the splash screen is hidden at once; in a built player the first
            // opening waits 2.1 seconds instead.
            if (Application.isEditor)
            {
                splashScreen.SetActive(false);
            }
            else if (firstUpdater)
            {
                firstUpdater = false;

                yield return new WaitForSeconds(2.1f);
            }

            updaterPanel.OnPanelOpened();
        }

        private void OnLoginPanelOpen()
        {
            // Reaching the login panel counts as having seen the agreements, so
            // TryContinueFromUpdaterPanel goes straight to login next time.
            PlayerPrefs.SetInt("agreementsSeen", 1);
            loginPanel.OnPanelOpened();
            loggingIn = true;
        }

        private void OnOptionsMenuPanelOpen()
        {
            optionsWindow.OnPanelOpened();
        }

        private void OnRegisterPanelOpen()
        {
            registerPanel.OnPanelOpened();
        }

        private void OnAccountManagementPanelOpen()
        {
            accountPanel.OnPanelOpened();
        }

        private void OnStorePanelOpen()
        {
            storePanel.OnPanelOpened();
        }

        private void OnRoadmapPanelOpen()
        {
            roadmapPanel.OnPanelOpened();
        }


        private void OnMainMenuInit()
        {
            // Restore all event datas to default
            restoreAllDefaults.Invoke();

            // Modals are held back while the welcome animation plays; OnMainMenuAnimationComplete
            // releases them. Without the animation they are released at once.
            readyShowModals = false;
            if (loggingIn && !Application.isEditor)
            {
                welcomeText.text = "Welcome " + sessionAsset.UserName;
                welcomeAnimation.SetActive(true);
                welcomeAnimator.Play(welcomeKey);
                loggingIn = false;
            }
            else
            {
                readyShowModals = true;
                welcomeAnimation.SetActive(false);
            }

            flightTypeButtonGroup.SetActive(false);

            vfrPlanFilePath = PlayerPrefs.GetString("flightPlanFilePath", string.Empty);
            var simbriefIdPref = PlayerPrefs.GetInt("simbriefId");

            // A stored ID of 0 (also what a missing key reads as) means none was saved, so both
            // input fields are cleared and animated out.
            if (simbriefIdPref == 0)
            {
                SetSimbriefIdInput(string.Empty);
                SimbriefIdAnimateOut();
            }
            else
            {
                SetSimbriefIdInput(simbriefIdPref.ToString());
                SimbriefIdUpdateInstant();
            }

            if (commonData.VersionMaster.BuildVersion.EnableTraffic)
            {
                runTrafficInjection.SetOn();
            }

            commonData.IsRalroFenEnabled.SetValue(commonData.VersionMaster.BuildVersion.EnableLLM);

            // Outside the editor the simconnect toggle is forced on and the debug controls are
            // hidden on every main-menu entry.
            if (!Application.isEditor)
            {
                simConnectToggle.SetOn();
                mainMenuDebugControls.SetActive(false);
            }

            foreach (var donutButton in donutButtons)
            {
                donutButton.SetActive(sessionAsset.HasSupportPack);
            }

            // The menu always reopens on the IFR tab; the stored flight type is written but not
            // read back here.
            currentFlightType = UIFlightType.IFR;
            isVfrFlightTabSelected.SetValue(false);
            flightTypeWindowManager.OpenWindowByIndex((int)UIFlightType.IFR);

            // Without the base product, the purchase warning is shown and the all-content window
            // hidden.
            var hasBasePackage = sessionAsset.HasTaltarexProduct;
            baseProductPurchaseButtonWarning.SetActive(!hasBasePackage);
            
            allContentWindow.SetActive(hasBasePackage);

            SetFlyButtonValidState();
        }

        private void SetFlyButtonValidState()
        {
            // Only the plan-file source needs a path check; an empty or deleted path makes
            // File.Exists false and disables the VFR fly button.
            var isVfrFlightPlanPathValid = currentVFRSource != VFRSource.PlanFile || File.Exists(vfrPlanFilePath);
            var isPurchased = sessionAsset.HasTaltarexProduct;

            ifrFlyButton.isInteractable = isPurchased;
            ifrFlyButton.UpdateUI();

            vfrFlyButton.isInteractable = isPurchased && isVfrFlightPlanPathValid;
            vfrFlyButton.UpdateUI();
        }

        #region Event Handler Debugging
        private void OnTryShowExitFlightModal()
        {
            // The escape key does nothing until a flight's ATC window is ready.
            if (!applicationReady.Value)
            {
                return;
            }

            exitFlightModal.Open();
        }

        private bool OnWantsToQuit()
        {
            // Quitting is allowed in the editor, after an approved forced quit, or while no flight
            // is running; otherwise the close modal opens and the quit is cancelled. QuitBlocked
            // tells OnApplicationQuit to leave the helper and relay running.
            bool allowQuit = Application.isEditor || ApplicationQuitGuard.QuitApproved || !programStarted;
            ApplicationQuitGuard.QuitBlocked = !allowQuit;
            EventLogger.Log($"[QuitGuard] wantsToQuit | programStarted={programStarted} | approved={ApplicationQuitGuard.QuitApproved} | allowQuit={allowQuit}");
            if (!allowQuit)
            {
                closeApplicationModal.Open();
            }

            return allowQuit;
        }

        public void OnConfirmCloseApplication()
        {
            ApplicationQuitGuard.ForceQuit();
        }

        #endregion

        void Update()
        {
            // Dont do the things if you're already gone

            if (isOnAtcInterface.Value)
            {
                return;
            }

            // Next check the readiness, can't do the modals until the main menu is up!

            if (!readyShowModals)
            {
                // Each check below runs at most once per run, and a check that opens a modal
                // clears readyShowModals and returns, so only one modal opens per frame and the
                // next check waits until that modal's handler restores the flag.
                return;
            }

            // Show privacy modal if there's no preferences for it
            if (!shownPrivacyModal)
            {
                shownPrivacyModal = true;
                // This first-start check and the main-menu intro check further down both open
                // introModal; each has its own PlayerPrefs key, so on a fresh install the intro
                // can appear twice.
                if (PlayerPrefs.GetInt("firststart") == 0)
                {
                    readyShowModals = false;
                    introModal.Open();
                    PlayerPrefs.SetInt("firststart", 1);
                    return;
                }
            }

            // If the user still hasn't updated an email address, give them a reminder
            if (!shownUpdateEmailModal)
            {
                shownUpdateEmailModal = true;
                if (!sessionAsset.IsEmailValid)
                {
                    readyShowModals = false;
                    accountPanel.OnOpenUpdateEmailModal();
                    return;
                }
            }

            // Time to open base package upsell
            if (!shownUpsellModal)
            {
                shownUpsellModal = true;
                if (!sessionAsset.HasTaltarexProduct)
                {
                    readyShowModals = false;
                    basePackageUpsellModal.Open();
                    return;
                }
            }

            // Show Discord link modal if user hasn't made one
            if (!shownDiscordLinkModal)
            {
                shownDiscordLinkModal = true;
                var pref = PlayerPrefs.GetInt("dontShowDiscordLinkModal");
                // The link prompt appears only for owners of the base product without a linked
                // account who have not chosen to hide it.
                if (!sessionAsset.HasLinkedDiscord && sessionAsset.HasTaltarexProduct && pref == 0)
                {
                    readyShowModals = false;
                    linkDiscordModal.Open();
                    return;
                }
            }

            if (!shownFirstMainMenuModal)
            {
                shownFirstMainMenuModal = true;
                if (PlayerPrefs.GetInt("mainMenuIntro") == 0)
                {
                    readyShowModals = false;
                    introModal.Open();
                    PlayerPrefs.SetInt("mainMenuIntro", 1);
                    return;
                }
            }

            // Check to see if the user is able to make data analytics choice
            if (!shownDataAnalyticsModal)
            {
                shownDataAnalyticsModal = true;
                if (PlayerPrefs.GetInt("dontShowDataAnalyticsModal") == 0)
                {
                    readyShowModals = false;
                    dataAnalyticsModal.Open();
                    return;
                }
            }

            // Unviewed confirmation responses
            if (sessionAsset.HasUnviewedProductConfirmations)
            {
                foreach (var productId in sessionAsset.ProductConfirmations)
                {
                    readyShowModals = false;
                    purchaseConfirmationModalWindow.Open();
                    purchaseConfirmationModal.OnOpenModal(productId);
                    showingPurchaseConfirmProductId = productId;
                    break;
                }
            }

            // Check on message of the day
            if (!initializedMessageOfTheDay)
            {
                initializedMessageOfTheDay = true;
                messageOfTheDayBox.OnInitialize();
            }
        }

        private string GetSimbriefIdContextual()
        {
            // Any flight type other than IFR reads the VFR field.
            return currentFlightType == UIFlightType.IFR
                ? ifrSimbriefIdInput.inputText.text
                : vfrSimbriefIdInput.inputText.text;
        }

        private void SetSimbriefIdInput(string id)
        {
            // Both fields hold the same saved ID, so switching tabs shows it in either.
            ifrSimbriefIdInput.inputText.text = id;
            vfrSimbriefIdInput.inputText.text = id;
        }

        private void SimbriefIdAnimateOut()
        {
            // Inactive fields are skipped, since animating an object that is not active in the
            // hierarchy has no visible effect.
            if (ifrSimbriefIdInput.gameObject.activeInHierarchy)
            {
                ifrSimbriefIdInput.AnimateOut();
            }

            if (vfrSimbriefIdInput.gameObject.activeInHierarchy)
            {
                vfrSimbriefIdInput.AnimateOut();
            }
        }

        private void SimbriefIdUpdateInstant()
        {
            if (ifrSimbriefIdInput.gameObject.activeInHierarchy)
            {
                ifrSimbriefIdInput.UpdateStateInstant();
            }

            if (vfrSimbriefIdInput.gameObject.activeInHierarchy)
            {
                vfrSimbriefIdInput.UpdateStateInstant();
            }
        }

        private bool IsPortAvailable(int port)
        {
            try
            {
                // Binding a TCP socket on the loopback address tests whether the port is free;
                // disposing the socket releases it again at once.
                var ipEndPoint = new IPEndPoint(Dns.GetHostAddresses("127.0.0.1")[0], port);
                using (Socket socket = new Socket(
                    ipEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp))
                {
                    socket.Bind(ipEndPoint);
                }
                return true;
            }
            catch (SocketException exception)
            {
                // Any socket error, such as the port being in use, counts as unavailable.
                return false;
            }
        }

        private void OnApplicationQuit()
        {
            // Set by OnWantsToQuit when it refused the quit, so the helper and relays keep running
            // while the close modal is shown.
            if (ApplicationQuitGuard.QuitBlocked)
            {
                // OnWantsToQuit shows the close modal; don't kill the server or CPDLC relay here
                return;
            }
            KillAnyRunningServers();
            try
            {
                // Any stands held by the jetway binding are released before shutdown, and any
                // error there is ignored.
                Singleton<ServerCommunicator>.main?.simConnectBindingWrapper?.TaltarexJetwayReleaseAllStands();
            }
            catch
            {
                // Don't let a jetway release failure block shutdown
            }

            if (Singleton<ServerCommunicator>.main.isInitializedDirectSimmconnect)
            {
                Singleton<ServerCommunicator>.main.isInitializedDirectSimmconnect = false;
            }

            // The CPDLC relay is stopped only if it was started during this run.
            if (Singleton<CPDLC_Relay>.main.CPDLC_SERVER_STARTED)
            {
                Singleton<CPDLC_Relay>.main.StopServer();
            }
        }
    }
}
