namespace UI
{
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.InputSystem;

    /// <summary>
    /// Tracks whether the user is currently pressing down on the Taxi Map panel.
    /// </summary>
    public class TaxiMapPanelClickController : MonoBehaviour, IPointerDownHandler
    {
        [SerializeField] 
        private BoolValue isTaxiMapActive;
        [SerializeField] 
        private BoolValue isTaxiMapClicked;

        private void Start()
        {
            // Clears any stale pressed state left in the shared value from a previous session.
            isTaxiMapClicked.SetValue(false);
        }

        /// <summary>
        /// Handle a pointer press on the panel.
        /// </summary>
        /// <param name="eventData">The pointer event, which can be ignored.</param>
        public void OnPointerDown(PointerEventData eventData)
        {
            // Presses are ignored while the map is hidden so the camera does not start dragging on
            // reactivation.
            if (!isTaxiMapActive.Value)
            {
                return;
            }

            isTaxiMapClicked.SetValue(true);
        }

        private void Update()
        {
            if (!isTaxiMapClicked.Value) return;

            // Return to clicking to false when the user lets go of the mouse button.
            if (Mouse.current.leftButton.isPressed) return;
            {
                isTaxiMapClicked.SetValue(false);
            }
        }
    }
}
