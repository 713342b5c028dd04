using System.Collections.Generic;
using UnityEngine;

namespace ControllerVoices
{
    /// <summary>
    /// Registry of controller voices held for the duration of a loop. A reserved voice
    /// is skipped by ControllerCharacterSet.ReturnRandomControllerCharacter whenever any
    /// unreserved candidate remains in the set.
    /// Cleared on load via a RuntimeInitializeOnLoadMethod, matching VoiceUsageRegistry.
    /// </summary>
    public static class VoiceReservationRegistry
    {
        /// <summary>
        /// Reference set of characters; a voice is reserved or not, with no count, so a single
        /// Release frees it regardless of how many reservations were made.
        /// </summary>
        private static readonly HashSet<ControllerCharacter> reserved = new HashSet<ControllerCharacter>();

        public static bool HasReservations => reserved.Count > 0;

        public static bool IsReserved(ControllerCharacter character)
        {
            return character != null && reserved.Contains(character);
        }

        public static void Reserve(ControllerCharacter character)
        {
            if (character == null) return;
            reserved.Add(character);
        }

        public static void Release(ControllerCharacter character)
        {
            if (character == null) return;
            reserved.Remove(character);
        }

        public static void ReleaseAll()
        {
            reserved.Clear();
        }

        /// <summary>
        /// Static state survives play sessions when domain reload is off; this resets it before
        /// each load.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetOnLoad()
        {
            reserved.Clear();
        }
    }
}
