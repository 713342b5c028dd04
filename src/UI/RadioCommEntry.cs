/*
 * Shows one radio frequency entry with child runway and CPDLC labels, and tunes that frequency
 * when it is clicked. Sync stores the owning panel and the frequency text, builds the child
 * labels, and attaches a right-click relay to the first Button found beneath the entry. A left
 * click calls SetCommFrequency when the sim is connected and raises onTryTuneFrequency otherwise;
 * a right click calls SetCom2Frequency, but only when the sim is connected.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    public class RadioCommEntry : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI radioText;
        [SerializeField] private StringEvent onTryTuneFrequency;
        [SerializeField] private AudioSFXEvent onAutoTuneRadio;
        [SerializeField] private Transform extrasHolder;
        [SerializeField] private Transform atisHolder;
        
        [SerializeField] private RadioCommRunwayEntry radioCommRunwayPrefab;
        [SerializeField] private RadioCommCPDLCEntry radioCommCpdlcPrefab;

        private string commValue = string.Empty;
        /// <summary>
        /// This stays null until Sync runs, and both click handlers return early while it is null.
        /// </summary>
        private AirportRadioListPanel radioPanel;
        
        /// <summary>
        /// Sync the entry
        /// </summary>
        /// <param name="commData"> entry string </param>
        public void Sync(AirportRadioListPanel radioPanel, AirportRadioListPanel.RadioCommSetEntry commData)
        {
            this.radioPanel = radioPanel;
            
            commValue = commData.commValue;
            radioText.text = commData.commValue;
            // Creates one runway label for each item in runwaysPerComm, in list order, all under
            // extrasHolder beside any CPDLC label.
            commData.runwaysPerComm.ForEach((x) =>
            {
                var newEntry = Instantiate(radioCommRunwayPrefab, extrasHolder);
                newEntry.Sync(x);
            });

            if (!string.IsNullOrEmpty(commData.cpdlcLogonCode))
            {
                var newEntry= Instantiate(radioCommCpdlcPrefab, extrasHolder);
                newEntry.Sync(commData.cpdlcLogonCode);
            }

            // Passing true includes inactive children in the search. Without a Button, no relay is
            // attached and right clicks do nothing.
            var relayButton = this.GetComponentInChildren<Button>(true);
            if (relayButton == null)
            {
                return;
            }
            
            // The relay is added only when the button lacks one, so calling Sync again does not
            // stack relays.
            if (!relayButton.TryGetComponent(out RadioCommRightClickRelay rightClickRelay))
            {
                relayButton.gameObject.AddComponent<RadioCommRightClickRelay>().Sync(this);
            }
        }
        
        /// <summary>
        /// Callback for frequency button
        /// </summary>
        public void OnFrequencyButton()
        {
            if (radioPanel == null)
            {
                return;
            }
            
            // The panel is hidden and the tune sound plays before tuning, whether or not the sim
            // is connected.
            radioPanel.SetInactive();
            onAutoTuneRadio.Invoke();
            
            if (Singleton<ServerCommunicator>.main.IsSimConnected)
            {
                Singleton<ServerCommunicator>.main.SetCommFrequency(commValue);
                return;
            }
            
            // Offline, the frequency goes out through the string event instead of the server.
            onTryTuneFrequency.Invoke(commValue);
        }

        /// <summary>
        /// Callback for a right-click on the frequency
        /// </summary>
        public void OnFrequencyRightClick()
        {
            if (radioPanel == null)
            {
                return;
            }

            radioPanel.SetInactive();
            onAutoTuneRadio.Invoke();
            
            // Unlike the left click, nothing is raised when the sim is not connected; only the
            // panel closes and the sound plays.
            if (Singleton<ServerCommunicator>.main.IsSimConnected)
            {
                Singleton<ServerCommunicator>.main.SetCom2Frequency(commValue);
            }
        }
    }
}
