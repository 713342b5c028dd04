using System.Collections.Generic;
using UnityEngine;

namespace ControllerVoices
{
    /// <summary>
    /// Count of how many live consumers (controllers, traffic aircraft) are
    /// currently holding each ControllerCharacter. Used to bias selection toward the
    /// least-loaded characters first, so each new caller picks a different character until the
    /// set is exhausted.
    ///
    /// Cleared on load via a RuntimeInitializeOnLoadMethod.
    /// </summary>
    public static class VoiceUsageRegistry
    {
        /// <summary>
        /// Kept separately so least-used selection can rank controller holds ahead of traffic
        /// holds.
        /// </summary>
        private static readonly Dictionary<ControllerCharacter, int> controllerHolds = new Dictionary<ControllerCharacter, int>();
        private static readonly Dictionary<ControllerCharacter, int> trafficHolds = new Dictionary<ControllerCharacter, int>();

        public static void Acquire(ControllerCharacter character, VoiceUserKind kind)
        {
            if (character == null) return;

            var map = kind == VoiceUserKind.Controller ? controllerHolds : trafficHolds;
            map.TryGetValue(character, out int count);
            map[character] = count + 1;
        }

        /// <summary>
        /// An unmatched Release does nothing, so counts never go below zero. The entry is removed
        /// at zero to keep the maps small.
        /// </summary>
        public static void Release(ControllerCharacter character, VoiceUserKind kind)
        {
            if (character == null) return;

            var map = kind == VoiceUserKind.Controller ? controllerHolds : trafficHolds;
            if (!map.TryGetValue(character, out int count)) return;

            if (count <= 1)
                map.Remove(character);
            else
                map[character] = count - 1;
        }

        public static int ControllerHoldCount(ControllerCharacter character)
        {
            return character != null && controllerHolds.TryGetValue(character, out int count) ? count : 0;
        }

        public static int TotalHoldCount(ControllerCharacter character)
        {
            if (character == null) return 0;
            controllerHolds.TryGetValue(character, out int ctrl);
            trafficHolds.TryGetValue(character, out int traffic);
            return ctrl + traffic;
        }

        /// <summary>
        /// Clears static counts that would otherwise carry over between play sessions when domain
        /// reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetOnLoad()
        {
            controllerHolds.Clear();
            trafficHolds.Clear();
        }
    }
}
