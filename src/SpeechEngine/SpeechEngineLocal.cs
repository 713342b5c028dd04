using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ControllerVoices;
using UnityEngine;

namespace SpeechEngine
{
    /// <summary>
    /// Offline engine. It synthesizes through NativeLocalVoiceBridge on a worker thread while the
    /// coroutine polls, so frames keep running.
    /// </summary>
    public class SpeechEngineLocal : SpeechEngine
    {
        // Max wall-clock time we will wait for the native synthesis to return before
        // treating the call as hung. Synthesis has no internal cancellation, so a hang would
        // otherwise freeze the entire speech pipeline.
        private const float SYNTHESIS_TIMEOUT_SECONDS = 30f;

        float lengthScale = 1f;
        bool useNative = true;

        // The native call is non-reentrant and non-cancellable, so we track the active task to
        // avoid queuing a second call while a potentially wedged one is still in flight.
        private static Task<int> activeSynthesisTask;
        private AudioSource audioSource;
        /// <summary>
        /// With initializeNative false, nothing is loaded here. The phonemizer is then initialized
        /// on the first conversion, and SynthesizeText retries LoadModel on each call.
        /// </summary>
        public void InitializeSpeechEngineLocal(AudioSource asource, bool initializeNative = true)
        {
            audioSource = asource;

            if (useNative && initializeNative)
            {
                try
                {
                    if (NativeLocalVoiceBridge.InitializePhonemizer())
                    {
                        NativeLocalVoiceBridge.LoadModel();
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogError($"[SpeechEngineLocal] Native init failed: {ex.Message}");
                }
            }
        }

        public override void SelectVoice(ControllerCharacter character, CommonData commonData)
        {
            // Only lengthScale is per character. LoadModel is a no-op once the model is cached.
            lengthScale = character.length_scale;
            if (useNative)
            {
                NativeLocalVoiceBridge.LoadModel();
            }
        }

        public override IEnumerator ConvertTextToSpeechAsync(
            string inputSpeech,
            string filePath,
            ErrorEvent onDisplayError,
            BoolValue speechError,
            BoolValue lockSpeechFile,
            float speedBoost,
            int localIndex = 0)
        {
            //Wait for any in-flight playback / synthesis to release the file lock
            yield return WaitForFileLockWithTimeout(lockSpeechFile);

            //Take the lock
            lockSpeechFile.SetValue(true);
            //Speed boost acts as a multiplier — positive values speed us up, negative slows down
            float speedMultiplier = -1 * Mathf.Clamp(speedBoost, -0.1f, 0.1f);
            // lengthScale 1.0 with speedBoost 0.1 gives 0.9. A speedBoost of -0.5 clamps to -0.1
            // and gives 1.1.
            float adjustedLengthScale = lengthScale + (lengthScale * speedMultiplier);
            
            // Hyphens become spaces before sentence capitalization.
            inputSpeech = StringUtilities.CapitalizeSentences(inputSpeech.Replace("-", " "));
            
            Debug.Log($"[LocalVoiceInput] sid={localIndex} ls={adjustedLengthScale:F3} | \"{inputSpeech}\"");

            if (useNative)
            {
                // Native path: hand off to LocalVoice.dll via NativeLocalVoiceBridge
                if (!NativeLocalVoiceBridge.IsInitialized)
                {
                    if (!NativeLocalVoiceBridge.InitializePhonemizer())
                    {
                        speechError.SetValue(true);
                        onDisplayError.Invoke("Failed to initialize local voice engine.", false, false);
                        lockSpeechFile.SetValue(false);
                        yield break;
                    }
                }
                // After IsInitialized guard
                Debug.Log($"[LocalVoicePhonemes] sid={localIndex} | \"{NativeLocalVoiceBridge.GetIPA(inputSpeech)}\"");
                // Wait for any previous synthesis to finish before starting a new one.
                // The native call is not thread-safe and has no cancellation mechanism, so
                // we must serialize access here.
                float previousTaskWaitStart = Time.realtimeSinceStartup;
                // Real time is used so the timeout still counts when the game's time scale is
                // zero.
                while (activeSynthesisTask != null && !activeSynthesisTask.IsCompleted)
                {
                    if (Time.realtimeSinceStartup - previousTaskWaitStart > SYNTHESIS_TIMEOUT_SECONDS)
                    {
                        EventLogger.Log("[SpeechEngineLocal] Previous synthesis still running after timeout - aborting new request", false);
                        speechError.SetValue(true);
                        onDisplayError.Invoke("Local voice engine is not responding.", false, false);
                        lockSpeechFile.SetValue(false);
                        yield break;
                    }
                    yield return null;
                }

                // Clear any stale file the player might still be holding onto
                if (File.Exists(filePath))
                {
                    try { File.Delete(filePath); }
                    catch { /* playback may still hold the handle — overwrite fallback is safe */ }
                }

                int result = -1;
                // Task.Run moves the blocking native call to the thread pool, and the captured
                // locals are fixed at this point.
                Task<int> synthesisTask = Task.Run(() =>
                    NativeLocalVoiceBridge.SynthesizeText(
                        inputSpeech,
                        localIndex,
                        adjustedLengthScale,
                        filePath,
                        noise:NativeLocalVoiceBridge.DEFAULT_NOISE_SCALE,
                        noiseW:NativeLocalVoiceBridge.DEFAULT_NOISE_W)
                );
                // Recorded before polling, so a request that times out below still makes the next
                // caller wait on this task.
                activeSynthesisTask = synthesisTask;

                float synthesisStart = Time.realtimeSinceStartup;
                while (!synthesisTask.IsCompleted)
                {
                    if (Time.realtimeSinceStartup - synthesisStart > SYNTHESIS_TIMEOUT_SECONDS)
                    {
                        // The native call is still running somewhere we can't reach.
                        // activeSynthesisTask stays set, so future calls wait until the native work returns.
                        EventLogger.Log("[SpeechEngineLocal] Synthesis timeout - raising speech error", false);
                        speechError.SetValue(true);
                        onDisplayError.Invoke("Local voice synthesis timed out.", false, false);
                        lockSpeechFile.SetValue(false);
                        yield break;
                    }
                    yield return null;
                }

                // A faulted task means SynthesizeText threw past its own catch. The message comes
                // from the AggregateException's inner exception.
                if (synthesisTask.IsFaulted)
                {
                    speechError.SetValue(true);
                    onDisplayError.Invoke("Local voice synthesis failed: " + synthesisTask.Exception?.InnerException?.Message, false, false);
                    lockSpeechFile.SetValue(false);
                    yield break;
                }

                result = synthesisTask.Result;

                // Covers the bridge's own codes (-1, -2, -100) as well as native error codes.
                if (result != 0)
                {
                    speechError.SetValue(true);
                    onDisplayError.Invoke($"Local voice synthesis failed (error {result}).", false, false);
                    lockSpeechFile.SetValue(false);
                    yield break;
                }

                // A zero result is not taken on its own; a missing or empty file is still reported
                // as a failure.
                if (!File.Exists(filePath) || new FileInfo(filePath).Length == 0)
                {
                    speechError.SetValue(true);
                    onDisplayError.Invoke("Local voice synthesis produced no audio.", false, false);
                    lockSpeechFile.SetValue(false);
                    yield break;
                }
            }
            else
            {
                yield break;
            }

            lockSpeechFile.SetValue(false);
        }

        /// <summary>
        /// Resets the shared static bridge, which affects every SpeechEngineLocal instance.
        /// </summary>
        public void Shutdown()
        {
            if (useNative)
            {
                NativeLocalVoiceBridge.Shutdown();
            }
        }
    }
}
