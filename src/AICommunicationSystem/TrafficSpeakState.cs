/*
 * Has an aircraft voice one traffic transmission, then decides on each poll of the exit condition
 * whether that transmission is finished. OnStart reduces the current communication to a traffic
 * phrase and picks one of three routes: COM2 playback, a timed wait when the player cannot hear it
 * on COM1, or normal speech. For COM2 and normal speech it raises a speech request.
 * EvaluateExitCondition follows the same route by reading the controller AI's shared speech state
 * and flags. On success it may replace the base script with the one pushed by the first player
 * action.
 */
using System.Collections.Generic;
using UnityEngine;
using Speech;

namespace AICommunicationSystem
{
    public class TrafficSpeakState : CommunicationStateMachine
    {
        /// <summary>
        /// Compared against Time.unscaledTime, so changes to Unity's time scale do not stretch or
        /// shrink this limit.
        /// </summary>
        private const float SPEECH_START_TIMEOUT_SECONDS = 20f;
        /// <summary>
        /// Becomes true once the speech state reports NonPlayerSpeaking. Until then, only an error
        /// or the timeout can end the state. The COM2 check also updates it through ref.
        /// </summary>
        private bool hasEnteredSpeechState = false;
        private float speechRequestTime = 0f;

        public TrafficSpeakState(Script script, Communication thisCommunication, Communication lastCommunication, ControllerAI atcAI,
            Aircraft aircraft, List<ParseEvaluator> failedEvaluators)
            : base(script, thisCommunication, lastCommunication, atcAI, aircraft, failedEvaluators)
        {
        }

        public override bool EvaluateExitCondition()
        {
            SpeechInputState speechState = atcAI.CommonData.SpeechState.State;
            bool speechPlaying = atcAI.CommonData.SpeechPlaying.Value;
            bool speechError = atcAI.SpeechError.Value;

            // The COM2 route is decided entirely by the base helper. A script is pushed only once
            // that helper reports done.
            if (useCom2Channel)
            {
                bool done = EvaluateCom2ExitCondition(ref hasEnteredSpeechState);
                if (!done)
                {
                    return false;
                }
                TryPushScriptOnSuccess();
                return true;
            }

            // If the player becomes registered with COM1 unmuted during the wait, the state exits
            // at once without pushing a script. Otherwise it waits out the spoken-length delay set
            // in OnStart. For example, a 3 s delay started at Time.time 10 completes at 13 or
            // later.
            if (useNotOnFrequencyWait)
            {
                bool playerRegistered = atcAI.IsPlayerRegistered;
                float elapsed = Time.time - notOnFrequencyWaitTime;
                if (playerRegistered && !atcAI.IsPlayerCom1Muted)
                {
                    return true;
                }
                if (elapsed < notOnFrequencyWaitDuration)
                {
                    return false;
                }
                TryPushScriptOnSuccess();
                return true;
            }

            // An error resets the speech handler and exits without pushing any script.
            if (speechError)
            {
                atcAI.ResetSpeechHandler();
                return true;
            }

            if (speechState == SpeechInputState.NonPlayerSpeaking)
            {
                hasEnteredSpeechState = true;
                return false;
            }

            // Hard timeout: speech never started within the allotted time.
            if (!hasEnteredSpeechState)
            {
                // Example: with a request at 5.0 and a poll at 25.5, elapsed is 20.5, so the state
                // aborts. At exactly 20 it keeps waiting because the test is strictly greater.
                float elapsed = Time.unscaledTime - speechRequestTime;
                if (elapsed > SPEECH_START_TIMEOUT_SECONDS)
                {
                    EventLogger.Log($"[TrafficSpeakExit] Speech never started after {SPEECH_START_TIMEOUT_SECONDS}s - aborting | speechState={speechState}", false);
                    // The handler is reset only when no audio is still playing.
                    if (!speechPlaying)
                    {
                        atcAI.ResetSpeechHandler();
                    }
                    return true;
                }
                return false;
            }

            // Once speech has started, TransitionReady still counts as unfinished.
            if (speechState == SpeechInputState.TransitionReady)
            {
                return false;
            }

            // Leaving while audio plays is only logged, not prevented.
            if (speechPlaying)
            {
                EventLogger.Log($"[TrafficSpeakExit] EARLY EXIT while audio playing! speechState={speechState}", false);
            }

            TryPushScriptOnSuccess();
            return true;
        }


