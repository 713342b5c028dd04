/*
 * Builds the US/Canada tower answer to an airborne VFR departure. Without flight following, it
 * approves the departure and a frequency change. With flight following, it first looks up the
 * airport's departure frequency, then falls back to an en-route approach handoff. It then assigns
 * a service squawk and sets state flags. When a frequency is found, it names the facility and
 * stores the frequency text. OnScriptComplete reads that stored text and hands off and tunes the
 * radio only when it is set, so GenerateScript must run before completion.
 */
namespace AICommunicationSystem.VFR
{
    using FrequencyManagement;
    using UnityEngine;

    /// <summary>
    /// US/Canada airborne departure clearance.
    /// With flight following requested, assigns a service squawk and hands off
    /// to departure or en-route approach when a frequency is found.
    /// </summary>
    public class US_VFR_AirborneDepartureScript : ScriptGenerator
    {
        /// <summary>
        /// Optional direction. When empty, the phrase is "departure approved"; for "north" it is
        /// "departure to the north approved".
        /// </summary>
        private readonly string direction;
        private readonly bool wantsFF;
        /// <summary>
        /// Set only on the flight-following path when a spoken frequency is found. Its presence is
        /// what triggers the handoff on completion.
        /// </summary>
        private string handoffFreqText;

        public US_VFR_AirborneDepartureScript(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy,
            string direction,
            bool wantsFF)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.direction = direction;
            this.wantsFF = wantsFF;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            AircraftStateFlags stateFlags = TargetAircraft.AircraftStateFlags;

            string approvalLine = string.IsNullOrEmpty(direction)
                ? "departure approved"
                : "departure to the " + direction + " approved";

            Script script = new Script(OnScriptComplete);

            if (!wantsFF)
            {
                string cidNoFf = ScriptCommon.Signoff(ControllerAI.Region, commonData, true);
                string pidNoFf = ScriptCommon.Signoff(TargetAircraft.AircraftData.Region, commonData, false);

                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase(
                    callsignText + ", " + approvalLine + ", frequency change approved" + cidNoFf + ".",
                    callsignSpoken + ", " + approvalLine + ", frequency change approved" + cidNoFf + ".");
                atcComm.infoBoxItemData.additive = false;

                // The readback prefix is capitalised and appears only when a direction was given.
                string rbPrefixNoFf = string.IsNullOrEmpty(direction) ? "" : "Departure to the " + direction + ", ";
                pilotComm = script.NewPilotCommunication();
                action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                    rbPrefixNoFf + "frequency change approved" + pidNoFf + ", " + callsignText + ".",
                    rbPrefixNoFf + "frequency change approved" + pidNoFf + ", " + callsignSpoken + ".");
                evaluator = action.parseEntry.NewEvaluator();
                evaluator.passOnAnyResponse = true;
                return script;
            }

            // --- FF path: resolve departure frequency, then en-route approach fallback ---
            Airport airport = ControllerAI.Airport;
            // The assigned runway is passed to both the frequency lookup and the comm details
            // lookup.
            string approvedRunway = stateFlags.assignedRunway;

            string stationLabel = null;

            // First choice is the airport's departure frequency. Empty text means no usable
            // frequency was found.
            Frequency dep        = airport.GetDepartureFrequencyType();
            TextSpeakPhrase freq = StringUtilities.ReturnTextSpeakFrequencyByAirport(
                airport.icaoId, dep, ControllerAI.Region, commonData, approvedRunway);

            bool hasSpoken = !string.IsNullOrEmpty(freq.text);

