/*
 * Builds the radio dialogue for a pilot who asks to change their approach. The outer generator
 * first rejects the request if the aircraft has no descent instruction or its path already ends on
 * an approach. It can then check the spoken callsign, and it fuzzy-matches the transcribed words
 * against the approach names available to the aircraft. A match chains into the handler script,
 * which rejects duplicate or not-permitted approaches and then asks the pilot to confirm; an
 * affirmative pushes the script that writes the approach into the flight plan and hands off to
 * approach instructions. With no match, the pilot is asked to say the approach, and that prompt
 * loops back into the evaluator with callsign checking skipped.
 */
using System.Collections.Generic;

using AICommunicationSystem;

namespace AICommunicationSystem.IFR
{
	/// <summary>
	/// Entry point of the exchange; each nested generator below is reached only through scripts
	/// pushed from here or from one another.
	/// </summary>
	public class RequestApproachChangeEvaluatorScript: ScriptGenerator
	{
		/// <summary>
		/// Forwarded as failureToUnderstand to the say-approach prompt, so a second failed match
		/// uses the "say again" wording instead of the first "roger, say approach".
		/// </summary>
		private bool isRepeat;
		/// <summary>
		/// True when the generator is re-entered from the say-callsign or say-approach scripts, so
		/// the callsign is not evaluated a second time.
		/// </summary>
		private bool skipCallsign;

		public RequestApproachChangeEvaluatorScript(Aircraft targetAircraft,
													ControllerAI controllerAI,
													bool isProxy,
													bool skipCallsign=false,
													bool isRepeat=false): base(targetAircraft, controllerAI, isProxy)
		{
			this.isRepeat = isRepeat;
			this.skipCallsign = skipCallsign;
		}

		public override Script GenerateScript()
		{
			CommonData commonData = this.ControllerAI.CommonData;

			Script script = new Script(OnScriptComplete);
			AircraftStateFlags afs = TargetAircraft.AircraftStateFlags;

			EvaluatorCommunication eComm;

			// Words is used when it has entries; if it is empty the code falls back to LastWords
			// so there is still text to match.
			List<string> cache = this.ControllerAI.CommonData.SpeechTranscription.Words;

			if (cache.Count == 0)
			{
				cache = this.ControllerAI.CommonData.SpeechTranscription.LastWords;
			}

			// Entries are joined with single spaces, e.g. ["request","ils","two","seven"] gives
			// "request ils two seven". If both lists are empty the result is "", which the matcher
			// treats as no match, so the say-approach prompt follows.
			string cachedTranscription = string.Join(" ", cache);

			// Not yet descending
			if (!afs.hasDescentInstruction)
			{
				// Each rejection returns with a single ATC transmission and no evaluator, so
				// nothing further is pushed and the request ends there.
				this.atcComm = script.NewAtcCommunication();

				this.atcComm.transmission.NewPhrase($"{this.callsignText}, you've not yet started your descent, unable.",
													$"{this.callsignSpoken}, you've not yet started your descent, unable.");
				return script;
			}
			else
			{
				// Already on an approach
				if (!TargetAircraft.WaypointPath.LastWaypoint.Equals(Waypoint.invalidWaypoint) && 
					TargetAircraft.WaypointPath.LastWaypoint.isApproach)
				{
					// The invalidWaypoint comparison guards the isApproach read. An invalid last
					// waypoint falls through and the request is treated as allowed.
					this.atcComm = script.NewAtcCommunication();
					this.atcComm.transmission.NewPhrase($"{this.callsignText}, you're already on approach. Unable.",
														$"{this.callsignSpoken}, you're already on approach. Unable.");
					return script;
				}
			}

			if (!skipCallsign)
			{
				// Queued before the approach evaluator so the callsign is checked first; a
				// mismatch pushes the say-callsign script, which later restarts this generator
				// with skipCallsign set.
				eComm = script.NewEvaluatorCommunication();
				evaluator = eComm.NewEvaluator(true);
				evaluator.NewKeyword(this.callsignNumber ?? "", KeywordParseRule.CallsignExactNumeric);
				evaluator.pushScriptOnFailure = new RequestApproachChangeSayCallsignScript(this.TargetAircraft, this.ControllerAI, this.IsProxy);
			}

			// Matching happens now, while the script is being generated, using the transcription
			// captured above rather than whatever is heard later.
			Approach matchedApproach = MatchApproachFromTranscription(this.TargetAircraft, cachedTranscription, commonData);

			eComm = script.NewEvaluatorCommunication();

			// pushScriptOnStart starts the chosen follow-up as soon as this evaluator
			// communication is reached, without waiting for keyword input.
			if (matchedApproach == null)
				eComm.pushScriptOnStart = new RequestApproachChangeSayApproachScript(this.TargetAircraft, this.ControllerAI, this.IsProxy, isRepeat);
			else
				eComm.pushScriptOnStart = new RequestApproachChangeHandlerScript(this.TargetAircraft, this.ControllerAI, this.IsProxy, matchedApproach);

			return script;
		}