        public override void OnStart()
        {
            nextCommunication = null;
            advanceScript = true;
            speechRequestTime = Time.unscaledTime;

            TrafficCommunication tcomm = null;

            // A pilot communication is converted by taking a random phrase from its first player
            // action into a new TrafficCommunication. If it has no actions, tcomm stays null and
            // no speech is requested.
            if (thisCommunication is PilotCommunication)
            {
                PilotCommunication pilotComm = (PilotCommunication)thisCommunication;
                if (pilotComm.HasActions)
                {
                    TextSpeakPhrase phrase = pilotComm.playerActions[0].transmission.ReturnRandomPhrase();
                    tcomm = new TrafficCommunication();
                    tcomm.transmission.NewPhrase(phrase);
                }
            }
            else if (thisCommunication is TrafficCommunication)
            {
                tcomm = (TrafficCommunication)thisCommunication;
            }

            if (tcomm == null)
            {
                EventLogger.LogError($"Communication {thisCommunication} tried to down convert and failed!");
                return;
            }

            TextSpeakPhrase speakPhrase = tcomm.transmission.ReturnRandomPhrase();
            // Registered with COM1 unmuted takes the normal speech route. Unregistered with
            // audible monitoring takes COM2. Unregistered without audible monitoring, or
            // registered with COM1 muted, takes the timed wait.
            useCom2Channel = !atcAI.IsPlayerRegistered && atcAI.IsPlayerMonitoringAudible;
            useNotOnFrequencyWait = (!atcAI.IsPlayerRegistered && !useCom2Channel) ||
                (atcAI.IsPlayerRegistered && atcAI.IsPlayerCom1Muted);

            if (useNotOnFrequencyWait)
            {
                notOnFrequencyWaitDuration = StringUtilities.CalculateSpokenDelayForStringSeconds(speakPhrase.speak, atcAI.CommonData);
                notOnFrequencyWaitTime = Time.time;
                return;
            }

            // Reached by both the COM2 route and the normal route, so both start their tracking
            // afresh here.
            hasEnteredSpeechState = false;
            com2WaitStartTime = Time.time;

            WorldCoordinate worldCoordinate = atcAI.WorldPos.worldCoord;
            // Center controllers transmit over 100 versus 20. When comms are busy, the start is
            // offset by 0.125.
            float transmissionDistance = atcAI.IsCenter
                ? 100f
                : 20f;
            float startTimeOffset = atcAI.AreCommsBusy() ? 0.125f : 0f;

            SpeechEngine.SpeechTransmission newTransmission = new SpeechEngine.SpeechTransmission(
                speakPhrase,
                SpeechEngine.SpeechTransmission.TransmissionType.Traffic,
                aircraft.ReturnCharacter(),
                aircraft.ReturnCharacterLocalIndex(),
                UI.TransmissionLogType.Traffic,
                aircraft.RadioProperties.AudioSnapshotIndex,
                worldCoordinate,
                transmissionDistance,
                aircraft.SpeaksTree,
                aircraft,
                false,
                true,
                "",
                0,
                false,
                0,
                false,
                startTimeOffset
                );
            // These radio settings are applied after construction and before the request is
            // invoked.
            newTransmission.staticIntensityIndex = aircraft.RadioProperties.StaticIntensity;
            newTransmission.useAudioTone = aircraft.RadioProperties.UseAudioTone;
            if (useCom2Channel)
            {
                newTransmission.channel = SpeechEngine.RadioChannel.Com2;
            }
            atcAI.CommonData.OnGenerateSpeechRequest.Invoke(newTransmission);
        }

        public override void OnExit() { }
        public override void OnReset() { }
        public override void OnTick() { }

        /// <summary>
        /// Acts only when the communication is a pilot communication with actions and its first
        /// action defines pushScriptOnSuccess. It signals recognition for the player's aircraft,
        /// swaps in the generated script and resets the state machine's repeat count.
        /// </summary>
        private bool TryPushScriptOnSuccess()
        {
            if (thisCommunication is PilotCommunication)
            {
                PilotCommunication pilotComm = (PilotCommunication)thisCommunication;
                if (pilotComm.HasActions)
                {
                    PlayerAction pa = pilotComm.playerActions[0];
                    if (pa.pushScriptOnSuccess != null)
                    {
                        if (aircraft.IsPlayer)
                        {
                            atcAI.OnSpeechRecognized.Invoke();
                        }
                        overrideBaseScript = pa.pushScriptOnSuccess.GenerateScript();
                        atcAI.StateMachine.ResetRepeatCount();
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
