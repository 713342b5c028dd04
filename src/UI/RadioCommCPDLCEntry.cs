using TMPro;
using UnityEngine;

namespace UI
{
    /// <summary>
    /// Shows one CPDLC logon code.
    /// </summary>
    public class RadioCommCPDLCEntry : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI cpdlcCode;
        
        /// <summary>
        /// Sync the entry
        /// </summary>
        /// <param name="comm"> entry string </param>
        public void Sync(string comm)
        {
            cpdlcCode.text = comm;
        }
        
    }
}
