using UnityEngine;


namespace TrafficAI
{
    /// <summary>
    /// An event can have actions subscribed to it and then Invoked to invoke those actions.
    /// </summary> 
    [CreateAssetMenu(menuName = "TorriLio/Events/Traffic Turnaround")]
    public class TrafficTurnaroundEvent : ScriptableObject
    {
        /// <summary>
        /// Subscribers receive the aircraft that is turning around.
        /// </summary>
        public delegate void RequestHandler(Aircraft aircraft);
        public event RequestHandler OnEvent;
        public void Invoke(Aircraft aircraft)
        {
            // Null-conditional call, so invoking with no subscribers does nothing.
            OnEvent?.Invoke(aircraft);
        }
    }
}
