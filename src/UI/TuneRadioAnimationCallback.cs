/*
 * Forwards the tuning animation's completion call to the action overlay, which hides its tuning
 * group.
 */
using UnityEngine;

namespace UI
{
    public class TuneRadioAnimationCallback : MonoBehaviour
    {
        [SerializeField]
        private ActionOverlay actionOverlay;

        public void OnAnimationComplete()
        {
            actionOverlay.TuneRadioAnimationComplete();
        }
        
    }
}
