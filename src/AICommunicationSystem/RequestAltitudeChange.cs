/*
 * Runs the controller side of a pilot's request for a new altitude as a chain of generated
 * scripts. RequestAltitudeChangeSayCallsignScript asks for the callsign, and an evaluator then
 * pushes RequestAltitudeChangeParseAltitude when the reply already holds an altitude, or
 * RequestAltitudeChangeSayAltitude when it does not. SayAltitude offers a cancel phrase and
 * request phrases for levels near the current cruise level, then pushes ParseAltitude,
 * CancelAltitudeChange or itself again with say-again wording. ParseAltitude reads the spoken
 * altitude and runs its checks in a fixed order; most rejections push SayAltitude with its own ATC
 * prompt skipped. An accepted level is applied by DoAltitudeChange once cruise is reached, or by
 * DoAltitudeChangeCruiseLevel before it, either at once or after the pilot affirms.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AICommunicationSystem
{
    /// <summary>
    /// Opens the exchange when an aircraft has called for a new altitude without identifying
    /// itself; it keeps no state beyond what the base constructor stores.
    /// </summary>
    public class RequestAltitudeChangeSayCallsignScript : ScriptGenerator
    {
        public RequestAltitudeChangeSayCallsignScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {

        }

        public override Script GenerateScript()
        {
            var commonData = ControllerAI.CommonData;

            Script script = new Script(OnScriptComplete);

            this.atcComm = script.NewAtcCommunication(suppressAutoRespond: false);
            atcComm.transmission.NewPhrase("Aircraft calling for new altitude, say callsign.",
                "Aircraft calling for new altitude, say callsign.");

            this.pilotComm = script.NewPilotCommunication(suppressAutoRespond: false);

            // The offered pilot reply is the callsign alone, shown as callsignText and spoken as
            // callsignSpoken, and its evaluator accepts it only when it matches callsignNumber
            // under the CallsignExactNumeric rule.
            this.action = pilotComm.NewAction(TargetAircraft, commonData, "Say Callsign", true, callsignText + ".", callsignSpoken);

            this.evaluator = action.parseEntry.NewEvaluator(true);
            evaluator.NewKeyword(callsignNumber, KeywordParseRule.CallsignExactNumeric);



            // The ATC response for this evaluator repeats the original request word for word.
            evaluator.atcResponse.NewPhrase("Aircraft calling for new altitude, say callsign.");

            // If the pilot is the one who says callsign and not the ATC then...
            EvaluatorCommunication evalComm = script.NewEvaluatorCommunication(true);
            // A separate evaluator communication checks whether the pilot's words already carry an
            // altitude: five numeric-format patterns of one to five X characters tied to
            // callsignNumber, plus flight-level, thousand and hundred words.
            evaluator = evalComm.NewEvaluator(true, 0);


            evaluator.NewKeyword("X", KeywordParseRule.NumericFormat, callsignNumber);
            evaluator.NewKeyword("XX", KeywordParseRule.NumericFormat, callsignNumber);
            evaluator.NewKeyword("XXX", KeywordParseRule.NumericFormat, callsignNumber);
            evaluator.NewKeyword("XXXX", KeywordParseRule.NumericFormat, callsignNumber);
            evaluator.NewKeyword("XXXXX", KeywordParseRule.NumericFormat, callsignNumber);
            evaluator.NewKeyword("flight level");
            evaluator.NewKeyword("FL");
            evaluator.NewKeyword("thousand");
            evaluator.NewKeyword("hundred");

            // With no altitude in the reply, the next script asks for one with the plain 'roger,
            // say new altitude' prompt because sayAgainAlt is false; with one, parsing starts
            // directly and the altitude question is skipped.
            evaluator.pushScriptOnFailure = new RequestAltitudeChangeSayAltitude(TargetAircraft, ControllerAI, IsProxy, sayAgainAlt: false, false);
            evaluator.pushScriptOnSuccess = new RequestAltitudeChangeParseAltitude(TargetAircraft, ControllerAI, IsProxy);

            return script;
        }
    }

    /// <summary>
    /// Asks, or asks again, for the new altitude and offers the pilot a cancel phrase plus a
    /// bounded list of request phrases for levels that suit the direction of flight.
    /// </summary>
    public class RequestAltitudeChangeSayAltitude : ScriptGenerator
    {
        /// <summary>
        /// When true, the controller's prompt says the last altitude was not understood instead of
        /// asking afresh.
        /// </summary>
        private bool sayAgainAlt;
        /// <summary>
        /// When true, no controller transmission is built; ParseAltitude passes true after it has
        /// already voiced its own rejection, so the pilot hears one prompt, not two.
        /// </summary>
        private bool skipAllAtcComms;

        public RequestAltitudeChangeSayAltitude(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool sayAgainAlt, bool skipAllAtcComms = false)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.sayAgainAlt = sayAgainAlt;
            this.skipAllAtcComms = skipAllAtcComms;
        }

        public override Script GenerateScript()
        {
            var commonData = ControllerAI.CommonData;

            Script script = new Script(OnScriptComplete);

            // Three cases: skip set gives no ATC communication at all, say-again gives two
            // alternative phrasings of the repeat request, and otherwise there is one plain
            // request.
            if (!skipAllAtcComms && sayAgainAlt)
            {
                this.atcComm = script.NewAtcCommunication(suppressAutoRespond: false);
                atcComm.transmission.NewPhrase(callsignText + ", I didn't get that altitude. Say again altitude.",
                    callsignSpoken + ", I didn't get that altitude. Say again altitude.");
                atcComm.transmission.NewPhrase(callsignText + ", you broke up. Say again altitude.",
                    callsignSpoken + ", you broke up. Say again altitude.");
            }
            else 
            if (!skipAllAtcComms)
            {
                this.atcComm = script.NewAtcCommunication(suppressAutoRespond: false);
                atcComm.transmission.NewPhrase(callsignText + ", roger, say new altitude.",
                    callsignSpoken + ", roger, say new altitude.");
            }

            this.pilotComm = script.NewPilotCommunication(suppressAutoRespond: false);
            pilotComm.suppressAutoRespond = true;

        
            var flags = TargetAircraft.AircraftStateFlags;


            // Get the amended cruise level of the flight plan in case comms have changed it but not yet reached cruise
            int planCruiseLevelFeet = int.Parse(TargetAircraft.FlightPlan.planCruiseLevelFeet);
            // Baseline for the suggestions is assignedAltitude once cruise is reached, otherwise
            // the plan's cruise level parsed from its string form.
            int currentCruiseAltFeet = flags.hasReachedCruise ?
                    flags.assignedAltitude : planCruiseLevelFeet;

            // Get typical cruise heading
            string originIcao = TargetAircraft.FlightPlan.planDepartureIcao;
            string destinationIcao = TargetAircraft.FlightPlan.planDestinationIcao;
            Airport departureAirport = commonData.AirportData.AirportsByIcao[originIcao];
            Airport destinationAirport = commonData.AirportData.AirportsByIcao[destinationIcao];
            float headingToDest = TransformUtilities.WorldCoordBearingBetween(departureAirport.WorldCoord, destinationAirport.WorldCoord);
            
            // The airport-to-airport bearing is only a fallback; a valid route waypoint replaces
            // it with the bearing from the aircraft to that waypoint. QueryDirectionInvalid
            // derives the heading the same way, so suggestions and later checks use one parity
            // rule.
            var nextWp = TargetAircraft.WaypointPath.NextWaypoint;
            if (!nextWp.Equals(Waypoint.invalidWaypoint) && nextWp.isRoute)
            {
                headingToDest = TransformUtilities.WorldCoordBearingBetween(
                    TargetAircraft.WorldPosition.worldCoord, nextWp.worldPos.worldCoord);
            }


            bool shouldBeEven = AltitudeUtilities.IsFlightLevelEven(headingToDest, TargetAircraft);

            // Snap to nearest valid level based on direction of flight
            if (shouldBeEven)
            {
                // Parity is tested on whole thousands and the baseline only ever moves down by
                // 1000 to reach it; e.g. 35000 with an even requirement becomes 34000, 36000 with
                // an odd requirement becomes 35000, and 35500 needing even becomes 34500.
                if ((currentCruiseAltFeet / 1000) % 2 != 0)
                {
                    currentCruiseAltFeet -= 1000;
                }
            }
            else
            {
                if ((currentCruiseAltFeet / 1000) % 2 == 0)
                {
                    currentCruiseAltFeet -= 1000;
                }
            }

            bool requestedNewAltitudeIsBelow5000ft = currentCruiseAltFeet < 5000;
            bool maxAltIsGreaterThanFL400 = currentCruiseAltFeet > 40000;
            // Worked example: baseline 34000 starts the list at 34000 - 6000 = 28000, and a 45000
            // baseline drops 12000 to 33000. Below 5000 the start comes from the aircraft's actual
            // altitude minus 3000 instead, and the floors of 2000 or 3000 keep the start on the
            // required parity.
            int newAltitudeInFeet = requestedNewAltitudeIsBelow5000ft ? 
                Mathf.Max(2000, Mathf.RoundToInt(TargetAircraft.AircraftData.Altitude) - 3000) :
                    Mathf.Max(shouldBeEven ? 2000 : 3000,
                        currentCruiseAltFeet -
                        (maxAltIsGreaterThanFL400 ? 12000 : 6000));


            // The closest airport's transition level is passed to ReturnAltitudeDynamic with each
            // level, so the written and spoken wording is built against it.
            int transitionLevel = TargetAircraft.ReturnClosestAirport().transitionLevel;


            // The first pilot option is a cancel phrase; the evaluator communication at the end
            // sends the 'cancel' keyword to CancelAltitudeChange.
            this.action = pilotComm.NewAction(TargetAircraft, commonData, "Cancel Altitude Change", true,
                "Cancel altitude change, " + callsignText + ".",
                    "Cancel altitude change, " + callsignSpoken + ".");
            this.action.cacheTranscription = true;

            this.evaluator = action.parseEntry.NewEvaluator(true);



            // Metric regions list levels from the Chinese table for the route bearing instead of
            // stepping in feet.
            if (useMetricAltitude)
            {
                // Try to find an altitude by snapping to nearest Chinese level based on heading
                int[] chineseLevels = AltitudeUtilities.ReturnChineseLevels(TargetAircraft.ReturnRouteBearing());


                int currentAlt = Mathf.RoundToInt(TargetAircraft.AircraftData.Altitude);
                int index = 0;
                // Finds the first table level no lower than 3000 below the current altitude; if
                // none qualifies, index stays 0 and the list starts at the table's first entry.
                for (int i = 0; i < chineseLevels.Length; i++)
                {
                    if (chineseLevels[i] >= currentAlt - 3000)
                    {
                        index = i;
                        break;
                    }
                }

                int validAltsAppended = 0;
                // validAltsAppended <= 6 allows up to seven phrases; the assigned altitude is
                // skipped without being counted, and the loop stops at the first level above the
                // aircraft's maximum.
                for (int i = index; i < chineseLevels.Length && validAltsAppended <= 6; i++)
                {
                    int newAlt = chineseLevels[i];
                    if (newAlt == TargetAircraft.AircraftStateFlags.assignedAltitude) continue;
                    if (newAlt > TargetAircraft.AircraftData.MaxFlightLevelFeet) break;

                    // Get metric amount returned in speech as "15,000" for example
                    var ts = StringUtilities.ReturnAltitudeDynamic(newAlt, transitionLevel, ControllerAI.Region,
                        out bool showFlightLevel, false, useMetricAltitude);
                    // Commas are stripped from the display text so the action key and request text
                    // read as a bare number, while ts.speak keeps the spoken form.
                    string getMeters = ts.text.Replace(",", string.Empty);
                        

                    this.action = pilotComm.NewAction(TargetAircraft, commonData, getMeters, true,
                        "Request " + getMeters + ", " + callsignText + ".",
                        "Request " + ts.speak + ", " + callsignSpoken + ".");
                    this.action.cacheTranscription = true;

                    this.evaluator = action.parseEntry.NewEvaluator(true);
                    validAltsAppended++;
                }
            }
            else
            for (int i = maxAltIsGreaterThanFL400 ? 9 : 6, j = 0; j <= i; j++)
            {
                var ts = StringUtilities.ReturnAltitudeDynamic(newAltitudeInFeet, transitionLevel, ControllerAI.Region
                    , out bool showFlightLevel, false, useMetricAltitude);
                string altToMeters = ts.text.Replace(",", string.Empty);

                this.action = pilotComm.NewAction(TargetAircraft, commonData, altToMeters, true,
                    "Request " + altToMeters + ", " + callsignText + ".",
                    "Request " + ts.speak + ", " + callsignSpoken + ".");
                this.action.cacheTranscription = true;

                this.evaluator = action.parseEntry.NewEvaluator(true);

                // Add altitude from last command sent
                newAltitudeInFeet += requestedNewAltitudeIsBelow5000ft ? 1000 :
                    (newAltitudeInFeet > 40000) ? 4000 : 2000;
                // Steps are 1000 below 5000, 2000 up to 40000 and 4000 beyond; from 40000 the sum
                // reaches 42000 and is moved here, after which the 4000 step gives 47000 and
                // 51000.
                if (newAltitudeInFeet == 42000) newAltitudeInFeet = 43000; // Catch for 42,000 to 43,000 which is valid

                // The limit is tested on the next level before its phrase is made, so the loop
                // ends without a phrase above MaxFlightLevelFeet; only the first level is added
                // without this test.
                if (newAltitudeInFeet > TargetAircraft.AircraftData.MaxFlightLevelFeet)
                {
                    break;
                }
            }

            // Callsign and altitude
            EvaluatorCommunication evalComm = script.NewEvaluatorCommunication(true);
            evaluator = evalComm.NewEvaluator(true);

            // Cancel has its own evaluator, so it is routed apart from the altitude patterns
            // below.
            evaluator.NewKeyword("cancel");
            evaluator.pushScriptOnSuccess = new CancelAltitudeChange(TargetAircraft, ControllerAI, IsProxy);

            // User with 4-digit callsign is not always able to change altitude at the same time, so at the very least try to catch altitude only
            evaluator = evalComm.NewEvaluator(true);


            // Same altitude patterns as the callsign script, plus the bare word 'level'.
            evaluator.NewKeyword("X", KeywordParseRule.NumericFormat, callsignNumber);
            evaluator.NewKeyword("XX", KeywordParseRule.NumericFormat, callsignNumber);
            evaluator.NewKeyword("XXX", KeywordParseRule.NumericFormat, callsignNumber);
            evaluator.NewKeyword("XXXX", KeywordParseRule.NumericFormat, callsignNumber);
            evaluator.NewKeyword("XXXXX", KeywordParseRule.NumericFormat, callsignNumber);
            evaluator.NewKeyword("flight level");
            evaluator.NewKeyword("level");
            evaluator.NewKeyword("FL");
            evaluator.NewKeyword("thousand");
            evaluator.NewKeyword("hundred");

            // An unrecognised reply loops back into this generator with sayAgainAlt true, so the
            // next prompt uses the 'didn't get that' wording.
            evaluator.pushScriptOnFailure = new RequestAltitudeChangeSayAltitude(TargetAircraft, ControllerAI, IsProxy, sayAgainAlt: true, false);
            evaluator.pushScriptOnSuccess = new RequestAltitudeChangeParseAltitude(TargetAircraft, ControllerAI, IsProxy);

            return script;
        }
    }

    /// <summary>
    /// Turns the pilot's words into a requested level, then either answers with the first check
    /// that rejects it or starts the change.
    /// </summary>
    public class RequestAltitudeChangeParseAltitude : ScriptGenerator
    {
        public RequestAltitudeChangeParseAltitude(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {

        }

        public override Script GenerateScript()
        {
            var commonData = ControllerAI.CommonData;

            Script script = new Script(OnScriptComplete);

            // Split Words into same format as originalSpeechPath so that GetOperativeAltitude can use the method used by other scripts
            System.Collections.Generic.List<string> wordsSpokenSplit = this.ControllerAI.CommonData.SpeechTranscription.Words;
            // Falls back to LastWords when the current word list is empty.
            if (wordsSpokenSplit.Count == 0) {
                wordsSpokenSplit = this.ControllerAI.CommonData.SpeechTranscription.LastWords;
            }
            // ReturnOperativeAltitude yields the altitude as a digit string and, second, the
            // transcription it came from; that transcription is later searched for 'flight level'
            // to pick the scale.
            var opAlt = StringUtilities.ReturnOperativeAltitude(wordsSpokenSplit, callsignNumber);
            string operativeAltitude = opAlt.Item1;
            string getCachedTranscription = opAlt.Item2;
            
            // If for some reason opertive altitude eval failed, then jump back to SayAltitude script
            if (string.IsNullOrEmpty(operativeAltitude))
            {
                // With nothing usable, the script holds only an evaluator communication that
                // starts SayAltitude at once, keeping its ATC prompt so the pilot hears 'say again
                // altitude'.
                EvaluatorCommunication newComm = script.NewEvaluatorCommunication(suppressAutoRespond: false);
                newComm.pushScriptOnStart = new RequestAltitudeChangeSayAltitude(TargetAircraft, ControllerAI, IsProxy,
                    sayAgainAlt: true, skipAllAtcComms: false);
                return script;
            }

            
            
            EventLogger.Log("[DirectFix] Cached transcripton: " + getCachedTranscription, false);
            EventLogger.Log("[DirectFix] " + operativeAltitude, false);


            // Zero, negative or unparsable values are rejected here with a spoken reason, so the
            // pushed SayAltitude skips its own prompt.
            if (QueryOperativeAltitudeTooLow(operativeAltitude))
            {
                this.atcComm = script.NewAtcCommunication(suppressAutoRespond: false);
                atcComm.transmission.NewPhrase(callsignText + ", that's a bit too low...let's try again.",
                    callsignSpoken + ", that's a bit too low...let's try again.");

                EvaluatorCommunication newComm = script.NewEvaluatorCommunication(suppressAutoRespond: false);
                newComm.pushScriptOnStart = new RequestAltitudeChangeSayAltitude(TargetAircraft, ControllerAI, IsProxy,
                    sayAgainAlt: true, skipAllAtcComms: true);
                return script;
            }


            // Case-insensitive search, so 'Flight Level' and 'flight level' both select the
            // flight-level scale.
            bool isFlightLevel = getCachedTranscription.Contains("flight level", System.StringComparison.OrdinalIgnoreCase);
            // int.Parse does not throw here, because QueryOperativeAltitudeTooLow already returned
            // for any string int.TryParse rejects.
            int opAltValue = int.Parse(operativeAltitude);
            // A flight-level value is multiplied by 100, e.g. 350 becomes 35000; in metric regions
            // the value is read as meters, converted to feet and snapped to the Chinese level for
            // the route bearing; otherwise it is already in feet.
            int newAltitudeFeet = opAltValue;
            // Expected input in feet, such as 35000, but pilots will say 35 for FL350
            if (isFlightLevel) newAltitudeFeet = opAltValue * 100;
            // If useMetricAltitude then Chinese altitude
            else if (useMetricAltitude)
            {
                newAltitudeFeet = AltitudeUtilities.SnapToChineseLevel(
                    Mathf.RoundToInt((float)TransformUtilities.MetersToFeet(opAltValue)),
                    TargetAircraft.ReturnRouteBearing());
            }

            int transitionLevel = TargetAircraft.ReturnClosestAirport().transitionLevel;
            // tsNewAlt holds the written and spoken forms of the requested level, used in most
            // replies below and handed on to the change scripts.
            var tsNewAlt = StringUtilities.ReturnAltitudeDynamic(newAltitudeFeet, transitionLevel, ControllerAI.Region
                    , out bool showFlightLevel, false, useMetricAltitude);


            var flags = TargetAircraft.AircraftStateFlags;

            // Reference for the quick-change test: actual altitude once at cruise, otherwise the
            // plan's cruise level, whereas SayAltitude used assignedAltitude.
            int currentCruiseAlt = flags.hasReachedCruise ? Mathf.RoundToInt(TargetAircraft.AircraftData.Altitude) :
                int.Parse(TargetAircraft.FlightPlan.planCruiseLevelFeet);

            // A request within the 500 ft tolerance of the reference changes nothing; the script
            // ends with the controller's remark and no re-prompt.
            if (QueryWithinOperativeAltitude(newAltitudeFeet))
            {
                this.atcComm = script.NewAtcCommunication(suppressAutoRespond: false);
                if (flags.hasReachedCruise)
                {
                    atcComm.transmission.NewPhrase(callsignText + ", you are already at " + tsNewAlt.text + ". So, go ahead and stay there.",
                        callsignSpoken + ",  you are already at " + tsNewAlt.speak + ". So, go ahead and stay there.");
                    atcComm.transmission.NewPhrase(callsignText + ", " + tsNewAlt.text + " is your current altitude. Maybe check your equipment?",
                        callsignSpoken + ", " + tsNewAlt.speak + " is your current altitude. Maybe check your equipment?");
                }
                else
                {
                    atcComm.transmission.NewPhrase(callsignText + ", " + tsNewAlt.text + " is already your assigned cruise level.",
                        callsignSpoken + ", " + tsNewAlt.speak + " is already your assigned cruise level.");
                }
                return script;
            }


            // Get typical cruise heading according to traffic rules
            if (QueryDirectionInvalid(commonData, newAltitudeFeet, out float headingToDest, out int altByThousand, out bool isAltEven))
            {
                // Even levels from 41 thousand up are refused outright, before any direction test.
                this.atcComm = script.NewAtcCommunication(suppressAutoRespond: false);
                atcComm.transmission.NewPhrase(callsignText + ", unable. Only odd flight levels available above FL400. Please pick an odd flight level.",
                    callsignSpoken + ", unable. Only odd flight levels available above flight level 400. Please pick an odd flight level");

                EvaluatorCommunication newComm = script.NewEvaluatorCommunication(suppressAutoRespond: false);
                newComm.pushScriptOnStart = new RequestAltitudeChangeSayAltitude(TargetAircraft, ControllerAI, IsProxy, sayAgainAlt: true, skipAllAtcComms: true);
                return script;
            }


            // Relies on headingToDest and altByThousand from QueryDirectionInvalid, so that call
            // must stay ahead of this one even when it returns false.
            if (QueryOddOrEvenAtFL(headingToDest, altByThousand, out bool shouldBeEven))
            {
                string getCardinal = StringUtilities.GetCompassDirectionCardinal(headingToDest);
                this.atcComm = script.NewAtcCommunication(suppressAutoRespond: false);
                atcComm.transmission.NewPhrase(callsignText + ", unable. Your flight is to the " +
                    getCardinal + " and " +
                        tsNewAlt.text + " is not valid for this direction of flight. Please pick a different altitude.",
                            callsignSpoken + ", unable Your flight is to the " +
                            getCardinal + " and " +
                            tsNewAlt.speak + " is not valid for this direction of flight. Please pick a different altitude.");


                EvaluatorCommunication newComm = script.NewEvaluatorCommunication(suppressAutoRespond: false);
                newComm.pushScriptOnStart = new RequestAltitudeChangeSayAltitude(TargetAircraft, ControllerAI, IsProxy, 
                    sayAgainAlt: true, skipAllAtcComms: true);
                return script;
            }

            // Example: a flight needing even levels that asks for 35000 gets 'is an odd numbered
            // flight level. Please pick an even altitude.'
            if (QueryOddOrEvenBelowFL(altByThousand, isAltEven, shouldBeEven))
            {
                string getAlt1 = isAltEven ? "even" : "odd";
                string getAlt2 = shouldBeEven ? "even" : "odd";
                string getCardinal = StringUtilities.GetCompassDirectionCardinal(headingToDest);
                this.atcComm = script.NewAtcCommunication(suppressAutoRespond: false);
                atcComm.transmission.NewPhrase(callsignText + ", unable. Your flight is to the " + getCardinal + " and " +
                    tsNewAlt.text + " is an " + getAlt1 + " numbered flight level. Please pick an " + getAlt2 + " altitude."
                        , callsignSpoken + ", unable Your flight is to the " + getCardinal + " and " +
                        tsNewAlt.speak + " is an " + getAlt1 + " numbered flight level. Please pick an " + getAlt2 + " altitude.");


                EvaluatorCommunication newComm = script.NewEvaluatorCommunication(suppressAutoRespond: false);
                newComm.pushScriptOnStart = new RequestAltitudeChangeSayAltitude(TargetAircraft, ControllerAI, IsProxy, sayAgainAlt: true, skipAllAtcComms: true);
                return script;
            }

            // Descent instruction or STAR entry refuses the request, and unlike the checks above
            // no SayAltitude is pushed, so the exchange ends there.
            if (QueryIsInDescentOrEnteredStar(flags))
            {
                this.atcComm = script.NewAtcCommunication(suppressAutoRespond: false);
                atcComm.transmission.NewPhrase(callsignText + ", unable " + tsNewAlt.text + " at this time.",
                    callsignSpoken + ", unable " + tsNewAlt.speak + " at this time.");
            }
            else
            if (QueryRequestedAltAboveMaxAlt(newAltitudeFeet))
            {
                this.atcComm = script.NewAtcCommunication(suppressAutoRespond: false);
                atcComm.transmission.NewPhrase(callsignText + ", are you in a rocket ship? Unable " + tsNewAlt.text + " at this time.",
                    callsignSpoken + ", are you in a rocket ship? Unable " + tsNewAlt.speak + " at this time.");
            }
            // If aircraft alt is already within 10,000 feet do quick change, typically just flight level experimentation is OK without needing to be at cruise first
            else
            if (currentCruiseAlt > 10000 && Mathf.Abs(newAltitudeFeet - currentCruiseAlt) < 10000)
            {
                // The quick path returns the change script's own Script in place of the one built
                // here, so no confirmation is asked; e.g. reference 33000 and request 37000 differ
                // by 4000 and qualify, while a reference of 9000 never does.
                if (flags.hasReachedCruise)
                {
                    return new DoAltitudeChange(TargetAircraft, ControllerAI, IsProxy, newAltitudeFeet, tsNewAlt).GenerateScript();
                }
                else
                {
                    return new DoAltitudeChangeCruiseLevel(TargetAircraft, ControllerAI, IsProxy, newAltitudeFeet, tsNewAlt).GenerateScript();
                }
            }
            else
            {
                // The word ' cruise' is added only before cruise is reached, matching which change
                // script the affirmative will push.
                string nameCruise = flags.hasReachedCruise ? string.Empty : " cruise";

                this.atcComm = script.NewAtcCommunication(suppressAutoRespond: false);
                atcComm.transmission.NewPhrase(
                    callsignText + ", confirm new" + nameCruise + " altitude " + tsNewAlt.text + "?",
                    callsignSpoken + ", confirm new" + nameCruise + " altitude " + tsNewAlt.speak + "?");

                this.pilotComm = script.NewPilotCommunication(suppressAutoRespond: false);

                // ICAO phraseology offers 'Affirm', other regions 'Affirmative', as the pilot's
                // reply text.
                string affirmative = ControllerAI.Region == Phraseology.ICAO ? "Affirm" : "Affirmative";
                this.action = pilotComm.NewAction(TargetAircraft, commonData,
                    affirmative, true, affirmative + ", "
                        + callsignText + ".", affirmative + ", " + callsignSpoken + ".");

                this.evaluator = action.parseEntry.NewEvaluator(true);
                // Accepted confirmations include two misspellings of 'affirm' and the words
                // 'roger' and 'yes', each bound to callsignNumber under the Exact rule.
                evaluator.NewKeyword("affirmative", KeywordParseRule.Exact, callsignNumber);
                evaluator.NewKeyword("affirm", KeywordParseRule.Exact, callsignNumber);
                evaluator.NewKeyword("afirm", KeywordParseRule.Exact, callsignNumber);
                evaluator.NewKeyword("a firm", KeywordParseRule.Exact, callsignNumber);
                evaluator.NewKeyword("roger", KeywordParseRule.Exact, callsignNumber);
                evaluator.NewKeyword("yes", KeywordParseRule.Exact, callsignNumber);

                evaluator.atcResponse.NewPhrase(callsignText + ", I didn't get that, say again confirmation.",
                    callsignSpoken + ", I didn't get that, say again confirmation.");


                // The change runs only after a successful affirmative, chosen by cruise state as
                // in the quick path.
                if (flags.hasReachedCruise)
                {
                    action.pushScriptOnSuccess = new DoAltitudeChange(TargetAircraft, ControllerAI, IsProxy, newAltitudeFeet, tsNewAlt);
                }
                else
                {
                    action.pushScriptOnSuccess = new DoAltitudeChangeCruiseLevel(TargetAircraft, ControllerAI, IsProxy, newAltitudeFeet, tsNewAlt);
                }


                // Negative decline
                this.action = pilotComm.NewAction(TargetAircraft, commonData, "Negative", true,
                    "Negative, " + callsignText + ".", "Negative, " + callsignSpoken + ".");

                // The negative action gets no follow-up script, so declining ends the exchange
                // with the altitude left as it was.
                this.evaluator = action.parseEntry.NewEvaluator(true);
                evaluator.NewKeyword("negative", KeywordParseRule.Exact, callsignNumber);
                evaluator.NewKeyword("no", KeywordParseRule.Exact, callsignNumber);
            }



            return script;
        }

        /// <summary>
        /// Returns true for null, empty, non-numeric or non-positive strings; e.g. '0' and '-500'
        /// are too low, while '35000' is not.
        /// </summary>
        internal bool QueryOperativeAltitudeTooLow(string operativeAltitude)
        {
            if (string.IsNullOrEmpty(operativeAltitude)) return true;
            if (!int.TryParse(operativeAltitude, out int result)) return true;

            return result <= 0;
        }

        /// <summary>
        /// Compares the request with actual altitude after cruise or the plan's cruise level
        /// before, passing 500 as the tolerance to ReturnWithinAltitude.
        /// </summary>
        internal bool QueryWithinOperativeAltitude(int newAltitudeFeet)
        {
            return AltitudeUtilities.ReturnWithinAltitude(TargetAircraft.AircraftStateFlags.hasReachedCruise ?
                Mathf.RoundToInt(TargetAircraft.AircraftData.Altitude) :
                int.Parse(TargetAircraft.FlightPlan.planCruiseLevelFeet),
                    newAltitudeFeet, 500);
        }

        /// <summary>
        /// Besides its result, fills in the heading, rounded thousands and parity that the two
        /// parity checks need.
        /// </summary>
        internal bool QueryDirectionInvalid(CommonData commonData, int newAltitudeFeet, out float headingToDest, out int altByThousand, out bool isAltEven)
        {
            string originIcao = TargetAircraft.FlightPlan.planDepartureIcao;
            string destinationIcao = TargetAircraft.FlightPlan.planDestinationIcao;
            Airport departureAirport = commonData.AirportData.AirportsByIcao[originIcao];
            Airport destinationAirport = commonData.AirportData.AirportsByIcao[destinationIcao];
            headingToDest = TransformUtilities.WorldCoordBearingBetween(departureAirport.WorldCoord, destinationAirport.WorldCoord);

            var nextWp = TargetAircraft.WaypointPath.NextWaypoint;
            if (!nextWp.Equals(Waypoint.invalidWaypoint) && nextWp.isRoute)
            {
                headingToDest = TransformUtilities.WorldCoordBearingBetween(
                    TargetAircraft.WorldPosition.worldCoord, nextWp.worldPos.worldCoord);
            }


            // Max with 1 keeps altByThousand at least 1 for requests that round below a thousand;
            // e.g. 42000 gives 42, which is even and at least 41, so the result is true.
            altByThousand = Mathf.Max(1, newAltitudeFeet.RoundToNearestThousand() / 1000);
            isAltEven = altByThousand % 2 == 0;

            return altByThousand >= 41 && (isAltEven == true);
        }

        /// <summary>
        /// At and above 41 thousand, flights needing even levels may use only 43, 47 and 51, and
        /// other flights only levels outside that set; e.g. with shouldBeEven true 45 is refused
        /// and 43 accepted, with it false 45 passes and 47 is refused.
        /// </summary>
        internal bool QueryOddOrEvenAtFL(float headingToDest, int altByThousand, out bool shouldBeEven)
        {
            shouldBeEven = AltitudeUtilities.IsFlightLevelEven(headingToDest, TargetAircraft);

            int[] fl45 = new int[] { 43, 47, 51 };
            return altByThousand >= 41 && shouldBeEven != fl45.Contains(altByThousand);
        }

        /// <summary>
        /// Below 41 thousand plain parity must match; at or above, this returns false and leaves
        /// the decision to the two checks before it.
        /// </summary>
        internal bool QueryOddOrEvenBelowFL(int altByThousand, bool isAltEven, bool shouldBeEven)
        {
            return shouldBeEven != isAltEven && altByThousand < 41;
        }

        internal bool QueryIsInDescentOrEnteredStar(AircraftStateFlags flags)
        {
            return flags.hasDescentInstruction || flags.hasEnteredStar;
        }


        internal bool QueryRequestedAltAboveMaxAlt(int newAltitudeFeet)
        {
            // The ceiling is the aircraft's maximum or 41000, whichever is higher, so a type with
            // a lower maximum can still be given up to 41000.
            int maxAlt = Mathf.Max(41000, TargetAircraft.AircraftData.MaxFlightLevelFeet);
            return newAltitudeFeet > maxAlt;
        }



        /// <summary>
        /// Applies a new level to an aircraft already at cruise: it rewrites the plan and the
        /// assigned altitude, replans the path, then has the controller issue the climb or descent
        /// and expects a readback.
        /// </summary>
        public class DoAltitudeChange : ScriptGenerator
        {
            private TextSpeakPhrase tsNewAlt;
            private int newAltitudeFeet;

            public DoAltitudeChange(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, int newAltitudeFeet, TextSpeakPhrase tsNewAlt)
                : base(targetAircraft, controllerAI, isProxy)
            {
                this.newAltitudeFeet = newAltitudeFeet;
                this.tsNewAlt = tsNewAlt;
            }

            public override Script GenerateScript()
            {
                var commonData = ControllerAI.CommonData;

                Script script = new Script(OnScriptComplete);

                var flags = TargetAircraft.AircraftStateFlags;
                var region = this.ControllerAI.Region;


                // The plan keeps its cruise level as text, so the new value is stored as a string.
                TargetAircraft.FlightPlan.planCruiseLevelFeet = newAltitudeFeet.ToString();

                // Do altitude change
                flags.SetAssignedAltitude(newAltitudeFeet, useMetricAltitude, TargetAircraft.ReturnRouteBearing());

                flags.hasReachedCruise = false; // This will delete a cruise altitude

                // Apply to all flight segments/steps
                Singleton<FlightPlanningUtilities>.main.
                    TrySetAltsAcrossAllFlightSegments(TargetAircraft.FlightPlan, onlyDuringCruise: true);

                // Update planes route after changing flight segment alt
                Singleton<FlightPlanningUtilities>.main.UpdateFlightPath(TargetAircraft);

                // climbOrDescend comes from the assigned altitude, so it must follow
                // SetAssignedAltitude; tsNewAlt is likewise rebuilt from flags.assignedAltitude,
                // not the constructor's value, so the wording matches what was stored.
                string climbOrDescend = ScriptCommon.ReturnClimbDescendFromAssignedAlt(TargetAircraft, region, false);
                var transitionLevel = TargetAircraft.ReturnClosestAirport().transitionLevel;
                tsNewAlt = StringUtilities.ReturnAltitudeDynamic(flags.assignedAltitude, transitionLevel,
                    region, out bool show_FL, false, useMetricAltitude);

                this.atcComm = script.NewAtcCommunication(suppressAutoRespond: false);
                atcComm.transmission.NewPhrase(callsignText + ", roger, " + climbOrDescend + " " + tsNewAlt.text + ".",
                    callsignSpoken + ", roger, " + climbOrDescend + " " + tsNewAlt.speak + ".");

                // Add Info Card
                atcComm.infoBoxItemData.NewInfoBoxItem(StringUtilities.CapitalizeFirstLetterInAllWords(climbOrDescend), tsNewAlt.text);


                this.pilotComm = script.NewPilotCommunication(suppressAutoRespond: false);
                // The action is created with empty text and given its phrase afterwards; its
                // evaluator requires the new altitude text under NumericExact, and a failed
                // readback draws the 'Negative' correction.
                this.action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction, true,
                    "", "");
                this.action.transmission.NewPhrase(
                    StringUtilities.CapitalizeFirstInSentence(climbOrDescend) + " " + tsNewAlt.text + ", " + callsignText + ".",
                    StringUtilities.CapitalizeFirstInSentence(climbOrDescend) + " " + tsNewAlt.speak + ", " + callsignSpoken + ".");

                this.evaluator = action.parseEntry.NewEvaluator(true);

                evaluator.NewKeyword(tsNewAlt.text, KeywordParseRule.NumericExact);
                evaluator.atcResponse.NewPhrase("Negative, " + climbOrDescend + " " + tsNewAlt.text + ".",
                    "Negative, " + climbOrDescend + " " + tsNewAlt.speak + ".");


                return script;
            }
        }


        /// <summary>
        /// Used before cruise: only the plan's cruise level and its segments change,
        /// assignedAltitude is left alone, and the controller simply acknowledges without a
        /// readback.
        /// </summary>
        public class DoAltitudeChangeCruiseLevel : ScriptGenerator
        {
            private TextSpeakPhrase tsNewAlt;
            private int newAltitudeFeet;

            public DoAltitudeChangeCruiseLevel(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, int newAltitudeFeet, TextSpeakPhrase tsNewAlt)
                : base(targetAircraft, controllerAI, isProxy)
            {
                this.newAltitudeFeet = newAltitudeFeet;
                this.tsNewAlt = tsNewAlt;
            }

            public override Script GenerateScript()
            {
                var commonData = ControllerAI.CommonData;

                Script script = new Script(OnScriptComplete);

                var flags = TargetAircraft.AircraftStateFlags;

                TargetAircraft.FlightPlan.planCruiseLevelFeet = newAltitudeFeet.ToString();
                flags.hasReachedCruise = false; // This will delete a cruise altitude

                // Apply to all flight segments/steps
                Singleton<FlightPlanningUtilities>.main.
                    TrySetAltsAcrossAllFlightSegments(TargetAircraft.FlightPlan, onlyDuringCruise: true);

                // Update planes route after changing flight segment alt
                Singleton<FlightPlanningUtilities>.main.UpdateFlightPath(TargetAircraft);

                this.atcComm = script.NewAtcCommunication(suppressAutoRespond: false);
                atcComm.transmission.NewPhrase(callsignText + ", roger, new cruise altitude " + tsNewAlt.text + ".",
                    callsignSpoken + ", roger, new cruise altitude " + tsNewAlt.speak + ".");

                return script;
            }
        }
    }

    /// <summary>
    /// Ends the exchange with a controller acknowledgment and changes no aircraft state.
    /// </summary>
    public class CancelAltitudeChange : ScriptGenerator
    {
        public CancelAltitudeChange(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {

        }

        public override Script GenerateScript()
        {
            var commonData = ControllerAI.CommonData;

            Script script = new Script(OnScriptComplete);

            this.atcComm = script.NewAtcCommunication(suppressAutoRespond: false);
            atcComm.transmission.NewPhrase(callsignText + ", roger, altitude change request cancelled.",
                callsignSpoken + ", roger, altitude change request cancelled.");

            return script;
        }
    }



}
