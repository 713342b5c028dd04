/*
 * One row in a ranked list of services: it shows its 1-based rank and a service name, and asks the
 * options window to swap it with the row above (-1) or below (+1).
 */
using UnityEngine;

namespace UI{
    public class ModelMatchingPriorityGroup : MonoBehaviour{

        #region References

        /// <summary>
        /// Zero-based: index 0 shows as "#1", and the swap calls pass this index together with the
        /// direction.
        /// </summary>
        [SerializeField] private int priorityIndex;

        [SerializeField] private TMPro.TextMeshProUGUI priorityIndexTitle;
        [SerializeField] private TMPro.TextMeshProUGUI serviceTitle;

        [SerializeField] private OptionsWindowManager optionsWindow;

        #endregion

        public void OnUpArrowClick(){
            this.optionsWindow.SwapModelPriority(this.priorityIndex, -1);
        }

        public void OnDownArrowClick(){
            this.optionsWindow.SwapModelPriority(this.priorityIndex, 1);
        }

        public void Sync(string serviceTitle){
            this.serviceTitle.text = serviceTitle;
        }

        private void Start(){
            this.priorityIndexTitle.text = string.Format("#{0}", this.priorityIndex + 1);
        }

    }


}
