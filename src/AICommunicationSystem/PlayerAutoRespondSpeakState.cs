using System.Collections.Generic;

namespace AICommunicationSystem
{
	/// <summary>
	/// Plays a fixed pilot reply on the player's behalf and posts it as the transcription.
	/// Afterwards it returns to the previous communication, if there is one.
	/// </summary>
	public class PlayerAutoRespondSpeakState : CommunicationStateMachine
	{
		public PlayerAutoRespondSpeakState(Script script, Communication thisCommunication, Communication lastCommunication, ControllerAI atcAI, Aircraft aircraft, List<ParseEvaluator> failedEvaluators, bool doNotGenerateSpeech) : base(script, thisCommunication, lastCommunication, atcAI, aircraft, failedEvaluators)
		{
			this.doNotGenerateSpeech = doNotGenerateSpeech;
		}

		// Nothing to exit.
		public override void OnExit()
		{
		}

		public override bool EvaluateExitCondition()
		{
			// Exit immediately if the player is no longer registered with this controller.
			if (!atcAI.IsPlayerRegistered)
			{
				EventLogger.Log($"[AutoRespondExit] PlayerNotRegistered, hasEnteredSpeech={hasEnteredSpeechState}, speechState={atcAI.CommonData.SpeechState.State}, speechPlaying={atcAI.CommonData.SpeechPlaying.Value}");
				return true;
			}

			if (atcAI.SpeechError.Value)
			{
				EventLogger.Log($"[AutoRespondExit] SpeechError, hasEnteredSpeech={hasEnteredSpeechState}, speechState={atcAI.CommonData.SpeechState.State}, speechPlaying={atcAI.CommonData.SpeechPlaying.Value}");
				atcAI.ResetSpeechHandler();
				return true;
			}

			// When speech is not generated, nothing moves the state to PlayerAutoRespond, so the
			// state exits on the first check.
			if (!doNotGenerateSpeech)
			{
				// Track transition: wait for PlayerAutoRespond state
				if (atcAI.CommonData.SpeechState.State == Speech.SpeechInputState.PlayerAutoRespond)
				{
					hasEnteredSpeechState = true;
					return false;
				}

				// Speech request was just submitted — the state machine processes it
				// over multiple update cycles before reaching PlayerAutoRespond.
				// Wait for the transition.
				if (!hasEnteredSpeechState)
				{
					// Safety timeout: only exit if speech never starts within the timeout
					float waitingTime = UnityEngine.Time.unscaledTime - speechRequestTime;
					if (waitingTime > SPEECH_START_TIMEOUT_SECONDS)
					{
						EventLogger.Log($"[AutoRespondExit] Speech never started after {SPEECH_START_TIMEOUT_SECONDS}s - aborting | speechState={atcAI.CommonData.SpeechState.State}");
						if (!atcAI.CommonData.SpeechPlaying.Value)
						{
							atcAI.ResetSpeechHandler();
						}
						return true;
					}
					return false;
				}

				// End of speech once the state has returned to RequestSubmitted.
				if (atcAI.CommonData.SpeechState.State == Speech.SpeechInputState.RequestSubmitted)
				{
					EventLogger.Log($"[AutoRespondExit] RequestSubmitted, speechPlaying={atcAI.CommonData.SpeechPlaying.Value}, isPlayerSpeech={atcAI.CommonData.SpeechPlayingIsPlayer.Value}");
					// A request made into a running exchange returns to the communication it cut, as below.
					nextCommunication = lastCommunication;
					return true;
				}
			}

			Speech.SpeechInputState exitState = atcAI.CommonData.SpeechState.State;
			bool exitIsPlaying = atcAI.CommonData.SpeechPlaying.Value;
			if (hasEnteredSpeechState && exitIsPlaying)
			{
				EventLogger.Log($"[AutoRespondExit] EARLY EXIT while audio playing! speechState={exitState}, hasEnteredSpeech={hasEnteredSpeechState}, doNotGenerate={doNotGenerateSpeech}");
			}
			else
			{
				EventLogger.Log($"[AutoRespondExit] Normal exit, speechState={exitState}, hasEnteredSpeech={hasEnteredSpeechState}, doNotGenerate={doNotGenerateSpeech}, speechPlaying={exitIsPlaying}");
			}

			// Determine last transmission.
			if (lastCommunication != null)
			{
				// Handing back the previous communication replays it after the reply. With none,
				// the script just advances.
				nextCommunication = lastCommunication;
			}


			return true;
		}

		// Start state.
		public override void OnStart()
		{
			// Reset the next communication.
			this.nextCommunication = null;
			this.advanceScript = true;

			// Track timestamp for initial speech dispatch timeout detection
			this.speechRequestTime = UnityEngine.Time.unscaledTime;

			// Do not generate the auto respond communication if the player has passed the state.
			if (!atcAI.IsPlayerRegistered)
			{
				// If the player is unregistered, no transcription or request is posted. The exit
				// check then leaves on its first call.
				return;
			}

			// Check if the player is on Com1, and if the player is, ignore the speech.
			if (atcAI.IsPlayerCom1Muted)
			{
				// Muted COM 1 still posts the transcription and request. Only the generated audio
				// is suppressed, through the request flag.
				this.doNotGenerateSpeech = true;
			}

			// Reset tracking state.
			this.hasEnteredSpeechState = false;

			// Generate a speech request to the aircraft's player speech generator.
			TextSpeakPhrase speakPhrase = ((PlayerAutoCommunication)thisCommunication).transmission.ReturnRandomPhrase();

			WorldCoordinate atcPosition = atcAI.WorldPos.worldCoord;

			float offset = 0.0f;
			if (atcAI.AreCommsBusy())
			{
				offset = 0.125f;
			}

			// The position passed is the controller's position, not the aircraft's.
			SpeechEngine.SpeechTransmission speechRequest = new SpeechEngine.SpeechTransmission(speakPhrase, SpeechEngine.SpeechTransmission.TransmissionType.Player, this.aircraft.ReturnCharacter(), this.aircraft.ReturnCharacterLocalIndex(), UI.TransmissionLogType.Player, 0, atcPosition, 999f, this.aircraft.SpeaksTree, this.aircraft, false, true, "", 0, false, 0, doNotGenerateSpeech, offset);

			// Set the controller AI's speech transcriptions to the auto response.
			var words = StringUtilities.ReturnWordsInStringAsList(speakPhrase.text);
			// PostTranscription is used here, unlike the PostLastTranscription call in
			// PilotSpeakState. The true argument marks the text as an auto response.
			atcAI.CommonData.SpeechTranscription.PostTranscription(speakPhrase.text, words, true);

			// Invoke the speech engine request.
			atcAI.CommonData.OnGenerateSpeechRequest.Invoke(speechRequest);
		}

		// No tick state.

		public override void OnReset()
		{

		}

		public override void OnTick()
		{
		}

		// Whether to just pass the auto response without giving it to the speech handler.
		bool doNotGenerateSpeech = false;
		// Track whether speech state machine has transitioned to PlayerAutoRespond state
		private bool hasEnteredSpeechState = false;

		// Track when speech was requested to detect initial dispatch timeout.
		// If speech doesn't start within this timeout, abort to prevent hanging.
		private float speechRequestTime;
		private const float SPEECH_START_TIMEOUT_SECONDS = 20f;
	}
}