            if (hasSpoken)
            {
                // The station label comes from the comm details that match that frequency and
                // runway.
                CommDetails cd = airport.ReturnCommDetailsByFrequency(dep, approvedRunway);
                stationLabel   = WordConverter.ConvertFrequencyName(cd.commName, airport, cd, airport.region, false);
            }
            else if (VFR_ServiceCoverageMonitorListener.TryGetUsEnRouteApproachHandoff(
                TargetAircraft, ControllerAI, out string cfName, out string cfCommValue,
                out _, false))
            {
                // Fallback: the en-route approach frequency. The resolved comm value and name are
                // stored in the state flags only if the frequency yields spoken text.
                freq = StringUtilities.ReturnTextSpeakFrequencyByComm(cfCommValue, ControllerAI.Region);

                hasSpoken = !string.IsNullOrEmpty(freq.text);
                if (hasSpoken)
                {
                    stateFlags.vfrGroundFfResolvedCommValue = cfCommValue;
                    stateFlags.vfrGroundFfResolvedName      = cfName;
                    stationLabel                             = cfName;
                }
            }

            // The service squawk and the flight-following flag are set whether or not a handoff
            // frequency was found.
            string squawk = FlightServiceSquawkPool.GetServiceSquawk(ControllerAI.VFRAIRegion);
            stateFlags.assignedSquawk        = squawk;
            stateFlags.usVfrDepartureWantsFF = true;

            atcComm = script.NewAtcCommunication();

            if (hasSpoken)
            {
                // For example, a label of "Center" becomes "Center Departure", while "Approach"
                // stays as it is.
                string subject = AppendFacilitySuffix(stationLabel);

                handoffFreqText = freq.text;
                // These flags are set only when a handoff frequency exists. The squawk-only path
                // leaves them untouched.
                stateFlags.vfrGroundFlightFollowingRequested = true;
                stateFlags.vfrDepartureHandedToApproach      = true;

                // The text phrase uses the frequency text and the spoken phrase uses its speech
                // form. The readback below mirrors this.
                atcComm.transmission.NewPhrase(
                    callsignText + ", " + approvalLine + ", squawk " + squawk + ", contact " + subject + " " + handoffFreqText + ".",
                    callsignSpoken + ", " + approvalLine + ", squawk " + squawk + ", contact " + subject + " " + freq.speak + ".");
                atcComm.infoBoxItemData.NewInfoBoxItem("Departure", handoffFreqText);
                atcComm.infoBoxItemData.NewInfoBoxItem("Squawk",    squawk);
                atcComm.infoBoxItemData.additive = false;

                pilotComm = script.NewPilotCommunication();
                action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                    "Squawk " + squawk + ", " + subject + " " + handoffFreqText + ", " + callsignText + ".",
                    "Squawk " + squawk + ", " + subject + " " + freq.speak + ", " + callsignSpoken + ".");
            }
            else
            {
                // With no frequency, the aircraft receives only the approval and the squawk, with
                // no contact instruction.
                atcComm.transmission.NewPhrase(
                    callsignText + ", " + approvalLine + ", squawk " + squawk + ".",
                    callsignSpoken + ", " + approvalLine + ", squawk " + squawk + ".");
                atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", squawk);
                atcComm.infoBoxItemData.additive = false;

                pilotComm = script.NewPilotCommunication();
                action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                    "Squawk " + squawk + ", " + callsignText + ".",
                    "Squawk " + squawk + ", " + callsignSpoken + ".");
            }

            evaluator = action.parseEntry.NewEvaluator();
            evaluator.passOnAnyResponse = true;
            return script;
        }

        /// <summary>
        /// Ensures "departure", "approach", or "control" is present for natural ATC speech.
        /// </summary>
        private string AppendFacilitySuffix(string name)
        {
            // The check is a case-insensitive substring match, so any name containing one of these
            // words already counts as a facility name.
            string low = name.ToLowerInvariant();
            bool hasSuffix = low.Contains("approach") || low.Contains("radar")
                          || low.Contains("director")  || low.Contains("departure")
                          || low.Contains("control");
            return hasSuffix ? name : name + " Departure";
        }

        public override void OnScriptComplete()
        {
            // With no stored frequency, completion does nothing: no handoff and no radio tuning.
            if (string.IsNullOrEmpty(handoffFreqText)) return;
            ControllerAI.HandoffAircraft(TargetAircraft);
            ControllerAI.TryAutoTuneRadio(TargetAircraft, handoffFreqText);
        }
    }
}
