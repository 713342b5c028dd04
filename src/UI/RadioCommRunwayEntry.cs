using TMPro;
using UnityEngine;

namespace UI
{
    /// <summary>
    /// Shows one runway designator.
    /// </summary>
    public class RadioCommRunwayEntry : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI runwayNumber;
        
        /// <summary>
        /// Sync the entry
        /// </summary>
        /// <param name="runway"> string to sync </param>
        public void Sync(string runway)
        {
            runwayNumber.text = runway;
        }
        
    }
}