		/// <summary>
		/// Returns null for empty text, for no fuzzy match, or for a match found in no variant
		/// list. All name variants are flattened into one list for the fuzzy search, and the
		/// winning string is then mapped back to its approach. If two approaches share a variant
		/// string, whichever pair the dictionary enumerates first wins.
		/// </summary>
		public static Approach MatchApproachFromTranscription(Aircraft aircraft, string cachedTranscription, CommonData commonData)
		{
			if (string.IsNullOrEmpty(cachedTranscription))
			{
				return null;
			}

			List<Approach> approaches = Singleton<FlightPlanningUtilities>.main.ReturnApproachesForAircraft(aircraft);
			Dictionary<Approach, List<string>> approachVariants = new Dictionary<Approach, List<string>>();

			approachVariants = StringUtilities.ParseAndReturnApproachNameVariants(approaches, commonData, aircraft.TunedControllerAI.Region);

			List<string> possibleMatches = new List<string>();

			foreach (Approach approach in approachVariants.Keys)
			{
				possibleMatches.AddRange(approachVariants[approach]);
			}

			// The matcher returns one of the candidate strings; a null or empty result means
			// nothing was close enough.
			string match = FuzzyMatcher.FindClosestMatch(cachedTranscription, possibleMatches);

			if (string.IsNullOrEmpty(match))
			{
				return null;
			}

			// Reverse lookup from the matched variant string to the approach that owns it.
			foreach (KeyValuePair<Approach, List<string>> pair in approachVariants)
			{
				if (pair.Value.Contains(match))
				{
					return pair.Key;
				}
			}

			return null;
		}

		/// <summary>
		/// Prompts the pilot to name the approach. It offers one selectable pilot action per
		/// available approach plus a cancel action, and each action caches its transcription for
		/// the next evaluator pass.
		/// </summary>
		public class RequestApproachChangeSayApproachScript: ScriptGenerator
		{
			private bool failureToUnderstand;

			public RequestApproachChangeSayApproachScript(Aircraft targetAircraft,
														  ControllerAI controllerAI,
														  bool isProxy,
														  bool failureToUnderstand): base(targetAircraft, controllerAI, isProxy)
			{
				this.failureToUnderstand = failureToUnderstand;
			}

