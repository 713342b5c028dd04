/*
 * Builds the controller's reply when the pilot asks to end the flight service, plus a readback
 * that must contain "squawk" and, outside the UK, the drawn code. GenerateScript draws a
 * conspicuity code for the VFR region, stores it as the assigned squawk and words the release by
 * region. UK traffic and radar control services get their own release sentence. OnScriptComplete
 * logs and resets the flight-service state, unannounces the aircraft and refreshes its actions.
 * Unlike the ATC-initiated release, it leaves the VFR clearance, departure and circuit flags
 * untouched.
 */
using AICommunicationSystem;

namespace AICommunicationSystem.VFR
{
    public class VFR_TerminateServiceScript : ScriptGenerator
    {
        public VFR_TerminateServiceScript(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            string squawk = FrequencyManagement.FlightServiceSquawkPool.GetConspicuityCode(ControllerAI.VFRAIRegion);
            bool isUK = ControllerAI.VFRAIRegion == AICommunicationSystem.ControllerAI.AIRegion.UK;
            // The UK phrase and readback say "conspicuity" instead of a number, so a UK pilot sees
            // the code only in the info box.
            string conspicuityToken = isUK ? "conspicuity" : squawk;

            // Capture the service type before it is reset — UK traffic and radar
            // control services get their own release sentence.
            AircraftStateFlags.FlightServiceType currentServiceType =
                TargetAircraft.AircraftStateFlags.flightServiceType;

            TargetAircraft.AircraftStateFlags.assignedSquawk = squawk;

            var script = new Script(OnScriptComplete);

            string atcSignoff = ScriptCommon.Signoff(ControllerAI.Region, ControllerAI.CommonData, false, false);
            string pilotSignoff = ScriptCommon.Signoff(TargetAircraft.AircraftData.Region, ControllerAI.CommonData, false, false);

            atcComm = script.NewAtcCommunication(false);
            switch (ControllerAI.VFRAIRegion)
            {
                case AICommunicationSystem.ControllerAI.AIRegion.UK:
                    // Any other UK service type, such as None, gets a plain roger with the
                    // conspicuity instruction and no release sentence.
                    if (currentServiceType == AircraftStateFlags.FlightServiceType.Traffic
                        || currentServiceType == AircraftStateFlags.FlightServiceType.RadarControl)
                    {
                        string releasePhrase = ScriptCommon.UkServiceTerminated(currentServiceType);
                        atcComm.transmission.NewPhrase(
                            $"{callsignText}, {releasePhrase}, squawk conspicuity{atcSignoff}.",
                            $"{callsignSpoken}, {releasePhrase}, squawk conspicuity{atcSignoff}.");
                    }
                    else
                    {
                        atcComm.transmission.NewPhrase(
                            $"{callsignText}, roger, squawk conspicuity{atcSignoff}.",
                            $"{callsignSpoken}, roger, squawk conspicuity{atcSignoff}.");
                    }
                    break;

                case AICommunicationSystem.ControllerAI.AIRegion.US:
                    // The US reply always approves a frequency change, since this script has no
                    // contact name or frequency to hand over.
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, radar service terminated, squawk {squawk}, frequency change approved{atcSignoff}.",
                        $"{callsignSpoken}, radar service terminated, squawk {squawk}, frequency change approved{atcSignoff}.");
                    break;

                case AICommunicationSystem.ControllerAI.AIRegion.AU:
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, surveillance service terminated, squawk {squawk}{atcSignoff}.",
                        $"{callsignSpoken}, surveillance service terminated, squawk {squawk}{atcSignoff}.");
                    break;

                default:
                    // Regions other than UK, US and AU get the generic wording.
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, service terminated, squawk {squawk}{atcSignoff}.",
                        $"{callsignSpoken}, service terminated, squawk {squawk}{atcSignoff}.");
                    break;
            }
            atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", squawk);
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication(false);
            action = pilotComm.NewAction(
                TargetAircraft,
                ControllerAI.CommonData,
                "Readback",
                true,
                $"Squawk {conspicuityToken}, {callsignText}{pilotSignoff}.",
                $"Squawk {conspicuityToken}, {callsignSpoken}{pilotSignoff}.");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            // The readback is always checked for keywords; unlike the ATC-initiated release, there
            // is no branch that accepts any response.
            evaluator.NewKeyword("squawk", KeywordParseRule.Exact, "", "");
            if (!isUK)
            {
                evaluator.NewKeyword(squawk, KeywordParseRule.NumericExact, "", "");
            }

            return script;
        }

        public override void OnScriptComplete()
        {
            // The log runs before ResetFlightServiceState, so the message shows the service type
            // being ended.
            EventLogger.Log("[VFR - Debug] Service terminated by pilot: "
                            + TargetAircraft.AircraftData.CallsignText
                            + " " + $"{TargetAircraft.AircraftStateFlags.flightServiceType} on {ControllerAI.CommDetails.commValue}"
                            , true);
            TargetAircraft.AircraftStateFlags.ResetFlightServiceState();
            ControllerAI.UnannounceAircraft(TargetAircraft);
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
