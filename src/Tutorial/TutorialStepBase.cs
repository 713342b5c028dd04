using UnityEngine;

namespace Tutorial
{
    /// <summary>
    /// A <see cref="TutorialStepBase"/> that represents a single tutorial step.
    ///
    /// It does not extend the <see cref="MonoBehaviour"/> class, so it can be inherited from
    /// </summary>
    public abstract class TutorialStepBase : ScriptableObject
    {

        // ----------  Auto properties, backing fields, and reference fields ---------- 
        /// <summary>
        /// Controls the type of this tutorial step
        /// </summary>
        [field: SerializeField] public virtual StepType Type { get; protected set; }
        
        
        // ----------  Other ----------
        /// <summary>
        /// Controls the type of a tutorial step
        /// </summary>
        public enum StepType
        {
            /// <summary>
            /// Unity serializes enum fields as their integer value. Reordering or inserting members
            /// changes the meaning of existing assets.
            /// </summary>
            TutorialVO, 
            UserRecording, 
            UserPlayback, 
        }
    }
}
