using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using SemanticParsing;

namespace AICommunicationSystem
{
	/// <summary>
	/// Waits for the player's spoken reply, or plays the automatic reply. It matches the reply to
	/// an action and then chooses among advancing, replaying the last transmission, pushing a
	/// script, or sending a correction prompt.
	/// </summary>
	public class PilotSpeakState : CommunicationStateMachine
	{
		public PilotSpeakState(Script script, Communication thisCommunication, Communication lastCommunication, ControllerAI atcAI, Aircraft aircraft, List<ParseEvaluator> failedEvaluators, bool isEvaluator, bool suppressAutoRespond = false) : base(script, thisCommunication, lastCommunication, atcAI, aircraft, failedEvaluators)
		{
			suppressAutoRespondFromCommunicator = suppressAutoRespond;
			this.isEvaluator = isEvaluator;
		}

		/* Overridden Classes */

		public override bool EvaluateExitCondition()
		{
			// Reset next communication to null.
			this.nextCommunication = null;

			// Handle speech error - abort immediately
			if (atcAI.SpeechError.Value)
			{
				atcAI.ResetSpeechHandler();
				return true;
			}

			// Handle auto-respond sub-state: wait for the auto response to finish
			if (autoReplyState)
			{
				// While the auto reply is pending or playing, the transcription is not checked.
				// Its result was already posted when it started.
				if (atcAI.CommonData.SpeechState.State == Speech.SpeechInputState.TransitionReady ||
					atcAI.CommonData.SpeechState.State == Speech.SpeechInputState.PlayerAutoRespond ||
					atcAI.CommonData.SpeechState.State == Speech.SpeechInputState.AwaitingSpeech)
				{
					return false;
				}

				Speech.SpeechInputState autoRespondState = atcAI.CommonData.SpeechState.State;
				if (atcAI.CommonData.SpeechPlaying.Value)
				{
					EventLogger.Log($"[PilotAutoReplyExit] EARLY EXIT while audio playing! speechState={autoRespondState}");
				}
				else
				{
					EventLogger.Log($"[PilotAutoReplyExit] Normal exit, speechState={autoRespondState}");
				}
				// An auto reply is correct by construction, so earlier failures are dropped.
				failedEvaluators.Clear();
				return true;
			}

			// If we have timed out, send another request.
			if (TrySendTimeoutRequest()) { return true; }

			// If no transmission is ready, don't return anything.
			if (!atcAI.CommonData.SpeechTranscription.TranscriptionReady)
			{
				return false;
			}

			// Cast the current communication as a pilot communication.
			PilotCommunication pilotComm = (PilotCommunication)thisCommunication;

			// If none of our actions have a response, ignore the communication and exit.
			if (!pilotComm.HasActions)
			{
				// A step with no actions never consumes the transcription. It stays ready for
				// whatever reads it next.
				return true;
			}

			// Consume the transcription result
			SpeechEngine.TranscriptionResult result = atcAI.CommonData.SpeechTranscription.ConsumeResult();

			// Transcription failed — re-arm timeout and stay in this state
			if (!result.IsValid)
			{
				if (result.ResultType != SpeechEngine.TranscriptionResultType.Empty)
				{
					EventLogger.Log($"[PilotSpeakState] Transcription failed: {result.ResultType} - {result.ErrorMessage}");
				}
				// An invalid or empty result restarts the repeat timer, so a failed recognition is
				// not also counted as silence.
				hasTimedOut = false;
				startTime = Time.time;
				return false;
			}

			string transcription = result.Transcription;
			List<string> words = result.Words;
			string fallbackTranscription = result.HasFallback ? result.FallbackTranscription : null;
			List<string> fallbackWords = result.HasFallback ? result.FallbackWords : null;

			// Filter the player actions to determine which one is applicable based on the transcription.
			// Try transcription first, fall back to fallback if no playerAction found.
			PlayerAction playAction = TryFindBestAction(pilotComm, transcription);
			// The fallback transcription is tried only when the primary one picks no action. With
			// a single action, both attempts return null.
			if (playAction == null && fallbackTranscription != null)
			{
				playAction = TryFindBestAction(pilotComm, fallbackTranscription);
			}
			if (playAction == null && pilotComm.passAndCacheIfNoActionsFound)
			{
				atcAI.CommonData.SpeechTranscription.CacheTranscription();
				return true;
			}
			else if (playAction == null)
			{
				// No action matched — fall back to first available action
				playAction = pilotComm.playerActions.First();
			}

			// Cache the transcription if specified by the player action.
			if (playAction.cacheTranscription)
			{
				atcAI.CommonData.SpeechTranscription.CacheTranscription();
			}

			// Clear the failed evaluators if the action specifies so.
			if (playAction.clearFailedEvaluators)
			{
				failedEvaluators.Clear();
			}
			
			// If we have no failed evaluators from a previous player action attempt, attempt to parse the transcription.
			List<ParseEvaluator> useEvaluators = (failedEvaluators.Count > 0) ? failedEvaluators : playAction.parseEntry.parseEvaluators;
			
			// Only if the communication was not "autoreponded" by the pilot can we evaluate failures.
			if (!atcAI.CommonData.SpeechTranscription.ReturnAndConsumeLastPostIsAutoResponse())
			{
				// Consuming the flag here also clears it for later states. The call must run on
				// every path that reaches this point.
				ReturnFailedEvaluators(useEvaluators, transcription, words, ref failedEvaluators, fallbackTranscription, fallbackWords);
			}
			else
			{
				failedEvaluators.Clear();
			}

			// If no failed evaluators...
			if (failedEvaluators.Count == 0 || atcAI.StateMachine.TransmissionFailureCount >= this.maxFailureCount)
			{
				failedEvaluators.Clear();
				atcAI.StateMachine.ResetFailureCount();

				if (playAction.pushScriptOnSuccess != null)
				{
					TryRecognizeSpeech();
					overrideBaseScript = playAction.pushScriptOnSuccess.GenerateScript();
					atcAI.StateMachine.ResetRepeatCount();
					return true;
				}
				else
				{
					if (!isEvaluator)
					{
						TryRecognizeSpeech();
					}
					if (playAction.sayAgainAction)
					{
						// With no previous transmission to replay, "say again" just advances.
						if (lastCommunication == null)
						{
							return true;
						}
						this.nextCommunication = lastCommunication;
						// The previous communication object is flagged in place, so any other
						// holder of it also sees isRepeat set.
						this.nextCommunication.isRepeat = true;
						atcAI.StateMachine.ResetRepeatCount();
						return true;
					}
					return true;
				}
			}
			else
			{
				if (playAction.pushScriptOnFailure != null)
				{
					TryRecognizeSpeech();
					overrideBaseScript = playAction.pushScriptOnFailure.GenerateScript();
					atcAI.StateMachine.ResetFailureCount();
					atcAI.StateMachine.ResetRepeatCount();
					return true;
				}
				else
				{
					AtcCommunication retryComm = new AtcCommunication();
					retryComm.terminateScriptOnAtcExit = false;
					retryComm.suppressAutoRespond = suppressAutoRespondFromCommunicator;
					// A one-off controller prompt built from the failed evaluators. It reuses the
					// same failed list, which the next PilotSpeakState receives.
					retryComm.transmission.textSpeakPhrases.Add(playAction.parseEntry.ReturnResponsePhrase(failedEvaluators));
					this.nextCommunication = retryComm;

					atcAI.StateMachine.ResetRepeatCount();
					atcAI.StateMachine.IterateFailureCount();
					return true;
				}
			}
		}