			public override Script GenerateScript()
			{
				CommonData commonData = this.ControllerAI.CommonData;

				Script script = new Script(OnScriptComplete);

				// For a repeat attempt, two alternative "say again" phrasings are added to the
				// same transmission.
				if (this.failureToUnderstand)
				{
					this.atcComm = script.NewAtcCommunication();
					this.atcComm.transmission.NewPhrase($"{this.callsignText}, you broke up, say again approach.",
														$"{this.callsignSpoken}, you broke up, say again approach.");
					this.atcComm.transmission.NewPhrase($"{this.callsignText}, I didn't get the approach, say again.",
														$"{this.callsignSpoken}, I didn't get the approach, say again.");
				}
				else
				{
					this.atcComm = script.NewAtcCommunication();
					this.atcComm.transmission.NewPhrase($"{this.callsignText}, roger, say approach.",
														$"{this.callsignSpoken}, roger, say approach.");
				}

				List<Approach> approaches = Singleton<FlightPlanningUtilities>.main.ReturnApproachesForAircraft(this.TargetAircraft);

				this.pilotComm = script.NewPilotCommunication();
				this.pilotComm.suppressAutoRespond = true;
				this.action = this.pilotComm.NewAction(this.TargetAircraft,
													   commonData,
													   actionName: "Cancel Approach Change",
													   showAction: true,
													   textPhrase: $"Cancel approach change request, {this.callsignText}.",
													   speakPhrase: $"Cancel approach change request, {this.callsignSpoken}.");
				this.action.cacheTranscription = true;
				// The evaluator is created without keywords, so the action itself adds no keyword
				// checks here.
				this.evaluator = this.action.parseEntry.NewEvaluator(true);

				foreach (Approach approach in approaches)
				{
					TextSpeakPhrase tsApproach = StringUtilities.ParseApproachProcedureNameFacilities(approach.approachType,
																									  approach.approachSuffix,
																									  approach.runwayIdentifier,
																									  commonData.PhoneticAlphabet,
																									  this.ControllerAI.Region);

					// The approach's display text becomes the action name; a null text is replaced
					// with an empty string.
					this.action = this.pilotComm.NewAction(this.TargetAircraft,
														   commonData,
														   tsApproach.text ?? "",
														   showAction: true,
														   textPhrase: $"Request {tsApproach.text}, {this.callsignText}.",
														   speakPhrase: $"Request {tsApproach.speak}, {this.callsignSpoken}.");

					this.action.cacheTranscription = true;
					this.evaluator = this.action.parseEntry.NewEvaluator(true);
				}

				// Runs after the pilot replies. "cancel" ends the request, and anything else
				// re-enters the outer evaluator with skipCallsign and isRepeat set. That repeats
				// the fuzzy match on the new words and gives the "say again" prompt if the match
				// fails again.
				EvaluatorCommunication eComm = script.NewEvaluatorCommunication(true);
				this.evaluator = eComm.NewEvaluator(true);
				this.evaluator.NewKeyword("cancel", KeywordParseRule.Exact);
				this.evaluator.pushScriptOnSuccess = new CancelApproachChangeScript(this.TargetAircraft, this.ControllerAI, this.IsProxy);
				this.evaluator.pushScriptOnFailure = new RequestApproachChangeEvaluatorScript(this.TargetAircraft, this.ControllerAI, this.IsProxy, skipCallsign: true, isRepeat: true);

				return script;
			}
		}

		/// <summary>
		/// Asked when the callsign check fails; the pilot restates the callsign, and the request
		/// then restarts with the callsign check skipped.
		/// </summary>
		public class RequestApproachChangeSayCallsignScript: ScriptGenerator
		{
			public RequestApproachChangeSayCallsignScript(Aircraft targetAircraft,
														  ControllerAI controllerAI,
														  bool isProxy): base(targetAircraft, controllerAI, isProxy){}

			public override Script GenerateScript()
			{
				CommonData commonData = this.ControllerAI.CommonData;

				Script script = new Script(OnScriptComplete);
				this.atcComm = script.NewAtcCommunication();
				this.atcComm.transmission.NewPhrase("Aircraft calling for new approach, say callsign.");

				this.pilotComm = script.NewPilotCommunication();
				this.action = this.pilotComm.NewAction(this.TargetAircraft,
													   commonData,
													   actionName: "Say Callsign",
													   showAction: true,
													   textPhrase: $"{this.callsignText}.",
													   speakPhrase: $"{this.callsignSpoken}");

				// A reply without the exact numeric callsign gets the "say again callsign"
				// response attached just below.
				this.evaluator = this.action.parseEntry.NewEvaluator();
				this.evaluator.NewKeyword(this.callsignNumber ?? "", KeywordParseRule.CallsignExactNumeric);
				this.evaluator.atcResponse.NewPhrase("Aircraft, say again callsign.");

				EvaluatorCommunication eComm = script.NewEvaluatorCommunication();
				// isRepeat is left at its default, so a failed approach match after this step
				// still gets the first-time wording.
				eComm.pushScriptOnStart = new RequestApproachChangeEvaluatorScript(this.TargetAircraft,
																				   this.ControllerAI,
																				   this.IsProxy,
																				   skipCallsign: true);
				return script;
			}
		}

		/// <summary>
		/// Validates a matched approach and asks the pilot to confirm it before anything in the
		/// flight plan changes.
		/// </summary>
		public class RequestApproachChangeHandlerScript: ScriptGenerator
		{
			private Approach requestApproach;
			private TextSpeakPhrase tsRequestApproach;

