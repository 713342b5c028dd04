/*
 * Shows fatal errors, warnings and a duplicate-login error in modal windows, driven by event
 * assets it listens to only while enabled. Each message is logged and copied to a toolbar server
 * when one exists. The fatal paths also raise a shared error flag and hand control to the main
 * interface, which sends the user back to the main menu or to login. A fatal error can ask for the
 * application to quit once its dialog closes. The toolbar copy is cleared either by an acknowledge
 * call from the toolbar or by Update noticing that no modal is open any more.
 */
using UnityEngine;
using System.Linq;

namespace UI{
    public class MainInterfaceErrorHandler : MonoBehaviour{

#region References

        [SerializeField] private MainInterface mainInterface;
        [SerializeField] private Michsky.MUIP.ModalWindowManager fatalErrorModal;
        [SerializeField] private Michsky.MUIP.ModalWindowManager warningErrorModal;

#endregion

#region Events

        [SerializeField] private ErrorEvent onDisplayFatalError;
        [SerializeField] private StringEvent onDisplayWarning;
        [SerializeField] private VoidEvent onDisplayLoginError;

#endregion

#region Values

        [SerializeField] private BoolValue errorOccurredState;

        /// <summary>
        /// Written by each DisplayError call and read by OnErrorDialogClosed;
        /// DisplayMultipleLoginError leaves it as it was.
        /// </summary>
        private bool quitOnClose;
        /// <summary>
        /// True from the moment a message is mirrored until it is cleared, so Update does nothing
        /// while no mirror is pending.
        /// </summary>
        private bool errorMirroredToToolbar;

#endregion

#region Unity Events

        /// <summary>
        /// Because quitOnClose is overwritten on every call, a later error without quitApplication
        /// cancels the quit asked for by an earlier one.
        /// </summary>
        public void DisplayError(string error, bool kickToMainMenu = false, bool quitApplication = false){

            EventLogger.Log($"ERROR DIALOG: " + error, true);

            this.errorOccurredState.SetValue(true);

            this.fatalErrorModal.windowDescription.text = error;
            this.fatalErrorModal.Open();
            // The kick flag sent to the toolbar matches kickToMainMenu, so the toolbar learns
            // whether the user was sent back to the main menu.
            MirrorToToolbar(error, true, kickToMainMenu);

            // Kicking
            if(kickToMainMenu){
                this.mainInterface.OnErrorOccurredKickToMain();
            }

            this.quitOnClose = quitApplication;
        }

        public void DisplayWarning(string warning){

            EventLogger.Log($"WARNING DIALOG: " + warning, true);

            this.warningErrorModal.windowDescription.text = warning;
            this.warningErrorModal.Open();
            MirrorToToolbar(warning, false, false);
        }

        public void DisplayMultipleLoginError(){

            string msg = "Another login for this account was detected. Only one active session is allowed — this session has been logged out.";
            EventLogger.LogError($"ERROR DIALOG: " + msg);

            this.errorOccurredState.SetValue(true);

            this.fatalErrorModal.windowDescription.text = msg;
            this.fatalErrorModal.Open();
            // The kicked flag is always true here because this session has been logged out.
            MirrorToToolbar(msg, true, true);

            // Kicking
            this.mainInterface.OnErrorOccurredKickLogin();
        }

        /// <summary>
        /// Quits only when the most recent DisplayError asked for it; AcknowledgeFromToolbar also
        /// calls this after closing the fatal modal.
        /// </summary>
        public void OnErrorDialogClosed(){
            if(!quitOnClose){
                return;
            }

            ApplicationQuitGuard.ForceQuit();
        }

        /// <summary>
        /// Toolbar Acknowledge button when the renderer cannot see Unity UI.
        /// Closes the local modal (if visible) and clears the mirror flags.
        /// </summary>
        public void AcknowledgeFromToolbar(){

            // Only modals that are actually open are closed; the null checks let either modal
            // reference be left unassigned.
            if(warningErrorModal != null && warningErrorModal.isOn){
                warningErrorModal.Close();
            }

            if(fatalErrorModal != null && fatalErrorModal.isOn){
                fatalErrorModal.Close();
                // Closing through the toolbar runs the same quit check as closing the dialog
                // directly.
                OnErrorDialogClosed();
            }

            // The flag is cleared before the server call, so Update does not clear the toolbar a
            // second time.
            errorMirroredToToolbar = false;
            if(Singleton<ToolbarServer>.exists){
                Singleton<ToolbarServer>.main.ClearAppError();
            }
        }

#endregion

#region Private Methods

        private void MirrorToToolbar(string text, bool fatal, bool kicked){

            // The flag is set even when no toolbar server exists yet; the server is checked again
            // when clearing, so an absent server only skips the calls.
            errorMirroredToToolbar = true;
            if(Singleton<ToolbarServer>.exists){
                Singleton<ToolbarServer>.main.SetAppError(text, fatal, kicked);
            }
        }

        /// <summary>
        /// Once neither the error nor the warning modal is open,
        /// clears the error mirrored to the toolbar.
        /// </summary>
        private void Update(){

            if(!errorMirroredToToolbar){
                return;
            }

            // A warning that is still open keeps a mirrored fatal error on the toolbar, because
            // the mirror is cleared only after both modals are shut.
            bool modalOpen = (fatalErrorModal != null && fatalErrorModal.isOn)
                          || (warningErrorModal != null && warningErrorModal.isOn);

            if(modalOpen){
                return;
            }

            // Modal closed without explicit ack from renderer — clear stale mirror flags.
            errorMirroredToToolbar = false;
            if(Singleton<ToolbarServer>.exists){
                Singleton<ToolbarServer>.main.ClearAppError();
            }
        }

        private void OnEnable(){
            // DisplayError's signature must match the ErrorEvent payload (text, kick, quit); these
            // subscriptions are removed in OnDisable, so a disabled handler shows nothing.
            this.onDisplayFatalError.OnEvent += DisplayError;
            this.onDisplayLoginError.OnEvent += DisplayMultipleLoginError;
            this.onDisplayWarning.OnEvent += DisplayWarning;
        }

        private void OnDisable(){
            this.onDisplayFatalError.OnEvent -= DisplayError;
            this.onDisplayLoginError.OnEvent -= DisplayMultipleLoginError;
            this.onDisplayWarning.OnEvent -= DisplayWarning;
        }

#endregion

    }
    
}
