using System.Collections.Generic;
using UnityEngine;
using SemanticParsing;

namespace AICommunicationSystem
{
	/// <summary>
	/// Base for one step of a scripted radio exchange. A driver calls OnStart, then OnTick and
	/// EvaluateExitCondition, then OnExit, and reads the result through ReturnNextCommunication.
	/// </summary>
	public abstract class CommunicationStateMachine
	{
		public CommunicationStateMachine(Script script, Communication thisCommunication, Communication lastCommunication, ControllerAI atcAI, Aircraft aircraft, List<ParseEvaluator> failedEvaluators)
		{
			this.nextCommunication = null;
			this.Script = script;
			this.aircraft = aircraft;
			this.atcAI = atcAI;
			this.thisCommunication = thisCommunication;
			this.lastCommunication = lastCommunication;
			this.failedEvaluators = failedEvaluators;
		}

		/* States */

		public abstract bool EvaluateExitCondition();
		public abstract void OnExit();
		public abstract void OnTick();
		public abstract void OnStart();
		public abstract void OnReset();
		public Script Script { get; private set; }

		public (bool, Communication, List<ParseEvaluator>, Script) ReturnNextCommunication()
		{
			// The tuple holds: whether to advance the base script, a communication to play next
			// instead (null means none), the evaluators still failing, and a script to push in
			// place of the base one (null means none).
			return (advanceScript, nextCommunication, failedEvaluators, overrideBaseScript);
		}

		/* These functions return the parsed actions and response for the player communication. */

		public void ReturnFailedEvaluators(List<ParseEvaluator> useEvaluators, string transcription, List<string> words, ref List<ParseEvaluator> FailedEvaluators, string fallbackTranscription = null, List<string> fallbackWords = null)
		{
			// Return the evaluators that failed against the transcription.
			FailedEvaluators = semanticEvaluator.ReturnFailedEvaluators(useEvaluators, transcription, words, fallbackTranscription, fallbackWords);
		}

		/* COM 2 helpers (used by states that evaluate the COM 2 state instead of the main speech state). */

		/// <summary>
		/// Exit condition for transmissions routed to COM 2.
		/// Waits while the COM 2 speech generator is running or playing, exits once it
		/// has finished, or exits if it never started within the timeout.
		/// </summary>
		protected bool EvaluateCom2ExitCondition(ref bool hasEnteredSpeechState)
		{
			SpeechEngine.SpeechGenerator com2 = SpeechEngine.SpeechGenerator.Com2Instance;
			// Without a COM 2 generator nothing can play, so the state exits at once instead of
			// waiting out the timeout.
			if (com2 == null) return true;

			if (atcAI.SpeechError.Value)
			{
				atcAI.ResetSpeechHandler();
				return true;
			}

			if (com2.IsRunningSpeechRoutine || com2.IsPlaying)
			{
				hasEnteredSpeechState = true;
				return false;
			}

			// The state exits after playback was seen and then stopped. If playback was never
			// seen, it exits once 15 s of scaled time have passed since OnStart.
			return hasEnteredSpeechState || Time.time - com2WaitStartTime > com2StartTimeoutSeconds;
		}

		/* Attributes */

		public List<ParseEvaluator> failedEvaluators = new List<ParseEvaluator>();
		public bool advanceScript = true;     // Whether to advance the base script for the aircraft.
		public Communication nextCommunication;    // Whether to override the next communication to evaluate.
		public Script overrideBaseScript;       // Whether to override the base script for the aircraft.

		protected Communication thisCommunication;
		protected Communication lastCommunication;
		protected ControllerAI atcAI;
		protected Aircraft aircraft;

		// "not on frequency" response simulation state
		protected bool useNotOnFrequencyWait = false;
		protected float notOnFrequencyWaitDuration = 0f;
		protected float notOnFrequencyWaitTime = 0;

		// COM2 path
		protected bool useCom2Channel = false;
		protected float com2WaitStartTime = 0;
		protected const float com2StartTimeoutSeconds = 15f;

		// Reusable SemanticEvaluator instance to avoid allocating a new one per evaluation call.
		private static readonly SemanticEvaluator semanticEvaluator = new SemanticEvaluator();
	}
}
