/*
 * Holds the per-voice data for one controller character: region, gender, selection weights, and
 * the keys and tuning values for each speech backend. The Has* properties report which backends a
 * character can use. The character sets read those properties together with the weights to build
 * their candidate pools.
 */
using UnityEngine;

namespace ControllerVoices
{
    /// <summary>
    /// Scriptable object to define data specific to a character
    /// </summary>
    [CreateAssetMenu(menuName = "TorriLio/Controller Character")]
    public class ControllerCharacter : ScriptableObject
    {
        [field: SerializeField]
        public Region Region { get; private set; }

        [field: SerializeField]
        public VoiceGender Gender { get; private set; }

        /// <summary>
        /// SelectionWeight is used in non-premium picks and SelectionWeightEleven in premium picks.
        /// A character's chance is its weight over the pool's total, so a weight of 100 in a pool
        /// totalling 400 gives roughly one in four.
        /// </summary>
        [field: Range(0, 2000)]
        [field: SerializeField]
        public int SelectionWeight { get; private set; } = 100;
        
        [field: Range(0, 2000)]
        [field: SerializeField]
        public int SelectionWeightEleven { get; private set; } = 100;

        [field: SerializeField]
        public string ElevenLabsVoiceKey { get; private set; }

        [field: SerializeField]
        public ElevenLabsModel ModelId { get; private set; }

        [SerializeField]
        private string notes;

        //Used for basic voices
        [field: SerializeField]
        public string EdgeTTSVoiceKey { get; private set; }

        [field: SerializeField]
        public string EdgeTTSNoAccentVoiceKey { get; private set; }

        //Used for advanced voices

        [field: Range(-100f, 100f)]
        [field: SerializeField]
        public int Rate { get; private set; }

        [field: Range(-800f, 800f)]
        [field: SerializeField]
        public int Pitch { get; private set; }

        [field: Range(0f, 1f)]
        [field: SerializeField]
        public float Stability { get; private set; } = .50f;

        [field: Range(0f, 1f)]
        [field: SerializeField]
        public float Clarity { get; private set; } = .50f;

        [field: Range(0f, 1f)]
        [field: SerializeField]
        public float Style { get; private set; } = .30f;

        // Generic speaking speed multiplier.
        [field: Range(0f, 1.2f)]
        [field: SerializeField]
        public float Speed { get; private set; } = 1.15f;

        [field: Range(0.6f, 2f)]
        [field: SerializeField] public float length_scale { get; private set; } = 1f;

        // 0-based index into the platform's voices list.
        [field: SerializeField] public int LocalVoiceIndex { get; private set; }

        /// <summary>
        /// HasBasic and HasPremium depend only on whether their voice key is non-empty.
        /// </summary>
        public bool HasBasic
        {
            get
            {
                return !string.IsNullOrEmpty(EdgeTTSVoiceKey);
            }
        }

        public bool HasPremium
        {
            get
            {
                return !string.IsNullOrEmpty(ElevenLabsVoiceKey);
            }
        }

        /// <summary>
        /// Constant true, so every character counts as a local voice and the local pool in
        /// ControllerCharacterSet is the whole Controllers list.
        /// </summary>
        public bool HasLocal
        {
            get
            {
                return true;
            }
        }

        public bool HasBoth
        {
            get
            {
                return HasBasic && HasPremium;
            }
        }
    }
}
