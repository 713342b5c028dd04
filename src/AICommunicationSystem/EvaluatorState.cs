using System.Collections.Generic;
using UnityEngine;
using SemanticParsing;

namespace AICommunicationSystem
{
	/// <summary>
	/// A step that plays nothing. It inspects the player's transcription on start, may push a
	/// replacement script, and always exits on the first check.
	/// </summary>
	public class EvaluatorState : CommunicationStateMachine
	{
		public EvaluatorState(Script script, Communication thisCommunication, Communication lastCommunication, ControllerAI atcAI, Aircraft aircraft, List<ParseEvaluator> failedEvaluators) : base(script, thisCommunication, lastCommunication, atcAI, aircraft, failedEvaluators)
		{
		}

		public override bool EvaluateExitCondition()
		{
			return true;
		}

		public override void OnReset()
		{
			return;
		}

		public override void OnExit()
		{
		}

		public override void OnStart()
		{
			// Cast to evaluator communication.
			EvaluatorCommunication evalComm = (EvaluatorCommunication)thisCommunication;

			// Check whether to push the last transmission to cached transcription on entering the state.
			if (evalComm.pushLastTranscriptionToCachedOnStart)
			{
				// This push runs before the transcription is chosen, so
				// evaluateCachedTranscription in the same step sees the transcription that was
				// just pushed.
				atcAI.CommonData.SpeechTranscription.PushLastTranscriptionToCache();
			}

			// Check for an immediate push script and ignore evaluator logic completely.
			if (evalComm.pushScriptOnStart != null)
			{
				// An unconditional push script takes priority and skips evaluation entirely. The
				// auto-response flag is then not consumed.
				overrideBaseScript = evalComm.pushScriptOnStart.GenerateScript();
				return;
			}

			// Determine whether to use cached transcription to evaluate.
			string transcription;
			List<string> words;
			string fallbackTranscription = null;
			List<string> fallbackWords = null;
			if (evalComm.evaluateCachedTranscription)
			{
				transcription = this.atcAI.CommonData.SpeechTranscription.CachedTranscription;
				words = this.atcAI.CommonData.SpeechTranscription.CachedWords;
				if (this.atcAI.CommonData.SpeechTranscription.CachedHasFallback)
				{
					fallbackTranscription = this.atcAI.CommonData.SpeechTranscription.CachedFallbackTranscription;
					fallbackWords = this.atcAI.CommonData.SpeechTranscription.CachedFallbackWords;
				}
			}
			else
			{
				(transcription, words) = this.atcAI.CommonData.SpeechTranscription.ReturnTranscription();
				if (this.atcAI.CommonData.SpeechTranscription.HasFallback)
				{
					fallbackTranscription = this.atcAI.CommonData.SpeechTranscription.FallbackTranscription;
					fallbackWords = this.atcAI.CommonData.SpeechTranscription.FallbackWords;
				}
			}
			// Consume the stale flag so it doesn't leak to the next evaluator
			this.atcAI.CommonData.SpeechTranscription.ReturnAndConsumeLastPostIsAutoResponse();

			// Go through all available evaluators.
			foreach (ParseEvaluator evaluator in evalComm.parseEvaluators)
			{
				// Evaluate the transcription against this single evaluator.
				List<ParseEvaluator> newFailedEvaluator = new List<ParseEvaluator>();
				// Each evaluator is checked alone, so its own success or failure script can be
				// chosen independently.
				this.ReturnFailedEvaluators(new List<ParseEvaluator>() { evaluator }, transcription, words, ref newFailedEvaluator, fallbackTranscription, fallbackWords); // Specific action failed evaluators only.

				// Evaluate whether to return the push or failure script.
				if (newFailedEvaluator.Count > 0 && evaluator.pushScriptOnFailure != null)
				{
					// The first evaluator with a matching push script wins, and later evaluators
					// are not checked. If none match, overrideBaseScript stays null and the base
					// script continues.
					overrideBaseScript = evaluator.pushScriptOnFailure.GenerateScript();
					return;
				}
				else if (newFailedEvaluator.Count == 0 && evaluator.pushScriptOnSuccess != null)
				{
					overrideBaseScript = evaluator.pushScriptOnSuccess.GenerateScript();
					return;
				}
			}
		}

		public override void OnTick()
		{
			return;
		}
	}
}
