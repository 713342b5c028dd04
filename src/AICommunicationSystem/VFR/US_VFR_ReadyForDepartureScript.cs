/*
 * Builds the US/Canada tower answer to a VFR aircraft reporting ready: hold short of the departure
 * runway. An aircraft looking for circuits also hears the expected pattern direction. Both paths
 * cache the transcription. Both require the callsign and runway keywords, and both give the
 * evaluator this script as pushScriptOnFailure.
 */
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    public class US_VFR_ReadyForDepartureScript : VFR_ReadyForDepartureScriptBase
    {
        public US_VFR_ReadyForDepartureScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsign)
            : base(targetAircraft, controllerAI, isProxy, skipCallsign) { }

        protected override TextSpeakPhrase GetCallsignVerificationPhrase()
        {
            return new TextSpeakPhrase("Aircraft calling tower, say callsign.");
        }

        protected override void BuildReadyForDepartureCommunication(Script script)
        {
            // An aircraft looking for circuits gets a circuit runway hold instead of a departure hold.
            // The pattern direction comes from its circuit runway, or the departure runway if none is set.
            string circuitRwy = TargetAircraft.AircraftStateFlags.vfrCircuitRunway;
            if (string.IsNullOrEmpty(circuitRwy)) circuitRwy = runwayId;
            // Any direction text containing "right", in any case, gives "right"; anything else
            // gives "left". It is computed even for a normal departure, where it goes unused.
            string circuitDir = depAirport.GetCircuitDirection(circuitRwy).ToLower().Contains("right") ? "right" : "left";

            if (TargetAircraft.AircraftStateFlags.lookingForVFRCircuits)
            {
                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase(
                    callsignText + ", runway " + tsRunway.text + ", hold short, expect " + circuitDir + " traffic.",
                    callsignSpoken + ", runway " + tsRunway.speak + ", hold short, expect " + circuitDir + " traffic."
                );
                atcComm.infoBoxItemData.NewInfoBoxItem("Departure Runway", tsRunway.text);
                atcComm.infoBoxItemData.NewInfoBoxItem("Pattern Direction", circuitDir + " closed traffic");
                atcComm.infoBoxItemData.additive = false;

                pilotComm = script.NewPilotCommunication();
                action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                    "Hold short runway " + tsRunway.text + ", " + circuitDir + " traffic, " + callsignText + ".",
                    "Hold short runway " + tsRunway.speak + ", " + circuitDir + " traffic, " + callsignSpoken + "."
                );
                action.cacheTranscription = true;
                evaluator = action.parseEntry.NewEvaluator();
                // The callsign keyword is matched alphabetically, with the full callsign text
                // passed alongside.
                evaluator.NewKeyword(callsignKeyword ?? "", KeywordParseRule.CallsignExactAlphabetic, "", TargetAircraft.AircraftData.CallsignTextFull);
                // The raw runway identifier is the keyword here, rather than the spoken runway
                // used by the takeoff scripts.
                evaluator.NewKeyword(runwayId ?? "", KeywordParseRule.RunwayExact);
                // The circuit path also requires the pattern direction word in the readback.
                evaluator.NewKeyword(circuitDir ?? "");
                evaluator.pushScriptOnFailure = this;
                return;
            }

            // Normal VFR departure hold
            atcComm = script.NewAtcCommunication();
            // The normal departure path is the same as the circuit path, minus the pattern
            // direction and its keyword.
            atcComm.transmission.NewPhrase(
                callsignText + ", runway " + tsRunway.text + ", hold short.",
                callsignSpoken + ", runway " + tsRunway.speak + ", hold short."
            );
            atcComm.infoBoxItemData.NewInfoBoxItem("Departure Runway", tsRunway.text);
            atcComm.infoBoxItemData.NewInfoBoxItem("Departure", "VFR Departure");
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                "Hold short runway " + tsRunway.text + ", " + callsignText + ".",
                "Hold short runway " + tsRunway.speak + ", " + callsignSpoken + "."
            );
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator();
            evaluator.NewKeyword(callsignKeyword ?? "", KeywordParseRule.CallsignExactAlphabetic, "", TargetAircraft.AircraftData.CallsignTextFull);
            evaluator.NewKeyword(runwayId ?? "", KeywordParseRule.RunwayExact);
            evaluator.pushScriptOnFailure = this;
        }
    }
}
