/*
 * Finds a controller set for a tail number by its longest matching prefix of up to four
 * characters. Prefixes from PrefixEntries are normalized with
 * StringUtilities.NormalizeRegistration and indexed into prefixDictionary. That index is built on
 * Awake and OnValidate, or on the first lookup if it is still empty. Unlike the airline map, a
 * miss returns null rather than a default character.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ControllerVoices
{
    /// <summary>
    /// Maps an aircraft's tail number to a controller character set by its longest
    /// matching registration prefix. Parallel to AirlineCharacterMaster.
    ///
    /// The dictionary is keyed by the normalized prefix.
    /// </summary>
    [CreateAssetMenu(menuName = "TorriLio/Registration Prefix Voice Map")]
    public class RegistrationPrefixVoiceMap : ScriptableObject
    {
        private const int MaxPrefixLength = 4;

        [field: SerializeField]
        public List<RegistrationPrefixEntry> PrefixEntries { get; private set; } = new List<RegistrationPrefixEntry>();

        private Dictionary<string, ControllerCharacterSet> prefixDictionary = new Dictionary<string, ControllerCharacterSet>();

        /// <summary>
        /// Returns a character from the controller set keyed by the longest matching prefix
        /// of the yoke's TailNumber, or null if nothing matches.
        /// </summary>
        public ControllerCharacter ReturnCharacterFromTailNumber(string tailNumber, VoiceGender genderFilter = VoiceGender.Unspecified)
        {
            if (string.IsNullOrEmpty(tailNumber))
                return null;

            if (prefixDictionary.Count == 0)
                BuildDictionary();

            // The tail is only uppercased here, so stored keys are compared against its raw
            // uppercased leading characters.
            string canonicalTail = tailNumber.ToUpperInvariant();

            // Tries the longest prefix first and returns on the first hit. For example, "N123AB"
            // checks "N123", "N12", "N1" and then "N". A tail shorter than four characters starts
            // at its own length.
            for (int length = Mathf.Min(MaxPrefixLength, canonicalTail.Length); length >= 1; length--)
            {
                string candidate = canonicalTail.Substring(0, length);

                if (prefixDictionary.TryGetValue(candidate, out var controllerSet))
                    return controllerSet.ReturnRandomControllerCharacter(genderFilter);
            }

            return null;
        }

        void BuildDictionary()
        {
            prefixDictionary.Clear();

            foreach (var entry in PrefixEntries)
            {
                // An entry with no controller set is skipped together with all its prefixes.
                if (entry.ControllersSet == null)
                    continue;

                foreach (var prefix in entry.Prefixes)
                {
                    if (string.IsNullOrEmpty(prefix))
                        continue;

                    string normalized = StringUtilities.NormalizeRegistration(prefix);

                    if (string.IsNullOrEmpty(normalized))
                        continue;

                    // A duplicate normalized prefix stays with the first entry listed.
                    if (prefixDictionary.ContainsKey(normalized))
                    {
                        EventLogger.Log($"[VoiceMap] Registration prefix map contains duplicate: {normalized} from {entry.ControllersSet.name}. Skipping.");
                        continue;
                    }

                    prefixDictionary.Add(normalized, entry.ControllersSet);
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

        [Serializable]
        public class RegistrationPrefixEntry
        {
            public ControllerCharacterSet ControllersSet;
            public List<string> Prefixes = new List<string>();
        }
    }
}