		public override void OnExit()
		{
			// Reset the auto respond state on exit.
			autoReplyState = false;
			// Clear one-shot autorespond suppression; the next state instance gets a fresh value.
			suppressAutoRespondFromCommunicator = false;
		}

		public override void OnReset()
		{
			// Reset the timeout check.
			if (TrySpeakAutoRespond()) { return; }
			else
			{
				hasTimedOut = false;
				startTime = Time.time;
			}
		}

		public override void OnStart()
		{
			// Cast communication to the appropriate communication type.
			pilotCommunication = (PilotCommunication)thisCommunication;
			// A value of -1 means no override, and the global maximum is used.
			maxFailureCount = pilotCommunication.maxFailureCountOverride == -1 ? Constants.transmissionFailureCountMax : pilotCommunication.maxFailureCountOverride;

			// Attempt to speak the auto respond if the script check allows and the player has the setting on.
			if (TrySpeakAutoRespond()) { return; }

			// If the communication only has a single action "none", do not give the say again action an additional "none".
			bool specifiesNoneAction = pilotCommunication.playerActions.Count == 1 && pilotCommunication.playerActions[0].actionName == "none";

			// Check whether a player action specifies a say again.
			bool specifiesSayAgainAction = false;
			foreach (PlayerAction playerAction in pilotCommunication.playerActions)
			{
				if (playerAction.sayAgainAction)
				{
					specifiesSayAgainAction = true;
					break;
				}
			}

			// If there is a do not understand, add it to the action stack.
			if (!specifiesSayAgainAction && !specifiesNoneAction && this.aircraft != null)
			{
				// Create new "say again" action.
				PlayerAction sayAgainAction = pilotCommunication.NewAction(this.aircraft, atcAI.CommonData, "Say Again", true, "", "");
				sayAgainAction.sayAgainAction = true;
				string callsignText = this.aircraft.AircraftData.CallsignText;
				string callsignSpoken = this.aircraft.AircraftData.CallsignSpoken;
				sayAgainAction.transmission.NewPhrase($"Say again, {callsignText}.", $"Say again, {callsignSpoken}.");

				// Create parse evaluator for the radio response.
				ParseEvaluator radioResponseEvaluator = sayAgainAction.parseEntry.NewEvaluator(true, 0);
				// Any one of these exact phrases selects the say-again action through the best-fit
				// match.
				radioResponseEvaluator.NewKeyword("say again", KeywordParseRule.Exact);
				radioResponseEvaluator.NewKeyword("repeat", KeywordParseRule.Exact);
				radioResponseEvaluator.NewKeyword("go ahead", KeywordParseRule.Exact);
			}

			// Start the timeout timer.
			startTime = Time.time;
			hasTimedOut = false;

			// Add the available actions to the action stack.
			this.atcAI.CommonData.ActionStack.AddResponseActions(pilotCommunication.playerActions, true);
		}

