/*
 * Builds the UK tower's answer to a VFR pilot who asks to leave the frequency, along with the
 * pilot readback that goes with it. The constructor copies two aircraft state flags: whether the
 * aircraft was looking for a VFR departure, and which station the pilot named.
 * BuildFrequencyChangeCommunication classifies the controller's airport and follows one of three
 * paths. An AtzOnly field gets a "roger" or a freecall. A field where the aircraft was already
 * cleared for departure, or a Delegated field, gets a squawk-conspicuity handoff. Every other
 * field gets a clearance to leave the control zone, with an optional altitude limit. Outside
 * AtzOnly fields, a conspicuity code is written into the aircraft's assigned squawk before any
 * phrase is built.
 */
using System.Collections.Generic;
using FrequencyManagement;
using UnityEngine;

namespace AICommunicationSystem.VFR{
    public class UK_VFR_RequestFrequencyChangeScript : VFR_RequestFrequencyChangeScriptBase
    {
        /// <summary>
        /// Copied from lookingForVFRDeparture when the script is constructed. When true, the reply
        /// takes the conspicuity handoff path even on a field that is not Delegated.
        /// </summary>
        private readonly bool wasAlreadyClearedForDeparture;
        /// <summary>
        /// Station the pilot asked for, read once in the constructor. When it is empty, the first
        /// station from the directory is offered instead.
        /// </summary>
        private readonly string pilotNamedStation;

        public UK_VFR_RequestFrequencyChangeScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsign) : base(targetAircraft, controllerAI, isProxy, skipCallsign)
        {
            wasAlreadyClearedForDeparture = targetAircraft.AircraftStateFlags.lookingForVFRDeparture;
            pilotNamedStation = targetAircraft.AircraftStateFlags.requestedFrequencyChangeStation;
        }

        protected override TextSpeakPhrase GetCallsignVerificationPhrase()
        {
            return new TextSpeakPhrase("Aircraft calling, say callsign.");
        }

        protected override void BuildFrequencyChangeCommunication(Script script, CommonData commonData)
        {
            // Each party closes with the sign-off for its own region. The controller's sign-off
            // ends the ATC phrases and the aircraft's ends the readbacks, appended just before the
            // final full stop.
            string controllerSignoff = ScriptCommon.Signoff(ControllerAI.Region, commonData);
            string aircraftSignoff = ScriptCommon.Signoff(TargetAircraft.AircraftData.Region, commonData);
            // An empty name stands in when the controller has no airport, so the "control zone"
            // phrases still concatenate without a null.
            string airportName = ControllerAI.Airport?.name ?? "";

            // The field class chooses the reply path: AtzOnly, then departure-cleared or
            // Delegated, then the control zone clearance.
            UkTowerFieldClass fieldClass = UkTowerFieldClassification.Classify(ControllerAI.Airport, out string classSource, out int classScore);

            // Without a station named by the pilot, the first nearby station is offered.
            bool hasPilotChoice = !string.IsNullOrEmpty(pilotNamedStation);
            // Defaults to the pilot's station. The NATO and digit suffixes stay empty, so a
            // pilot-named station is always spoken by name alone.
            string destinationStation = pilotNamedStation;
            string destinationNatoSpeak = string.Empty;
            string destinationDigitSpeak = string.Empty;

            if (!hasPilotChoice)
            {
                // Only the first candidate is used. Its nato and digits strings get a leading
                // space so they can follow the station name directly, as in name + " " + nato.
                List<(string name, string nato, string digits)> candidates =
                    VFR_NextStationDirectory.CollectNextStations(ControllerAI, commonData, 25f, false);

                if (candidates.Count > 0)
                {
                    destinationStation = candidates[0].name;
                    destinationNatoSpeak = " " + candidates[0].nato;
                    destinationDigitSpeak = " " + candidates[0].digits;
                }
            }

            // True when the pilot named a station or when the directory returned at least one
            // candidate.
            bool hasDestinationStation = !string.IsNullOrEmpty(destinationStation);
            // The squawk is set before branching, so the handoff and zone clearance phrases agree
            // with the flag. Aircraft at AtzOnly fields keep whatever squawk they already had.
            if (fieldClass != UkTowerFieldClass.AtzOnly)
            {
                TargetAircraft.AircraftStateFlags.assignedSquawk =
                    FlightServiceSquawkPool.GetConspicuityCode(ControllerAI.VFRAIRegion);
            }

            atcComm = script.NewAtcCommunication(false);

            // ---- 3a: AtzOnly - bare "roger" / Freecall ----
            if (fieldClass == UkTowerFieldClass.AtzOnly)
            {
                // A pilot-named station, or no station at all, gets a bare "roger" and returns
                // before any pilot readback is added. Only a station offered from the directory
                // produces a freecall and a readback.
                if (hasPilotChoice || !hasDestinationStation)
                {
                    atcComm.transmission.NewPhrase(
                        callsignText + ", roger" + controllerSignoff + ".",
                        callsignSpoken + ", roger" + controllerSignoff + "."
                    );
                    atcComm.infoBoxItemData.additive = false;
                    return;
                }
                else
                {
                    atcComm.transmission.NewPhrase(
                        callsignText + ", freecall " + destinationStation + destinationNatoSpeak + controllerSignoff + ".",
                        callsignSpoken + ", free call " + destinationStation + destinationDigitSpeak + controllerSignoff + "."
                    );
                    // The info box shows the station on one line and its NATO text on the next.
                    // Trim removes the leading space added when the candidate was chosen.
                    atcComm.infoBoxItemData.NewInfoBoxItem("Freecall", destinationStation + "<br>" + destinationNatoSpeak.Trim());
                    atcComm.infoBoxItemData.additive = false;
                }

                pilotComm = script.NewPilotCommunication();
                // The readback starts with the station and its frequency, then the callsign and
                // the aircraft's sign-off, for example "<station> <nato>, <callsign><signoff>.".
                action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                    destinationStation + destinationNatoSpeak + ", " + callsignText + aircraftSignoff + ".",
                    destinationStation + destinationDigitSpeak + ", " + callsignSpoken + aircraftSignoff + ".");
                // No keywords are added here, unlike the zone clearance path, which requires
                // "conspicuity".
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
                evaluator.passOnAnyResponse = true;
                return;
            }

