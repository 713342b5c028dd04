/*
 * Runs the login screen, which signs a user in to a remote service. It either posts typed
 * credentials or, when "remember me" is on and a session id is stored, restores that session. The
 * login button, the enter key and auto-login on open all start the ValidateLicense coroutine. That
 * coroutine posts JSON, polls for up to 30 seconds, and on success fills the session asset,
 * fetches messages of the day and products, passes on a token and hands control to the main
 * interface. The "rememberMe", "userName" and "sessionId" keys in PlayerPrefs carry state between
 * runs, and the busy flag blocks a second login attempt while one is in flight.
 */
using Michsky.MUIP;
using MOTD;
using Newtonsoft.Json;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace UI
{
    /// <summary>
    /// OnPanelOpened either shows the form or starts a login straight away, and the tab and enter
    /// key events are handled only while the component is enabled.
    /// </summary>
    public class LoginPanel : MonoBehaviour, IMainUIPanel
    {
        [Header("Login")]
        [SerializeField] private GameObject loginPanel = null;
        [SerializeField] private GameObject loginSpinner = null;
        [SerializeField] private CustomInputField loginNameInput = null;
        [SerializeField] private CustomInputField loginPasswordInput = null;
        [SerializeField] private SwitchManager rememberMeToggle = null;

        [Header("Password Reset")]
        [SerializeField] private GameObject passwordResetDialog = null;
        [SerializeField] private CustomInputField passwordResetEmailInput = null;

        [Header("Refs")]
        [SerializeField] private MainInterfaceErrorHandler errorHandler = null;
        [SerializeField] private MainInterface mainInterface;
        [SerializeField] private SessionInformationAsset sessionAsset;
        [SerializeField] private BoolValue loginRememberMe;

        [Header("Key Events")]
        [SerializeField] private VoidEvent onTabKeyDown;
        [SerializeField] private VoidEvent onEnterKeyDown;

        [Space]
        [SerializeField] private List<CustomInputField> inputFields = new List<CustomInputField>();

        /// <summary>
        /// Seconds a request may stay pending before the coroutine gives up; it is measured with
        /// Time.time, so it counts scaled game time.
        /// </summary>
        private const float loginTimeoutDuration = 30f;
        /// <summary>
        /// Set to Time.time just after each request is sent and read by that request's wait loop.
        /// </summary>
        private float loginTimeoutStart;
        /// <summary>
        /// Set at the start of ValidateLicense and cleared by each failure path; OnLoginButton
        /// returns early while it is true.
        /// </summary>
        private bool busy;

        public void OnGoToRegisterButton()
        {
            mainInterface.OpenWindow("Register");
        }

        /// <summary>
        /// Also subscribed to the enter key event, so pressing enter follows the same checks as
        /// clicking.
        /// </summary>
        public void OnLoginButton()
        {
            if (busy)
                return;
            if (string.IsNullOrEmpty(loginNameInput.inputText.text))
                return;

            if (string.IsNullOrEmpty(loginPasswordInput.inputText.text))
                return;

            // StopAllCoroutines stops every coroutine on this component, including a password
            // reset request still in progress.
            StopAllCoroutines();
            StartCoroutine(ValidateLicense());
        }
        public void OnPanelOpened()
        {
            passwordResetDialog.SetActive(false);

            // A missing key reads as 0, so on a first run remember-me starts off.
            var rememberMe = PlayerPrefs.GetInt("rememberMe") == 1;
            rememberMeToggle.isOn = rememberMe;
            rememberMeToggle.SetStateNoMessages(rememberMe);
            loginRememberMe.SetValue(rememberMe);

            // With remember-me on, login begins without user input: ValidateLicense restores the
            // stored session if there is one, otherwise it tries whatever is in the credential
            // fields.
            if (rememberMe)
            {
                string userName = loginNameInput.inputText.text;
                PlayerPrefs.SetString("userName", userName);

                loginPanel.SetActive(false);
                loginSpinner.SetActive(true);

                StopAllCoroutines();
                StartCoroutine(ValidateLicense());
            }
            else
            {
                loginPanel.SetActive(true);
                loginSpinner.SetActive(false);
                busy = false;

                // Dropping the stored session here means that if the user turns remember-me on
                // later, ValidateLicense finds no session id and logs in with credentials.
                PlayerPrefs.DeleteKey("sessionId");
            }
        }

        /// <summary>
        /// Handles a timeout on the restore path; the credential path repeats the same steps
        /// inline.
        /// </summary>
        void OnLoginError()
        {
            bool rememberMe = rememberMeToggle.isOn;

            errorHandler.DisplayError("Cannot establish connection with server.");
            busy = false;
            // A remembered user name is kept so the user only has to type the password again.
            if (rememberMe == false)
            {
                loginNameInput.inputText.text = string.Empty;
            }
            loginPasswordInput.inputText.text = string.Empty;
            loginPanel.SetActive(true);
            loginSpinner.SetActive(false);
        }

        IEnumerator ValidateLicense()
        {
            busy = true;
            loginPanel.SetActive(false);
            loginSpinner.SetActive(true);

            bool rememberMe = rememberMeToggle.isOn;
            // The stored session is used only when remember-me is on; an empty id sends control to
            // the credential branch.
            string sessionId = rememberMe ? PlayerPrefs.GetString("sessionId") : string.Empty;

            string userName = loginNameInput.inputText.text;
            if (rememberMe)
                PlayerPrefs.SetString("userName", userName);
            else
                PlayerPrefs.DeleteKey("userName");

            SessionResponse sessionResponse;
            if (string.IsNullOrEmpty(sessionId))
            {
                string userNameText = loginNameInput.inputText.text;
                string passwordText = CredentialUtilities.EncodePassword(loginPasswordInput.inputText.text);

                // The request body carries user_name, the encoded password and the device's unique
                // identifier as hardware_id.
                StringBuilder loginJsonBuilder = new StringBuilder("{\"user_name\":\"");
                loginJsonBuilder.Append(userNameText + "\",\"password\":\"");
                loginJsonBuilder.Append(passwordText + "\",\"hardware_id\":\"");
                loginJsonBuilder.Append(SystemInfo.deviceUniqueIdentifier + "\"}");
                string loginJson = loginJsonBuilder.ToString();

                string loginUrl = "https://lm.service.example/lm/api/v1/login_1";

                var url = UnityWebRequest.Post(loginUrl, loginJson, "application/json");
                // The send is not awaited here; the loop below checks isDone once per frame so it
                // can also enforce the timeout.
                url.SendWebRequest();

                loginTimeoutStart = Time.time;
                while (!url.isDone)
                {
                    // Example: sent at Time.time 10 and still pending at 40.1 gives 30.1 > 30, so
                    // the form is restored and the coroutine ends.
                    if (Time.time - loginTimeoutStart > loginTimeoutDuration)
                    {
                        errorHandler.DisplayError("Cannot establish connection with server.");
                        busy = false;
                        if (rememberMe == false)
                        {
                            loginNameInput.inputText.text = string.Empty;
                        }
                        loginPasswordInput.inputText.text = string.Empty;
                        loginPanel.SetActive(true);
                        loginSpinner.SetActive(false);
                        yield break;
                    }
                    yield return null;
                }

                // Every unsuccessful result, network errors included, shows the wrong-credentials
                // message by default; 429 and 403 show the server's body text instead when it is
                // non-empty.
                if (url.result != UnityWebRequest.Result.Success)
                {
                    string errorMessage = "User name or password is incorrect. Please try again.";
                    if (url.responseCode == 429)
                    {
                        string serverMessage = url.downloadHandler?.text;
                        errorMessage = string.IsNullOrEmpty(serverMessage)
                            ? "Too many attempts. Please wait a few minutes and try again."
                            : serverMessage;
                    }
                    else if (url.responseCode == 403)
                    {
                        string serverMessage = url.downloadHandler?.text;
                        errorMessage = string.IsNullOrEmpty(serverMessage)
                            ? "This account has been disabled. If you believe this is in error, contact support@service.example."
                            : serverMessage;
                    }
                    errorHandler.DisplayError(errorMessage);
                    busy = false;
                    loginPanel.SetActive(true);
                    loginSpinner.SetActive(false);
                    yield break;
                }

                string response = url.downloadHandler.text;
                // The fields of this deserialized response feed the session asset, the message
                // fetch and the token update below.
                sessionResponse = JsonConvert.DeserializeObject<SessionResponse>(response);
            }
            else
            {
                // A restore sends only the stored session id and the same hardware_id; no password
                // is involved.
                StringBuilder restoreJsonBuilder = new StringBuilder("{\"session_id\":\"");
                restoreJsonBuilder.Append(sessionId + "\",\"hardware_id\":\"");
                restoreJsonBuilder.Append(SystemInfo.deviceUniqueIdentifier + "\"}");
                string restoreJson = restoreJsonBuilder.ToString();

                string loginUrl = "https://lm.service.example/lm/api/v1/restore_session_1";

                var url = UnityWebRequest.Post(loginUrl, restoreJson, "application/json");
                url.SendWebRequest();

                loginTimeoutStart = Time.time;
                while (!url.isDone)
                {
                    if (Time.time - loginTimeoutStart > loginTimeoutDuration)
                    {
                        OnLoginError();
                        yield break;
                    }
                    yield return null;
                }

                if (url.result != UnityWebRequest.Result.Success)
                {
                    string restoreErrorMessage = "Login unsuccessful! Please try again.";
                    if (url.responseCode == 403)
                    {
                        string serverMessage = url.downloadHandler?.text;
                        restoreErrorMessage = string.IsNullOrEmpty(serverMessage)
                            ? "This account has been disabled. If you believe this is in error, contact support@service.example."
                            : serverMessage;
                    }
                    errorHandler.DisplayError(restoreErrorMessage);
                    busy = false;

                    // Deleting the failed session id means the next attempt falls back to
                    // credentials instead of retrying the same restore.
                    PlayerPrefs.DeleteKey("sessionId");

                    loginPanel.SetActive(true);
                    loginSpinner.SetActive(false);
                    yield break;
                }

                string response = url.downloadHandler.text;
                sessionResponse = JsonConvert.DeserializeObject<SessionResponse>(response);
                // On a restore the user name comes from the server's response rather than the
                // input field.
                userName = sessionResponse.user_name;
            }

            // Both branches meet here; from this point each step uses sessionResponse no matter
            // which request produced it.
            yield return MOTDHandler.FetchMessagesOfTheDay(sessionResponse.session);

            sessionAsset.SetSessionId(sessionResponse.session, rememberMe);
            sessionAsset.SetUserName(userName);
            sessionAsset.SetUserEmail(sessionResponse.user_email);
            sessionAsset.SetUserDiscordId(sessionResponse.discord_id);
            sessionAsset.SetUserDiscordName(sessionResponse.discord_user_name);
            sessionAsset.SetMaxUnits(sessionResponse.max_units);
            sessionAsset.SetUnitsRemaining(sessionResponse.units_remaining);

            yield return RemoteServerConnectionManager.main.GetProductsAsync();

            MetarHandler.UpdateToken(sessionResponse.jwt_token);

            // The remember-me choice is saved only after every step above has finished.
            PlayerPrefs.SetInt("rememberMe", rememberMe ? 1 : 0);
            loginRememberMe.SetValue(rememberMe);

            // The spinner stays active during this one-second pause before the window changes.
            yield return new WaitForSeconds(1f);

            mainInterface.OnLoginComplete();

            // Both fields are cleared only after the main interface has been told the login is
            // complete.
            loginNameInput.inputText.text = string.Empty;
            loginPasswordInput.inputText.text = string.Empty;
        }

        public void OnForgotPasswordButton()
        {
            passwordResetDialog.SetActive(true);
            passwordResetEmailInput.inputText.text = string.Empty;
        }

        public void OnClosePasswordResetDialog()
        {
            passwordResetDialog.SetActive(false);
        }

        public void SubmitForgotPasswordButton()
        {
            if (string.IsNullOrEmpty(passwordResetEmailInput.inputText.text))
                return;

            passwordResetDialog.SetActive(false);
            // The email is lowercased before it is sent, and the dialog closes before the request
            // starts.
            StartCoroutine(ResetPasswordAsync(passwordResetEmailInput.inputText.text.ToLower()));
        }

        /// <summary>
        /// This request yields directly on SendWebRequest, with no timeout and no busy check; on
        /// success it opens the forgot-password email modal.
        /// </summary>
        IEnumerator ResetPasswordAsync(string userEmail)
        {
            StringBuilder jsonBuilder = new StringBuilder("{\"user_email\":\"");
            jsonBuilder.Append(userEmail + "\"}");
            string loginJson = jsonBuilder.ToString();

            string createLinkUrl = "https://pg.service.example:8445/gen_link";

            var url = UnityWebRequest.Post(createLinkUrl, loginJson, "application/json");
            yield return url.SendWebRequest();
            if (url.result != UnityWebRequest.Result.Success)
            {
                errorHandler.DisplayError("Unable to generate a Password Link for this account, please contact support at support@service.example.");
                yield break;
            }

            mainInterface.OpenForgotPasswordEmailModal();
        }

        private void TabItem()
        {
            // get index of currently active input field
            for (int i = 0; i < inputFields.Count; i++)
            {
                // Only the first focused field found counts; if no field has focus, tab does
                // nothing.
                if (inputFields[i].inputText.isFocused)
                {
                    // select next input field in the list (or wrap around to the first)
                    int currentInputIndex = i;
                    // Example: with three fields and focus on index 2, (2 + 1) % 3 = 0, so focus
                    // wraps to the first field.
                    int nextInputIndex = (currentInputIndex + 1) % inputFields.Count;
                    inputFields[nextInputIndex].inputText.Select();
                    inputFields[nextInputIndex].inputText.ActivateInputField();
                    return;
                }
            }
        }

        private void OnEnable()
        {
            // Subscribing here and unsubscribing in OnDisable keeps a hidden panel from reacting
            // to keys and stops handlers from being added twice when the panel is re-enabled.
            onTabKeyDown.OnEvent += TabItem;
            onEnterKeyDown.OnEvent += OnLoginButton;
        }
        private void OnDisable()
        {
            onTabKeyDown.OnEvent -= TabItem;
            onEnterKeyDown.OnEvent -= OnLoginButton;
        }
    }
}
