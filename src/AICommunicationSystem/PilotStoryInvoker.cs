using System.Linq;
using UnityEngine;

namespace AICommunicationSystem
{
    /// <summary>
    /// Forces an LLM invocation by calling the story script system when the controller is free.
    /// </summary>
    public class PilotStoryInvoker : MonoBehaviour
    {
        [SerializeField]
        private ControllerAI controllerAI;

        /// <summary>
        /// In game hours; ScheduleNextEvent turns them into seconds, so events come 3600 to 10800 s
        /// apart.
        /// </summary>
        private float minIntervalInHours = 1f; // Minimum interval in hours
        private float maxIntervalInHours = 3f; // Maximum interval in hours

        [SerializeField]
        private bool forceInvokeStoryScript;

        private float nextEventTime;
        private float elapsedTime;

        /// <summary>
        /// Updates the timer, and if a story script invocation should occur, executes it.
        /// </summary>
        /// <remarks>
        /// A story script invocation is triggered when the time elapsed since the last invocation exceeds <see cref="nextEventTime"/>.
        /// This prevents the story script system from overlapping in-flight aircraft communication
        /// </remarks>
        private void Update()
        {
            elapsedTime += Time.deltaTime;

            // The editor force flag skips both the timer and the empty-comms check, and is cleared
            // whether or not a request goes out.
            if (elapsedTime >= nextEventTime || (Application.isEditor && forceInvokeStoryScript))
            {
                bool hasNonStoryComm = controllerAI.AreCommsEmpty() || (Application.isEditor && forceInvokeStoryScript);

                forceInvokeStoryScript = false;
                
                // If comms are busy or no player is registered, nothing is rescheduled, so the
                // check runs again on every frame until it can fire.
                if (hasNonStoryComm && controllerAI.IsPlayerRegistered)
                {
                    var aircrafts = controllerAI.AllControlledAircraft
                        .ToList()
                        .FindAll(x => !x.IsPlayer);

                    // Returns without rescheduling, so the attempt repeats each frame until a
                    // non-player aircraft is controlled.
                    if (aircrafts.Count == 0)
                    {
                        return;
                    }

                    // With integers Random.Range leaves out the upper bound, so the index stays
                    // within the list.
                    var aircraftIndex = Random.Range(0, aircrafts.Count);
                    var selectedAircraft = aircrafts[aircraftIndex];

                    controllerAI.AddRequest(new StoryScriptSystemRequest(selectedAircraft));

                    ScheduleNextEvent();
                }
            }
        }

        /// <summary>
        /// Schedules the first story script invocation event after start.
        /// </summary>
        private void Start()
        {
            ScheduleNextEvent();
        }

        /// <summary>
        /// Sets the next event time based on the configured interval range and resets the elapsed timer.
        /// </summary>
        private void ScheduleNextEvent()
        {
            // Float Random.Range includes both ends; for example a roll of 1.5 gives a 5400 s
            // wait.
            nextEventTime = Random.Range(minIntervalInHours, maxIntervalInHours) * 3600; // Convert hours to seconds
            elapsedTime = 0f;
        }
    }
}
