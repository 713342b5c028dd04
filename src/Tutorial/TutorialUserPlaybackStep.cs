using UnityEngine;

namespace Tutorial
{
    /// <summary>
    /// The Type property in this class hides the serialized base property. Reads through a
    /// TutorialStepBase reference return the serialized value, not UserPlayback.
    /// </summary>
    [CreateAssetMenu(menuName =  "TorriLio/Data/Tutorials/Tutorial User Playback Step")]
    public class TutorialUserPlaybackStep : TutorialStepBase
    {
        /// <inheritdoc cref="TutorialStepBase.Type" />
        public StepType Type => StepType.UserPlayback;
    }
}
