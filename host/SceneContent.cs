// What of the scene cannot be read from the code: which prefabs ProjectMaster instantiates, the main window manager's windows and the
// panels on them, the buttons nothing names, the input actions asset, and which small assets are one per field name.
using System.Collections.Generic;

namespace Host
{
    public static class SceneContent
    {
        // Small value/event assets: one asset per field name (normalised), so AutoRespond stays apart from SpeechPlaying. Every other
        // ScriptableObject type is one shared asset.
        public static readonly HashSet<string> PerFieldNameAssets = new HashSet<string>
        {
            "BoolValue", "IntValue", "FloatValue", "StringValue", "VoidEvent", "StringEvent", "BoolEvent", "IntEvent", "FloatEvent",
            "AudioSFXEvent", "VoiceQualityValue", "ModelPriorityValue", "TransmissionValue", "CommDetailsValue",
        };

        // The scene's scripts that nothing finds or refers to (they listen to event assets), besides what the code finds (CodeScan).
        public static readonly string[] Seeds =
        {
            "UI.MainInterface", "InputSystemHandler", "ObjectLoader", "FrequencyManagement.FrequencyManager", "DynamicAirportManager",
            "FisRangeManager", "SpeechEngine.SpeechGenerator", "ATC.AudioManager", "ATC.ChimeTrigger",
            "Speech.SpeechStateHandler", "ControllerVoices.ControllerCharacterManager", "MetarDownloader", "RunwayBacktrackGenerator", "VectorPathGenerator", "AccentLookup", "Tutorial.TutorialPanel", "UI.DonutSpawner",
            "EasterEggs.SnowController", "Debugging.FpsDisplay",
        };

        // Program components each owner has its own of (a validator or typewriter per panel); other program components are one in
        // the scene, made under the first owner that refers to them when they are parts of the interface.
        public static readonly HashSet<string> OwnComponents = new HashSet<string> { "UI.PasswordValidator", "UI.TypewriterEffect" };

        // ProjectMaster.instantiatePrefabs: the prefab that holds the interface and the managers (so that a defaults reset, which
        // destroys the other scene roots, keeps them).
        public const string ProgramPrefab = "Program";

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

        // Scripts of the main windows that the interface does not refer to: they live on that window.
        public static readonly (string window, string[] scripts)[] WindowScripts =
        {
            ("ATCInterface", new[] { "CommunicationActionPanel", "UI.MoveableKeyboardController", "UI.ActionOverlay", "MicInputIcon", "UI.MicrophoneIcon", "UI.MidAirFlightPanel" }),
        };

        // Buttons of the main windows that no field or "...Button" method names: (window, button, MainInterface method, parent object
        // below the window).
        public static readonly (string window, string button, string method, string parent)[] WindowButtons =
        {
            ("TermsOfUse", "acceptButton", "ContinueFromTermsOfUse", "group2"),
            ("TermsOfUse", "declineButton", "DeclineAgreements", "group2"),
            ("TermsOfUse", "backButton", "ContinueFromTermsOfUse", "group1"),
            ("PrivacyPolicy", "acceptButton", "ContinueFromPrivacyPolicy", "group2"),
            ("PrivacyPolicy", "declineButton", "DeclineAgreements", "group2"),
            ("PrivacyPolicy", "backButton", "ContinueFromPrivacyPolicy", "group1"),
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

        // The input actions asset the PlayerInput of InputManager uses; each action calls InputManager.On<Action>.
        public const string InputActionsFile = "Controls.inputactions";

        // MainInterface.rebindElements: the rebindable actions in the order of the bridge's key_bindings slots.
        public static readonly string[] RebindActions = { "PushToTalk", "DoActionOne", "ToggleBringToFront", "ToggleTaxiArrows" };
    }
}
