/*
 * Builds the Australian VFR ready-for-departure exchange: a controller clearance, the pilot
 * readback it expects, and the checks run against that readback.
 * BuildReadyForDepartureCommunication picks one of two clearances from the aircraft's
 * lookingForVFRCircuits flag. One is a circuit clearance naming runway, circuit direction and
 * circuit altitude; the other is a departure that leaves the departure airport's control zone
 * below its VFR maximum altitude. Both carry a squawk drawn once from the airport's VFR block,
 * kept in cachedSquawk and written to the aircraft's assignedSquawk. After either branch a
 * callsign evaluator is added that points back at this script on failure.
 */
using UnityEngine;
using AICommunicationSystem;
using System.Linq;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// AU VFR specific: Issues VFR departure clearance.
    /// Standard: Leave zone direction, max altitude, squawk.
    /// Circuits: Enter circuit, altitude, squawk.
    /// Squawk is generated once per aircraft and cached.
    /// </summary>
    public class AU_VFR_ReadyForDepartureScript : VFR_ReadyForDepartureScriptBase
    {
        /// <summary>
        /// Sentinel -1 means no squawk has been drawn yet; the first build stores a code and every
        /// later build on this instance reuses it, so repeated clearances to the same aircraft keep
        /// one squawk.
        /// </summary>
        private int cachedSquawk = -1;

        public AU_VFR_ReadyForDepartureScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsign)
            : base(targetAircraft, controllerAI, isProxy, skipCallsign)
        {
        }

        protected override TextSpeakPhrase GetCallsignVerificationPhrase()
        {
            return new TextSpeakPhrase("Aircraft calling, say callsign.");
        }

        /// <summary>
        /// Fills the script with an ATC transmission, a pilot readback action with one Join
        /// evaluator per checked item, and a closing callsign evaluator. The inherited atcComm,
        /// pilotComm, action and evaluator members are overwritten in that order, so each evaluator
        /// hangs off the action created just before it.
        /// </summary>
        protected override void BuildReadyForDepartureCommunication(Script script)
        {
            // Generate squawk once, cache for entire flight
            if (cachedSquawk < 0)
            {
                // Drawn from the departure airport's vfrSquawkBlockMin to vfrSquawkBlockMax range,
                // and only while the cache still holds the negative sentinel.
                cachedSquawk = VfrSquawkLookup.GenerateSquawk(
                    depAirport.vfrSquawkBlockMin, depAirport.vfrSquawkBlockMax);
            }
            string squawk = VfrSquawkLookup.FormatSquawk(cachedSquawk);
            // Written on every build, not only the first, so the aircraft's state matches the
            // squawk spoken in this clearance.
            TargetAircraft.AircraftStateFlags.assignedSquawk = squawk;

            // With no altimeter text both altimeter fragments collapse to empty, so the clearance
            // runs straight from the feet figure to ", squawk"; with text they add a leading comma
            // followed by the text or spoken form.
            bool hasAltimeter = !string.IsNullOrEmpty(altimeter.text);
            string altimeterParseText = hasAltimeter ? ", " + altimeter.text : "";
            string altimeterVoiceText = hasAltimeter ? ", " + altimeter.speak : "";

            EvaluatorCommunication eval;

            // Circuit aircraft get runway, direction, circuit altitude and squawk; everyone else
            // gets the zone departure in the else branch.
            if (TargetAircraft.AircraftStateFlags.lookingForVFRCircuits)
            {
                // Circuit-specific communication: enter circuit + altitude + squawk
                atcComm = script.NewAtcCommunication();

                string circRwy = TargetAircraft.AircraftStateFlags.vfrCircuitRunway;
                // An aircraft with no recorded circuit runway falls back to the runway this script
                // was built for.
                if (string.IsNullOrEmpty(circRwy)) circRwy = runwayId;

                TextSpeakPhrase circRwyTs = ScriptCommon.ReturnTextSpeakRunway(circRwy, ControllerAI.Region);
                // The airport's circuit direction for the chosen runway feeds the clearance, the
                // info box, the readback and its own evaluator.
                string direction = depAirport.GetCircuitDirection(circRwy);

                // Text and spoken forms are built in parallel: the spoken one swaps in
                // callsignSpoken, the runway's speak form and the altitude as words, while the
                // squawk digits stay identical in both.
                atcComm.transmission.NewPhrase(
                    callsignText + ", hold position. After departure runway " + circRwyTs.text + ", enter " + direction + " circuit, " +
                    "not above " + depAirport.vfrCircuitAlt + " feet" + altimeterParseText + ", squawk " + squawk + ".",
                    callsignSpoken + ", hold position. After departure runway " + circRwyTs.speak + ", enter " + direction + " circuit, " +
                    "not above " + StringUtilities.NumberToWords(depAirport.vfrCircuitAlt) + " feet" + altimeterVoiceText + ", squawk " + squawk + ".");

                // The circuit info box shows runway, direction, altitude and squawk but no
                // altimeter, unlike the standard branch.
                atcComm.infoBoxItemData.NewInfoBoxItem("Circuit Runway", circRwyTs.text);
                atcComm.infoBoxItemData.NewInfoBoxItem("Circuit Direction", direction + " circuit");
                atcComm.infoBoxItemData.NewInfoBoxItem("Altitude Clearance", "Not above<br>" + depAirport.vfrCircuitAlt + " ft");
                atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", squawk ?? "");
                atcComm.infoBoxItemData.additive = false;

                pilotComm = script.NewPilotCommunication();
                // The expected readback reorders the clearance, with "Runway" before "after
                // departure" and the callsign moved to the end.
                action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                    "Hold position. Runway " + circRwyTs.text + ", after departure " + direction + " circuit, " +
                    "not above " + depAirport.vfrCircuitAlt + " feet" + altimeterParseText + ", squawk " + squawk + ", " + callsignText + ".",
                    "Hold position. Runway " + circRwyTs.speak + ", after departure " + direction + " circuit, " +
                    "not above " + StringUtilities.NumberToWords(depAirport.vfrCircuitAlt) + " feet" + altimeterVoiceText + ", squawk " + squawk + ", " + callsignSpoken + ".");

                action.cacheTranscription = true;

                // Each checked item gets its own evaluator with one keyword and one correction
                // phrase; the runway is matched against its spoken form with RunwayExact.
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword(circRwyTs.speak ?? "", KeywordParseRule.RunwayExact, "", "");
                evaluator.atcResponse.NewPhrase("confirm runway " + circRwyTs.text, "confirm runway " + circRwyTs.speak);

                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                // The altitude keyword is the integer turned into digits by string concatenation,
                // e.g. a vfrCircuitAlt of 1000 becomes "1000" and is matched with NumericExact.
                evaluator.NewKeyword(depAirport.vfrCircuitAlt + "", KeywordParseRule.NumericExact, "", "");
                evaluator.atcResponse.NewPhrase("not above " + depAirport.vfrCircuitAlt + " feet", "not above " + StringUtilities.NumberToWords(depAirport.vfrCircuitAlt) + " feet");

                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword(squawk ?? "", KeywordParseRule.NumericExact, "", "");
                evaluator.atcResponse.NewPhrase("squawk " + squawk, "squawk " + squawk);

                // The direction check exists only in the circuit branch; the standard departure
                // verifies runway, altitude and squawk.
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword(direction ?? "", KeywordParseRule.Exact, "", "");
                evaluator.atcResponse.NewPhrase(direction + " circuit", direction + " circuit");
            }
            else
            {
                // Standard VFR departure: leave zone + altitude + squawk
                atcComm = script.NewAtcCommunication();

                // The standard clearance names depAirport.name's control zone and caps altitude at
                // vfrDepartureMaxAlt instead of the circuit altitude.
                string normalTranscription = callsignText + ", hold position. Runway " + tsRunway.text +
                                           ", after departure you are cleared to leave the " + depAirport.name + " control zone, " +
                                           "not above " + depAirport.vfrDepartureMaxAlt + " feet" + altimeterParseText + ", squawk " + squawk + ".";
                string normalTranscriptionSpoken = callsignSpoken + ", hold position. Runway " + tsRunway.speak +
                                           ", after departure you are cleared to leave the " + depAirport.name + " control zone, " +
                                           "not above " + StringUtilities.NumberToWords(depAirport.vfrDepartureMaxAlt) + " feet" + altimeterVoiceText + ", squawk " + squawk + ".";

                atcComm.transmission.NewPhrase(normalTranscription, normalTranscriptionSpoken);

                atcComm.infoBoxItemData.NewInfoBoxItem("Departure Runway", tsRunway.text);
                atcComm.infoBoxItemData.NewInfoBoxItem("Altitude Clearance", "Not above<br>" + depAirport.vfrDepartureMaxAlt + " ft");
                // Only this branch lists the altimeter in the info box, and only when there is
                // altimeter text.
                if (hasAltimeter)
                    atcComm.infoBoxItemData.NewInfoBoxItem("Altimeter", altimeter.text);
                atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", squawk ?? "");
                atcComm.infoBoxItemData.additive = false;

                pilotComm = script.NewPilotCommunication();
                string pilotParseFull = "Hold position. Runway " + tsRunway.text + ". After departure, cleared to leave the " + depAirport.name + " control zone, " +
                                        "not above " + depAirport.vfrDepartureMaxAlt + " feet" + altimeterParseText + ", squawk " + squawk + ", " + callsignText + ".";
                string pilotTranscriptionFull = "Hold position. Runway " + tsRunway.speak + ", after departure, cleared to leave the " + depAirport.name + " control zone, " +
                                        "not above " + StringUtilities.NumberToWords(depAirport.vfrDepartureMaxAlt) + " feet" + altimeterVoiceText + ", squawk " + squawk + ", " + callsignSpoken + ".";

                action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true, pilotParseFull, pilotTranscriptionFull);
                action.cacheTranscription = true;

                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact, "", "");
                evaluator.atcResponse.NewPhrase("confirm runway " + tsRunway.text, "confirm runway " + tsRunway.speak);

                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword(depAirport.vfrDepartureMaxAlt + "", KeywordParseRule.NumericExact, "", "");
                evaluator.atcResponse.NewPhrase("not above " + depAirport.vfrDepartureMaxAlt + " feet", "not above " + StringUtilities.NumberToWords(depAirport.vfrDepartureMaxAlt) + " feet");

                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword(squawk ?? "", KeywordParseRule.NumericExact, "", "");
                evaluator.atcResponse.NewPhrase("squawk " + squawk, "squawk " + squawk);
            }

            // Both branches end with the same callsign check, matched alphabetically against
            // callsignKeyword with the aircraft's full callsign text passed as the last argument.
            eval = script.NewEvaluatorCommunication(true);
            evaluator = eval.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            evaluator.NewKeyword(callsignKeyword ?? "", KeywordParseRule.CallsignExactAlphabetic, "", TargetAircraft.AircraftData.CallsignTextFull);
            // pushScriptOnFailure is set to this script instance rather than a separate script.
            evaluator.pushScriptOnFailure = this;
        }
    }
}
