using TMPro;
using UnityEngine;

namespace UI
{
    /// <summary>
    /// Shows one ATIS text line.
    /// </summary>
    public class RadioCommATISEntry : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI atisText;
        
        /// <summary>
        /// Sync the entry
        /// </summary>
        /// <param name="atis"> entry string </param>
        public void Sync(string atis)
        {
            atisText.text = atis;
        }
        
    }
}