			public RequestApproachChangeHandlerScript(Aircraft targetAircraft,
													  ControllerAI controllerAI,
													  bool isProxy,
													  Approach requestApproach): base(targetAircraft, controllerAI, isProxy)
			{
				this.requestApproach = requestApproach;
				// The phrase is built once and reused for the duplicate check and for every
				// readback. requestApproach is dereferenced here, so it must not be null.
				this.tsRequestApproach = StringUtilities.ParseApproachProcedureNameFacilities(requestApproach.approachType,
																							  requestApproach.approachSuffix,
																							  requestApproach.runwayIdentifier,
																							  controllerAI.CommonData.PhoneticAlphabet,
																							  controllerAI.Region);
			}

			public override Script GenerateScript()
			{
				CommonData commonData = this.ControllerAI.CommonData;

				Script script = new Script(OnScriptComplete);
				AircraftStateFlags afs = TargetAircraft.AircraftStateFlags;

				// The approach is compared field by field: type, suffix and runway must all equal
				// the selected approach, and the null check protects against a flag set without an
				// approach.
				bool isSelectedApproach = TargetAircraft.FlightPlan.hasSelectedApproach &&
										  TargetAircraft.FlightPlan.selectedApproach != null &&
										  this.requestApproach.approachType == TargetAircraft.FlightPlan.selectedApproach.approachType &&
										  this.requestApproach.approachSuffix == TargetAircraft.FlightPlan.selectedApproach.approachSuffix &&
										  this.requestApproach.runwayIdentifier == TargetAircraft.FlightPlan.selectedApproach.runwayIdentifier;

				// A second duplicate test on display text, so a match counts even when no selected
				// approach is recorded.
				bool isApproachName = TargetAircraft.FlightPlan.approachName.text == this.tsRequestApproach.text;

				if (isSelectedApproach || isApproachName)
				{
					this.atcComm = script.NewAtcCommunication();
					this.atcComm.transmission.NewPhrase($"{this.callsignText}, you're already assigned {this.tsRequestApproach.text}. Unable.",
														$"{this.callsignSpoken}, you're already assigned {this.tsRequestApproach.speak}. Unable.");
					return script;
				}

				// If the destination is not found, the visual-conditions check is skipped and the
				// request goes straight to confirmation.
				Airport airport = commonData.AirportData.ReturnAirportByIcao(TargetAircraft.FlightPlan.planDestinationIcao);

				if (airport != null)
				{
					Airport.ApproachType approachType = airport.approachConditions;

					// A visual approach is allowed only when the destination airport's conditions
					// are exactly Visual.
					if (this.requestApproach.isVisual && approachType != Airport.ApproachType.Visual)
					{
						this.atcComm = script.NewAtcCommunication();
						this.atcComm.transmission.NewPhrase($"{this.callsignText}, airport is not visual conditions. Unable.",
															$"{this.callsignSpoken}, airport is not visual conditions. Unable.");
						return script;
					}
				}

				this.atcComm = script.NewAtcCommunication();
				this.atcComm.transmission.NewPhrase($"{this.callsignText}, confirm new approach {this.tsRequestApproach.text}?",
													$"{this.callsignSpoken}, confirm new approach {this.tsRequestApproach.speak}?");

				this.pilotComm = script.NewPilotCommunication();
				// The confirmation wording follows the controller's region: "Affirm" under ICAO
				// phraseology, "Affirmative" otherwise.
				string phrase = (this.ControllerAI.Region != Phraseology.ICAO) ? "Affirmative" : "Affirm";

				this.action = this.pilotComm.NewAction(this.TargetAircraft,
													   commonData,
													   actionName: phrase,
													   showAction: true,
													   textPhrase: $"{phrase}, {this.callsignText}.",
													   speakPhrase: $"{phrase}, {this.callsignSpoken}.");

				this.evaluator = this.action.parseEntry.NewEvaluator();
				// The keyword set includes spellings such as "afirm" and "a firm" as well as
				// "roger" and "yes", so a wider range of transcriptions counts as confirmation.
				this.evaluator.NewKeyword("affirmative", KeywordParseRule.Exact, this.callsignNumber, "");
				this.evaluator.NewKeyword("affirm", KeywordParseRule.Exact, this.callsignNumber, "");
				this.evaluator.NewKeyword("afirm", KeywordParseRule.Exact, this.callsignNumber, "");
				this.evaluator.NewKeyword("a firm", KeywordParseRule.Exact, this.callsignNumber, "");
				this.evaluator.NewKeyword("roger", KeywordParseRule.Exact, this.callsignNumber, "");
				this.evaluator.NewKeyword("yes", KeywordParseRule.Exact, this.callsignNumber, "");
				this.evaluator.atcResponse.NewPhrase($"{this.callsignText}, I didn't get that, say again confirmation approach change.",
													 $"{this.callsignSpoken}, I didn't get that, say again confirmation approach change.");
				// The approach is applied only on this affirmative path. The change script is
				// built with isProxy false whatever this script's IsProxy value is.
				this.action.pushScriptOnSuccess = new DoApproachChangeScript(this.TargetAircraft, this.ControllerAI, false, this.requestApproach, this.tsRequestApproach);

				// No success script is attached to the negative action here, so declining changes
				// nothing.
				this.action = this.pilotComm.NewAction(this.TargetAircraft,
													   commonData,
													   actionName: "Negative",
													   showAction: true,
													   textPhrase: $"Negative, {this.callsignText}.",
													   speakPhrase: $"Negative, {this.callsignSpoken}.");

				this.evaluator = this.action.parseEntry.NewEvaluator();
				this.evaluator.NewKeyword("negative", KeywordParseRule.Exact, this.callsignNumber, "");
				this.evaluator.NewKeyword("no", KeywordParseRule.Exact, this.callsignNumber, "");

				return script;
			}
		}

