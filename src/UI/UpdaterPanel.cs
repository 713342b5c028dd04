using TMPro;
using UnityEngine;

namespace UI
{
    /// <summary>
    /// First window of the interface. A version class requested by the session (from the account
    /// panel or the entitlement gate) is taken once; a different class than the running build's
    /// has to be installed before the program goes on, so the panel stays. Otherwise it continues
    /// to the agreements or the login.
    /// </summary>
    public class UpdaterPanel : MonoBehaviour, IMainUIPanel
    {
        [SerializeField] private MainInterface mainInterface;
        [SerializeField] private SessionInformationAsset sessionAsset;
        [SerializeField] private CommonData commonData;
        [SerializeField] private TextMeshProUGUI statusText;

        /// <summary>
        /// Called when panel is opened
        /// </summary>
        public void OnPanelOpened()
        {
            var buildVersion = commonData.VersionMaster.BuildVersion;

            if (sessionAsset.InvokeSwitchToNewVersion)
            {
                var versionClass = sessionAsset.ConsumeAndClearSessionVersionClass();
                if (versionClass != buildVersion.VersionClass)
                {
                    EventLogger.Log($"[Updater] Version class {versionClass} requested while running {buildVersion.VersionClass} - install it and restart", true);
                    statusText.text = "The selected version is not installed. Install it and restart the application to continue.";
                    return;
                }
            }

            statusText.text = "v " + buildVersion.Version;
            mainInterface.TryContinueFromUpdaterPanel();
        }
    }
}
