using UnityEngine;

namespace Tutorial
{
    /// <summary>
    /// A <see cref="ScriptableObject"/> inheriting <see cref="TutorialStepBase"/> that represents a Tutorial User Recording step
    /// </summary>
    [CreateAssetMenu(menuName =  "TorriLio/Data/Tutorials/Tutorial User Recording Step")]
    public class TutorialUserRecordingStep : TutorialStepBase
    {
        // ----------  Auto properties, backing fields, and reference fields ========== 
        /// <summary>
        /// The text prompt to display to the user, which contains the commands that they should read out
        /// </summary>
        [field: SerializeField, Multiline(3)] public string TextToRead { get;  private set; }
        
        /// <inheritdoc cref="TutorialStepBase.Type" />
        public override StepType Type => StepType.UserRecording;
    }
}
