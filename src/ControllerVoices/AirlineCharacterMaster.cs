/*
 * Picks a controller character for an airline callsign. Each non-default set in AccentSets is
 * indexed into AllAccentSets under every one of its delimiter strings, and that index is rebuilt
 * on Awake and OnValidate. A lookup asks the matched set for a random character, or asks
 * Defaultset when the callsign is empty or unmatched.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ControllerVoices
{
    /// <summary>
    /// ScriptableObject to store a grouping of controller sets by airline defintion
    ///
    /// Used to select voices from a specific airline controller set based on yoke data at the call site
    /// </summary>
    [CreateAssetMenu(menuName = "TorriLio/Controller Accent Master")]
    public class AirlineCharacterMaster : ScriptableObject
    {
        [field: SerializeField]
        public AirlineCharacterSet Defaultset { get; private set; }

        [field: Space]
        [field: SerializeField]
        public List<AirlineCharacterSet> AccentSets { get; private set; } = new();

        /// <summary>
        /// Not serialized, so it holds entries only after BuildDictionary has run. Keys are
        /// compared exactly, including case.
        /// </summary>
        public Dictionary<string, AirlineCharacterSet> AllAccentSets { get; private set; } = new();

        public ControllerCharacter ReturnCharacterFromCallsign(string callsign,
            VoiceGender genderFilter = VoiceGender.Unspecified)
        {
            bool useDefaultSet = false;

            if (string.IsNullOrEmpty(callsign))
                useDefaultSet = true;

            // An unlisted callsign also goes to Defaultset, so this method always hands off to
            // some set and never signals a no-match itself.
            if (!useDefaultSet && !AllAccentSets.ContainsKey(callsign))
                useDefaultSet = true;

            if (useDefaultSet)
                return Defaultset.ReturnRandomCharacter(genderFilter);

            return AllAccentSets[callsign].ReturnRandomCharacter(genderFilter);
        }

        void BuildDictionary()
        {
            AllAccentSets.Clear();

            foreach (var accentSet in AccentSets)
            {
                // Sets flagged IsDefault are left out of the index.
                if (accentSet.IsDefault)
                    continue;

                foreach (var delimiter in accentSet.Delimiters)
                {
                    // When two sets share a delimiter, the set listed first in AccentSets keeps it
                    // and the later one is skipped.
                    if (AllAccentSets.ContainsKey(delimiter))
                    {
                        EventLogger.Log($"[VoiceMap] Accent set {accentSet.name} contains a duplicate name: {delimiter} from {AllAccentSets[delimiter].name}. Deleting.");
                        continue;
                    }

                    AllAccentSets.Add(delimiter, accentSet);
                }
            }
        }

        void Awake()
        {
            BuildDictionary();
        }

        void OnValidate()
        {
            BuildDictionary();
        }
    }
}
