using UnityEngine;

namespace Tutorial
{
    /// <summary>
    /// A <see cref="ScriptableObject"/> inheriting <see cref="TutorialStepBase"/> that represents a Tutorial User Playback step
    /// </summary>
    [CreateAssetMenu(menuName =  "TorriLio/Data/Tutorials/Tutorial User Playback Step")]
    public class TutorialUserPlaybackStep : TutorialStepBase
    {
        /// <inheritdoc cref="TutorialStepBase.Type" />
        public override StepType Type => StepType.UserPlayback;
    }
}
