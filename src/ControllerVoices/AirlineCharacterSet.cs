/*
 * Ties a list of airline delimiter strings to one controller set and forwards random-character
 * requests, with the gender filter, to that set; IsDefault keeps it out of the master's index.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ControllerVoices
{
    [CreateAssetMenu(menuName = "TorriLio/Controller Accent Set")]
    public class AirlineCharacterSet : ScriptableObject
    {
        [SerializeField]
        public bool IsDefault;

        [field: SerializeField]
        public List<string> Delimiters { get; private set; } = new();

        [field: SerializeField]
        public ControllerCharacterSet ControllersSet { get; private set; }

        public ControllerCharacter ReturnRandomCharacter(VoiceGender genderFilter = VoiceGender.Unspecified)
        {
            return ControllersSet.ReturnRandomControllerCharacter(genderFilter);
        }
    }
}
