/*
 * Stores the current speech input state as a shared asset and tells listeners through
 * OnSpeechStateChange.
 */
using UnityEngine;

namespace Speech
{
    [CreateAssetMenu(menuName = "TorriLio/Data/Speech State Asset")]
    public class SpeechStateAsset : ScriptableObject
    {
        [field: SerializeField]
        public SpeechInputState State { get; private set; }

        public delegate void SpeechStateChangeHandler(SpeechInputState state);

        public event SpeechStateChangeHandler OnSpeechStateChange;

        public void SetValue(SpeechInputState state)
        {
            // The event fires only on a real change, so setting the same state every frame raises
            // nothing.
            bool changed = State != state;
            State = state;
            if (changed)
            {
                OnSpeechStateChange?.Invoke(State);
            }
        }
    }
}
