/*
 * Shows an airport's ICAO code and name in upper case, joined by a dash, as the title text of this
 * header.
 */
using TMPro;
using UnityEngine;

namespace UI
{
    public class AirportRadioCommHeader : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI titleText;

        public void Sync(string icao, string airportName)
        {
            icao = icao.ToUpper();
            airportName = airportName.ToUpper();
                
            titleText.text = $"{icao} - {airportName}";
        }
    }
}
