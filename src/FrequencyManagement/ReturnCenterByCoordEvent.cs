/*
 * A ScriptableObject relay that lets callers ask for the center controller over an aircraft.
 * Invoke returns null with no subscriber, and with several subscribers only the last one's result.
 */
using AICommunicationSystem;
using UnityEngine;

namespace FrequencyManagement
{
    [CreateAssetMenu(menuName = "TorriLio/Events/Return Center by Coord")]
    public class ReturnCenterByCoordEvent : ScriptableObject
    {
        public delegate ControllerAI RequestHandler(Aircraft aircraft);

        public event RequestHandler OnEvent;

        public ControllerAI Invoke(Aircraft aircraft)
        {
            return OnEvent?.Invoke(aircraft);
        }
    }
}
