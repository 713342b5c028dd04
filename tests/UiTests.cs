using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Michsky.MUIP;
using UnityEngine;
using Xunit;

/// <summary>J2-J5, J31-J33: the interface as host/ loads it (the program's scene), driven by clicks and typing; accounts at the service stand-in.</summary>
public class UiTests
{
    const BindingFlags F = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    static object Get(object o, string field) => o.GetType().GetField(field, F).GetValue(o);
    static T Get<T>(object o, string field) => (T)Get(o, field);
    static object Call(object o, string method, params object[] args) => o.GetType().GetMethod(method, F).Invoke(o, args);

    /// <summary>The loaded scene; with <c>services</c>, the account service stand-in on a free loopback port, where the program's settings point.</summary>
    sealed class Ui : IDisposable
    {
        readonly System.Net.HttpListener services;
        public readonly Component Main;

        public Ui(bool services = false, bool fresh = true, bool agreed = true)
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("UNITY_DATA_PATH")))
            {
                // a copy of the program's data that it may write in (its key-binding file among it)
                string from = System.IO.Path.GetFullPath(AppContext.BaseDirectory + "../../../../stubs/Services/appdata/Data"), to = Temp("Data");
                foreach (string file in System.IO.Directory.GetFiles(from, "*", System.IO.SearchOption.AllDirectories))
                {
                    string target = System.IO.Path.Combine(to, System.IO.Path.GetRelativePath(from, file));
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
                    System.IO.File.Copy(file, target, true);
                }
                Environment.SetEnvironmentVariable("UNITY_DATA_PATH", to);
            }
            if (services)
            {
                Environment.SetEnvironmentVariable("SERVICES_DATA_PATH", Temp("services"));
                var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
                probe.Start();
                int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                this.services = Services.Program.Start(port);
                Environment.SetEnvironmentVariable("UNITY_WEBREQUEST_REDIRECT", $"http://127.0.0.1:{port}");
                Environment.SetEnvironmentVariable("TALTAREX_SERVER_URL", $"http://127.0.0.1:{port}/");
            }
            TestScene.Clear();
            if (fresh) PlayerPrefs.DeleteAll();
            // a returning player has seen the agreements and the first-run modals
            if (fresh && agreed) foreach (var key in new[] { "agreementsSeen", "firststart", "mainMenuIntro", "dontShowDataAnalyticsModal" }) PlayerPrefs.SetInt(key, 1);
            PlayerLoop.Initialize();
            Host.Scene.Build();
            Main = (Component)UnityEngine.Object.FindObjectOfType(Host.Scene.FindType("UI.MainInterface"));
        }

        static string Temp(string name) => System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ui-tests-" + Environment.ProcessId, name);

        public string Window
        {
            get
            {
                var wm = Get<WindowManager>(Main, "windowManger");
                return wm.currentWindowIndex < 0 ? null : wm.windows[wm.currentWindowIndex].windowName;
            }
        }

        public bool Until(Func<bool> condition, int frames = 1500) => TestScene.RunUntil(condition, frames, 20);
        public bool Shows(string window) => Until(() => Window == window);
        public void Frames(int count) => TestScene.Frames(count, 20);
        public GameObject Find(string name) => Host.Commands.Find(name, out _);
        public T Find<T>(string name) => Find(name).GetComponent<T>();
        public Component Part(string type) => (Component)UnityEngine.Object.FindObjectOfType(Host.Scene.FindType(type));

        public void Click(string name)
        {
            Host.Commands.Click(name);
            PlayerLoop.RunFrame();
        }

        public void Type(string name, string text)
        {
            var steps = Host.Commands.Type(name, text);
            while (steps.MoveNext()) PlayerLoop.RunFrame();
        }

        public void Key(string name)
        {
            var steps = Host.Commands.Key(name);
            while (steps.MoveNext()) PlayerLoop.RunFrame();
            Frames(2);
        }

        public bool Modal(string name) => Find<ModalWindowManager>(name).isOn;
        public SessionInformationAsset Session => Get<SessionInformationAsset>(Main, "sessionAsset");

        /// <summary>The error dialog's text (null when none is open), closed as the player would.</summary>
        public string Error()
        {
            var modal = Get<ModalWindowManager>(Part("UI.MainInterfaceErrorHandler"), "fatalErrorModal");
            if (!modal.isOn) return null;
            modal.Close();
            return modal.windowDescription.text;
        }

        public string NextError()
        {
            string error = null;
            Until(() => (error = Error()) != null);
            return error;
        }

        public void SignIn(string name, string password)
        {
            Type("loginNameInput", name);
            Type("loginPasswordInput", password);
            Click("loginButton");
        }

        public void Register(string name, string email, string password, string confirm = null)
        {
            Type("registerNameInput", name);
            Type("emailInput", email);
            Type("Register/passwordValidator/passwordBase", password);
            Type("Register/passwordValidator/passwordConfirm", confirm ?? password);
            Click("Register/passwordValidator/enterButton");
        }

        /// <summary>A request straight to the account service stand-in (what another client of the account would do).</summary>
        public string Post(string path, object body)
        {
            using var http = new System.Net.Http.HttpClient();
            var answer = http.PostAsync(Environment.GetEnvironmentVariable("UNITY_WEBREQUEST_REDIRECT") + path,
                new System.Net.Http.StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(body))).Result;
            return answer.Content.ReadAsStringAsync().Result;
        }

        public void Account(string name, string email, string password) =>
            Post("/lm/api/v1/register_user", new { user_name = name, email, password = CredentialUtilities.EncodePassword(password), hardware_id = "elsewhere" });

        public void Dispose()
        {
            TestScene.Clear();
            if (services == null) return;
            services.Close();
            Environment.SetEnvironmentVariable("UNITY_WEBREQUEST_REDIRECT", null);
            Environment.SetEnvironmentVariable("TALTAREX_SERVER_URL", null);
        }
    }

    // ---- J2 ----

    [Fact]
    public void First_run_shows_disclaimer_for_25_seconds_then_terms_privacy_and_login()
    {
        using var ui = new Ui(agreed: false);
        Assert.True(ui.Shows("Disclaimer"));
        var agree = ui.Find<ButtonManager>("agreeButton");
        ui.Until(() => false, 24 * 20);
        Assert.False(agree.isInteractable);
        Assert.True(ui.Until(() => agree.isInteractable, 2 * 20));
        ui.Click("agreeButton");
        Assert.Equal("TermsOfUse", ui.Window);
        Assert.True(ui.Find("TermsOfUse/group2").activeSelf);
        Assert.False(ui.Find("TermsOfUse/group1").activeSelf);
        ui.Click("TermsOfUse/group2/acceptButton");
        Assert.Equal("PrivacyPolicy", ui.Window);
        ui.Click("PrivacyPolicy/group2/acceptButton");
        Assert.Equal("Login", ui.Window);
        Assert.Equal(1, PlayerPrefs.GetInt("agreementsSeen"));
    }

    // ---- J3 ----

    [Fact]
    public void Registered_account_signs_out_and_in_again()
    {
        using var ui = new Ui(services: true);
        Assert.True(ui.Shows("Login"));
        ui.Click("goToRegisterButton");
        ui.Register("newpilot1", "NewPilot1@Example.org", "password1");
        Assert.True(ui.Until(() => ui.Modal("registrationCompleteModal")));
        ui.Click("registrationCompleteModal/confirmButton");
        Assert.True(ui.Shows("MainMenu"));
        Assert.Equal("newpilot1", ui.Session.UserName);
        Assert.Equal("newpilot1@example.org", ui.Session.UserEmail);
        // the service owns no product: nothing to fly
        Assert.False(ui.Session.HasTaltarexProduct);
        Assert.False(Get<ButtonManager>(ui.Main, "ifrFlyButton").isInteractable);

        ui.Click("accountButton");
        Assert.Equal("Signed in as newpilot1", Get<TMPro.TextMeshProUGUI>(ui.Part("UI.AccountManagementPanel"), "signedInAs").text);
        ui.Click("logoutButton");
        Assert.Equal("Login", ui.Window);
        Assert.False(ui.Session.IsLoggedIn);
        ui.SignIn("newpilot1", "password1");
        Assert.True(ui.Shows("MainMenu"));
        Assert.True(ui.Session.IsLoggedIn);
        Assert.Equal("newpilot1", ui.Session.UserName);
    }

    [Fact]
    public void Registration_checks_name_email_and_passwords_before_the_service_does()
    {
        using var ui = new Ui(services: true);
        ui.Account("takenname", "taken@example.org", "password1");
        Assert.True(ui.Shows("Login"));
        ui.Click("goToRegisterButton");
        ui.Register("longenough", "a@example.org", "password1", "password2");
        Assert.Equal("Passwords do not match!", ui.Error());
        ui.Register("longenough", "a@example.org", "pass123");
        Assert.Equal("Passwords do not match!", ui.Error());
        ui.Register("", "a@example.org", "password1");
        Assert.Equal("User name required!", ui.Error());
        ui.Register("seven77", "a@example.org", "password1");
        Assert.Equal("User name must be at least 8 characters!", ui.Error());
        ui.Register("longenough", "not-an-email", "password1");
        Assert.Equal("Must enter a valid email address!", ui.Error());
        ui.Register("takenname", "b@example.org", "password1");
        Assert.Equal("This user name is already taken.", ui.NextError());
        Assert.False(ui.Session.IsLoggedIn);
    }

    [Fact]
    public void Sign_in_refuses_a_wrong_password_and_restores_a_remembered_session_until_it_ends()
    {
        var ui = new Ui(services: true);
        try
        {
            ui.Account("remembered", "remembered@example.org", "password1");
            Assert.True(ui.Shows("Login"));
            ui.SignIn("remembered", "password2");
            Assert.Equal("User name or password is incorrect. Please try again.", ui.NextError());
            ui.Click("rememberMeToggle");
            ui.SignIn("remembered", "password1");
            Assert.True(ui.Shows("MainMenu"));
            string session = PlayerPrefs.GetString("sessionId");
            Assert.Equal(ui.Session.SessionId, session);

            // the next start signs in with the stored session, the name coming from the service
            ui.Dispose();
            ui = new Ui(services: true, fresh: false);
            Assert.True(ui.Shows("MainMenu"));
            Assert.Equal("remembered", ui.Session.UserName);

            // a session the service ended is refused and forgotten
            ui.Post("/lm/api/v1/logout", new { session_id = session });
            ui.Dispose();
            ui = new Ui(services: true, fresh: false);
            Assert.Equal("Login unsuccessful! Please try again.", ui.NextError());
            Assert.False(PlayerPrefs.HasKey("sessionId"));
            Assert.Equal("Login", ui.Window);
        }
        finally { ui.Dispose(); }
    }

    [Fact]
    public void Password_reset_link_goes_only_to_a_known_email()
    {
        using var ui = new Ui(services: true);
        ui.Account("forgetful", "forgetful@example.org", "password1");
        Assert.True(ui.Shows("Login"));
        ui.Click("forgotPasswordButton");
        ui.Type("passwordResetEmailInput", "nobody@example.org");
        ui.Click("submitForgotPasswordButton");
        Assert.StartsWith("Unable to generate a Password Link", ui.NextError());
        ui.Click("forgotPasswordButton");
        ui.Type("passwordResetEmailInput", "Forgetful@Example.org");
        ui.Click("submitForgotPasswordButton");
        Assert.True(ui.Until(() => ui.Modal("forgotPasswordEmailModal")));
    }

    [Fact]
    public void Account_panel_changes_password_and_email_and_redeems_no_code()
    {
        using var ui = new Ui(services: true);
        ui.Account("accountant", "accountant@example.org", "password1");
        ui.Account("neighbour", "neighbour@example.org", "password1");
        Assert.True(ui.Shows("Login"));
        ui.SignIn("accountant", "password1");
        Assert.True(ui.Shows("MainMenu"));
        ui.Click("accountButton");
        var panel = ui.Part("UI.AccountManagementPanel");
        // the service offers no other version
        ui.Frames(10);
        Assert.Empty(Get<CustomDropdown>(panel, "versionDropdown").items);

        ui.Click("changePasswordButton");
        ui.Type("Account/passwordValidator/passwordBase", "password9");
        ui.Type("Account/passwordValidator/passwordConfirm", "password9");
        ui.Click("Account/passwordValidator/enterButton");
        Assert.True(ui.Until(() => ui.Modal("passwordUpdatedModal")));

        ui.Click("updateEmailButton");
        ui.Type("emailBase", "neighbour@example.org");
        ui.Type("emailConfirm", "neighbour@example.org");
        ui.Click("EmailValidator/enterButton");
        Assert.StartsWith("Email is already in use!", ui.NextError());
        ui.Click("updateEmailButton");
        ui.Type("emailBase", "Counted@Example.org");
        ui.Type("emailConfirm", "Counted@Example.org");
        ui.Click("EmailValidator/enterButton");
        Assert.True(ui.Until(() => ui.Modal("emailUpdateConfirmModal")));
        ui.Click("emailUpdateConfirmModal/confirmButton");

        ui.Type("productCodeInput", "GIFT-0001");
        ui.Click("redeemProductButton");
        Assert.True(ui.Until(() => Get<TMPro.TMP_InputField>(Get(panel, "productCodeInput"), "inputText").text == ""));
        Assert.Empty(ui.Session.ProductOwnedIds);

        ui.Click("logoutButton");
        Assert.True(ui.Modal("loggedOutModal"));
        ui.SignIn("accountant", "password1");
        Assert.StartsWith("User name or password is incorrect", ui.NextError());
        ui.SignIn("accountant", "password9");
        Assert.True(ui.Shows("MainMenu"));
        Assert.Equal("counted@example.org", ui.Session.UserEmail);
    }

    // ---- J4 ----

    [Fact]
    public void Options_start_at_defaults_are_saved_on_close_and_loaded_at_the_next_start()
    {
        var ui = new Ui();
        try
        {
            var options = ui.Part("UI.OptionsWindowManager");
            T O<T>(string field) => Get<T>(options, field);
            // a first start writes the defaults
            Assert.True(ui.Until(() => O<UnityEngine.UI.Slider>("voiceVolumeSlider").value == 100));
            Assert.Equal(5, O<UnityEngine.UI.Slider>("parkedDensitySlider").value);
            Assert.Equal(3, O<CustomDropdown>("targetFpsDropdown").selectedItemIndex);
            Assert.Equal(SpeechEngine.SpeechGenerator.SpeechVoiceQuality.Local, Get<VoiceQualityValue>(Get(options, "controllerVoiceQualityGroup"), "voiceQualitySetting").speechVoiceQuality);

            ui.Click("optionsButton");
            Assert.Equal("Options", ui.Window);
            O<UnityEngine.UI.Slider>("voiceVolumeSlider").value = 40;
            O<UnityEngine.UI.Slider>("enrouteDensitySlider").value = 4.6f;
            Assert.Equal("5", O<TMPro.TextMeshProUGUI>("trafficEnrouteDensityValue").text);
            O<CustomDropdown>("targetFpsDropdown").ChangeDropdownInfo(6);
            O<CustomDropdown>("vfrFallbackRegionDropdown").ChangeDropdownInfo(2);
            Get<CustomDropdown>(Get(options, "controllerVoiceQualityGroup"), "voiceQualityDropdown").ChangeDropdownInfo(2);
            O<CustomDropdown>("autoRespondDropdown").ChangeDropdownInfo(0);
            ui.Click("streamerModeSwitch");
            ui.Click("shareDataAnalyticsSwitch");
            ui.Click("dynamicCopilotVoiceSwitch");
            O<CustomDropdown>("dynamicCopilotGenderDropdown").ChangeDropdownInfo(1);
            ui.Click("activeTrafficSwitch");
            Assert.True(O<GameObject>("inactiveTrafficCover").activeSelf);
            ui.Click("closeOptionsButton");
            Assert.Equal("MainMenu", ui.Window);
            Assert.Equal(120, Application.targetFrameRate);
            Assert.Equal(0.4f, PlayerPrefs.GetFloat("VoiceVolume"), 3);
            Assert.Equal(0.46f, PlayerPrefs.GetFloat("TrafficEnroute"), 3);
            Assert.Equal((int)AICommunicationSystem.VfrFallbackRegion.UK, PlayerPrefs.GetInt("VfrFallbackRegion"));
            Assert.Equal((int)ControllerVoices.VoiceGender.Female, PlayerPrefs.GetInt("DynamicCopilotGender"));

            ui.Dispose();
            ui = new Ui(fresh: false);
            options = ui.Part("UI.OptionsWindowManager");
            Assert.True(ui.Until(() => O<UnityEngine.UI.Slider>("voiceVolumeSlider").value == 40));
            Assert.Equal(5, O<UnityEngine.UI.Slider>("enrouteDensitySlider").value);
            Assert.Equal(6, O<CustomDropdown>("targetFpsDropdown").selectedItemIndex);
            Assert.Equal(2, O<CustomDropdown>("vfrFallbackRegionDropdown").selectedItemIndex);
            Assert.Equal(2, Get<CustomDropdown>(Get(options, "controllerVoiceQualityGroup"), "voiceQualityDropdown").selectedItemIndex);
            Assert.True(O<SwitchManager>("streamerModeSwitch").isOn);
            Assert.Equal(TMPro.TMP_InputField.ContentType.Password, O<TMPro.TMP_InputField>("idFieldIFR").contentType);
            Assert.True(O<SwitchManager>("shareDataAnalyticsSwitch").isOn);
            Assert.True(O<SwitchManager>("dynamicCopilotVoiceSwitch").isOn);
            Assert.Equal(1, O<CustomDropdown>("dynamicCopilotGenderDropdown").selectedItemIndex);
            Assert.False(O<SwitchManager>("activeTrafficSwitch").isOn);
        }
        finally { ui.Dispose(); }
    }

    [Fact]
    public void Deleted_prefs_bring_back_the_defaults_and_old_voice_choices_carry_over()
    {
        var ui = new Ui();
        try
        {
            var options = ui.Part("UI.OptionsWindowManager");
            Get<UnityEngine.UI.Slider>(options, "voiceVolumeSlider").value = 10;
            ui.Click("uiSoundsSwitch");
            Call(options, "ResetAudioDefaults");
            Assert.Equal(100, Get<UnityEngine.UI.Slider>(options, "voiceVolumeSlider").value);
            Assert.True(Get<SwitchManager>(options, "uiSoundsSwitch").isOn);
            Assert.False((bool)Call(options, "ApplyExternalLiveTraffic", true));
            Assert.False(Get<SwitchManager>(options, "liveTrafficSwitch").isOn);
            ui.Click("parkedDensitySlider");
            Get<UnityEngine.UI.Slider>(options, "parkedDensitySlider").value = 9;
            Call(options, "SaveSettings");
            Assert.Equal(0.9f, PlayerPrefs.GetFloat("TrafficParked"), 3);

            // the main menu clears what a flight left in the scene, not the program, the camera or the traffic root
            var stray = new GameObject("Stray");
            var traffic = new GameObject("AITraffic");
            Call(ui.Main, "OpenWindow", "MainMenu");
            ui.Frames(1);
            Assert.True(stray == null);
            Assert.False(traffic == null);
            Assert.False(ui.Main == null);

            Call(ui.Main, "DeletePlayerPrefs");
            ui.Dispose();
            ui = new Ui(fresh: false);
            Assert.True(ui.Until(() => PlayerPrefs.HasKey("FirstStartOptions")));
            Assert.Equal(0.5f, PlayerPrefs.GetFloat("TrafficParked"));
            Assert.Equal(5, Get<UnityEngine.UI.Slider>(ui.Part("UI.OptionsWindowManager"), "parkedDensitySlider").value);

            // a version-1 install's voice choices (2 Basic, 3 Premium) load as Local and Premium
            ui.Dispose();
            PlayerPrefs.DeleteAll();
            PlayerPrefs.SetInt("FirstStartOptions", 1);
            PlayerPrefs.SetInt("ControllerVoiceQuality", 2);
            PlayerPrefs.SetInt("TrafficVoiceQuality", 3);
            ui = new Ui(fresh: false);
            options = ui.Part("UI.OptionsWindowManager");
            Assert.True(ui.Until(() => PlayerPrefs.HasKey("ControllerVoiceQualityV3")));
            Assert.Equal((int)SpeechEngine.SpeechGenerator.SpeechVoiceQuality.Local, PlayerPrefs.GetInt("ControllerVoiceQualityV3"));
            Assert.Equal((int)SpeechEngine.SpeechGenerator.SpeechVoiceQuality.Premium, PlayerPrefs.GetInt("TrafficVoiceQualityV3"));
            Assert.Equal(2, Get<CustomDropdown>(Get(options, "trafficVoiceQualityGroup"), "voiceQualityDropdown").selectedItemIndex);
        }
        finally { ui.Dispose(); }
    }

    // ---- J5 ----

    static int[] KeyFile() => KeyBindingMapper.ReadConfigFromFile().key_bindings;

    [Fact]
    public void Push_to_talk_rebound_to_a_key_goes_to_the_bridge_file_and_stays_after_a_restart()
    {
        var ui = new Ui();
        try
        {
            const string row = "KeyRebindElement PushToTalk";
            ui.Frames(2);
            Assert.Equal(0, KeyFile()[0]);
            ui.Click(row + "/rebindButton");
            Assert.True(ui.Modal(row + "/keyRebindModal"));
            ui.Key("F5");
            Assert.False(ui.Modal(row + "/keyRebindModal"));
            Assert.Equal(116, KeyFile()[0]);
            Assert.Equal("F5", ui.Find<TMPro.TMP_Text>(row + "/bindingDisplayNameText").text);
            Assert.Contains("f5", PlayerPrefs.GetString(UI.KeyRebindElement.rebindPrefKeyPrefix));

            KeyBindingMapper.ClearBindingAndAlertMonitor(0);
            ui.Dispose();
            ui = new Ui(fresh: false);
            Assert.True(ui.Until(() => KeyFile()[0] == 116));
            Assert.Equal("F5", ui.Find<TMPro.TMP_Text>(row + "/bindingDisplayNameText").text);
        }
        finally { ui.Dispose(); }
    }

    [Fact]
    public void Rebinding_refuses_keys_the_bridge_lacks_escape_cancels_and_clear_empties_the_slot()
    {
        using var ui = new Ui();
        const string row = "KeyRebindElement DoActionOne";
        ui.Frames(2);
        ui.Click(row + "/rebindButton");
        ui.Key("ContextMenu");
        Assert.Equal("The key contextmenu is not supported. Please select another.", ui.Error());
        Assert.Equal(0, KeyFile()[1]);
        ui.Click(row + "/rebindButton");
        ui.Key("Escape");
        Assert.False(ui.Modal(row + "/keyRebindModal"));
        ui.Click(row + "/rebindButton");
        ui.Key("PageUp");
        Assert.Equal(33, KeyFile()[1]);
        Assert.Equal(0, KeyFile()[0]);
        ui.Click(row + "/clearBindingButton");
        Assert.Equal(0, KeyFile()[1]);
        Assert.Equal("", ui.Find<TMPro.TMP_Text>(row + "/bindingDisplayNameText").text);
    }

    [Fact]
    public void Joystick_push_to_talk_works_only_on_the_atc_screen_and_keys_are_left_to_the_bridge()
    {
        using var ui = new Ui();
        var input = ui.Part("InputManager");
        var down = Get<BoolValue>(input, "pushToTalkDown");
        ui.Frames(2);
        void Press(string control, bool pressed)
        {
            if (pressed) UnityEngine.InputSystem.InputSystem.PressControl(control);
            else UnityEngine.InputSystem.InputSystem.ReleaseControl(control);
            ui.Frames(1);
        }
        Press("<Joystick>/trigger", true);
        Assert.False(down.Value);
        Press("<Joystick>/trigger", false);
        Call(ui.Main, "OpenWindow", "ATCInterface");
        Press("<Joystick>/trigger", true);
        Assert.True(down.Value);
        Press("<Joystick>/trigger", false);
        Assert.False(down.Value);

        // bound to a key, the bridge hears it; the program ignores the key itself
        ui.Click("KeyRebindElement PushToTalk/rebindButton");
        ui.Key("F6");
        Assert.Equal(117, KeyFile()[0]);
        Press("<Keyboard>/f6", true);
        Assert.False(down.Value);
        Press("<Keyboard>/f6", false);
    }
}
