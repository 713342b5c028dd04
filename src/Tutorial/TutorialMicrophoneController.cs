/*
 * Records the user's voice from the microphone named in a shared string setting. The live take
 * plays on an audio source that the waveform drawer samples. On stop, the take is trimmed of
 * silence, saved to a WAV file, processed and set up for playback. StartListening is meant to come
 * before StopListeningAndProcessData, and both return early when the named device is not
 * connected.
 */
using SpeechEngine;
using UnityEngine;

namespace Tutorial
{
    public class TutorialMicrophoneController : MonoBehaviour
    {
        [SerializeField] private StringValue micInputSelection;
        [SerializeField] private AudioSource micRecognition;
        [SerializeField] private AudioSource speechPlayback;
        [SerializeField] private TutorialWaveformDrawer audioWaveformDrawer;

        private AudioClip audioClip;
        private readonly string fileName = "TutorialSpeechCapture.wav";

        public void StartListening()
        {
            string activeMic = ReturnSelectedMicrophone();

            if (string.IsNullOrEmpty(activeMic))
            {
                return;
            }

            // The previous take is detached from both sources before Destroy so neither keeps a
            // destroyed clip.
            if (audioClip != null)
            {
                if (speechPlayback.clip == audioClip)
                {
                    speechPlayback.clip = null;
                }
                if (micRecognition.clip == audioClip)
                {
                    micRecognition.clip = null;
                }

                Destroy(audioClip);
            }

            // Opens a looping 100-second buffer at 44100 Hz on the selected device.
            audioClip = Microphone.Start(activeMic, true, 100, 44100);
            micRecognition.loop = true;
            // The loop that follows keeps calling Play until the microphone reports a position
            // above zero, so playback starts once the device has written data.
            micRecognition.clip = audioClip;

            while (Microphone.GetPosition(activeMic) <= 0) micRecognition.Play();

            audioWaveformDrawer.StartSampling();
        }

        public void StopListeningAndProcessData()
        {
            audioWaveformDrawer.StopSampling();
            string activeMic = ReturnSelectedMicrophone();

            if (string.IsNullOrEmpty(activeMic))
            {
                return;
            }

            Microphone.End(activeMic);
            AudioClip oldClip = audioClip;
            // The trimmed clip replaces the raw one, which is detached and destroyed before the
            // trimmed take is saved and handed to playback.
            audioClip = SaveWav.TrimSilence(audioClip, 0.0001f);

            if (micRecognition.clip == oldClip)
            {
                micRecognition.clip = null;
            }

            Destroy(oldClip);
            SaveWav.Save(fileName, audioClip);
            AudioUtilities.ProcessAudio(audioClip);
            speechPlayback.clip = audioClip;
        }

        public void PlayBackAudio()
        {
            speechPlayback.Play();
        }

        public string ReturnSelectedMicrophone()
        {
            // Returns the device name only if it is set and currently listed in
            // Microphone.devices; otherwise it returns an empty string, which callers treat as no
            // microphone.
            if (string.IsNullOrEmpty(micInputSelection.Value))
            {
                return string.Empty;
            }

            // Check if existing
            foreach (string item in Microphone.devices)
            {
                if (item == micInputSelection.Value)
                {
                    return item;
                }
            }

            return string.Empty;
        }
    }
}
