/*
 * Handles a pilot's runway change request as a chain of scripts, each pushing the next when an
 * evaluator starts, succeeds or fails. The top-level evaluator uses the aircraft's state flags,
 * whether it is on the ground, and the controller's frequency to treat the request as a departure
 * change, an arrival change or a refusal. It then checks the callsign, extracts a runway from the
 * transcribed words, and hands off to a prompt for the runway or to an arrival or departure
 * handler. Handlers validate the runway against the airport, ask for confirmation, and on an
 * affirmative push a script that rewrites the flight plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Entry point of the chain; the runway prompt and the callsign prompt push it again with
    /// skipCallsign set, so a repeat pass does not ask for the callsign a second time.
    /// </summary>
    public class RequestRunwayChangeEvaluatorScript : ScriptGenerator
    {
        /// <summary>
        /// Passed to the runway prompt as its failureToUnderstand flag, which picks "say again
        /// runway" wording over "roger, say runway".
        /// </summary>
        bool isRepeat = false;
        /// <summary>
        /// When true no callsign evaluator is added; both re-entry paths set it because the
        /// callsign has already been handled.
        /// </summary>
        bool skipCallsign = false;

        public RequestRunwayChangeEvaluatorScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsign = false, bool isRepeat = false) : base(targetAircraft, controllerAI, isProxy)
        {
            this.isRepeat = isRepeat;
            this.skipCallsign = skipCallsign;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;

            Script script = new Script(this.OnScriptComplete);
            AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;

            EvaluatorCommunication evalComm;

            // The current words are used first; when that list is empty the LastWords list is used
            // instead. Both the joined string and the list itself are later passed to
            // MatchRunwayFromTranscription.
            List<string> words = ControllerAI.CommonData.SpeechTranscription.Words;
            if (words.Count == 0)
                words = ControllerAI.CommonData.SpeechTranscription.LastWords;

            // Words are joined with single spaces; an empty list gives an empty string, which
            // MatchRunwayFromTranscription reports as no runway.
            string cachedTranscription = string.Join(' ', words);

            // An airborne aircraft with hasSpokenExpectStar false is refused here before any other
            // check, and the script ends with that single controller call.
            if (!flags.hasSpokenExpectStar && !TargetAircraft.AircraftData.IsOnGround)
            {
                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase($"{callsignText}, you've not yet been assigned an arrival runway. We'll come back with a descent clearance closer to your TOD.",
                                               $"{callsignSpoken}, you've not yet been assigned an arrival runway. We'll come back with a descent clearance closer to your top of descent.");
                return script;
            }

            // A departure change needs an aircraft on the ground, a non-center controller that is
            // on the clearance frequency or at an airport without one, and none of the pushback,
            // taxi, landing phase or descent flags set.
            bool isDepartureRunwayChange = false;

            if (TargetAircraft.AircraftData.IsOnGround && !ControllerAI.IsCenter)
            {
                if (ControllerAI.CommDetails.frequency == Frequency.Clearance ||
                    !ControllerAI.Airport.hasClearanceFrequency)
                {
                    if (!flags.hasPushbackClearance && 
                        !flags.hasTaxiInstructions &&
                        !flags.isLandingPhase &&
                        !flags.hasDescentInstruction)
                    {
                        isDepartureRunwayChange = true;
                    }
                }
            }

            // Every non-departure case reaching here is refused when the aircraft is in the
            // landing phase, has a descent instruction, or is on the ground; only an airborne
            // aircraft with neither flag falls through as an arrival change. For example, an
            // airborne aircraft with hasDescentInstruction set gets planeOnGround false and the
            // plain "unable" reply in the else branch.
            if (!isDepartureRunwayChange)
            {
                if (flags.isLandingPhase || flags.hasDescentInstruction || 
                    TargetAircraft.AircraftData.IsOnGround)
                {
                    bool planeOnGround = !flags.isLandingPhase && !flags.hasDescentInstruction && 
                                          TargetAircraft.AircraftData.IsOnGround;

                    if (planeOnGround)
                    {
                        // On the ground, once pushback or taxi has been given, the taxi refusal is
                        // sent before controller type or frequency is looked at.
                        if (flags.hasPushbackClearance || flags.hasTaxiInstructions)
                        {
                            atcComm = script.NewAtcCommunication();
                            atcComm.transmission.NewPhrase($"{callsignText}, you've already started your taxi and I can't get you over to a new runway at this time. Unable.",
                                                           $"{callsignSpoken}, you've already started your taxi and I can't get you over to a new runway at this time. Unable.");
                            atcComm.transmission.NewPhrase($"{callsignText}, you've already started your taxi and I can't get you over to a new runway at this time. Unable runway change.",
                                                           $"{callsignSpoken}, you've already started your taxi and I can't get you over to a new runway at this time. Unable runway change.");
                            atcComm.transmission.NewPhrase($"{callsignText}, unable runway change due to traffic.",
                                                           $"{callsignSpoken}, unable runway change due to traffic.");
                            return script;
                        }
                    }

                    // A non-center controller on the ground that is not clearance, at an airport
                    // that has a clearance frequency, sends the pilot to clearance instead of
                    // changing the runway.
                    if (planeOnGround && !ControllerAI.IsCenter)
                    {
                        if (ControllerAI.CommDetails.frequency != Frequency.Clearance &&
                            ControllerAI.Airport.hasClearanceFrequency)
                        {
                            atcComm = script.NewAtcCommunication();
                            atcComm.transmission.NewPhrase($"{callsignText}, please contact clearance to request a runway change and receive a new clearance. Unable runway change.",
                                                           $"{callsignSpoken}, please contact clearance to request a runway change and receive a new clearance. Unable runway change.");
                            atcComm.transmission.NewPhrase($"{callsignText}, contact clearance to request a runway change and receive a new clearance. Unable runway change.",
                                                           $"{callsignSpoken}, contact clearance to request a runway change and receive a new clearance. Unable runway change.");
                        }
                        else
                        {
                            atcComm = script.NewAtcCommunication();
                            atcComm.transmission.NewPhrase($"{callsignText}, unable runway change at this time.",
                                                           $"{callsignSpoken}, unable runway change at this time.");
                        }

                        return script;
                    }
                    else
                    {
                        // Reached by center controllers on the ground and by aircraft with the
                        // landing phase or descent instruction flag.
                        atcComm = script.NewAtcCommunication();
                        atcComm.transmission.NewPhrase($"{callsignText}, unable runway change at this time.",
                                                       $"{callsignSpoken}, unable runway change at this time.");
                        return script;
                    }
                }
            }

            // A callsign that does not match the aircraft's number pushes
            // RequestRunwayChangeSayCallsignScript; skipCallsign leaves this check out on re-runs.
            if (!this.skipCallsign)
            {
                evalComm = script.NewEvaluatorCommunication();
                evaluator = evalComm.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Join);
                // The null fallback keeps the keyword a string when callsignNumber is null.
                evaluator.NewKeyword(callsignNumber ?? string.Empty, KeywordParseRule.CallsignExactNumeric);
                evaluator.pushScriptOnFailure = new RequestRunwayChangeSayCallsignScript(TargetAircraft, this.ControllerAI, IsProxy);
            }

            // The runway is extracted once, when the script is generated, from the words captured
            // above.
            var runway = MatchRunwayFromTranscription(TargetAircraft, cachedTranscription, words, ControllerAI.CommonData);

            evalComm = script.NewEvaluatorCommunication();

            // No runway leads to the runway prompt, worded by isRepeat; a found runway goes to the
            // arrival or departure handler chosen by the earlier ground test.
            if (string.IsNullOrEmpty(runway))
            {
                evalComm.pushScriptOnStart = new RequestRunwayChangeSayRunwayScript(TargetAircraft, this.ControllerAI, IsProxy, isRepeat, isDepartureRunwayChange);
            }
            else if (!isDepartureRunwayChange)
            {
                evalComm.pushScriptOnStart = new RequestArrivalRunwayChangeHandlerScript(TargetAircraft, this.ControllerAI, IsProxy, runway);
            }
            else if (isDepartureRunwayChange)
            {
                evalComm.pushScriptOnStart = new RequestDepartureRunwayChangeHandlerScript(TargetAircraft, this.ControllerAI, IsProxy, runway);
            }

            return script;
        }

        /// <summary>
        /// Returns the runway named in the transcription, or string.Empty when none is found. A
        /// single word containing digits is returned unchanged, without phonetic matching: words
        /// ["27L"] give "27L". Longer input has the callsign text removed ignoring case and runway
        /// shorthand expanded by WordConverter, and is then searched by PhoneticMatcher.FindRunway.
        /// </summary>
        static public string MatchRunwayFromTranscription(Aircraft aircraft, string cachedTranscription, List<string> words, CommonData commonData)
        {
            // Empty input, as when both word lists were empty, gives no runway.
            if (string.IsNullOrEmpty(cachedTranscription))
                return string.Empty;

            // This path skips callsign removal and shorthand expansion, so the word must already
            // match an airport runway identifier for the handlers' checks to pass.
            if (words.Count == 1 && StringUtilities.ReturnHasNumbersInString(words[0]))
                return cachedTranscription;

            string callsignText = aircraft.AircraftData.CallsignText;
            string callsignNumber = StringUtilities.ReturnNumbersInString(callsignText, false);

            // With callsign text "ABC123", the input "abc123 request runway 27" becomes " request
            // runway 27", so only the rest of the sentence reaches the runway search.
            cachedTranscription = cachedTranscription.Replace(callsignText, string.Empty, StringComparison.OrdinalIgnoreCase);

            cachedTranscription = WordConverter.ConvertRunwayShorthandToFull(cachedTranscription);

            var foundRunway = PhoneticMatcher.FindRunway(cachedTranscription);

            // A null or empty result from the matcher is returned as string.Empty.
            if (string.IsNullOrEmpty(foundRunway))
                return string.Empty;

            return foundRunway;
        }

        /// <summary>
        /// Prompts for a runway when none could be extracted, offering the pilot a cancel option
        /// and one request option per active runway at the airport in question.
        /// </summary>
        public class RequestRunwayChangeSayRunwayScript : ScriptGenerator
        {
            /// <summary>
            /// Set from the top-level evaluator's isRepeat; true selects the two "say again"
            /// phrasings.
            /// </summary>
            bool failureToUnderstand;
            /// <summary>
            /// True selects the departure airport and its active departure runways; false selects
            /// the destination airport and its active arrival runways.
            /// </summary>
            bool isDeparture;

            public RequestRunwayChangeSayRunwayScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool failureToUnderstand, bool isDeparture) : base(targetAircraft, controllerAI, isProxy)
            {
                this.failureToUnderstand = failureToUnderstand;
                this.isDeparture = isDeparture;
            }

            public override Script GenerateScript()
            {
                CommonData commonData = ControllerAI.CommonData;

                Script script = new Script(this.OnScriptComplete);

                if (failureToUnderstand)
                {
                    atcComm = script.NewAtcCommunication();
                    atcComm.transmission.NewPhrase($"{callsignText}, you broke up, say again runway.",
                                                   $"{callsignSpoken}, you broke up, say again runway.");

                    atcComm.transmission.NewPhrase($"{callsignText}, I didn't get the runway, say again.",
                                                   $"{callsignSpoken}, I didn't get the runway, say again.");
                }
                else
                {
                    atcComm = script.NewAtcCommunication();
                    atcComm.transmission.NewPhrase($"{callsignText}, roger, say runway.",
                                                   $"{callsignSpoken}, roger, say runway.");
                }

                pilotComm = script.NewPilotCommunication();
                pilotComm.suppressAutoRespond = true;

                string t_airport = isDeparture ? TargetAircraft.FlightPlan.planDepartureIcao : TargetAircraft.FlightPlan.planDestinationIcao;

                // Despite its name, this list holds active arrival runways when isDeparture is
                // false; an airport with no active runway of that kind yields only the cancel
                // option.
                var activeDepartureRunways = commonData.AirportData.AirportsByIcao[t_airport].runways
                    .Where(r => isDeparture ? r.isActiveDeparture : r.isActiveArrival)
                    .Select(r => r.runwayIdentifier)
                    .ToList();

                // The cancel action is created before the runway actions; each action caches its
                // transcription and gets an evaluator without keywords, so the decision is made by
                // the evaluator communication at the end.
                action = pilotComm.NewAction(TargetAircraft, commonData, $"Cancel Runway Change", true,
                                             $"Cancel runway change request, {callsignText}.",
                                             $"Cancel runway change request, {callsignSpoken}.");

                action.cacheTranscription = true;
                evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Standalone);

                foreach (var runway in activeDepartureRunways)
                {
                    // Each identifier is paired with its spoken form from ParseSpokenRunway for
                    // the option label and its text and spoken transmissions.
                    TextSpeakPhrase tsPhrase = new TextSpeakPhrase(runway, StringUtilities.ParseSpokenRunway(runway));
                    action = pilotComm.NewAction(TargetAircraft, commonData, $"Runway {tsPhrase.text}", true,
                                                 $"Request Runway {tsPhrase.text}, {callsignText}.",
                                                 $"Request Runway {tsPhrase.speak}, {callsignSpoken}.");

                    action.cacheTranscription = true;
                    evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Standalone);
                }

                // The word "cancel" pushes CancelRunwayChange; any other reply re-pushes the
                // top-level evaluator with skipCallsign and isRepeat set, which reads the words
                // again and either reaches a handler or prompts again with the "say again"
                // wording.
                var evalComm = script.NewEvaluatorCommunication(true);
                evaluator = evalComm.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Join);
                evaluator.NewKeyword("cancel", KeywordParseRule.Exact);
                evaluator.pushScriptOnSuccess = new CancelRunwayChange(TargetAircraft, this.ControllerAI, IsProxy);
                evaluator.pushScriptOnFailure = new RequestRunwayChangeEvaluatorScript(TargetAircraft, this.ControllerAI, IsProxy, skipCallsign: true, isRepeat: true);

                return script;
            }
        }

        /// <summary>
        /// Pushed when the callsign evaluator fails; its controller call names no callsign.
        /// </summary>
        public class RequestRunwayChangeSayCallsignScript : ScriptGenerator
        {
            public RequestRunwayChangeSayCallsignScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
            {
            }

            public override Script GenerateScript()
            {
                CommonData commonData = ControllerAI.CommonData;

                Script script = new Script(this.OnScriptComplete);

                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase($"Aircraft calling for runway change, say callsign.",
                                               $"Aircraft calling for runway change, say callsign.");

                pilotComm = script.NewPilotCommunication();

                action = pilotComm.NewAction(TargetAircraft, commonData, $"Say Callsign", true,
                                             $"{callsignText}.",
                                             callsignSpoken);

                evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Standalone);
                // The reply must contain the aircraft's callsign number; otherwise the controller
                // asks the aircraft again to say its callsign.
                evaluator.NewKeyword(callsignNumber ?? string.Empty, KeywordParseRule.CallsignExactNumeric);
                evaluator.atcResponse.NewPhrase($"Aircraft, say again callsign.");

                // The top-level evaluator then runs again with skipCallsign true so the callsign
                // is not checked twice, and with isRepeat left false.
                EvaluatorCommunication evalComm = script.NewEvaluatorCommunication();
                evalComm.pushScriptOnStart = new RequestRunwayChangeEvaluatorScript(TargetAircraft, this.ControllerAI, IsProxy, skipCallsign: true);

                return script;
            }
        }

        /// <summary>
        /// Validates a runway for an airborne aircraft against its destination airport, refusing it
        /// with a specific reason or asking for confirmation and pushing
        /// DoArrivalRunwayChangeScript on an affirmative reply.
        /// </summary>
        public class RequestArrivalRunwayChangeHandlerScript : ScriptGenerator
        {
            string requestRunway;
            TextSpeakPhrase tsRequestRunway;

            public RequestArrivalRunwayChangeHandlerScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string requestRunway) : base(targetAircraft, controllerAI, isProxy)
            {
                this.requestRunway = requestRunway;
                // The text and spoken forms are built once here and reused by every phrase of the
                // script.
                tsRequestRunway = new TextSpeakPhrase(requestRunway, StringUtilities.ParseSpokenRunway(requestRunway));
            }

            public override Script GenerateScript()
            {
                CommonData commonData = ControllerAI.CommonData;

                Script script = new Script(this.OnScriptComplete);
                AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;

                Airport t_airport = commonData.AirportData.AirportsByIcao[TargetAircraft.FlightPlan.planDestinationIcao];

                // runwaysAvailable lists every runway identifier at the destination; activeRunways
                // only those flagged as active arrivals.
                var activeRunwaysAvailable = t_airport.runways.FindAll(x => x.isActiveArrival);
                var runwaysAvailable = t_airport.runways.Select(r => r.runwayIdentifier).ToList();
                var activeRunways = activeRunwaysAvailable.Select(r => r.runwayIdentifier).ToList();

                string t_fullName = WordConverter.FormatAirportName(t_airport.name);

                // Identifiers are compared in upper case here, and the already-assigned check
                // below compares requestRunway ignoring case.
                if (!runwaysAvailable.Contains(requestRunway.ToUpper()))
                {
                    atcComm = script.NewAtcCommunication();
                    atcComm.transmission.NewPhrase($"{callsignText}, {tsRequestRunway.text} doesn't exist at {t_fullName}. Unable runway change.",
                                                   $"{callsignSpoken}, {tsRequestRunway.speak} doesn't exist at {t_fullName}. Unable runway change.");
                    return script;
                }

                // Checks run in order: unknown runway, inactive runway, already assigned; so an
                // inactive runway that is also the current one gets the inactive reply.
                if (!activeRunways.Contains(requestRunway.ToUpper()))
                {
                    atcComm = script.NewAtcCommunication();
                    atcComm.transmission.NewPhrase($"{callsignText}, {tsRequestRunway.text} is not an active arrival runway. Unable runway change.",
                                                   $"{callsignSpoken}, {tsRequestRunway.speak} is not an active arrival runway. Unable runway change.");
                    atcComm.transmission.NewPhrase($"{callsignText}, we're not landing planes on {tsRequestRunway.text} at the moment. Unable runway change.",
                                                   $"{callsignSpoken}, we're not landing planes on {tsRequestRunway.speak} at the moment. Unable runway change.");
                    atcComm.transmission.NewPhrase($"{callsignText}, we're not landing aircraft on {tsRequestRunway.text} at the moment. Unable runway change.",
                                                   $"{callsignSpoken}, we're not landing aircraft on {tsRequestRunway.speak} at the moment. Unable runway change.");
                    return script;
                }

                // A match with planDestRunway ends the exchange without changing the flight plan.
                if (string.Equals(requestRunway, TargetAircraft.FlightPlan.planDestRunway, StringComparison.OrdinalIgnoreCase))
                {
                    atcComm = script.NewAtcCommunication();
                    atcComm.transmission.NewPhrase($"{callsignText}, {tsRequestRunway.text} is the runway you're already assigned. Unable runway change.",
                                                   $"{callsignSpoken}, {tsRequestRunway.speak}  is the runway you're already assigned. Unable runway change.");
                    return script;
                }

                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase($"{callsignText}, confirm arrival runway change {tsRequestRunway.text}?",
                                               $"{callsignSpoken}, confirm arrival runway change {tsRequestRunway.speak}?");

                pilotComm = script.NewPilotCommunication();

                // The affirmative word depends on the controller's region: ICAO uses "Affirm",
                // every other region "Affirmative".
                string t_affirmative = ControllerAI.Region == Phraseology.ICAO ? "Affirm" : "Affirmative";
                action = pilotComm.NewAction(TargetAircraft, commonData, $"{t_affirmative}", true,
                                             $"{t_affirmative}, {callsignText}.",
                                             $"{t_affirmative}, {callsignSpoken}.");

                evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Standalone);
                // Each keyword also carries callsignNumber; the extra spellings cover
                // transcriptions of "affirm", and "roger" and "yes" are accepted as confirmation
                // too.
                evaluator.NewKeyword("affirmative", KeywordParseRule.Exact, callsignNumber);
                evaluator.NewKeyword("affirm", KeywordParseRule.Exact, callsignNumber);
                evaluator.NewKeyword("afirm", KeywordParseRule.Exact, callsignNumber); //affirm pronounciation ...
                evaluator.NewKeyword("a firm", KeywordParseRule.Exact, callsignNumber); //af=firm
                evaluator.NewKeyword("roger", KeywordParseRule.Exact, callsignNumber);
                evaluator.NewKeyword("yes", KeywordParseRule.Exact, callsignNumber);

                evaluator.atcResponse.NewPhrase($"{callsignText}, I didn't get that, say again confirmation runway change.",
                                                $"{callsignSpoken}, I didn't get that, say again confirmation runway change.");

                // Only this action has a success script, and the change script is created with
                // isProxy false whatever this handler's IsProxy is.
                action.pushScriptOnSuccess = new DoArrivalRunwayChangeScript(TargetAircraft, ControllerAI, isProxy: false, requestRunway);

                // No script is attached to the negative reply, so declining leaves the flight plan
                // unchanged.
                action = pilotComm.NewAction(TargetAircraft, commonData, $"Negative", true,
                                             $"Negative, {callsignText}.",
                                             $"Negative, {callsignSpoken}.");

                evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Standalone);
                evaluator.NewKeyword("negative", KeywordParseRule.Exact, callsignNumber);
                evaluator.NewKeyword("no", KeywordParseRule.Exact, callsignNumber);

                return script;
            }
        }

        /// <summary>
        /// Departure counterpart of the arrival handler: it checks the departure airport, its
        /// active departure runways and planDepartRunway, and on an affirmative pushes
        /// DoDepartRunwayChangeScript.
        /// </summary>
        public class RequestDepartureRunwayChangeHandlerScript : ScriptGenerator
        {
            string requestRunway;
            TextSpeakPhrase tsRequestRunway;

            public RequestDepartureRunwayChangeHandlerScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string requestRunway) : base(targetAircraft, controllerAI, isProxy)
            {
                this.requestRunway = requestRunway;
                tsRequestRunway = new TextSpeakPhrase(requestRunway, StringUtilities.ParseSpokenRunway(requestRunway));
            }

            public override Script GenerateScript()
            {
                CommonData commonData = ControllerAI.CommonData;

                Script script = new Script(this.OnScriptComplete);
                AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;

                Airport t_airport = commonData.AirportData.AirportsByIcao[TargetAircraft.FlightPlan.planDepartureIcao];

                var activeRunwaysAvailable = t_airport.runways.FindAll(x => x.isActiveDeparture);
                var runwaysAvailable = t_airport.runways.Select(r => r.runwayIdentifier).ToList();
                var activeRunways = activeRunwaysAvailable.Select(r => r.runwayIdentifier).ToList();

                string t_fullName = WordConverter.FormatAirportName(t_airport.name);

                // Same order as the arrival handler: unknown, then inactive, then already
                // assigned, each ending the exchange with an unable.
                if (!runwaysAvailable.Contains(requestRunway.ToUpper()))
                {
                    atcComm = script.NewAtcCommunication();
                    atcComm.transmission.NewPhrase($"{callsignText}, {tsRequestRunway.text} doesn't exist at {t_fullName}. Unable runway change.",
                                                   $"{callsignSpoken}, {tsRequestRunway.speak} doesn't exist at {t_fullName}. Unable runway change.");
                    return script;
                }

                if (!activeRunways.Contains(requestRunway.ToUpper()))
                {
                    atcComm = script.NewAtcCommunication();
                    atcComm.transmission.NewPhrase($"{callsignText}, {tsRequestRunway.text} is not an active departure runway. Unable runway change.",
                                                   $"{callsignSpoken}, {tsRequestRunway.speak} is not an active departure runway. Unable runway change.");
                    atcComm.transmission.NewPhrase($"{callsignText}, we're not departing planes on {tsRequestRunway.text} at the moment. Unable runway change.",
                                                   $"{callsignSpoken}, we're not departing planes on {tsRequestRunway.speak} at the moment. Unable runway change.");
                    atcComm.transmission.NewPhrase($"{callsignText}, we're not departing aircraft on {tsRequestRunway.text} at the moment. Unable runway change.",
                                                   $"{callsignSpoken}, we're not departing aircraft on {tsRequestRunway.speak} at the moment. Unable runway change.");
                    return script;
                }

                if (string.Equals(requestRunway, TargetAircraft.FlightPlan.planDepartRunway, StringComparison.OrdinalIgnoreCase))
                {
                    atcComm = script.NewAtcCommunication();
                    atcComm.transmission.NewPhrase($"{callsignText}, {tsRequestRunway.text} is the runway you're already assigned for departure. Unable runway change.",
                                                   $"{callsignSpoken}, {tsRequestRunway.speak}  is the runway you're already assigned for departure. Unable runway change.");
                    return script;
                }

                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase($"{callsignText}, confirm departure runway change {tsRequestRunway.text}?",
                                               $"{callsignSpoken}, confirm departure runway change {tsRequestRunway.speak}?");

                pilotComm = script.NewPilotCommunication();

                string t_affirmative = ControllerAI.Region == Phraseology.ICAO ? "Affirm" : "Affirmative";
                action = pilotComm.NewAction(TargetAircraft, commonData, $"{t_affirmative}", true,
                                             $"{t_affirmative}, {callsignText}.",
                                             $"{t_affirmative}, {callsignSpoken}.");

                evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Standalone);
                evaluator.NewKeyword("affirmative", KeywordParseRule.Exact, callsignNumber);
                evaluator.NewKeyword("affirm", KeywordParseRule.Exact, callsignNumber);
                evaluator.NewKeyword("afirm", KeywordParseRule.Exact, callsignNumber); //affirm pronounciation ...
                evaluator.NewKeyword("a firm", KeywordParseRule.Exact, callsignNumber); //af=firm
                evaluator.NewKeyword("roger", KeywordParseRule.Exact, callsignNumber);
                evaluator.NewKeyword("yes", KeywordParseRule.Exact, callsignNumber);

                evaluator.atcResponse.NewPhrase($"{callsignText}, I didn't get that, say again confirmation runway change.",
                                                $"{callsignSpoken}, I didn't get that, say again confirmation runway change.");

                // As in the arrival handler, the change script is created with isProxy false.
                action.pushScriptOnSuccess = new DoDepartRunwayChangeScript(TargetAircraft, ControllerAI, isProxy: false, requestRunway);

                action = pilotComm.NewAction(TargetAircraft, commonData, $"Negative", true,
                                             $"Negative, {callsignText}.",
                                             $"Negative, {callsignSpoken}.");

                evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Standalone);
                evaluator.NewKeyword("negative", KeywordParseRule.Exact, callsignNumber);
                evaluator.NewKeyword("no", KeywordParseRule.Exact, callsignNumber);

                return script;
            }
        }

        /// <summary>
        /// Applies an approved arrival change: announces it, rewrites and locks the destination
        /// runway, regenerates the destination plan, and has the pilot read back the new runway.
        /// </summary>
        public class DoArrivalRunwayChangeScript : ScriptGenerator
        {
            TextSpeakPhrase tsRequestRunway;

            public DoArrivalRunwayChangeScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string requestRunway) : base(targetAircraft, controllerAI, isProxy)
            {
                tsRequestRunway = new TextSpeakPhrase(requestRunway, StringUtilities.ParseSpokenRunway(requestRunway));
            }

            public override Script GenerateScript()
            {
                CommonData commonData = ControllerAI.CommonData;

                Script script = new Script(this.OnScriptComplete);
                AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;

                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase($"{callsignText}, roger, change to {tsRequestRunway.text} approved. New instructions to follow.",
                                               $"{callsignSpoken}, roger, change to {tsRequestRunway.speak} approved. New instructions to follow.");

                // The runway is written and locked before RegenerateDestinationPlan runs, so the
                // flight plan already holds it during that call.
                TargetAircraft.FlightPlan.planDestRunway = tsRequestRunway.text;
                TargetAircraft.FlightPlan.lockRunwayAssignment = true;

                var airport = commonData.AirportData.AirportsByIcao[TargetAircraft.FlightPlan.planDestinationIcao];
                Singleton<FlightPlanningUtilities>.main.RegenerateDestinationPlan(airport, TargetAircraft, this.ControllerAI.CommonData);
                // With hasSpokenExpectStar cleared, a further runway request from this airborne
                // aircraft is refused at the top-level evaluator's first check until the flag is
                // set again.
                flags.hasSpokenExpectStar = false;
                flags.forceExpectStar = true;

                string t_acknowledge = ScriptCommon.ReturnGenericAcknowledge();

                pilotComm = script.NewPilotCommunication();
                action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction, true);
                action.transmission.NewPhrase($"New landing runway {tsRequestRunway.text}, {t_acknowledge}, {callsignText}.",
                                              $"New landing runway {tsRequestRunway.speak}, {t_acknowledge},  {callsignSpoken}.");
                // The readback evaluator passes on any response, so the pilot's reply is not
                // checked.
                action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Join).passOnAnyResponse = true;

                return script;
            }
        }

        /// <summary>
        /// Applies an approved departure change and then re-issues the IFR clearance through
        /// IfrClearanceScript.
        /// </summary>
        public class DoDepartRunwayChangeScript : ScriptGenerator
        {
            TextSpeakPhrase tsRequestRunway;

            public DoDepartRunwayChangeScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string requestRunway) : base(targetAircraft, controllerAI, isProxy)
            {
                tsRequestRunway = new TextSpeakPhrase(requestRunway, StringUtilities.ParseSpokenRunway(requestRunway));
            }

            public override Script GenerateScript()
            {
                CommonData commonData = ControllerAI.CommonData;

                Script script = new Script(this.OnScriptComplete);
                AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;

                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase($"{callsignText}, roger, change to {tsRequestRunway.text} approved. New instructions to follow.",
                                               $"{callsignSpoken}, roger, change to {tsRequestRunway.speak} approved. New instructions to follow.");

                // The new runway goes into both the flight plan and assignedRunway, and the entry
                // point is reset, before SetupDepartureRegeneration runs with immediatelyExecute
                // set.
                TargetAircraft.FlightPlan.planDepartRunway = tsRequestRunway.text;
                TargetAircraft.AircraftStateFlags.assignedRunway = tsRequestRunway.text;
                TargetAircraft.SetValidatedRunwayEntryPoint(Vector3.zero); //cancel entry points

                var airport = commonData.AirportData.AirportsByIcao[TargetAircraft.FlightPlan.planDepartureIcao];
                Singleton<FlightPlanningUtilities>.main.SetupDepartureRegeneration(airport, TargetAircraft, overrideSetupSID: true, immediatelyExecute: true);

                // Both flags are set before IfrClearanceScript is pushed below, so they are
                // already in place when that script is generated.
                flags.stateNewRunwayInIfrClearance = true;
                flags.hasIfrClearance = true;

                EvaluatorCommunication evalComm = script.NewEvaluatorCommunication();
                evalComm.pushScriptOnStart = new IfrClearanceScript(TargetAircraft, this.ControllerAI, IsProxy, false, string.Empty, string.Empty, true);

                return script;
            }
        }

        /// <summary>
        /// Ends a runway change request with an acknowledgement only; no flight plan value or state
        /// flag is changed.
        /// </summary>
        public class CancelRunwayChange : ScriptGenerator
        {
            public CancelRunwayChange(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
            {
            }

            public override Script GenerateScript()
            {
                CommonData commonData = ControllerAI.CommonData;

                Script script = new Script(this.OnScriptComplete);

                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase($"{callsignText}, roger, runway change request cancelled.",
                                               $"{callsignSpoken}, roger, runway change request cancelled.");

                return script;
            }
        }
    }
}