            // ---- 3b: Delegated / CTR reverted - ATS handoff clearance (CAP 168) ----
            if (wasAlreadyClearedForDeparture || fieldClass == UkTowerFieldClass.Delegated)
            {
                // Freecall clause, or a plain approval if there is no destination station.
                bool destValid = hasDestinationStation;
                // With no destination, both parts become ", frequency change approved", giving
                // "<callsign>, squawk conspicuity, frequency change approved<signoff>.". A
                // directory station also carries its frequency suffix.
                string destNato = destValid
                    ? (hasPilotChoice ? ", freecall " + destinationStation : ", freecall " + destinationStation + destinationNatoSpeak)
                    : ", frequency change approved";
                string destDigits = destValid
                    ? (hasPilotChoice ? ", free call " + destinationStation : ", free call " + destinationStation + destinationDigitSpeak)
                    : ", frequency change approved";
                // Two word orders of the same instruction are registered as alternative phrases:
                // squawk first, or freecall first.
                atcComm.transmission.NewPhrase(
                    callsignText + ", squawk conspicuity" + destNato + controllerSignoff + ".",
                    callsignSpoken + ", squawk conspicuity" + destDigits + controllerSignoff + "."
                );
                atcComm.transmission.NewPhrase(
                    callsignText + destNato + ", squawk conspicuity" + controllerSignoff + ".",
                    callsignSpoken + destDigits + ", squawk conspicuity" + controllerSignoff + "."
                );
                if (destValid)
                {
                    // The info box item appears only with a destination. The NATO line is added
                    // only for a station taken from the directory.
                    atcComm.infoBoxItemData.NewInfoBoxItem("Freecall",
                        destinationStation + (hasPilotChoice ? "" : "<br>" + destinationNatoSpeak.Trim()));
                }
                atcComm.infoBoxItemData.additive = false;

                pilotComm = script.NewPilotCommunication();
                // The readback names the station without its frequency suffix and ends with the
                // callsign.
                action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                    "Squawk conspicuity" + (destValid ? ", freecall " + destinationStation : "") + aircraftSignoff + ", " + callsignText + ".",
                    "Squawk conspicuity" + (destValid ? ", free call " + destinationStation : "") + aircraftSignoff + ", " + callsignSpoken + ".");
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
                evaluator.passOnAnyResponse = true;
                return;
            }

            // ---- 3c: Non-delegated - CZ clearance with altitude (AIP ENR 1.1 AD 2.12(c)) ----
            int ctmClassD = ControllerAI.Airport?.vfrDepartureMaxAlt ?? 0;
            string altWarningNum = ctmClassD > 0 ? string.Format(", not above altitude {0} feet VFR", ctmClassD) : "";
            string altWarningWord = ctmClassD > 0 ? ", not above altitude " + StringUtilities.NumberToWords(ctmClassD) + " feet VFR" : "";

            // Three alternative phrasings carry the same clearance. The third adds "no further ATC
            // service".
            atcComm.transmission.NewPhrase(
                callsignText + ", cleared to leave the " + airportName + " control zone" + altWarningNum + ", squawk conspicuity" + controllerSignoff + ".",
                callsignSpoken + ", cleared to leave the " + airportName + " control zone" + altWarningWord + ", squawk conspicuity" + controllerSignoff + "."
            );
            atcComm.transmission.NewPhrase(
                callsignText + ", squawk conspicuity, cleared to leave the " + airportName + " control zone" + altWarningNum + controllerSignoff + ".",
                callsignSpoken + ", squawk conspicuity, cleared to leave the " + airportName + " control zone" + altWarningWord + controllerSignoff + "."
            );
            atcComm.transmission.NewPhrase(
                callsignText + ", no further ATC service, squawk conspicuity, cleared to leave the " + airportName + " control zone" + altWarningNum + controllerSignoff + ".",
                callsignSpoken + ", no further ATC service, squawk conspicuity, cleared to leave the " + airportName + " control zone" + altWarningWord + controllerSignoff + "."
            );

            // Of the three paths, only the zone clearance never adds an info box item.
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication();
            // The readback keeps the numeric altitude in the text and the worded altitude in the
            // spoken form, matching the ATC phrases.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                "Cleared to leave the " + airportName + " control zone" + altWarningNum + ", squawk conspicuity" + aircraftSignoff + ", " + callsignText + ".",
                "Cleared to leave the " + airportName + " control zone" + altWarningWord + ", squawk conspicuity" + aircraftSignoff + ", " + callsignSpoken + "."
            );
            // This evaluator uses Join instead of Standalone and requires the exact word
            // "conspicuity". The "confirm squawk conspicuity" phrase is attached as its ATC
            // response.
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            evaluator.NewKeyword("conspicuity", KeywordParseRule.Exact);
            evaluator.atcResponse.NewPhrase("confirm squawk conspicuity", "confirm squawk conspicuity");
        }
    }
}