		public override void OnTick()
		{
			// Blanket allow the player time to collect their thoughts while auto-responding.
			if (autoReplyState)
			{
				return;
			}
			// If the player is pushing the talk key reset the communication repeat timer.
			if (atcAI.CommonData.PushToTalkDown.Value)
			{
				// Reset the timeout.
				startTime = Time.time;
				// Holding push-to-talk keeps restarting the timer, so a long transmission never
				// counts as silence.
				hasTimedOut = false;
			}

			// If we have not timed out, check if we need to.
			if (Time.time - startTime < pilotCommunication.lastCommRepeatTime)
			{
				return;
			}

			// Indicate we have timed out.
			hasTimedOut = true;
		}

		/* Helper Methods */

		private bool TrySpeakAutoRespond()
		{
			// Attempt to speak the auto respond if the script check allows and the player has the setting on.
			if ((!suppressAutoRespondFromCommunicator && !pilotCommunication.suppressAutoRespond) && atcAI.CommonData.AutoRespond.Value)
			{
				List<PlayerAction> availableActions = pilotCommunication.playerActions;
				// An auto reply is possible only with exactly one action that has phrases, because
				// otherwise the intended answer is ambiguous.
				if (availableActions.Count == 1 && availableActions[0].transmission.HasPhrases)
				{
					// Lock out speech state handling while the auto response is playing.
					this.autoReplyState = true;

					// Use the single action of the pilot communication as the auto response.
					TextSpeakPhrase speakPhrase = availableActions[0].transmission.ReturnRandomPhrase();

					WorldCoordinate playerPosition = this.aircraft.WorldPosition.worldCoord;

					float offset = 0.0f;
					if (atcAI.AreCommsBusy())
					{
						offset = 0.125f;
					}

					// Player transmissions use range 999 and audio snapshot 0.
					SpeechEngine.SpeechTransmission speechRequest = new SpeechEngine.SpeechTransmission(speakPhrase, SpeechEngine.SpeechTransmission.TransmissionType.Player, this.aircraft.ReturnCharacter(), this.aircraft.ReturnCharacterLocalIndex(), UI.TransmissionLogType.Player, 0, playerPosition, 999f, this.aircraft.SpeaksTree, this.aircraft, false, true, "", 0, false, 0, false, offset);

					// Set the controller AI's speech transcriptions to the auto response.
					var words = StringUtilities.ReturnWordsInStringAsList(speakPhrase.text);
					// The text is posted flagged as an auto response, so the evaluation that
					// consumes the flag skips failure checks.
					atcAI.CommonData.SpeechTranscription.PostLastTranscription(speakPhrase.text, words, true);

					// Push script on success if applicable.
					if (availableActions[0].pushScriptOnSuccess != null)
					{
						TryRecognizeSpeech();
						// The push script is set before the speech plays, and
						// EvaluateExitCondition's auto-reply branch keeps it unchanged.
						overrideBaseScript = availableActions[0].pushScriptOnSuccess.GenerateScript();
						atcAI.StateMachine.ResetRepeatCount();
					}

					// Invoke the speech engine request.
					atcAI.CommonData.OnGenerateSpeechRequest.Invoke(speechRequest);
					return true;
				}
			}
			return false;
		}

