/*
 * Builds the go-around exchange: an ATC instruction and pilot readback, then, unless skipped, a
 * handoff to approach or center. The flight plan's usingChartedGoAround flag chooses between the
 * published missed approach and flying runway heading or centerline to the first go-around
 * waypoint's altitude. Either branch stores the new altitude in the aircraft's state flags and
 * records it as last spoken. The handoff frequency is kept in tsComm so that OnScriptComplete can
 * auto-tune the radio to it once the script finishes; with skipHandoff, completion only refreshes
 * actions. When the player declared the go-around, a callsign check is pushed first, at most once
 * per instance.
 */
using Pathing;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// If flightPlan.usingChartedGoAround == false => "by vectors" path
    /// Otherwise => "fly the published missed approach procedure" path
    /// </summary>
    public class GoAroundContextScript : ScriptGenerator
    {
        /// <summary>
        /// Assigned at the start of GenerateScript and read by the public GoAroundVectors and
        /// GoAroundProcedure, so those two are unset if called before it.
        /// </summary>
        private CommonData commonData;
        private Phraseology region;
        private FlightPlan plan;
        private AircraftStateFlags flags;

        // handoff info
        private TextSpeakPhrase tsComm;

        // conversation text
        private string responseContentAtc;
        /// <summary>
        /// Empty when the pilot declared the go-around. Otherwise the readback starts with "Going
        /// around. ".
        /// </summary>
        private string responseContextPilot;
        /// <summary>
        /// True when ATC is answering a pilot's declaration, so ATC says ", roger. " rather than ",
        /// go around. ".
        /// </summary>
        private bool isResponse;
        private bool skipHandoff;
        /// <summary>
        /// Set before the verify script is created and passed this same instance, so regenerating
        /// this object does not push the check again.
        /// </summary>
        private bool verifyCallsignPushed;

        public GoAroundContextScript(Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy,
            bool isResponse,
            bool skipHandoff = false)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.isResponse = isResponse;
            this.skipHandoff = skipHandoff;
        }

        /// <summary>
        /// The go-around instruction is composed first, then the handoff, which is skipped entirely
        /// when skipHandoff is true.
        /// </summary>
        public override Script GenerateScript()
        {
            commonData = ControllerAI.CommonData;
            Script output = new Script(OnScriptComplete);

            region = ControllerAI.Region;
            flags = TargetAircraft.AircraftStateFlags;
            plan = TargetAircraft.FlightPlan;

            // if the player declared, let's call it out.
            if (TargetAircraft.IsPlayer && isResponse && !verifyCallsignPushed)
            {
                var npc = output.NewEvaluatorCommunication(true);
                verifyCallsignPushed = true;

                var promptCallsign = new TextSpeakPhrase("Aircraft declaring go around, say callsign.");

                npc.pushScriptOnStart = new GenericVerifyCallsignEvaluatorScript(
                    TargetAircraft, ControllerAI, IsProxy, this, promptCallsign);
            }

            // Both fragments are spliced straight after the callsign, or at the start of the
            // readback, so their spacing and punctuation are part of the phrase.
            responseContentAtc = isResponse ? ", roger. " : ", go around. ";
            responseContextPilot = isResponse ? string.Empty : "Going around. ";

            // ATC/pilot script composition
            if (plan.usingChartedGoAround)
            {
                GoAroundProcedure(ref output);
            }
            else
            {
                GoAroundVectors(ref output);
            }

            // If skipping handoff, we're done.
            if (skipHandoff)
                return output;

            // approach/center handoff logic
            if (flags.traconHandlesApproach)
            {
                // Approach handoff
                Airport airport = ControllerAI.Airport;
                string aptIcao = airport.icaoId;
                tsComm = StringUtilities.ReturnTextSpeakFrequencyByAirport(aptIcao, airport.GetApproachFrequencyType(), ControllerAI.Region,
                    commonData, TargetAircraft.AircraftStateFlags.assignedRunway,
                    false);

                CommDetails commDetails = airport.ReturnCommDetailsByFrequency(airport.GetApproachFrequencyType(), 
                    TargetAircraft.AircraftStateFlags.assignedRunway);
                // " Approach" is appended to the converted facility name only when the airport has
                // no specific approach frequency.
                string commNameSuffix = airport.hasSpecificApproachFrequency ? "" : " Approach";
                var verifyApproachCommName = WordConverter.RemoveNameAnomalies(WordConverter.ConvertFrequencyName(commDetails.commName, airport, commDetails, region, false) + commNameSuffix);


                string approachName = verifyApproachCommName;
                string verifyFreq = tsComm.text;
                string verifyFreqType = "Approach Frequency";

                // Two separate calls supply the sign-off text for the ATC phrase and for the pilot
                // phrase.
                string signOffSoonPhrase = ScriptCommon.SignoffSoon();
                string signOffSoonContext = ScriptCommon.SignoffSoon();

                atcComm = output.NewAtcCommunication(false);
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, contact {approachName} {verifyFreq}{signOffSoonPhrase}.",
                    $"{callsignSpoken}, contact {approachName} {tsComm.speak}{signOffSoonPhrase}.");
                atcComm.infoBoxItemData.NewInfoBoxItem(verifyFreqType, verifyFreq);
                // Marked additive so this frequency line sits beside the go-around lines in the
                // same info box.
                atcComm.infoBoxItemData.additive = true;

                pilotComm = output.NewPilotCommunication(false);
                action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.handoff);

                action.transmission.NewPhrase(
                    $"Contact {approachName} {verifyFreq}, {callsignText}{signOffSoonContext}.",
                    $"Contact {approachName} {tsComm.speak}, {callsignSpoken}{signOffSoonContext}.");

                // read-back verification for approach freq
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
                // The readback must contain the frequency text exactly; otherwise ATC answers
                // "Negative" with the facility and frequency.
                evaluator.NewKeyword(tsComm.text ?? "", KeywordParseRule.RadioExact);
                evaluator.atcResponse.NewPhrase($"Negative, {verifyApproachCommName} on {verifyFreq}.", $"Negative, {verifyApproachCommName} on {tsComm.speak}.");
            }
            else
            {
                // Center handoff
                ControllerAI centerAI = commonData.OnReturnCenterByCoord.Invoke(TargetAircraft);
                // A missing center name becomes empty, leaving a double space in the "contact"
                // phrases.
                string centerName = centerAI.CommDetails.commName ?? "";
                tsComm = StringUtilities.ReturnTextSpeakFrequencyByComm(centerAI.CommDetails.commValue, centerAI.Region);

                string verifyFreq = tsComm.text;
                string verifyFreqType = "Center Frequency";

                string signOffSoonPhrase = ScriptCommon.SignoffSoon();
                string signOffSoonContext = ScriptCommon.SignoffSoon();


                atcComm = output.NewAtcCommunication(false);
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, contact {centerName} {verifyFreq}{signOffSoonPhrase}.",
                    $"{callsignSpoken}, contact {centerName} {tsComm.speak}{signOffSoonPhrase}.");

                atcComm.infoBoxItemData.NewInfoBoxItem(verifyFreqType, verifyFreq);
                atcComm.infoBoxItemData.additive = true;

                pilotComm = output.NewPilotCommunication(false);
                action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.handoff);

                action.transmission.NewPhrase(
                    $"Contact {centerName} {verifyFreq}, {callsignText}{signOffSoonContext}.",
                    $"Contact {centerName} {tsComm.speak}, {callsignSpoken}{signOffSoonContext}.");

                // read-back verification for center freq
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
                evaluator.NewKeyword(tsComm.text ?? "", KeywordParseRule.RadioExact);
                evaluator.atcResponse.NewPhrase($"Negative, {centerName} on {verifyFreq}.", $"Negative, {centerName} on {tsComm.speak}.");
            }

            return output;
        }

        /// <summary>
        /// Sends the aircraft straight ahead and climbs it to the altitude of the first waypoint in
        /// the go-around path.
        /// </summary>
        public void GoAroundVectors(ref Script script)
        {
            // "Fly runway heading. Maintain X." 
            // Altitude comes from the first waypoint of the go-around path
            int requestedAlt = plan.goAround.ReturnFirstWaypointInPath().plannedAlt;
            flags.SetAssignedAltitude(requestedAlt, useMetricAltitude, TargetAircraft.ReturnRouteBearing());

            // The destination transition altitude must be an integer string; int.Parse throws on
            // anything else.
            int transAlt = int.Parse(TargetAircraft.FlightPlan.planDestinationTransitionAltitude);
            TextSpeakPhrase tsAlt = StringUtilities.ReturnAltitudeDynamic(
                flags.assignedAltitude,
                transAlt,
                region,
                out bool altIsFlightLevel, 
                false,
                useMetricAltitude);

            // Recorded as last spoken so that later clearances know the altitude already given.
            flags.lastSpokenAltitude = flags.assignedAltitude;

            // ICAO says runway heading and other regions runway centerline, but the info box shows
            // "Fly Runway Heading" in both cases.
            string flyVectorText = (ControllerAI.Region == Phraseology.ICAO) ? "Fly runway heading" : "Fly runway centerline";

            // ATC transmission
            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(
                $"{callsignText}{responseContentAtc}{flyVectorText}, maintain {tsAlt.text}.",
                $"{callsignSpoken}{responseContentAtc}{flyVectorText}, maintain {tsAlt.speak}.");
            atcComm.infoBoxItemData.NewInfoBoxItem($"Go Around Instruction", $"Fly Runway Heading");
            atcComm.infoBoxItemData.NewInfoBoxItem($"Maintain", tsAlt.text ?? "");

            // pilot readback
            pilotComm = script.NewPilotCommunication(false);
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.goAround);
            action.transmission.NewPhrase(
               $"{responseContextPilot}{flyVectorText}, maintain {tsAlt.text}, {callsignText}.",
               $"{responseContextPilot}{flyVectorText}, maintain {tsAlt.speak}, {callsignSpoken}.");

            // evaluator for numeric altitude
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);

            // The readback must contain the altitude text; the ATC correction is the altitude
            // phrase itself.
            evaluator.NewKeyword(tsAlt.text ?? "", KeywordParseRule.NumericExact);

            evaluator.atcResponse.NewPhrase(tsAlt);
        }

        public void GoAroundProcedure(ref Script script)
        {
            // "fly the published missed approach" path
            // climb to the highest altitude in the charted missed approach, if any
            int chartedMAped = ReturnChartedGoAroundAltitude(); // or 0 if none found
            // A climb is added only when the highest charted altitude is positive. With no charted
            // waypoints, or only zero or negative altitudes, the instruction carries no climb.
            bool hasAlt = chartedMAped > 0;

            TextSpeakPhrase tsAlt = default(TextSpeakPhrase);
            string climbPhrase = string.Empty;
            string climbSpeak = string.Empty;

            if (hasAlt)
            {
                // The assigned altitude is changed only when a charted value exists; otherwise the
                // previous assignment stays.
                flags.SetAssignedAltitude(chartedMAped, useMetricAltitude, TargetAircraft.ReturnRouteBearing());
                flags.lastSpokenAltitude = flags.assignedAltitude;

                int transAlt = int.Parse(TargetAircraft.FlightPlan.planDestinationTransitionAltitude);
                tsAlt = StringUtilities.ReturnAltitudeDynamic(
                    flags.assignedAltitude,
                    transAlt,
                    region,
                    out _, false, useMetricAltitude);

                // With an altitude, ", climb " plus the formatted altitude is appended right after
                // "procedure" in both the clearance and the readback.
                climbPhrase = $", climb {tsAlt.text}";
                climbSpeak = $", climb {tsAlt.speak}";
            }

            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(
                $"{callsignText}{responseContentAtc}Fly the published missed approach procedure{climbPhrase}.",
                $"{callsignSpoken}{responseContentAtc}Fly the published missed approach procedure{climbSpeak}.");

            atcComm.infoBoxItemData.NewInfoBoxItem("Go Around Instruction", "Fly Published Missed Approach");

            if (hasAlt) {
                // Additive is set only in this case, so without an altitude the info box holds
                // just the missed approach line.
                atcComm.infoBoxItemData.NewInfoBoxItem("Climb", tsAlt.text ?? "");
                atcComm.infoBoxItemData.additive = true;
            }
            // pilot readback
            pilotComm = script.NewPilotCommunication(false);
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.goAround);
            action.transmission.NewPhrase(
               $"{responseContextPilot}Fly the published missed approach procedure{climbPhrase}, {callsignText}.",
               $"{responseContextPilot}Fly the published missed approach procedure{climbSpeak}, {callsignSpoken}.");

            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            if (hasAlt)
            {
                evaluator.NewKeyword(tsAlt.text ?? "", KeywordParseRule.NumericExact);
                evaluator.atcResponse.NewPhrase(tsAlt);
            }
            else {
                // With nothing to check, any pilot reply passes.
                evaluator.passOnAnyResponse = true;
            }
           
        }

        /// <summary>
        /// Try to find the maximum altitude in the flightPlan.chartedMissedApproach,
        /// or return 0 if no such data.
        /// </summary>
        private int ReturnChartedGoAroundAltitude()
        {
            // Returns the largest planned altitude among the charted missed approach waypoints, so
            // 2000, 4000 and 3000 give 4000. A null or empty list returns 0, and because the
            // maximum starts at 0, only positive altitudes can ever be returned.
            List<Waypoint> chartedMissed = plan.chartedMissedApproach;
            if (chartedMissed == null || chartedMissed.Count == 0)
                return 0;

            int maxAlt = 0;
            foreach (Waypoint wpt in chartedMissed)
            {
                if (wpt.plannedAlt > maxAlt)
                    maxAlt = wpt.plannedAlt;
            }
            return maxAlt;
        }

        /// <summary>
        /// If skip handoff, refresh actions. Otherwise, auto-tune the radio to the handoff frequency.
        /// </summary>
        public override void OnScriptComplete()
        {
            // With skipHandoff, no frequency was set, so completion only asks the controller to
            // refresh its actions.
            if (skipHandoff)
            {
                ControllerAI.TryRefreshActions(TargetAircraft);
                return;
            }

            // tsComm was filled by the approach or center branch of GenerateScript; the radio is
            // tuned to its written frequency text.
            ControllerAI.TryAutoTuneRadio(
                TargetAircraft,
                tsComm.text);
        }
    }
}
