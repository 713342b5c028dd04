/*
 * Collects a user name, an email and a password that has already been checked, posts them as JSON
 * to a registration endpoint, and on success fills the session asset and moves to the main menu.
 * OnRegisterButton validates the inputs and starts the ValidateLicense coroutine, and the busy
 * flag keeps a second request from starting while one is running. The coroutine switches between
 * the form, a spinner and a completion panel, then waits on holdForModal until OnModalClosed
 * clears it. OnPanelOpened, which OnEnable also runs, resets the panels, the password fields and
 * the busy flag.
 */
using System.Collections;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;
using Michsky.MUIP;

namespace UI
{
    public class RegisterPanel : MonoBehaviour, IMainUIPanel
    {
        [Header("Registration")]
        [SerializeField] private GameObject registerPanel;
        [SerializeField] private GameObject loginSpinner;
        [SerializeField] private GameObject registrationCompletePanel;
        [SerializeField] private CustomInputField registerNameInput;
        [SerializeField] private CustomInputField emailInput;
        
        [Header("Refs")]
        [SerializeField] private MainInterfaceErrorHandler errorHandler;
        [SerializeField] private MainInterface mainInterface;
        [SerializeField] private SessionInformationAsset sessionAsset;
        [SerializeField] private PasswordValidator passwordValidator;
        [SerializeField] private ModalWindowManager registrationCompleteModal;

        /// <summary>
        /// Set while a request is in flight and cleared when a request fails or the panel reopens.
        /// After a success it stays set until the panel reopens.
        /// </summary>
        private bool busy;
        /// <summary>
        /// The coroutine polls this after the completion modal opens, and OnModalClosed ends the
        /// wait.
        /// </summary>
        private bool holdForModal;

        /// <summary>
        /// Validate and register the user new account if valid
        /// </summary>
        /// <param name="password"> password to create the account with </param>
        public void OnRegisterButton(string password)
        {
            if (busy)
            {
                return;
            }

            if (string.IsNullOrEmpty(registerNameInput.inputText.text))
            {
                errorHandler.DisplayError("User name required!", false, false);
                return;
            }
            
            // Null or empty text was already ruled out above, so this check only catches names of
            // 1 to 7 characters. For example, a 5-letter name fails here.
            if (registerNameInput.inputText.text.Length < 8)
            {
                errorHandler.DisplayError("User name must be at least 8 characters!", false, false);
                return;
            }

            // The email is checked for format as well as emptiness before any request is sent.
            if (!StringUtilities.IsValidEmail(emailInput.inputText.text) || string.IsNullOrEmpty(emailInput.inputText.text))
            {
                errorHandler.DisplayError("Must enter a valid email address!", false, false);
                return;
            }

            // Set before the coroutine starts, so a second press during the request returns at the
            // top of this method.
            busy = true;
            StartCoroutine(ValidateLicense(password));
        }

        /// <summary>
        /// Cancel registration and open login panel
        /// </summary>
        public void OnCancelRegistrationButton()
        {
            mainInterface.OpenWindow("Login");
        }
        
        /// <summary>
        /// Called when the panel opens
        /// </summary>
        public void OnPanelOpened()
        {
            ClearInputs();
            registerPanel.SetActive(true);
            loginSpinner.SetActive(false);
            registrationCompletePanel.SetActive(false);
            passwordValidator.OnPanelOpened();
            busy = false;
        }


        /// <summary>
        /// Sends the user name and password to the server to create an account
        /// </summary>
        /// <param name="rawPassword"> input password to register with </param>
        private IEnumerator ValidateLicense(string rawPassword)
        {
            holdForModal = false;
            
            registerPanel.SetActive(false);
            loginSpinner.SetActive(true);
            registrationCompletePanel.SetActive(false);

            var userName = registerNameInput.inputText.text;
            // The request sends the form encoded by CredentialUtilities, not the raw password.
            var password = CredentialUtilities.EncodePassword(rawPassword);
            // Lower-cased before sending, so the server always receives the email in lower case.
            var email    = emailInput.inputText.text.ToLower();
            
            // The anonymous object is serialized by property name, so the JSON keys are user_name,
            // password, email and hardware_id, and hardware_id comes from
            // SystemInfo.deviceUniqueIdentifier.
            var contentText = JsonConvert.SerializeObject(new
            {
                user_name = userName,
                password = password,
                email = email,
                hardware_id = SystemInfo.deviceUniqueIdentifier
            });
            
            var url = "https://license-server.example/lm/api/v1/register_user";
            var webRequest = UnityWebRequest.Post(url, contentText, "application/json");

            webRequest.SendWebRequest();

            // Yields once per frame until the request finishes.
            while (!webRequest.isDone)
            {
                yield return null;
            }

            // The body is read for both outcomes, so an error message from the server can be shown
            // to the user as it is.
            var hasDataResult = webRequest.downloadHandler.data != null && webRequest.downloadHandler.data.Length > 0;
            var content = string.Empty;
            if (hasDataResult)
            {
                content = webRequest.downloadHandler.text;
            }
            
            // Any result other than success, including connection and HTTP errors, restores the
            // form and clears busy so the user can try again.
            if (webRequest.result != UnityWebRequest.Result.Success)
            {
                if (!string.IsNullOrEmpty(content))
                {
                    errorHandler.DisplayError(content, false, false);
                }
                else
                {
                    errorHandler.DisplayError("Registration unsuccessful! Please try again.", false, false);
                }
                
                busy = false;
                registerPanel.SetActive(true);
                loginSpinner.SetActive(false);
                registrationCompletePanel.SetActive(false);
                yield break;
            }
            
            // The body is parsed into SessionResponse, whose snake_case field names match the JSON
            // keys.
            var responseResult = JsonConvert.DeserializeObject<SessionResponse>(content);
            
            // Set session info
            sessionAsset.SetSessionId(responseResult.session, false);
            sessionAsset.SetUserName(registerNameInput.inputText.text);
            sessionAsset.SetUserEmail(responseResult.user_email);
            sessionAsset.SetMaxUnits(responseResult.max_units);
            sessionAsset.SetUnitsRemaining(responseResult.units_remaining);
            // A new registration starts with empty owned-product and confirmation collections
            // rather than values taken from the response.
            sessionAsset.SetProductOwnedIds(new ());
            sessionAsset.SetProductConfirmations(new ());
            MetarHandler.UpdateToken(responseResult.jwt_token);
            
            // The spinner stays up for one more second before the completion panel appears, then
            // another half second passes before the modal opens.
            yield return new WaitForSeconds(1);

            registerPanel.SetActive(false);
            loginSpinner.SetActive(false);
            registrationCompletePanel.SetActive(true);
            yield return new WaitForSeconds(0.5f);
            registrationCompleteModal.Open();
            // Set after Open; the loop below yields each frame until OnModalClosed clears it, so
            // the main menu opens only after the user closes the modal.
            holdForModal = true;

            while (holdForModal)
            {
                yield return null;
            }
            
            // Only the user name input is cleared here, and the email input keeps its text.
            ClearInputs();
            mainInterface.OpenWindow("MainMenu");
        }

        /// <summary>
        /// Callback for when the user closes the registration complete modal
        /// </summary>
        public void OnModalClosed()
        {
            holdForModal = false;
        }

        private void OnEnable()
        {
            OnPanelOpened();
        }

        /// <summary>
        /// Clears the user name input
        /// </summary>
        private void ClearInputs()
        {
            registerNameInput.inputText.text = string.Empty;
        }
    }
}
