/*
 * Sets up US VFR flight following for an aircraft on the ground. If the departure clearance has
 * already been issued, it only sets the wants-flight-following flag and acknowledges. Otherwise it
 * looks for the airport's departure frequency, falls back to an en-route approach handoff
 * frequency, takes a squawk from the service pool, writes these to the aircraft's state flags, and
 * builds the ATC call and the pilot readback. The frequency is optional throughout: each phrase
 * and info-box item that carries it is dropped when it is absent.
 */
namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// US-only Flight Following set-up on the ground: assigns a squawk and,
    /// where available, the departure frequency. If the departure clearance
    /// has already been issued it only acknowledges the request.
    /// </summary>
    public class US_VFR_GroundFlightFollowingScript : ScriptGenerator
    {
        public US_VFR_GroundFlightFollowingScript(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            CommonData commonData = this.ControllerAI.CommonData;
            Airport airport = this.ControllerAI.Airport;
            // The flight plan's departure runway is passed to the frequency lookup.
            string runwayId = this.TargetAircraft.FlightPlan.planDepartRunway;
            AircraftStateFlags asf = this.TargetAircraft.AircraftStateFlags;

            // If the clearance has already been issued, just set
            // the flight-following flag and acknowledge.
            if (asf.usVfrDepartureClearanceIssued)
            {
                // No squawk or frequency is assigned on this path; only the flag is set.
                asf.usVfrDepartureWantsFF = true;

                Script ackScript = new Script(OnScriptComplete);
                atcComm = ackScript.NewAtcCommunication(false);
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, roger, flight following after departure.",
                    $"{callsignSpoken}, roger, flight following after departure.");
                pilotComm = ackScript.NewPilotCommunication(false);
                action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                    $"Roger, {callsignText}.",
                    $"Roger, {callsignSpoken}.");
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
                evaluator.passOnAnyResponse = true;
                return ackScript;
            }

            // Pull the live departure frequency for this airport, if
            // there is one.
            TextSpeakPhrase depFreq = StringUtilities.ReturnTextSpeakFrequencyByAirport(
                airport.icaoId,
                airport.GetDepartureFrequencyType(),
                this.ControllerAI.Region,
                commonData,
                runwayId,
                false);
            // The frequency counts as present only when its text is non-empty.
            bool hasDepFreq = !string.IsNullOrEmpty(depFreq.text);

            // No local departure frequency: resolve the on-course approach
            // sector and record it so the departure comm reports it
            // instead of a bare generic frequency.
            if (!hasDepFreq &&
                VFR_ServiceCoverageMonitorListener.TryGetUsEnRouteApproachHandoff(
                    this.TargetAircraft, this.ControllerAI,
                    out string arptScopes, out string arptComm, out _, false))
            {
                depFreq = StringUtilities.ReturnTextSpeakFrequencyByComm(
                    arptComm, this.ControllerAI.Region);
                // The resolved comm and name are recorded only when the handoff lookup actually
                // yields a usable frequency.
                hasDepFreq = !string.IsNullOrEmpty(depFreq.text);
                if (hasDepFreq)
                {
                    asf.vfrGroundFfResolvedCommValue = arptComm;
                    asf.vfrGroundFfResolvedName = arptScopes;
                }
            }

            // With frequency F, the ATC call reads "{callsign}, departure frequency F, squawk S."
            // and the readback "Departure F, squawk S, {callsign}.". Without one, both reduce to
            // the squawk alone.
            string freqLabelText = hasDepFreq ? $"departure frequency {depFreq.text}, " : string.Empty;
            string freqLabelSpeak = hasDepFreq ? $"departure frequency {depFreq.speak}, " : string.Empty;
            string freqPrefixText = hasDepFreq ? $"Departure {depFreq.text}, " : string.Empty;
            string freqPrefixSpeak = hasDepFreq ? $"Departure {depFreq.speak}, " : string.Empty;

            string squawk = FrequencyManagement.FlightServiceSquawkPool.GetServiceSquawk(
                this.ControllerAI.VFRAIRegion);
            // The squawk is stored on the flags before the phrases are built, and those phrases
            // use the same value.
            asf.assignedSquawk = squawk;

            // vfrGroundFlightFollowingRequested depends on having a frequency, while
            // usVfrDepartureWantsFF is set either way.
            if (hasDepFreq)
            {
                asf.vfrGroundFlightFollowingRequested = true;
            }
            asf.usVfrDepartureWantsFF = true;

            Script script = new Script(OnScriptComplete);

            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(
                $"{callsignText}, {freqLabelText}squawk {squawk}.",
                $"{callsignSpoken}, {freqLabelSpeak}squawk {squawk}.");
            // A second wording, "departure frequency will be", is registered only when there is a
            // frequency to state.
            if (hasDepFreq)
            {
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, departure frequency will be {depFreq.text}, squawk {squawk}.",
                    $"{callsignSpoken}, departure frequency will be {depFreq.speak}, squawk {squawk}.");
            }

            if (hasDepFreq)
            {
                atcComm.infoBoxItemData.NewInfoBoxItem("Departure", depFreq.text);
            }
            atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", squawk);
            atcComm.infoBoxItemData.additive = true;

            pilotComm = script.NewPilotCommunication(false);
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"{freqPrefixText}squawk {squawk}, {callsignText}.",
                $"{freqPrefixSpeak}squawk {squawk}, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            evaluator.passOnAnyResponse = true;

            return script;
        }
    }
}
