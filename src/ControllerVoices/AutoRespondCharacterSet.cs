using System.Collections.Generic;
using UnityEngine;

namespace ControllerVoices
{
    /// <summary>
    /// Defines an alternate set of character voices for AutoRespond traffic,
    /// allowing a distinct (voice-actor-branded) voice pool separate from the
    /// region/airport controller voices. The current character is picked by index.
    /// </summary>
    [CreateAssetMenu(menuName = "TorriLio/Auto Respond Charatcter Set")]
    public class AutoRespondCharacterSet : ScriptableObject
    {
        [field: SerializeField]
        public List<AutoRespondCharacter> AutoRespondCharacters { get; private set; } = new();

        /// <summary>
        /// Shared index into AutoRespondCharacters; it must stay within 0..Count-1 or both getters
        /// throw.
        /// </summary>
        [SerializeField]
        IntValue autoRespondCharacterIndex;

        public ControllerCharacter CurrentAutoRespondCharacter
        {
            get
            {
                return AutoRespondCharacters[autoRespondCharacterIndex.Value].character;
            }
        }

        public AutoRespondCharacter CurrentAutoRespondCharacterData
        {
            get
            {
                return AutoRespondCharacters[autoRespondCharacterIndex.Value];
            }
        }

        [System.Serializable]
        public class AutoRespondCharacter
        {
            public string displayTitle;
            public ControllerCharacter character;

            public Sprite promoImage;
            public AudioClip voiceSample;
            public string channelLink;
            public bool isYoutubeLink;

            /// <summary>
            /// True only when image, sample and a non-empty link are all set; any one missing makes
            /// it a plain voice.
            /// </summary>
            public bool IsGuestVoice
            {
                get
                {
                    return promoImage && voiceSample && !string.IsNullOrEmpty(channelLink);
                }
            }
        }
    }
}
