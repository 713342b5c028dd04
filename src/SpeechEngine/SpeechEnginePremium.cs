/*
 * Sends text to a remote speech service and saves the returned audio to a file. SelectVoice copies
 * the voice key, model and tuning values from a character. ConvertTextToSpeechAsync waits for and
 * takes the shared file lock, then posts the serialized request. It either writes the response
 * bytes to disk or reports an error, and it releases the lock on both paths.
 */
using System.Collections;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using Newtonsoft.Json;
using ControllerVoices;

namespace SpeechEngine
{
    public class SpeechEnginePremium : SpeechEngine
    {
        string voiceKey;
        float clarity;
        float stability;
        float style;
        float speed;
        ElevenLabsModel model;

        public override void SelectVoice(ControllerCharacter character, CommonData commonData) 
        {
            voiceKey  = character.ElevenLabsVoiceKey;
            clarity   = character.Clarity;
            stability = character.Stability;
            style     = character.Style;
            speed     = character.Speed;
            model     = character.ModelId;
        }

        /// <summary>
        /// Copies in 16 KB chunks until Read returns 0 at the end of the input.
        /// </summary>
        private static void CopyTo(Stream input, Stream outputAudio)
        {
            byte[] buffer = new byte[16 * 1024];
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                outputAudio.Write(buffer, 0, read);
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
            //Wait to get lock, if the speech generator is being used currently
            yield return WaitForFileLockWithTimeout(lockSpeechFile);
            
            //Lock speech file
            lockSpeechFile.SetValue(true);
            
            // Add the speed modifier directly to the base character speed parameter.
            float speedToUse = Mathf.Clamp((speed + speedBoost), 0f, 1.2f);
            // Generate request parameters
            ElevenLabsVoiceSettings voiceSettings = new ElevenLabsVoiceSettings(stability, clarity, style, speedToUse);
            // The speed is clamped to 0–1.2 first: a base speed of 1.0 with a boost of 0.3 gives
            // 1.2, and 0.5 with -0.7 gives 0.
            ElevenLabsSpeechPayload speechPayload = new ElevenLabsSpeechPayload(inputSpeech, voiceSettings, model);
            var speechTransmission = new ElevenLabsSpeechContainer(voiceKey, speechPayload);
            // The whole container, voice key included, becomes the JSON request body.
            var jsonString = JsonConvert.SerializeObject(speechTransmission);

            //Create a request to the speech service
            string serviceUrl = "https://servicev2.speechrelay.example/";
            var request = new UnityWebRequest(serviceUrl, "POST");
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("X-Auth", MetarHandler.GetToken());
            request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(jsonString));
            request.downloadHandler = new DownloadHandlerBuffer();
            // Unity aborts the request after 30 seconds, which then takes the error branch below.
            request.timeout = 30;

            // The polling loop only matters if the request is still in progress when this yield
            // resumes.
            yield return request.SendWebRequest();
            while (request.result == UnityWebRequest.Result.InProgress)
            {
                yield return null;
            }

            //Handle request
            if (request.result != UnityWebRequest.Result.Success)
            {
                //Error contacting server, display an error
                speechError.SetValue(true);
                // On failure the error flag is raised and the existing audio file is left
                // untouched; request.error carries Unity's description of the failure.
                onDisplayError.Invoke("An error occurred contacting the speech service (" + request.error + ").", false, false);

                //Unlock speech file
                lockSpeechFile.SetValue(false);

                yield break;
            }

            //Request success, write the buffer to disk
            MemoryStream ms = new MemoryStream(request.downloadHandler.data);
            // The finally block releases the lock even if creating or writing the file throws.
            try
            {
                // File.Create replaces any existing file at filePath with the new audio bytes.
                using (FileStream file = File.Create(filePath))
                {
                    CopyTo(ms, file);
                    file.Flush();
                }
            }
            finally
            {
                //Unlock speech file
                lockSpeechFile.SetValue(false);
            }
        }
    }
}
