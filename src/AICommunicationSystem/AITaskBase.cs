using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem
{
    public abstract class AITaskBase : ScriptableObject
    {
        // uses the abstract base class in order to return your task, essentially, every task has a list of request, in this return request we edit
        // the raw list of requests
        // In Global there are nothing that return does, they don't generate a request
        // In IFR Traffic, we return the request list for when you tune to the specific ATC communications, such as
        // radio check requests, report medical requests, Rejected Take Off requests, ILS Line Up requests, etc
        public abstract List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAi, CommonData commonData);

        // used in your AITasks to determine when an event in the array list activates based on the task type and apply different
        // Task requirements like priority
        // in AITasks, the on evaluate has a requirements list built in for different tasks
        public virtual (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAi, bool isProxy)
        {
            // Default for tasks that never fire: no script and no target aircraft, so the caller
            // gets a false result.
            return (false, null, null);
        }
        public virtual bool ValidateRegion(ControllerAI atcAi, ControllerAI.AIRegion region)
        {
            // By default a task accepts every region; subclasses override this to narrow it.
            return true;
        }
        // helper method to see if list recognizes an aircraft
        protected static bool ReturnListContains(IReadOnlyList<Aircraft> list, Aircraft aircraft)
        {
            // Compares by reference with ==, so only the same Aircraft instance counts as a match.
            for (var i = 0; i < list.Count; ++i)
            {
                if (list[i] == aircraft) return true;
            }

            return false;
        }

        /// <summary>
        /// Serialized per asset and defaults to 1; it can only be set in the inspector because the
        /// setter is private.
        /// </summary>
        [field: SerializeField] public float DutyCycle {get; private set;} = 1;
    }
}
