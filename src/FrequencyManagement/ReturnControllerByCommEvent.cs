/*
 * A ScriptableObject relay that turns an aircraft's tuned comm value into a controller.
 * FrequencyManager subscribes while enabled, and Invoke returns null when nothing is subscribed.
 */
using AICommunicationSystem;
using UnityEngine;

namespace FrequencyManagement
{
    [CreateAssetMenu(menuName = "TorriLio/Events/Return Controller by Comm")]
    public class ReturnControllerByCommEvent : ScriptableObject
    {
        public delegate ControllerAI RequestHandler(Aircraft aircraft, string commValue);

        public event RequestHandler OnEvent;

        public ControllerAI Invoke(Aircraft aircraft, string commValue)
        {
            return OnEvent?.Invoke(aircraft, commValue);
        }
    }
}