		/// <summary>
		/// Commits the confirmed approach to the flight plan and hands the aircraft on to approach
		/// instructions.
		/// </summary>
		public class DoApproachChangeScript: ScriptGenerator
		{
			private Approach newApproach;
			private TextSpeakPhrase tsRequestApproach;

			public DoApproachChangeScript(Aircraft targetAircraft,
										  ControllerAI controllerAI,
										  bool isProxy,
										  Approach newApproach,
										  TextSpeakPhrase tsRequestApproach) : base(targetAircraft, controllerAI, isProxy)
			{
				this.newApproach = newApproach;
				this.tsRequestApproach = tsRequestApproach;
			}

			public override Script GenerateScript()
			{
				CommonData commonData = this.ControllerAI.CommonData;

				Script script = new Script(OnScriptComplete);

				AircraftStateFlags afs = TargetAircraft.AircraftStateFlags;

				Airport airport = commonData.AirportData.ReturnAirportByIcao(TargetAircraft.FlightPlan.planDestinationIcao);

				// Without a known destination airport nothing is written to the flight plan, and
				// the pilot only hears "unable".
				if (airport == null)
				{
					this.atcComm = script.NewAtcCommunication();
					this.atcComm.transmission.NewPhrase($"{this.callsignText}, unable approach change at this time.",
														$"{this.callsignSpoken}, unable approach change at this time.");
					return script;
				}

				// The new approach is written into the flight plan before the regenerate call,
				// which receives the aircraft that now carries it.
				this.TargetAircraft.FlightPlan.hasSelectedApproach = true;
				this.TargetAircraft.FlightPlan.selectedApproach = this.newApproach;
				Singleton<FlightPlanningUtilities>.main.RegenerateApproach(airport, this.TargetAircraft, commonData);
				Singleton<FlightPlanningUtilities>.main.TryLockMetarRegeneration(TargetAircraft);

				/////////////////////////////
				// Send to Final
				/////////////////////////////
				EvaluatorCommunication eComm = script.NewEvaluatorCommunication();
				// Pushed on start, so the approach instruction exchange follows at once without
				// further pilot input.
				eComm.pushScriptOnStart = new TraconApproachInstructionScript(this.TargetAircraft, this.ControllerAI, this.IsProxy, true);

				return script;
			}
		}

		/// <summary>
		/// Acknowledges the cancellation only; no aircraft or flight plan state is changed.
		/// </summary>
		public class CancelApproachChangeScript: ScriptGenerator
		{
			public CancelApproachChangeScript(Aircraft targetAircraft,
											  ControllerAI controllerAI,
											  bool isProxy): base(targetAircraft, controllerAI, isProxy){}

			public override Script GenerateScript()
			{
				CommonData commonData = this.ControllerAI.CommonData;
				Script script = new Script(OnScriptComplete);

				this.atcComm = script.NewAtcCommunication();
				this.atcComm.transmission.NewPhrase($"{this.callsignText}, roger, approach change request cancelled.",
													$"{this.callsignSpoken}, roger, approach change request cancelled.");

				return script;
			}
		}
	}
}
