/*
 * Forwards right mouse clicks on its object to the RadioCommEntry given in Sync and ignores every
 * other button.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace UI
{
    public class RadioCommRightClickRelay : MonoBehaviour, IPointerClickHandler
    {
        
        
        private RadioCommEntry entry;
        
        public void Sync(RadioCommEntry entry)
        {
            this.entry = entry;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if(eventData.button != PointerEventData.InputButton.Right)
            {
                return;
            }
            
            // Uses Unity's object check, so an entry that was never synced or has been destroyed
            // is skipped.
            if (entry)
            {
                entry.OnFrequencyRightClick();
            }
        }
    }
}
