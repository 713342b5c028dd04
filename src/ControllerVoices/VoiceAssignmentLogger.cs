/*
 * Writes one log line per voice assignment for controllers and traffic aircraft, naming the
 * character and the voice quality that applies to it. RegisterQualitySettings stores the two
 * quality settings in static fields that every later call reads. Until it has run, each line
 * reports the quality as "Unknown".
 */
using SpeechEngine;
using UnityEngine;

namespace ControllerVoices
{
    public static class VoiceAssignmentLogger
    {
        private static VoiceQualityValue controllerVoiceQuality;
        private static VoiceQualityValue trafficVoiceQuality;

        public static void RegisterQualitySettings(VoiceQualityValue controllerQuality, VoiceQualityValue trafficQuality)
        {
            controllerVoiceQuality = controllerQuality;
            trafficVoiceQuality = trafficQuality;
        }

        public static void LogControllerAssignment(string controllerId, ControllerCharacter character)
        {
            Log("controller", controllerId, character, controllerVoiceQuality);
        }

        public static void LogTrafficAssignment(string callsign, ControllerCharacter character)
        {
            Log("aircraft", callsign, character, trafficVoiceQuality);
        }

        /// <summary>
        /// A null character is logged as an error showing voice=NULL and no quality.
        /// </summary>
        private static void Log(string targetLabel, string targetId, ControllerCharacter character, VoiceQualityValue qualitySetting)
        {
            if (character == null)
            {
                EventLogger.LogError($"[VoiceAssign] {targetLabel}={targetId}|voice=NULL");
                return;
            }

            EventLogger.Log($"[VoiceAssign] {targetLabel}={targetId}|voice={character.name}|voiceType={ResolveEffectiveQuality(character, qualitySetting)}", true);
        }

        private static string ResolveEffectiveQuality(ControllerCharacter character, VoiceQualityValue qualitySetting)
        {
            if (qualitySetting == null)
                return "Unknown";

            var voiceQuality = qualitySetting.speechVoiceQuality;

            // Premium quality for a character with no premium key is reported as Local with a
            // "(no-premium-key)" suffix, matching the local pool that selection uses for such
            // characters.
            if (voiceQuality == SpeechGenerator.SpeechVoiceQuality.Premium && !character.HasPremium)
                return $"{SpeechGenerator.SpeechVoiceQuality.Local}(no-premium-key)";

            return voiceQuality.ToString();
        }
    }
}
