/*
 * Opens a flight-phase modal with a fade-in when its event fires. On close, it applies the
 * selected dropdown index as the player aircraft's flight phase and fades the modal out.
 */
using Michsky.MUIP;
using UnityEngine;

namespace UI{
    public class MidAirFlightPanel : MonoBehaviour{

#region References
        [SerializeField] private GameObject midAirFlightModal;
        [SerializeField] private VoidEvent onMidAirFlightModal;
        [SerializeField] private CustomDropdown flightPhase;
        [SerializeField] private CommonData commonData;
        [SerializeField] private Animator animator;

#endregion

#region Public Methods

        public void OnCloseModalButton(){

            int val = this.flightPhase.selectedItemIndex;

            // With no player aircraft, the close button does nothing: the phase is not applied and
            // the modal stays visible.
            if(!this.commonData.PlayerData.playerAircraft) {
                return;
            }
            FlightPlanningUtilities.SetFlightPhase(this.commonData.PlayerData.playerAircraft, val, this.commonData);
            // Only the fade-out animation is played; the modal object is not deactivated here.
            this.animator.Play("Fade-out");
        }

        private void OnOpenModal(){
            this.midAirFlightModal.SetActive(true);
            this.animator.Play("Fade-in");
        }

#endregion

#region Toggle Handling

        private void OnEnable(){
            // The modal is hidden on enable, so it appears only when the event fires.
            this.midAirFlightModal.SetActive(false);
            this.onMidAirFlightModal.OnEvent += OnOpenModal;
        }

        private void OnDisable(){
            this.onMidAirFlightModal.OnEvent -= OnOpenModal;
        }

#endregion
    }
}
