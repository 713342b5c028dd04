/*
 * Plays interface sounds and switches audio mixer snapshots in response to scriptable events.
 * Shared BoolValue settings decide whether each sound plays. OnEnable subscribes each handler to
 * its event and OnDisable removes the same set, so handlers run only while the component is
 * enabled. Push-to-talk drives a stepped tone, played while the mic is disabled, and the mic on
 * and off clicks. Speech-recognized and auto-tune sounds obey the UI sounds setting, while the
 * logo chime always plays.
 */
namespace ATC
{
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.Audio;

    public class AudioManager : MonoBehaviour
    {
        [SerializeField]
        private AudioMixer masterMixer = null;

        [SerializeField]
        private AudioSource chimeSfx = null;

        [SerializeField]
        private AudioSource micOnSfx = null;

        [SerializeField]
        private AudioSource micOffSfx = null;

        [SerializeField]
        private AudioSource radioAutoTuneSfx = null;

        [SerializeField]
        private AudioSource speechRecognizedSfx = null;

        [SerializeField]
        private AudioSource steppedTone = null;

        [Space]
        [SerializeField]
        private List<AudioMixerSnapshot> standardSnapshots = new List<AudioMixerSnapshot>();

        [Space]
        [SerializeField]
        private AudioMixerSnapshot headsetSnapshot = null;

        [Space]
        [SerializeField]
        private BoolEvent onPushToTalk = null;

        [SerializeField]
        private BoolValue isApplicationReady = null;

        [SerializeField]
        private BoolValue isFlightPlanDownloading = null;

        [SerializeField]
        private BoolValue isMicTestRunning = null;

        [SerializeField]
        private BoolValue uiSoundsEnabledSetting = null;

        [SerializeField]
        private BoolValue micDisabledState = null;

        [Space]
        [SerializeField]
        private AudioSFXEvent onSpeechRecognized = null;

        [SerializeField]
        private AudioSFXEvent onAutoTuneRadio = null;

        [SerializeField]
        private AudioSFXEvent onLogoChime = null;

        [SerializeField]
        private IntEvent onSetSnapshotIndex = null;

        [SerializeField]
        private VoidEvent onSetHeadsetSnapshot = null;

        [SerializeField]
        private VoidEvent onSetMasterVolume = null;

        private const string audioParamVolume = "Volume";

        public void SetPlayerSnapshot()
        {
            // Switches at once, with zero transition time, to the headset snapshot.
            headsetSnapshot.TransitionTo(0f);
        }

        public void SetStandardShapshot(int value)
        {
            // The index comes from onSetSnapshotIndex and must be within standardSnapshots, or the
            // list indexer throws.
            standardSnapshots[value].TransitionTo(0f);
        }

        public void OnTriggerChimeSfx()
        {
            chimeSfx.Play();
        }

        public void OnSpeechRecognized()
        {
            if (!uiSoundsEnabledSetting.Value)
            {
                return;
            }

            speechRecognizedSfx.Play();
        }

        public void OnAutoTunedRadio()
        {
            if (!uiSoundsEnabledSetting.Value)
            {
                return;
            }

            radioAutoTuneSfx.Play();
        }

        private void OnSetMasterVolume()
        {
            // Reads a fraction from 0 to 1; when the key is missing, GetFloat returns 0, the
            // quietest setting.
            float val = PlayerPrefs.GetFloat("VoiceVolume");

            // Maps the fraction linearly onto the mixer's Volume parameter from -50 to +1; for
            // example, 0.5 gives -50 + 51 × 0.5 = -24.5.
            float mixerVolume = Mathf.Lerp(-50f, 1f, val);
            masterMixer.SetFloat(audioParamVolume, mixerVolume);
        }

        private void PushToTalkHandler(bool state)
        {
            // While a flight plan downloads, any stepped tone is stopped and no mic click plays.
            if (isFlightPlanDownloading.Value)
            {
                steppedTone.Stop();
                return;
            }

            // The stepped tone starts on press only while the mic is disabled and stops on
            // release; the isPlaying checks keep repeated events from restarting or re-stopping
            // it.
            if (state && micDisabledState.Value && !steppedTone.isPlaying)
            {
                steppedTone.Play();
            }
            else if (!state && steppedTone.isPlaying)
            {
                steppedTone.Stop();
            }

            // The stepped tone is handled before this check, so it still plays with UI sounds
            // turned off.
            if (!uiSoundsEnabledSetting.Value)
            {
                return;
            }

            // Mic clicks play only once the application is ready, or while a mic test is running.
            if (!isApplicationReady.Value && !isMicTestRunning.Value)
            {
                return;
            }

            if (state)
            {
                micOnSfx.Play();
            }
            else
            {
                micOffSfx.Play();
            }
        }

        protected void OnEnable()
        {
            onPushToTalk.OnEvent += PushToTalkHandler;
            onSpeechRecognized.OnEvent += OnSpeechRecognized;
            onAutoTuneRadio.OnEvent += OnAutoTunedRadio;
            onLogoChime.OnEvent += OnTriggerChimeSfx;
            onSetMasterVolume.OnEvent += OnSetMasterVolume;
            onSetSnapshotIndex.OnEvent += SetStandardShapshot;
            onSetHeadsetSnapshot.OnEvent += SetPlayerSnapshot;
        }

        protected void OnDisable()
        {
            // Must remove exactly the handlers added in OnEnable, or a disabled component would
            // keep receiving events.
            onPushToTalk.OnEvent -= PushToTalkHandler;
            onSpeechRecognized.OnEvent -= OnSpeechRecognized;
            onAutoTuneRadio.OnEvent -= OnAutoTunedRadio;
            onLogoChime.OnEvent -= OnTriggerChimeSfx;
            onSetMasterVolume.OnEvent -= OnSetMasterVolume;
            onSetSnapshotIndex.OnEvent -= SetStandardShapshot;
            onSetHeadsetSnapshot.OnEvent -= SetPlayerSnapshot;
        }
    }
}
