/*
 * Drives the account screen: it loads and switches the user's version classes, unlocks versions by
 * password, redeems product codes, changes password and email, links and unlinks Discord and
 * Navigraph, and logs out. Server calls run as coroutines started from public button handlers,
 * most of them guarded by a running or busy flag so a repeated click is ignored while a request is
 * in progress. The password and email modals share modalButtonBusy, which either close handler
 * resets. Navigraph status comes from NavigraphAuthManager events, all of which lead to
 * RefreshNavigraphInformation. OnPanelOpened refreshes the signed-in name, Discord, Navigraph and
 * version list each time the panel is shown.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Michsky.MUIP;
using Navigraph;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;

namespace UI
{
    public class AccountManagementPanel : MonoBehaviour, IMainUIPanel 
    {
        /// <summary>
        /// True only between OnOpenChangePasswordModal and OnCloseChangePasswordModal; password
        /// submissions outside that window are ignored.
        /// </summary>
        private bool changePasswordModalOpen;
        /// <summary>
        /// Shared busy flag for both the password and email modals; set when a submit starts and
        /// cleared by either close handler or at the end of the email flow.
        /// </summary>
        private bool modalButtonBusy;
        /// <summary>
        /// Re-entry guards for the redeem, unlock and Discord unlink coroutines; each is set at the
        /// start of its coroutine and cleared on every exit path.
        /// </summary>
        private bool runningRedeemProduct;
        private bool runningUnlockVersion;
        private bool runningUnlinkDiscord;
        /// <summary>
        /// Set while the email-update confirmation modal is open; UpdateUserEmailAsync polls it
        /// each frame and OnModalClosed clears it.
        /// </summary>
        private bool holdForModal;

        /// <summary>
        /// Kept parallel to the dropdown items, so entry i matches dropdown item i, which
        /// OnSelectNewVersion relies on. Stays empty when the fetch fails.
        /// </summary>
        private List<UserVersionClass> availableVersions = new List<UserVersionClass>();

        /// <summary>
        /// One dropdown entry: the display name plus the version class identifier passed to
        /// SetSessionVersionClass.
        /// </summary>
        public class UserVersionClass
        {
            public string name;
            public string versionGuid;
        }
        
        public class VersionClassResponse
        {
            public string name;
            public string version_class;
        }
        
        [SerializeField] private MainInterface mainInterface;
        [SerializeField] private SessionInformationAsset sessionAsset;
        [SerializeField] private CommonData commonData;
        [SerializeField] private NavigraphSessionAsset navigraphSessionAsset;
        [SerializeField] private MainInterfaceErrorHandler errorHandler;
        [SerializeField] private PasswordValidator passwordValidator;
        [SerializeField] private EmailValidator emailValidator;
        [SerializeField] private BoolValue loginRememberMe;
        [SerializeField] private TextMeshProUGUI signedInAs;
        
        [SerializeField] private ModalWindowManager emailUpdateConfirmModal;
        
        [Space]
        [SerializeField] private CustomInputField versionPasswordInput;
        [SerializeField] private CustomDropdown versionDropdown;
        [SerializeField] private Sprite listIcon;
        [SerializeField] private NotificationManager unlockingVersionNotification;
        
        [Space]
        [SerializeField] private CustomInputField productCodeInput;
        [SerializeField] private NotificationManager productRedemptionNotification;
        [SerializeField] private GameObject changePasswordModal;
        
        [Space]
        [SerializeField] private GameObject updateEmailModal;
        [SerializeField] private GameObject updateEmailSubmitButton;
        [SerializeField] private GameObject updateEmailWorkingSpinner;
        
        [Space]
        [SerializeField] private TextMeshProUGUI discordUserName;
        [SerializeField] private SwitchManager dontShowDiscordModalSwitch;
        [SerializeField] private GameObject linkDiscordButton;
        [SerializeField] private GameObject unlinkDiscordButton;

        [Space]
        [Header("Navigraph (inline link UI)")]
        [SerializeField] private TextMeshProUGUI navigraphUserName;
        [SerializeField] private GameObject linkNavigraphButton;
        [SerializeField] private GameObject unlinkNavigraphButton;

        /// <summary>
        /// Prevents adding the same handlers twice, since both OnEnable and OnPanelOpened call
        /// SubscribeNavigraph.
        /// </summary>
        private bool navigraphSubscribed;

        /// <summary>
        /// Closing the password modal first also resets modalButtonBusy, so a busy flag left from
        /// an earlier visit does not block the modal buttons.
        /// </summary>
        public void OnPanelOpened()
        {
            signedInAs.text = "Signed in as " + sessionAsset.UserName;
            OnCloseChangePasswordModal();
            
            RefreshDiscordInformation();
            SubscribeNavigraph();
            RefreshNavigraphInformation();
            StartCoroutine(GetVersionsAsync());
        }

        /// <summary>
        /// Rebuilds the version dropdown from the server's list for the current session; both lists
        /// are cleared first so repeated calls, such as after an unlock, do not append duplicates.
        /// </summary>
        private IEnumerator GetVersionsAsync()
        {
            versionDropdown.items.Clear();
            availableVersions.Clear();
            var url1 = $"https://lm.service.example/lm/api/v1/user_version_set?session_id={sessionAsset.SessionId}";

            var request = UnityWebRequest.Get(url1);
            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success)
            {
                versionDropdown.items.Clear();
                // When the fetch fails, a single fallback item is shown and availableVersions
                // stays empty. Selecting that item is then ignored in OnSelectNewVersion.
                versionDropdown.CreateNewItem("EarlyAccess", listIcon, true);
                yield break;
            }

            var responseStr = request.downloadHandler.text;
            // Expects a JSON array whose elements each carry name and version_class fields.
            var jsonArray = JArray.Parse(responseStr);

            // Names already added; entries are deduplicated by name, keeping the first. For [A/g1,
            // B/g2, A/g3] the dropdown shows A, B and availableVersions holds g1 and g2, so the
            // two lists stay index-aligned.
            var set = new HashSet<string>();
            foreach(var item in jsonArray) {
                var vc = new UserVersionClass();
                vc.name = item["name"].ToString();
                vc.versionGuid = item["version_class"].ToString();
                if (!set.Contains(vc.name))
                {
                    availableVersions.Add(vc);
                    versionDropdown.CreateNewItem(vc.name, listIcon, true);
                    set.Add(vc.name);
                }
            }

            // Preselect the dropdown to whichever version class the running
            // build is currently checked out at, so players on a non-default
            // class see the actual current class rather than the dropdown's
            // first item.
            var runningVersionClass = commonData != null && commonData.VersionMaster != null && commonData.VersionMaster.BuildVersion != null
                ? commonData.VersionMaster.BuildVersion.VersionClass
                : null;
            if (!string.IsNullOrEmpty(runningVersionClass))
            {
                // Matches on the version class identifier, not the name. With the list above and a
                // running class of g2, index 1 is selected; g3 was dropped by the name check, so
                // nothing matches and the default selection stays.
                var matchIdx = availableVersions.FindIndex(v => v.versionGuid == runningVersionClass);
                if (matchIdx >= 0)
                {
                    versionDropdown.SetDropdownIndex(matchIdx);
                }
            }
        }
        
        /// <summary>
        /// Ignores clicks while an unlock is running or when the password field is empty.
        /// </summary>
        public void OnUnlockVersionButton()
        {
            if (runningUnlockVersion)
            {
                return;
            }
            if (string.IsNullOrEmpty(versionPasswordInput.inputText.text))
            {
                return;
            }
            StartCoroutine(TryUnlockVersionAsync());
        }

        /// <summary>
        /// Sends the version password for this session, clearing the field before the request goes
        /// out. On success it waits for GetVersionsAsync to reload the dropdown, then shows the
        /// unlock notification; on failure it only clears the running flag, with no message.
        /// </summary>
        private IEnumerator TryUnlockVersionAsync()
        {
            runningUnlockVersion = true;

            var password = versionPasswordInput.inputText.text;
            versionPasswordInput.inputText.text = string.Empty;

            var subBuilder = new StringBuilder(@"{""session_id"":""");
            subBuilder.Append(sessionAsset.SessionId);
            subBuilder.Append(@""",""password"":""");
            subBuilder.Append(password);
            subBuilder.Append(@"""}");

            var url1 = "https://lm.service.example/lm/api/v1/add_version_set";
            var request = UnityWebRequest.Post(url1, subBuilder.ToString(), "application/json");
            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success)
            {
                runningUnlockVersion = false;
                yield break;
            }
            
            // Yielding the nested coroutine runs it to completion before the notification opens.
            yield return GetVersionsAsync();
            
            unlockingVersionNotification.Open();
            runningUnlockVersion = false;
        }

        /// <summary>
        /// Applies the selected version class to the session and hands off to the Updater window.
        /// The bounds check skips the fallback item shown after a failed fetch: availableVersions
        /// is then empty, so index 0 is not below a count of 0.
        /// </summary>
        public void OnSelectNewVersion()
        {
            var idx = versionDropdown.selectedItemIndex;
            if (idx >= availableVersions.Count)
            {
                return;
            }
            var version = availableVersions[idx];
            this.sessionAsset.SetSessionVersionClass(version.versionGuid);
            mainInterface.OpenWindow("Updater");
        }

        /// <summary>
        /// The redemption notification opens before the request starts, not after the server
        /// answers; empty codes and clicks during a running redemption are ignored.
        /// </summary>
        public void OnRedeemProductButton()
        {
            if (runningRedeemProduct)
            {
                return;
            }
            if (string.IsNullOrEmpty(productCodeInput.inputText.text))
            {
                return;
            }
            productRedemptionNotification.Open();
            StartCoroutine(TryRedeemProduct());
        }

        /// <summary>
        /// Takes the raw password from the modal; encoding happens in ChangePasswordAsync.
        /// </summary>
        public void OnChangePasswordButton(string password)
        {
            if (!changePasswordModalOpen)
            {
                return;
            }
            
            if (modalButtonBusy)
            {
                return;
            }

            modalButtonBusy = true;
            StartCoroutine(ChangePasswordAsync(password));
        }

        public void OnOpenChangePasswordModal()
        {
            changePasswordModalOpen = true;
            changePasswordModal.SetActive(true);
            passwordValidator.OnPanelOpened();
        }

        public void OnCloseChangePasswordModal()
        {
            modalButtonBusy = false;
            changePasswordModalOpen = false;
            changePasswordModal.SetActive(false);
        }

        /// <summary>
        /// Stores the don't-show preference only when the switch is on; turning it off does not
        /// clear an earlier saved value.
        /// </summary>
        public void OnCancelLinkDiscordModal()
        {
            if (dontShowDiscordModalSwitch.isOn)
            {
                PlayerPrefs.SetInt("dontShowDiscordLinkModal", 1);    
            }
        }
        
        /// <summary>
        /// Opens the Discord linking page in the system browser with the session id in the path.
        /// The panel's Discord text changes only when RefreshDiscordInformation runs again, from
        /// OnPanelOpened or after an unlink.
        /// </summary>
        public void OnConfirmLinkDiscordModal()
        {
            var sessionId = sessionAsset.SessionId;
            Application.OpenURL("https://db.service.example/api/v1/discord/account/create/" + sessionId);
        }
        
        public void OnLinkDiscordButton()
        {
            OnConfirmLinkDiscordModal();
        }
        
        public void OnUnlinkDiscordButton()
        {
            if (runningUnlinkDiscord)
            {
                return;
            }

            StartCoroutine(UnlinkDiscordAsync());
        }

        /// <summary>
        /// Does nothing when no NavigraphAuthManager exists.
        /// </summary>
        public void OnLinkNavigraphButton()
        {
            if (!NavigraphAuthManager.exists) return;
            NavigraphAuthManager.main.BeginLink(null);
            // Refresh right away so the link button hides and the cancel
            // option shows as soon as the flow starts.
            RefreshNavigraphInformation();
        }

        /// <summary>
        /// One button serves two roles depending on the manager's current state.
        /// </summary>
        public void OnUnlinkNavigraphButton()
        {
            if (!NavigraphAuthManager.exists) return;
            // Cancel an in-flight link, otherwise unlink the existing one.
            var s = NavigraphAuthManager.main.State;
            if (s == NavigraphLinkState.Discovering || s == NavigraphLinkState.WaitingForUser)
            {
                NavigraphAuthManager.main.CancelLink();
            }
            else
            {
                NavigraphAuthManager.main.Unlink();
            }
            RefreshNavigraphInformation();
        }

        /// <summary>
        /// Derives the label and button visibility from the manager's state, treating a missing
        /// manager as Unlinked. The WaitingForUser and Failed branches read
        /// NavigraphAuthManager.main directly; those states are reached only when the manager
        /// exists, because a missing manager maps to Unlinked.
        /// </summary>
        private void RefreshNavigraphInformation()
        {
            var state = NavigraphAuthManager.exists
                ? NavigraphAuthManager.main.State
                : NavigraphLinkState.Unlinked;
            var linked = state == NavigraphLinkState.Linked;
            var inFlight = state == NavigraphLinkState.Discovering || state == NavigraphLinkState.WaitingForUser;

            if (navigraphUserName != null)
            {
                switch (state)
                {
                    case NavigraphLinkState.Discovering:
                        navigraphUserName.text = "Connecting to Navigraph…";
                        break;
                    case NavigraphLinkState.WaitingForUser:
                        var code = NavigraphAuthManager.main.PendingUserCode;
                        navigraphUserName.text = string.IsNullOrEmpty(code)
                            ? "Authorise TorriLio in your browser…"
                            : "Enter code <b>" + code + "</b> in your browser to authorise";
                        break;
                    case NavigraphLinkState.Linked:
                        var name = (navigraphSessionAsset != null && !string.IsNullOrEmpty(navigraphSessionAsset.NavigraphUserName))
                            ? navigraphSessionAsset.NavigraphUserName
                            : "your Navigraph account";
                        navigraphUserName.text = "Linked to " + name;
                        break;
                    case NavigraphLinkState.Failed:
                        var err = NavigraphAuthManager.main.LastError;
                        navigraphUserName.text = string.IsNullOrEmpty(err)
                            ? "Navigraph link failed. Please try again."
                            : "Navigraph link failed: " + err;
                        break;
                    default:
                        navigraphUserName.text = "Navigraph not linked";
                        break;
                }
            }

            // Link button only when fully unlinked; unlink button while a
            // link is in flight (for cancel) AND when fully linked.
            if (linkNavigraphButton != null)
            {
                // Failed counts as neither linked nor in flight, so the link button reappears for
                // a retry.
                linkNavigraphButton.SetActive(!linked && !inFlight);
            }
            if (unlinkNavigraphButton != null)
            {
                unlinkNavigraphButton.SetActive(linked || inFlight);
            }
        }

        /// <summary>
        /// Every manager event triggers a full refresh; the event arguments are ignored because the
        /// state is reread from the manager.
        /// </summary>
        private void HandleNavigraphLinked() { RefreshNavigraphInformation(); }
        private void HandleNavigraphUnlinked() { RefreshNavigraphInformation(); }
        private void HandleNavigraphStateChanged(NavigraphLinkState _) { RefreshNavigraphInformation(); }
        private void HandleNavigraphDeviceCodeIssued(string _, string __, int ___) { RefreshNavigraphInformation(); }
        private void HandleNavigraphLinkFailed(string _) { RefreshNavigraphInformation(); }

        /// <summary>
        /// Adds the refresh handlers once. If no manager exists yet, nothing is subscribed and the
        /// flag stays false, so a later call can try again.
        /// </summary>
        private void SubscribeNavigraph()
        {
            if (navigraphSubscribed || !NavigraphAuthManager.exists) return;
            var network = NavigraphAuthManager.main;
            network.OnLinked += HandleNavigraphLinked;
            network.OnUnlinked += HandleNavigraphUnlinked;
            network.OnStateChanged += HandleNavigraphStateChanged;
            network.OnDeviceCodeIssued += HandleNavigraphDeviceCodeIssued;
            network.OnLinkFailed += HandleNavigraphLinkFailed;
            navigraphSubscribed = true;
        }

        /// <summary>
        /// If the manager no longer exists, the flag stays true and no handlers are removed.
        /// </summary>
        private void UnsubscribeNavigraph()
        {
            if (!navigraphSubscribed || !NavigraphAuthManager.exists) return;
            var network = NavigraphAuthManager.main;
            network.OnLinked -= HandleNavigraphLinked;
            network.OnUnlinked -= HandleNavigraphUnlinked;
            network.OnStateChanged -= HandleNavigraphStateChanged;
            network.OnDeviceCodeIssued -= HandleNavigraphDeviceCodeIssued;
            network.OnLinkFailed -= HandleNavigraphLinkFailed;
            navigraphSubscribed = false;
        }

        /// <summary>
        /// A disabled panel receives no Navigraph events; OnPanelOpened subscribes again in case no
        /// manager existed at enable time.
        /// </summary>
        private void OnEnable() { SubscribeNavigraph(); }
        private void OnDisable() { UnsubscribeNavigraph(); }
        
        /// <summary>
        /// Resets the modal to its idle look: submit button visible, spinner hidden.
        /// </summary>
        public void OnOpenUpdateEmailModal()
        {
            updateEmailModal.SetActive(true);
            updateEmailSubmitButton.SetActive(true);
            updateEmailWorkingSpinner.SetActive(false);
            emailValidator.OnPanelOpened();
        }
        
        /// <summary>
        /// Besides hiding the modal, clears the shared busy flag and notifies the main interface;
        /// every failed email path ends here.
        /// </summary>
        public void OnCloseUpdateEmailModal()
        {
            modalButtonBusy = false;
            updateEmailModal.SetActive(false);
            mainInterface.OnUpdateEmailModalClosed();
        }

        /// <summary>
        /// Swaps the submit button for the spinner and starts the check-then-update flow; repeated
        /// submits while busy are dropped.
        /// </summary>
        public void OnSubmitUpdateEmail(string userEmail)
        {
            if (modalButtonBusy)
            {
                return;
            }
            
            updateEmailSubmitButton.SetActive(false);
            updateEmailWorkingSpinner.SetActive(true);
            
            modalButtonBusy = true;
            StartCoroutine(UpdateUserEmailAsync(userEmail));
        }

        /// <summary>
        /// Releases the wait loop at the end of UpdateUserEmailAsync.
        /// </summary>
        public void OnModalClosed()
        {
            holdForModal = false;
        }

        /// <summary>
        /// The remember-me preference, session id and remember-me value are cleared only when a
        /// RemoteServerConnectionManager exists; ClearAllData, the logged-out modal and the switch
        /// to the Login window happen in every case.
        /// </summary>
        public void OnLogoutButton()
        {
            if (RemoteServerConnectionManager.exists)
            {
                RemoteServerConnectionManager.main.OnLogout();
                PlayerPrefs.DeleteKey("rememberMe");
                sessionAsset.ClearSessionId();
                loginRememberMe.SetValue(false);
            }

            sessionAsset.ClearAllData();
            mainInterface.OpenLoggedOutModal();
            mainInterface.OpenWindow("Login");
        }

        /// <summary>
        /// Deletes the Discord link with a 10-second timeout. Only a 204 response counts as
        /// success; any other code, including 0 when no response arrives, shows the error and
        /// leaves local Discord data untouched.
        /// </summary>
        private IEnumerator UnlinkDiscordAsync()
        {
            runningUnlinkDiscord = true;
            var sessionId = sessionAsset.SessionId;
            var url1 = $"https://db.service.example/api/v1/discord/account/{sessionId}";
            var request = UnityWebRequest.Delete(url1);
            request.timeout = 10;
            yield return request.SendWebRequest();

            if (request.responseCode != 204)
            {
                errorHandler.DisplayError("An error occurred trying to unlink your Discord account. Please try again.");
                runningUnlinkDiscord = false;
                yield break;
            }

            sessionAsset.ClearDiscordData();
            RefreshDiscordInformation();
            runningUnlinkDiscord = false;
        }

        /// <summary>
        /// When HasLinkedDiscord is true, UserDiscordName must be non-empty, because its first
        /// character is read and upper-cased: a name "pilot" shows as "Discord Linked to Pilot".
        /// </summary>
        private void RefreshDiscordInformation()
        {
            discordUserName.text = sessionAsset.HasLinkedDiscord
                ? $"Discord Linked to {char.ToUpper(sessionAsset.UserDiscordName[0])}{sessionAsset.UserDiscordName.Substring(1)}"
                : "Discord Not Linked";

            linkDiscordButton.SetActive(!sessionAsset.HasLinkedDiscord);
            unlinkDiscordButton.SetActive(sessionAsset.HasLinkedDiscord);
        }

        /// <summary>
        /// Trims the entered code and posts it with a 30-second timeout. The input is cleared once
        /// the request ends, whether it succeeded or not. On success product checking starts
        /// through RemoteServerConnectionManager; a failure ends without a message.
        /// </summary>
        private IEnumerator TryRedeemProduct()
        {
            runningRedeemProduct = true;
            var productCode = productCodeInput.inputText.text;
            productCode = productCode.Trim();

            var subBuilder = new StringBuilder(@"{""session_id"":""");
            subBuilder.Append(sessionAsset.SessionId);
            subBuilder.Append(@""",""code"":""");
            subBuilder.Append(productCode);
            subBuilder.Append(@"""}");
            
            var url1 = "https://lm.service.example/lm/api/v1/redeem_code";
            var request = UnityWebRequest.Post(url1, subBuilder.ToString(), "application/json");
            request.timeout = 30;
            yield return request.SendWebRequest();

            productCodeInput.inputText.text = string.Empty;
            
            if (request.result != UnityWebRequest.Result.Success)
            {
                runningRedeemProduct = false;
                yield break;
            }

            RemoteServerConnectionManager.main.StartProductChecking();
            runningRedeemProduct = false;
        }

        /// <summary>
        /// Encodes the password with CredentialUtilities before building the body; this body uses
        /// the key session rather than session_id.
        /// </summary>
        private IEnumerator ChangePasswordAsync(string rawPassword)
        {
            var sessionId = sessionAsset.SessionId;
            var password = CredentialUtilities.EncodePassword(rawPassword);

            var subBuilder = new StringBuilder(@"{""session"":""");
            subBuilder.Append(sessionId + @""",""password"":""");
            subBuilder.Append(password + @"""}");

            var url1 = "https://lm.service.example/lm/api/v1/update_password";
            var request = UnityWebRequest.Post(url1, subBuilder.ToString(), "application/json");
            // The request starts without yielding so the modal can close straight away; the loop
            // below then polls isDone each frame.
            request.SendWebRequest();
            
            // Closing here also clears modalButtonBusy, so the modal can be reopened and submitted
            // again while this request is still running.
            OnCloseChangePasswordModal();
            
            while (!request.isDone)
            {
                yield return null;
            }

            // Failure is reported through the error handler; success through
            // OpenPasswordUpdatedModal.
            if (request.result != UnityWebRequest.Result.Success)
            {
                errorHandler.DisplayError("Password change failed! Your password has NOT been updated!");
                yield break;
            }
            
            OnCloseChangePasswordModal();
            mainInterface.OpenPasswordUpdatedModal();
        }
        
        /// <summary>
        /// Two-step flow: email_check must answer exactly "unique" before update_email is sent with
        /// the same body. Each failure closes the modal, waits one frame, then shows an error. On
        /// success the edit modal hides, the confirmation modal opens, and the coroutine waits
        /// until OnModalClosed clears holdForModal before releasing modalButtonBusy.
        /// </summary>
        private IEnumerator UpdateUserEmailAsync(string userEmail)
        {
            var sub_builder = new StringBuilder(@"{""session_id"":""");
            sub_builder.Append(sessionAsset.SessionId + @""",""user_email"":""");
            sub_builder.Append(userEmail + @"""}");

            var url = "https://lm.service.example/lm/api/v1/email_check";
            var www = UnityWebRequest.Post(url, sub_builder.ToString(), "application/json");
            www.SendWebRequest();

            // Polls result instead of yielding the request; InProgress is the only value meaning
            // the request has not finished.
            while (www.result == UnityWebRequest.Result.InProgress)
            {
                yield return null;
            }

            if (www.result != UnityWebRequest.Result.Success)
            {
                OnCloseUpdateEmailModal();
                yield return null;
                errorHandler.DisplayError("An error occurred contacting the TorriLio servers.");
                yield break;
            }

            // Exact, case-sensitive comparison on the whole body; any other text, including
            // surrounding whitespace, is treated as an email already in use.
            var isEmailUnique = www.downloadHandler.text == "unique";

            if (!isEmailUnique)
            {
                OnCloseUpdateEmailModal();
                yield return null;
                errorHandler.DisplayError("Email is already in use! You must have a valid email linked to your account. Please contact support at support@service.example to update your email.");
                yield break;
            }

            sub_builder = new StringBuilder(@"{""session_id"":""");
            sub_builder.Append(sessionAsset.SessionId + @""",""user_email"":""");
            sub_builder.Append(userEmail + @"""}");

            url = "https://lm.service.example/lm/api/v1/update_email";
            www = UnityWebRequest.Post(url, sub_builder.ToString(), "application/json");
            www.SendWebRequest();

            while (www.result == UnityWebRequest.Result.InProgress)
            {
                yield return null;
            }

            if (www.result != UnityWebRequest.Result.Success)
            {
                OnCloseUpdateEmailModal();
                yield return null;
                errorHandler.DisplayError("An error occurred contacting the TorriLio servers. ");
                yield break;
            }

            updateEmailModal.SetActive(false);
            // Set before the modal opens, so a close that arrives right away still clears it and
            // the wait below cannot hang.
            holdForModal = true;
            emailUpdateConfirmModal.Open();
            
            while (holdForModal)
            {
                yield return null;
            }
            
            // modalButtonBusy stays set while the confirmation modal is open, blocking new email
            // submissions until it closes.
            modalButtonBusy = false;
            mainInterface.OnUpdateEmailModalClosed();
        }
    }
}
