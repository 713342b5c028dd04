/*
 * Base class for speech back ends. Each back end takes its voice from a character and converts
 * text into an audio file. All back ends share one boolean lock, so only one conversion writes the
 * file at a time.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using ControllerVoices;
using UnityEngine;
using UnityEngine.Networking;

namespace SpeechEngine
{
    public abstract class SpeechEngine
    {
        // Timeouts: how long a caller will block on the file lock before giving up.
        private const float FILE_LOCK_TIMEOUT_SECONDS = 5f;

        public abstract void SelectVoice(ControllerCharacter character, CommonData commonData);
        public abstract IEnumerator ConvertTextToSpeechAsync(string inputSpeech, string filePath, ErrorEvent onDisplayError, BoolValue speechError, BoolValue lockSpeechFile, float speedBoost, int localIndex = 0);
        
        /// <summary>
        /// Checks the lock once per frame. After more than 5 seconds it clears the lock itself and
        /// returns, so a holder that never releases it can't block speech forever. Callers take the
        /// lock right after this returns.
        /// </summary>
        protected IEnumerator WaitForFileLockWithTimeout(BoolValue lockSpeechFile)
        {
            float startTime = Time.time;
            while (lockSpeechFile.Value)
            {
                if (Time.time - startTime > FILE_LOCK_TIMEOUT_SECONDS)
                {
                    EventLogger.Log("[SpeechEngine] File lock timeout - forcing unlock", false);
                    lockSpeechFile.SetValue(false);
                    yield break;
                }
                yield return null;
            }
        }
    }
}