		/* These functions return the parsed actions and response for the player communication. */
		private PlayerAction TryFindBestAction(PilotCommunication pilotComm, string transcription)
		{
			PlayerAction bestAction = null;

			// We only need to evaluate against multiple actions
			if (pilotComm.playerActions.Count > 1)
			{
				// Create a Best Fit Parser for the current communication
				BestFitParser bestFit = new BestFitParser();

				// Create a dictionary to link back to the original player action avoiding duplicates.
				Dictionary<string, PlayerAction> actionLookup = new Dictionary<string, PlayerAction>();

				foreach (var playerAction in pilotComm.playerActions)
				{
					// Actions with the same name are merged under the first one. Later duplicates
					// are never considered.
					if (!actionLookup.ContainsKey(playerAction.actionName))
					{
						actionLookup.Add(playerAction.actionName, playerAction);

						foreach (var evaluator in playerAction.parseEntry.parseEvaluators)
						{
							var keywords = new List<string>();

							// Collect all keywords, adding multi-word keywords also without punctuation and spaces
							foreach (var kw in evaluator.ReturnKeywordsStrings())
							{
								keywords.Add(kw);
								if (StringUtilities.CountWordsInString(kw) > 1)
								{
									// The joined form, for example "say again" becoming
									// "sayagain", also matches transcriptions that run the words
									// together.
									keywords.Add(StringUtilities.RemovePunctuationAndSpaces(kw));
								}
							}

							bestFit.AddKeywordAlternatives(playerAction.actionName, keywords, evaluator.isRequired);
						}
					}
				}

				// Get the best fit result based on the transcription we have.
				var evaluationResult = bestFit.GetBestFitForText(transcription);

				if (evaluationResult == null)
				{
					return null;
				}
				else if (!actionLookup.ContainsKey(evaluationResult.ParserName))
				{
					return null;
				}

				// Return the actual PlayerAction
				bestAction = actionLookup[evaluationResult.ParserName];

				return bestAction;
			}

			return bestAction;
		}

		private void TryRecognizeSpeech()
		{
			// Recognition events are raised only for the player's aircraft. AI exchanges stay
			// silent in the UI.
			if (!this.aircraft.IsPlayer) { return; }

			this.atcAI.OnSpeechRecognized.Invoke();
		}

		private bool TrySendTimeoutRequest()
		{
			// Reset timeout check if the communication has timed out.
			if (!hasTimedOut) { return false; }

			// Reset the timeout.
			this.hasTimedOut = false;
			this.startTime = Time.time;

			// Every timeout counts as a repeat, even when nothing is resent.
			atcAI.StateMachine.IterateRepeatCount();

			// CASE: Player has not talked in the failsafe timeout.If the communication still exists and repeat count remains, send a say again to the player.
			if (lastCommunication != null && atcAI.StateMachine.TransmissionRepeatCount < Constants.transmissionRepeatMax)
			{
				// Send the transmission again.
				this.nextCommunication = lastCommunication;
				this.nextCommunication.isRepeat = true;
			}
			// CASE: Player has not talked in the failsafe timeout. send a generic "not on frequency" comm to the aircraft.
			else if (atcAI.StateMachine.TransmissionRepeatCount == Constants.transmissionRepeatMax)
			{
				Script failRepeatScript = new GenericFailRepeatScript(aircraft, atcAI, false).GenerateScript();
				this.nextCommunication = failRepeatScript.communications[0];
				this.nextCommunication.isRepeat = true;
			}
			else
			{
				// Past the maximum, the state exits with nothing next, and the script simply
				// continues.
				this.nextCommunication = null;
			}

			return true;
		}

		bool isEvaluator = false;

		/* Attributes */
		int maxFailureCount = -1;
		bool hasTimedOut = false;
		bool autoReplyState = false;
		float startTime;
		// Inherited "don't speak autorespond" flag. Suppress the auto-respond feature for this state instance.
		bool suppressAutoRespondFromCommunicator = false;
		PilotCommunication pilotCommunication;
	}
}
