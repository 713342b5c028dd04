using Michsky.MUIP;
using UnityEngine;

namespace UI
{
    /// <summary>
    /// A button for one airport in the list; its index is handed back to the radio panel when
    /// clicked.
    /// </summary>
    public class RadioCommsAirportButton : MonoBehaviour
    {
        [SerializeField] private ButtonManager buttonManager;
        private AirportRadioListPanel radioPanel;
        private int airportIndex;
        
        /// <summary>
        /// Passes an airport button's index when it gets clicked
        /// </summary>
        public void OnClick()
        {
            // Sync must run first, or radioPanel is null here.
            radioPanel.OnAirportButtonClicked(airportIndex);
        }

        /// <summary>
        /// Sync panel with the panel data
        /// </summary>
        /// <param name="radioPanel"> ref to the radio panel </param>
        /// <param name="airportIndex"> index of the airport </param>
        /// <param name="airportIcao"> the text to put on the button </param>
        public void Sync(AirportRadioListPanel radioPanel, int airportIndex, string airportIcao)
        {
            this.radioPanel = radioPanel;
            this.airportIndex = airportIndex;
            buttonManager.buttonText = airportIcao;
            // UpdateUI is needed so the ButtonManager redraws with the new text.
            buttonManager.UpdateUI();
        }
    }
}
