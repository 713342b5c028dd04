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

    static T Get<T>(object o, string field) => (T)Wire.Get(o, field);

    /// <summary>The loaded scene; with <c>services</c>, the account service stand-in on a free loopback port, where the program's settings point.</summary>
    sealed class Ui : IDisposable
    {
        readonly System.Net.HttpListener services;
        readonly string keyFile;
        public readonly Component Main;

        public Ui(bool services = false, bool fresh = true, bool agreed = true)
        {
            if (services)
            {
                Environment.SetEnvironmentVariable("SERVICES_DATA_PATH", Temp("services"));
                int port = TestScene.FreePort();
                this.services = Services.Program.Start(port);
                Environment.SetEnvironmentVariable("UNITY_WEBREQUEST_REDIRECT", $"http://127.0.0.1:{port}");
                Environment.SetEnvironmentVariable("SERVER_URL", $"http://127.0.0.1:{port}/");
            }
            // the bridge's key-binding file is put back as it was when the scene goes
            if (System.IO.File.Exists(Constants.serverConfigFilePath)) keyFile = System.IO.File.ReadAllText(Constants.serverConfigFilePath);
            TestScene.Clear();
            if (fresh) PlayerPrefs.DeleteAll();
            if (fresh) Updated();
            // a returning player has seen the agreements and the first-run modals
            if (fresh && agreed) foreach (var key in new[] { "agreementsSeen", "firststart", "mainMenuIntro", "dontShowDataAnalyticsModal" }) PlayerPrefs.SetInt(key, 1);
            PlayerLoop.Initialize();
            Host.Scene.Build();
            Main = Part("UI.MainInterface");
        }

        /// <summary>The shipped version's one reset of the preferences is behind the player.</summary>
        public static void Updated()
        {
            foreach (var version in Constants.resetPlayerPrefsOnVersion) PlayerPrefs.SetInt("ResetPrefs_" + version, 1);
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
        public Component Part(string type) => UnityEngine.Object.FindObjectsOfType<Component>().FirstOrDefault(Host.Scene.FindType(type).IsInstanceOfType);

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

        public void Slide(string name, string value)
        {
            Host.Commands.Slide(name, value);
            PlayerLoop.RunFrame();
        }

        public void Choose(string name, string item)
        {
            Host.Commands.Choose(name, item);
            PlayerLoop.RunFrame();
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
            if (keyFile != null) System.IO.File.WriteAllText(Constants.serverConfigFilePath, keyFile);
            if (services == null) return;
            services.Close();
            Environment.SetEnvironmentVariable("UNITY_WEBREQUEST_REDIRECT", null);
            Environment.SetEnvironmentVariable("SERVER_URL", null);
        }
    }

    // ---- J2 ----

    [Fact]
    public void First_run_shows_disclaimer_for_25_seconds_then_terms_privacy_and_login()
    {
        using var ui = new Ui(agreed: false);
        Assert.True(ui.Shows("Disclaimer"));
        // a modal not open takes no click (the upsell's cancel would let the first-run intro open over the disclaimer), nor do the
        // upsell's buttons outside it or another window's
        ui.Click("basePackageUpsellModal/cancelButton");
        ui.Click("upsellBuyNowButton");
        ui.Click("closeOptionsButton");
        Assert.Equal("Disclaimer", ui.Window);
        var agree = ui.Find<ButtonManager>("agreeButton");
        ui.Frames(24 * 20);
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
        Assert.False(ui.Modal("introModal"));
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
        // the legal pages open from the account and go back to it
        foreach (var page in new[] { "TermsOfUse", "PrivacyPolicy" })
        {
            ui.Click(char.ToLower(page[0]) + page.Substring(1) + "Button");
            Assert.Equal(page, ui.Window);
            ui.Click(page + "/group1/backButton");
            Assert.Equal("Account", ui.Window);
        }
        ui.Click("logoutButton");
        Assert.Equal("Login", ui.Window);
        Assert.False(ui.Session.IsLoggedIn);
        ui.Click("loggedOutModal/confirmButton");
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
    public void Password_reset_link_is_asked_for_from_the_login_panel()
    {
        using var ui = new Ui(services: true);
        ui.Account("forgetful", "forgetful@example.org", "password1");
        Assert.True(ui.Shows("Login"));
        ui.Click("forgotPasswordButton");
        ui.Type("passwordResetEmailInput", "forgetful@example.org");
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
        Assert.True(ui.Until(() => ui.Modal("basePackageUpsellModal")));
        ui.Click("basePackageUpsellModal/cancelButton");
        ui.Click("accountButton");
        var panel = ui.Part("UI.AccountManagementPanel");
        // the service offers no other version
        ui.Frames(10);
        Assert.Empty(Get<CustomDropdown>(panel, "versionDropdown").items);

        // the chat account is linked in the browser, with the session in the link
        Assert.Equal("Discord Not Linked", Get<TMPro.TextMeshProUGUI>(panel, "discordUserName").text);
        Assert.False(Get<GameObject>(panel, "unlinkDiscordButton").activeSelf);
        string opened = null;
        Application.LogCallback see = (text, stack, type) => opened = text.StartsWith("Application.OpenURL: ") ? text : opened;
        Application.logMessageReceived += see;
        ui.Click("linkDiscordButton");
        Application.logMessageReceived -= see;
        Assert.EndsWith("/discord/account/create/" + ui.Session.SessionId, opened);

        ui.Click("changePasswordButton");
        ui.Type("Account/passwordValidator/passwordBase", "password9");
        ui.Type("Account/passwordValidator/passwordConfirm", "password9");
        ui.Click("Account/passwordValidator/enterButton");
        Assert.True(ui.Until(() => ui.Modal("passwordUpdatedModal")));
        ui.Click("passwordUpdatedModal/confirmButton");

        void Email(string email)
        {
            ui.Click("updateEmailButton");
            ui.Type("emailBase", email);
            ui.Type("emailConfirm", email);
            ui.Click("EmailValidator/enterButton");
        }
        Email("neighbour@example.org");
        Assert.StartsWith("Email is already in use!", ui.NextError());
        Email("Counted@Example.org");
        Assert.True(ui.Until(() => ui.Modal("emailUpdateConfirmModal")));
        ui.Click("emailUpdateConfirmModal/confirmButton");

        ui.Type("versionPasswordInput", "beta-pass");
        ui.Click("unlockVersionButton");
        ui.Frames(10);
        Assert.False(Get<NotificationManager>(panel, "unlockingVersionNotification").isOn);
        Assert.Empty(Get<CustomDropdown>(panel, "versionDropdown").items);
        ui.Type("productCodeInput", "GIFT-0001");
        ui.Click("redeemProductButton");
        Assert.True(ui.Until(() => Get<TMPro.TMP_InputField>(Wire.Get(panel, "productCodeInput"), "inputText").text == ""));
        Assert.Empty(ui.Session.ProductOwnedIds);

        ui.Click("logoutButton");
        Assert.True(ui.Modal("loggedOutModal"));
        ui.Click("loggedOutModal/confirmButton");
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
            Assert.Equal(SpeechEngine.SpeechGenerator.SpeechVoiceQuality.Local, Get<VoiceQualityValue>(Wire.Get(options, "controllerVoiceQualityGroup"), "voiceQualitySetting").speechVoiceQuality);

            // the options are the main menu's: none before the sign-in
            Assert.True(ui.Shows("Login"));
            ui.Click("optionsButton");
            Assert.Equal("Login", ui.Window);
            Wire.Call(ui.Main, "OpenWindow", "MainMenu");
            // the analytics consent given at the menu's modal is the options' switch, kept when they close
            Get<ModalWindowManager>(ui.Main, "dataAnalyticsModal").Open();
            ui.Click("dataAnalyticsModal/confirmButton");
            ui.Click("optionsButton");
            Assert.Equal("Options", ui.Window);
            ui.Slide("voiceVolumeSlider", "40");
            ui.Slide("enrouteDensitySlider", "4.6");
            Assert.Equal("5", O<TMPro.TextMeshProUGUI>("trafficEnrouteDensityValue").text);
            ui.Choose("targetFpsDropdown", "120");
            ui.Choose("vfrFallbackRegionDropdown", "UK");
            ui.Choose("OptionsWindowManager.controllerVoiceQualityGroup.voiceQualityDropdown", "Premium");
            ui.Choose("autoRespondDropdown", "Copilot");
            ui.Click("streamerModeSwitch");
            ui.Click("dynamicCopilotVoiceSwitch");
            ui.Choose("dynamicCopilotGenderDropdown", "Female");
            ui.Click("activeTrafficSwitch");
            ui.Click("gsxDepartureSwitch");
            Assert.True(O<GameObject>("inactiveTrafficCover").activeSelf);
            ui.Click("closeOptionsButton");
            Assert.Equal("MainMenu", ui.Window);
            Assert.Equal(120, Application.targetFrameRate);
            Assert.Equal(0.4f, PlayerPrefs.GetFloat("VoiceVolume"), 3);
            Assert.Equal(1, PlayerPrefs.GetInt("ShareDataAnalytics"));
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
            Assert.Equal(2, Get<CustomDropdown>(Wire.Get(options, "controllerVoiceQualityGroup"), "voiceQualityDropdown").selectedItemIndex);
            Assert.True(O<SwitchManager>("streamerModeSwitch").isOn);
            Assert.Equal(TMPro.TMP_InputField.ContentType.Password, O<TMPro.TMP_InputField>("idFieldIFR").contentType);
            Assert.True(O<SwitchManager>("shareDataAnalyticsSwitch").isOn);
            Assert.True(O<SwitchManager>("dynamicCopilotVoiceSwitch").isOn);
            Assert.Equal(1, O<CustomDropdown>("dynamicCopilotGenderDropdown").selectedItemIndex);
            Assert.False(O<SwitchManager>("activeTrafficSwitch").isOn);
            Assert.Equal((true, false), (O<SwitchManager>("gsxDepartureSwitch").isOn, O<SwitchManager>("gsxArrivalSwitch").isOn));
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
            Wire.Call(ui.Main, "OpenWindow", "MainMenu");
            ui.Click("optionsButton");
            ui.Slide("voiceVolumeSlider", "10");
            ui.Click("uiSoundsSwitch");
            Assert.Equal(0.1f, PlayerPrefs.GetFloat("VoiceVolume"), 3);
            ui.Click("resetAudioDefaultsButton");
            Assert.Equal(100, Get<UnityEngine.UI.Slider>(options, "voiceVolumeSlider").value);
            Assert.Equal(1f, PlayerPrefs.GetFloat("VoiceVolume"));
            Assert.True(Get<SwitchManager>(options, "uiSoundsSwitch").isOn);
            Assert.False((bool)Wire.Call(options, "ApplyExternalLiveTraffic", true));
            Assert.False(Get<SwitchManager>(options, "liveTrafficSwitch").isOn);
            ui.Slide("parkedDensitySlider", "9");
            Wire.Call(options, "SaveSettings");
            Assert.Equal(0.9f, PlayerPrefs.GetFloat("TrafficParked"), 3);

            // restoring all defaults (as the main menu does each time it opens) clears what a flight left in the scene, not the
            // program, the camera or the traffic root
            var stray = new GameObject("Stray");
            var traffic = new GameObject("AITraffic");
            ui.Click("restoreAllDefaultsButton");
            ui.Frames(1);
            Assert.True(stray == null);
            Assert.False(traffic == null);
            Assert.False(ui.Main == null);

            ui.Click("deletePlayerPrefsButton");
            Assert.False(PlayerPrefs.HasKey("TrafficParked"));
            ui.Dispose();
            ui = new Ui(fresh: false);
            Assert.True(ui.Until(() => PlayerPrefs.HasKey("FirstStartOptions")));
            Assert.Equal(0.5f, PlayerPrefs.GetFloat("TrafficParked"));
            Assert.Equal(5, Get<UnityEngine.UI.Slider>(ui.Part("UI.OptionsWindowManager"), "parkedDensitySlider").value);

            // a version-1 install's voice choices (2 Basic, 3 Premium) load as Local and Premium
            ui.Dispose();
            PlayerPrefs.DeleteAll();
            Ui.Updated();
            PlayerPrefs.SetInt("FirstStartOptions", 1);
            PlayerPrefs.SetInt("ControllerVoiceQuality", 2);
            PlayerPrefs.SetInt("TrafficVoiceQuality", 3);
            ui = new Ui(fresh: false);
            options = ui.Part("UI.OptionsWindowManager");
            Assert.True(ui.Until(() => PlayerPrefs.HasKey("ControllerVoiceQualityV3")));
            Assert.Equal((int)SpeechEngine.SpeechGenerator.SpeechVoiceQuality.Local, PlayerPrefs.GetInt("ControllerVoiceQualityV3"));
            Assert.Equal((int)SpeechEngine.SpeechGenerator.SpeechVoiceQuality.Premium, PlayerPrefs.GetInt("TrafficVoiceQualityV3"));
            Assert.Equal(2, Get<CustomDropdown>(Wire.Get(options, "trafficVoiceQualityGroup"), "voiceQualityDropdown").selectedItemIndex);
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
            Wire.Call(ui.Main, "OpenWindow", "Options");
            ui.Click(row + "/rebindButton");
            Assert.True(ui.Modal(row + "/keyRebindModal"));
            Assert.Equal("Press the key to bind, or Escape to cancel.", ui.Find<ModalWindowManager>(row + "/keyRebindModal").windowDescription.text);
            ui.Key("F5");
            Assert.False(ui.Modal(row + "/keyRebindModal"));
            Assert.Equal(116, KeyFile()[0]);
            Assert.Equal("F5", ui.Find<TMPro.TMP_Text>(row + "/bindingDisplayNameText").text);
            Assert.Contains("f5", PlayerPrefs.GetString(UI.KeyRebindElement.rebindPrefKeyPrefix));

            ui.Dispose();
            Assert.Equal(0, KeyFile()[0]);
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
        Wire.Call(ui.Main, "OpenWindow", "Options");
        ui.Click(row + "/rebindButton");
        ui.Key("ContextMenu");
        Assert.Equal("The key contextmenu is not supported. Please select another.", ui.Error());
        Assert.Equal(0, KeyFile()[3]);
        ui.Click(row + "/rebindButton");
        ui.Click("KeyRebindElement ToggleBringToFront/rebindButton");
        Assert.False(ui.Modal("KeyRebindElement ToggleBringToFront/keyRebindModal"));
        ui.Key("Escape");
        Assert.False(ui.Modal(row + "/keyRebindModal"));
        ui.Click(row + "/rebindButton");
        ui.Key("PageUp");
        Assert.Equal(33, KeyFile()[3]);
        ui.Click(row + "/clearBindingButton");
        Assert.Equal(0, KeyFile()[3]);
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
        Wire.Call(ui.Main, "OpenWindow", "ATCInterface");
        Press("<Joystick>/trigger", true);
        Assert.True(down.Value);
        Press("<Joystick>/trigger", false);
        Assert.False(down.Value);
        // released after leaving the ATC screen, push-to-talk still ends
        Press("<Joystick>/trigger", true);
        Wire.Call(ui.Main, "OpenWindow", "MainMenu");
        Press("<Joystick>/trigger", false);
        Assert.False(down.Value);

        // bound to a key, the bridge hears it; the program ignores the key itself
        ui.Click("optionsButton");
        ui.Click("KeyRebindElement PushToTalk/rebindButton");
        ui.Key("F6");
        Assert.Equal(117, KeyFile()[0]);
        Wire.Call(ui.Main, "OpenWindow", "ATCInterface");
        Press("<Keyboard>/f6", true);
        Assert.False(down.Value);
        Press("<Keyboard>/f6", false);
    }

    // ---- J31 ----

    static Component Of(Transform t, string type) => t.gameObject.GetComponent(Host.Scene.FindType(type));
    static int Live(Transform t) => t.Cast<Transform>().Count(c => c != null);

    [Fact]
    public void Signed_in_player_gets_no_message_of_the_day_and_sees_store_and_roadmap_with_nothing_owned()
    {
        using var ui = new Ui(services: true);
        ui.Account("shopper1", "shopper@example.org", "password1");
        Assert.True(ui.Shows("Login"));
        ui.SignIn("shopper1", "password1");
        Assert.True(ui.Shows("MainMenu"));
        // after the welcome, the upsell (nothing is owned); then the message of the day, of which the service has none
        Assert.True(ui.Until(() => ui.Modal("basePackageUpsellModal")));
        Assert.Equal("Base Package", ui.Find<ModalWindowManager>("basePackageUpsellModal").windowTitle.text);
        ui.Click("basePackageUpsellModal/cancelButton");
        Assert.True(ui.Until(() => Get<bool>(ui.Main, "initializedMessageOfTheDay")));
        Assert.Equal(0f, Get<CanvasGroup>(Wire.Get(ui.Main, "messageOfTheDayBox"), "canvasGroup").alpha);

        ui.Click("storeButton");
        var store = ui.Part("UI.StorePanel");
        var products = Get<Transform>(store, "productHolder");
        Assert.True(ui.Until(() => products.childCount == 3));
        var items = products.Cast<Transform>().Select(t => Of(t, "UI.ProductItem")).ToList();
        Assert.All(items, item => Assert.False(Get<GameObject>(item, "ownedCheck").activeSelf));
        Get<UnityEngine.UI.Toggle>(items[2], "selectionToggle").isOn = true;
        Assert.Equal("Supporter Upgrade", Get<TMPro.TextMeshProUGUI>(store, "selectedName").text);
        Assert.Equal("$10.00", Get<TMPro.TextMeshProUGUI>(store, "selectedPrice").text);
        Assert.False(Get<GameObject>(store, "selectedOwnedCheck").activeSelf);

        ui.Click("mainMenuButton");
        ui.Click("roadmapButton");
        var roadmap = ui.Part("UI.RoadmapPanel");
        var holder = Get<Transform>(roadmap, "itemHolder");
        ui.Frames(1);
        Assert.Equal(5, holder.childCount);
        var vfr = Of(holder.GetChild(2), "UI.RoadmapItem");
        Assert.True(Get<GameObject>(vfr, "experimentalBadge").activeSelf);
        Assert.True(Get<GameObject>(Of(holder.GetChild(0), "UI.RoadmapItem"), "completedCheck").activeSelf);
        Get<UnityEngine.UI.Toggle>(vfr, "selectionToggle").isOn = true;
        var text = Get<TMPro.TextMeshProUGUI>(Wire.Get(roadmap, "description"), "description");
        Assert.True(ui.Until(() => text.text == "Circuits, joins and en-route services."));
    }

    [Fact]
    public void Logs_info_boxes_messages_of_the_day_and_radio_entries_show_what_they_are_given()
    {
        using var ui = new Ui();
        var log = ui.Part("UI.TransmissionLogController");
        var logs = Get<Transform>(log, "logHolder");
        Get<LogEvent>(log, "onLogCommunication").Invoke("Speedbird 12, climb FL120", UI.TransmissionLogType.ATC, true);
        Wire.Call(log, "ClearAllLogs");
        ui.Frames(1);
        Assert.Equal(0, Live(logs));

        var boxes = ui.Part("UI.InfoBoxController");
        var shown = Get<Transform>(boxes, "infoBoxHolder");
        var update = Get<InfoBoxItemEvent>(boxes, "onUpdateInfoBoxItems");
        var data = new AICommunicationSystem.InfoBoxItemData();
        data.NewInfoBoxItem("Squawk", "4521");
        data.NewInfoBoxItem("Runway", "two six left");
        update.Invoke(data);
        Assert.Equal("Two Six Left", Get<TMPro.TextMeshProUGUI>(Of(shown.GetChild(1), "UI.InfoBoxItem"), "infoText").text);
        data = new AICommunicationSystem.InfoBoxItemData { additive = true };
        data.NewInfoBoxItem("QNH", "1013");
        update.Invoke(data);
        ui.Frames(1);
        Assert.Equal(3, Live(shown));
        data = new AICommunicationSystem.InfoBoxItemData();
        data.ClearInfoBoxes();
        update.Invoke(data);
        ui.Frames(1);
        Assert.Equal(0, Live(shown));
        Assert.True(Get<GameObject>(boxes, "title").activeSelf);

        var box = Wire.Get(ui.Main, "messageOfTheDayBox");
        MOTD.MOTDHandler.AddMessageOfTheDayObject(new MOTD.MOTDObject("Maintenance", "Servers down at 02:00Z"));
        MOTD.MOTDHandler.AddMessageOfTheDayObject(new MOTD.MOTDObject("New", "VFR circuits"));
        MOTD.MOTDHandler.AddMessageOfTheDayObject(new MOTD.MOTDObject("Event", "Fly-in Saturday"));
        try
        {
            Wire.Call(box, "OnInitialize");
            Assert.Equal(1f, Get<CanvasGroup>(box, "canvasGroup").alpha);
            Assert.Equal("1/3", Get<TMPro.TextMeshProUGUI>(box, "countText").text);
            Assert.False(Get<UnityEngine.UI.Button>(box, "scrollArrowLeft").interactable);
            ui.Click("scrollArrowRight");
            Assert.Equal("2/3", Get<TMPro.TextMeshProUGUI>(box, "countText").text);
            ui.Click("scrollArrowLeft");
            Assert.Equal("1/3", Get<TMPro.TextMeshProUGUI>(box, "countText").text);
            Wire.Call(box, "TryScrollRight");
            Wire.Call(box, "TryScrollRight");
            Wire.Call(box, "TryScrollRight");
            Assert.Equal("Fly-in Saturday", Get<TMPro.TextMeshProUGUI>(box, "messageText").text);
            Assert.Equal("3/3", Get<TMPro.TextMeshProUGUI>(box, "countText").text);
            Assert.False(Get<UnityEngine.UI.Button>(box, "scrollArrowRight").interactable);
        }
        finally { MOTD.MOTDHandler.ClearMessagesOfTheDay(); }

        // the radio list: a set per frequency type; a click tunes COM1 here (COM2 is tuned only through the simulator)
        var radios = ui.Part("UI.AirportRadioListPanel");
        Get<List<Airport>>(radios, "listedAirports").Add(new Airport
        {
            icaoId = "EGKK", name = "Gatwick",
            comms = new List<CommDetails>
            {
                new CommDetails("124.230") { frequency = Frequency.Tower },
                new CommDetails("121.805") { frequency = Frequency.Ground },
                new CommDetails("121.955") { frequency = Frequency.Ground },
            },
        });
        Wire.Call(radios, "OnAirportButtonClicked", 0);
        var sets = Get<Transform>(radios, "commSetHolder");
        Assert.Equal(2, sets.childCount);
        Assert.Equal("Ground", Get<TMPro.TextMeshProUGUI>(Of(sets.GetChild(1), "UI.RadioCommSet"), "titleText").text);
        var entry = Get<Transform>(Of(sets.GetChild(1), "UI.RadioCommSet"), "commHolder").GetChild(1);
        var tuned = new List<string>();
        Get<StringEvent>(Of(entry, "UI.RadioCommEntry"), "onTryTuneFrequency").OnEvent += tuned.Add;
        var button = entry.GetComponentInChildren<UnityEngine.UI.Button>(false).gameObject;
        void Press(UnityEngine.EventSystems.PointerEventData.InputButton which) => UnityEngine.EventSystems.ExecuteEvents.Execute(button,
            new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current) { button = which }, UnityEngine.EventSystems.ExecuteEvents.pointerClickHandler);
        Press(UnityEngine.EventSystems.PointerEventData.InputButton.Right);
        Assert.Empty(tuned);
        Press(UnityEngine.EventSystems.PointerEventData.InputButton.Left);
        Assert.Equal(new[] { "121.955" }, tuned);
        Assert.Equal(0f, Get<CanvasGroup>(radios, "canvasGroup").alpha);
    }

    // ---- J32 ----

    /// <summary>A microphone: the stand-in's one device plays this tone (a WAV file) from the start of each recording.</summary>
    static string Microphone(float seconds = 2f)
    {
        var tone = AudioClip.Create("tone", (int)(16000 * seconds), 1, 16000, false);
        tone.SetData(Enumerable.Range(0, tone.samples).Select(i => 0.5f * Mathf.Sin(i * 0.2f)).ToArray(), 0);
        string wav = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ui-tests-" + Environment.ProcessId, "mic.wav");
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(wav));
        System.IO.File.WriteAllBytes(wav, SaveWav.Save("mic", tone));
        return wav;
    }

    [Fact]
    public void Tutorial_plays_the_voice_over_records_the_player_with_a_waveform_and_plays_it_back()
    {
        Environment.SetEnvironmentVariable(UnityEngine.Microphone.WavSetting, Microphone());
        try
        {
            using var ui = new Ui();
            var panel = ui.Part("Tutorial.TutorialPanel");
            string Shown(object owner, string manager) { var wm = Get<WindowManager>(owner, manager); return wm.windows[wm.currentWindowIndex].windowName; }
            ui.Frames(2);
            ui.Click("interactiveTutorialButton");
            Assert.Equal("TutorialChapterSelection", Shown(panel, "windowManager"));
            ui.Click("TutorialChapterSelection/backButton");
            Assert.Equal("Selection", Shown(panel, "windowManager"));
            ui.Click("interactiveTutorialButton");
            ui.Click("startTutorialButton");
            Assert.Equal("InteractiveTutorial", Shown(panel, "windowManager"));
            // the shipped chapter: a voice-over (a blank second), a recording, its playback, each on its page
            var tutorial = ui.Part("Tutorial.InteractiveTutorialController");
            var next = Get<ButtonManager>(tutorial, "nextButton");
            var voice = Get<AudioSource>(tutorial, "voPlaybackSource");
            Assert.True(Get<UnityEngine.UI.Image>(tutorial, "voFillbar").gameObject.activeInHierarchy);
            Assert.Equal("STEP 1/3", Get<TMPro.TextMeshProUGUI>(tutorial, "stepHeaderText").text);
            Assert.True(voice.isPlaying);
            Assert.False(next.isInteractable);
            Assert.True(ui.Until(() => next.isInteractable, 40));
            Assert.Equal(1f, Get<UnityEngine.UI.Image>(tutorial, "voFillbar").fillAmount);

            ui.Click("nextButton");
            Assert.Equal("UserRecording", Shown(tutorial, "pageWindowManager"));
            Assert.Equal("Ground, radio check.", Get<TMPro.TextMeshProUGUI>(tutorial, "recordingTextToRead").text);
            Assert.False(next.isInteractable);
            ui.Click("clickStartRecordingButton");
            Assert.True(Get<GameObject>(tutorial, "stopRecordingButton").activeSelf);
            System.Threading.Thread.Sleep(300);
            ui.Frames(2);
            var waveform = (Texture2D)Get<UnityEngine.UI.RawImage>(ui.Part("Tutorial.TutorialWaveformDrawer"), "imageTarget").texture;
            Assert.Contains(Enumerable.Range(0, 513), x => Enumerable.Range(0, 125).Any(y => (y < 61 || y > 63) && waveform.GetPixel(x, y).a > 0));
            ui.Click("clickStopRecordingButton");
            Assert.True(next.isInteractable);
            var recording = Get<AudioSource>(ui.Part("Tutorial.TutorialMicrophoneController"), "speechPlayback").clip;
            Assert.InRange(recording.length, 0.2f, 2f);
            Assert.True(System.IO.File.Exists(System.IO.Path.Combine(Application.persistentDataPath, "TutorialSpeechCapture.wav")));

            ui.Click("nextButton");
            Assert.Equal("UserPlayback", Shown(tutorial, "pageWindowManager"));
            Assert.Same(recording, voice.clip);
            Assert.True(voice.isPlaying);
            Assert.True(next.isInteractable);
        }
        finally { Environment.SetEnvironmentVariable(UnityEngine.Microphone.WavSetting, null); }
    }

    [Fact]
    public void Microphone_test_needs_a_microphone_and_then_counts_down_listens_and_shows_a_result()
    {
        var ui = new Ui();
        try
        {
            Assert.True(ui.Shows("Login"));
            Wire.Call(ui.Main, "OpenWindow", "MainMenu");
            ui.Click("microphoneTestButton");
            Assert.Equal("MicrophoneTest", ui.Window);
            ui.Click("startTestButton");
            Assert.Equal("No microphone has been selected! Please select a microphone and try again.", ui.Error());
            Assert.Equal("MainMenu", ui.Window);

            ui.Dispose();
            Environment.SetEnvironmentVariable(UnityEngine.Microphone.WavSetting, Microphone());
            ui = new Ui(services: true);
            var test = ui.Part("UI.MicrophoneTest");
            var talk = new List<bool>();
            Get<BoolEvent>(test, "onPushToTalk").OnEvent += talk.Add;
            Assert.True(ui.Shows("Login"));
            Wire.Call(ui.Main, "OpenWindow", "MainMenu");
            ui.Click("microphoneTestButton");
            ui.Click("startTestButton");
            Assert.Equal("5", Get<TMPro.TextMeshProUGUI>(test, "countdownText").text);
            Assert.True(Get<GameObject>(test, "testFrame").activeSelf);
            Assert.True(ui.Until(() => talk.Count == 1, 120));
            Assert.True(ui.Until(() => Get<GameObject>(test, "resultFrame").activeSelf, 600));
            Assert.Equal(new[] { true, false }, talk);
            Assert.False(string.IsNullOrEmpty(Get<TMPro.TextMeshProUGUI>(test, "resultText").text));
            ui.Click("concludeTestButton");
            Assert.Equal("MainMenu", ui.Window);
        }
        finally
        {
            ui.Dispose();
            Environment.SetEnvironmentVariable(UnityEngine.Microphone.WavSetting, null);
        }
    }

    // ---- J33 ----

    [Fact]
    public void Donuts_drop_in_and_go_in_bites_snow_melts_after_ten_seconds_and_ornaments_take_a_bauble()
    {
        using var ui = new Ui();
        float start = Time.time;
        var spawner = ui.Part("UI.DonutSpawner");
        var chomp = Get<AudioSource>(spawner, "audioSource");
        chomp.clip = AudioClip.Create("chomp", 4000, 1, 8000, false);
        // the main menu's donut button shows only with the support pack, which no account here has; a try begins behind that check
        Wire.Call(ui.Main, "OpenWindow", "MainMenu");
        ui.Frames(1);
        var button = ui.Find("donutButton");
        Assert.False(button.activeSelf);
        button.SetActive(true);
        ui.Click("donutButton");
        var donut = Of(Get<Transform>(spawner, "donutHolder").GetChild(0), "EasterEggs.DonutController");
        var image = Get<UnityEngine.UI.Image>(donut, "donutImage");
        var bites = Get<EasterEggs.DonutDataAsset>(spawner, "donutDataAsset").DonutDataEntires.Single(d => d.donutSprites[0] == image.sprite).donutSprites;
        Assert.True(donut.transform.position.y > Screen.height);
        ui.Click("DonutPrefab");
        Assert.Same(bites[1], image.sprite);
        Assert.True(chomp.isPlaying);
        // held, it is thrown, not bitten
        var pointer = new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current);
        UnityEngine.EventSystems.ExecuteEvents.Execute(donut.gameObject, pointer, UnityEngine.EventSystems.ExecuteEvents.pointerDownHandler);
        ui.Frames(4);
        UnityEngine.EventSystems.ExecuteEvents.Execute(donut.gameObject, pointer, UnityEngine.EventSystems.ExecuteEvents.pointerUpHandler);
        Assert.Same(bites[1], image.sprite);
        ui.Click("DonutPrefab");
        ui.Click("DonutPrefab");
        Assert.True(donut == null);

        var snow = ui.Part("EasterEggs.SnowController");
        var flakes = Get<UnityEngine.UI.Image>(snow, "snowImage");
        Assert.True(ui.Until(() => flakes.color.a < 1f, 400));
        Assert.InRange(Time.time - start, 10f, 11f);
        Assert.True(ui.Until(() => snow == null, 200));

        // the scene's ornament hangs one of its baubles
        var ornament = ui.Part("EasterEggs.ChristmasOrnamentController");
        Assert.Contains(Get<UnityEngine.UI.Image>(ornament, "ornamentImage").sprite, Get<List<Sprite>>(ornament, "ornamentSprites"));
    }
}
