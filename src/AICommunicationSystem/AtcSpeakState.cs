using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AICommunicationSystem
{
	/// <summary>
	/// Plays one controller transmission and exits once it has finished, on error, or on timeout.
	/// It routes the transmission through one of three paths: COM 2 playback, a silent timed wait,
	/// or the main speech generator.
	/// </summary>
	public class AtcSpeakState : CommunicationStateMachine
	{
		public AtcSpeakState(Script script, Communication thisCommunication, Communication lastCommunication, ControllerAI atcAI, Aircraft aircraft, List<ParseEvaluator> failedEvaluators, bool isTrafficCommunication) : base(script, thisCommunication, lastCommunication, atcAI, aircraft, failedEvaluators)
		{
			this.isTrafficCommunication = isTrafficCommunication;
		}

		/* Overridden Classes */

		public override bool EvaluateExitCondition()
		{
			Speech.SpeechInputState speechState = atcAI.CommonData.SpeechState.State;
			bool isPlaying = atcAI.CommonData.SpeechPlaying.Value;
			bool error = atcAI.SpeechError.Value;

			// COM 2 channel path - uses com2SpeechGenerator state instead of main speech
			if (useCom2Channel)
			{
				// COM 2 playback is tracked by the COM 2 generator, not the main speech state, so
				// the main-state checks below would never see it start.
				return EvaluateCom2ExitCondition(ref hasEnteredSpeechState);
			}

			// Not-on-frequency path - simple timer-based exit
			if (useNotOnFrequencyWait)
			{
				// Exit if player becomes registered at any point during wait
				if (atcAI.IsPlayerRegistered && !atcAI.IsPlayerCom1Muted)
					return true;

				// Time.time is scaled, so this simulated wait stretches or shrinks with game time.
				// The speech-start timeout below uses unscaled time.
				if (Time.time - notOnFrequencyWaitTime < notOnFrequencyWaitDuration)
					return false;
				return true;
			}

			// Handle error state - abort immediately
			if (error)
			{
				// An error ends the state at once and resets the handler, so the next request does
				// not start from a faulted handler.
				atcAI.ResetSpeechHandler();
				return true;
			}

			// Track that we've entered the speaking state
			if (speechState == Speech.SpeechInputState.NonPlayerSpeaking)
			{
				hasEnteredSpeechState = true;
				return false;
			}

			// Until NonPlayerSpeaking has been seen once, any other state means the request has
			// not started yet, so it must not be read as finished.
			if (!hasEnteredSpeechState)
			{
				float waitingTime = Time.unscaledTime - speechRequestTime;

				// Safety: abort if speech never started after timeout
				// This prevents hanging when the state machine fails to process the request
				if (waitingTime > SPEECH_START_TIMEOUT_SECONDS)
				{
					EventLogger.Log($"[AtcSpeakExit] Speech never started after {SPEECH_START_TIMEOUT_SECONDS}s - aborting | speechState={speechState}");
					// Reset speech handler to ensure clean state for next speech request
					if (!isPlaying)
					{
						// The reset is skipped while audio is still playing, so the reset does not
						// interrupt playback that did begin.
						atcAI.ResetSpeechHandler();
					}
					return true;
				}
				return false;
			}

			// If we're in TransitionReady state, wait for the next speech to start
			// This prevents the cumulative latency issue where each exit/enter cycle
			// adds ~400-600ms of delay
			if (speechState == Speech.SpeechInputState.TransitionReady)
			{
				// Staying here through TransitionReady lets back-to-back transmissions chain
				// without a full exit and re-entry.
				return false;
			}

			// Log if exiting while audio is still playing
			if (isPlaying)
			{
				EventLogger.Log($"[AtcSpeakExit] EARLY EXIT while audio playing! speechState={speechState}");
			}

			// Reaching here means speech was seen to start and has now left both the speaking and
			// transition states.
			return true;
		}

		public override void OnStart()
		{
			// Reset the next communication.
			this.nextCommunication = null;

			// Reset the advance script flag.
			this.advanceScript = failedEvaluators.Count == 0;

			// Track timestamp for initial speech dispatch timeout detection
			this.speechRequestTime = Time.unscaledTime;

			// Get speak from communication.
			TextSpeakPhrase textSpeakObject = ((AtcCommunication)thisCommunication).transmission.ReturnRandomPhrase();

			// COM2 channel path for non-player ATCs in monitoring range
			// This allows pilots to hear background comm traffic on COM 2
			useCom2Channel = !atcAI.IsPlayerRegistered && atcAI.IsPlayerMonitoringAudible;

			// Check if this ATC should simulate a "not on frequency" response.
			useNotOnFrequencyWait = (!atcAI.IsPlayerRegistered && !useCom2Channel) || (atcAI.IsPlayerRegistered && atcAI.IsPlayerCom1Muted);

			// Determine whether or not to place this communication into a different channel (e.g. Comm 1 or Comm 2)
			if (useNotOnFrequencyWait)
			{
				// Calculate the simulated delay based on transmission duration.
				notOnFrequencyWaitDuration = StringUtilities.CalculateSpokenDelayForStringSeconds(textSpeakObject.speak, atcAI.CommonData);
				// The COM 2 fields are left at their earlier values on this path, so
				// EvaluateExitCondition must check useNotOnFrequencyWait after useCom2Channel.
				notOnFrequencyWaitTime = Time.time;
				return;
			}
			else
			{
				// Reset the entered speech state flag to false.
				hasEnteredSpeechState = false;

				// Record state as the transmission is generated and re-requested.
				com2WaitStartTime = Time.time;

				WorldCoordinate atcPos = atcAI.WorldPos.worldCoord;
				// These are radio ranges in the speech system's world units: 100 for center
				// controllers and 20 for all others.
				float range = atcAI.IsCenter ? 100f : 20f; // Center controllers use a larger range so that they can be heard further away.

				float offset = 0.0f;
				if (atcAI.AreCommsBusy())
				{
					// When comms are busy, the request carries a 0.125 offset so it does not
					// overlap the busy traffic.
					offset = 0.125f;
				}

				// Determine whether the communication is addressed to the player aircraft.
				bool isPlayerRestricted = this.aircraft is PlayerAircraft;

				// Enqueue the speech request to the speech generator.
				SpeechEngine.SpeechTransmission speechRequest = new SpeechEngine.SpeechTransmission(textSpeakObject, SpeechEngine.SpeechTransmission.TransmissionType.ATC, atcAI.Character, atcAI.CharacterLocalIndex, UI.TransmissionLogType.ATC, atcAI.RadioProperties.AudioSnapshotIndex, atcPos, range, atcAI.SpeaksTree, this.aircraft, isPlayerRestricted, true, "", 0, false, atcAI.BackgroundChatterIndex, false, offset);
				speechRequest.staticIntensityIndex = atcAI.RadioProperties.StaticIntensity;
				speechRequest.useAudioTone = false;

				// Route to COM 2 channel for non-player ATC background comms
				if (useCom2Channel)
				{
					speechRequest.channel = SpeechEngine.RadioChannel.Com2;
				}

				atcAI.CommonData.OnGenerateSpeechRequest.Invoke(speechRequest);
			}
		}

		public override void OnReset()
		{
			// Nothing to reset.
		}

		public override void OnTick()
		{
			// Nothing to tick.
		}

		public override void OnExit()
		{
			// Clear transcription if we have begun a new transmission.
			if (this.aircraft is PlayerAircraft)
			{
				// Transcription is cleared only when talking to the player aircraft, so the next
				// reply starts from an empty buffer.
				this.atcAI.CommonData.SpeechTranscription.ClearTranscription();
			}

			// If this communication is a repeat, do not advance the script.
			if (thisCommunication.isRepeat)
			{
				// A repeat replays an earlier step, so the script must not advance and the infobox
				// is not re-sent.
				advanceScript = false;
				return;
			}

			if (isTrafficCommunication)
			{
				// Do not change UI for traffic-only comms.
				return;
			}

			// Invoke UI update to the infobox data if there is any.
			AtcCommunication atcComm = (AtcCommunication)thisCommunication;
			// The infobox event is invoked only when there are items, so an empty list leaves the
			// current UI unchanged.
			if (atcComm.infoBoxItemData.infoBoxItems.Count > 0)
			{
				atcAI.OnUpdateInfoBoxItems.Invoke(atcComm.infoBoxItemData);
			}
		}

		/* Attributes */

		bool hasEnteredSpeechState = false;
		bool isTrafficCommunication;

		// Track when speech was requested to detect initial dispatch timeout.
		// If speech doesn't start within this timeout, abort to prevent hanging.
		private float speechRequestTime;
		/// <summary>
		/// This 20 s limit applies only to the main speech path. COM 2 uses the 15 s limit in the
		/// base class.
		/// </summary>
		private const float SPEECH_START_TIMEOUT_SECONDS = 20f;
	}
}
