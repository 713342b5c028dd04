/*
 * Builds the controller's release as a VFR aircraft leaves controlled airspace, plus a pilot
 * readback that must contain both "squawk" and "conspicuity". GenerateScript draws a conspicuity
 * code for the controller's VFR region, stores it in assignedSquawk and shows it in the info box,
 * but the spoken instruction only says "squawk conspicuity". When the script completes,
 * OnScriptComplete marks the zone boundary as reported and resets the flight-service state. It
 * also drops the VFR clearance, departure and circuit flags, then unannounces the aircraft before
 * refreshing its actions.
 */
using AICommunicationSystem;
using static StringUtilities;

namespace AICommunicationSystem.VFR
{
    public class VFR_CasExitCleanReleaseScript : ScriptGenerator
    {
        /// <summary>
        /// Set by the caller when the pilot reported first; its only effect is a leading "roger, "
        /// in the controller's call.
        /// </summary>
        private readonly bool isPilotReport;

        public VFR_CasExitCleanReleaseScript(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy,
            bool isPilotReport)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.isPilotReport = isPilotReport;
        }

        public override Script GenerateScript()
        {
            var stateFlags = TargetAircraft.AircraftStateFlags;
            var script = new Script(OnScriptComplete);

            string squawk = FrequencyManagement.FlightServiceSquawkPool
                .GetConspicuityCode(ControllerAI.VFRAIRegion);
            stateFlags.assignedSquawk = squawk;

            TextSpeakPhrase tsQnh = ScriptCommon.ReturnEnRouteQnh(ControllerAI, TargetAircraft);
            // Text and speech are checked separately, so either form can lose the QNH on its own.
            // A non-empty QNH phrase X becomes ", X" and sits right after "squawk conspicuity".
            string textQnh = string.IsNullOrEmpty(tsQnh.text) ? string.Empty : ", " + tsQnh.text;
            string speakQnh = string.IsNullOrEmpty(tsQnh.speak) ? string.Empty : ", " + tsQnh.speak;

            string preamble = isPilotReport ? "roger, " : "";

            string atcSignoff = ScriptCommon.Signoff(ControllerAI.Region, ControllerAI.CommonData, false, false);
            string pilotSignoff = ScriptCommon.Signoff(TargetAircraft.AircraftData.Region, ControllerAI.CommonData, false, false);

            ScriptCommon.ReturnServiceReleaseClause(ControllerAI, TargetAircraft, out string textRelease,
                out string speakRelease);

            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(
                $"{callsignText}, {preamble}leaving controlled airspace, squawk conspicuity{textQnh}{textRelease}{atcSignoff}.",
                $"{callsignSpoken}, {preamble}leaving controlled airspace, squawk conspicuity{speakQnh}{speakRelease}{atcSignoff}.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", squawk);
            // The QNH item depends on the text form only, so a QNH that exists only in speech adds
            // no info-box entry.
            if (!string.IsNullOrEmpty(tsQnh.text))
            {
                atcComm.infoBoxItemData.NewInfoBoxItem("QNH", tsQnh.text);
            }
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication(false);
            action = pilotComm.NewAction(
                TargetAircraft,
                ControllerAI.CommonData,
                "Readback",
                true,
                $"Squawk conspicuity{textQnh}, {callsignText}{pilotSignoff}.",
                $"Squawk conspicuity{speakQnh}, {callsignSpoken}{pilotSignoff}.");
            // The evaluator checks only the two exact keywords added next; the QNH and callsign in
            // the readback carry no keywords.
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            evaluator.NewKeyword("squawk", KeywordParseRule.Exact, "", "");
            evaluator.NewKeyword("conspicuity", KeywordParseRule.Exact, "", "");

            return script;
        }

        public override void OnScriptComplete()
        {
            var stateFlags = TargetAircraft.AircraftStateFlags;
            stateFlags.hasReportedDepartureZoneBoundary = true;
            stateFlags.ResetFlightServiceState();
            stateFlags.hasVFRClearance = false;
            stateFlags.lookingForVFRDeparture = false;
            stateFlags.lookingForVFRCircuits = false;
            ControllerAI.UnannounceAircraft(TargetAircraft);
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
