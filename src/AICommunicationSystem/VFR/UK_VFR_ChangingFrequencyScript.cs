/*
 * Releases a UK VFR aircraft from its flight information service on a frequency change.
 * GenerateScript captures the current service type and immediately replaces the assigned squawk
 * with the region's conspicuity code. It then builds one of three controller wordings: a random
 * short form, a freecall to a station the pilot requested, or a plain frequency change approval.
 * OnScriptComplete clears the request, resets service state, unannounces the aircraft, resets
 * squawk verification and refreshes the controller's actions, in that order.
 */
using UnityEngine;

using static FrequencyManagement.FlightServiceSquawkPool;

namespace AICommunicationSystem.VFR
{
    public class UK_VFR_ChangingFrequencyScript : ScriptGenerator
    {
        public UK_VFR_ChangingFrequencyScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            // UK Flight Information Service: the aircraft's assigned code becomes the
            // conspicuity code before the release.
            string conspicuityCode = GetConspicuityCode(ControllerAI.VFRAIRegion);
            // Captured because the termination wording depends on the service the aircraft had.
            // The squawk changes at build time, but the service state is reset only in
            // OnScriptComplete.
            var serviceBeforeTerm = TargetAircraft.AircraftStateFlags.flightServiceType;
            TargetAircraft.AircraftStateFlags.assignedSquawk = conspicuityCode;

            Script script = new Script(OnScriptComplete);

            string readbackPhrase = ScriptCommon.UkServiceTerminated(serviceBeforeTerm);
            string signoff        = ScriptCommon.Signoff(ControllerAI.Region, ControllerAI.CommonData, includeGoodFlight: false);

            string requestedStation = TargetAircraft.AircraftStateFlags.requestedFrequencyChangeStation;
            bool hasRequest         = !string.IsNullOrEmpty(requestedStation);

            // The frequency suffix is built only when a station was requested and a comm string
            // exists. An empty formatted text or speech yields no suffix, so the station name
            // stands alone with no trailing space.
            string requestedComm           = TargetAircraft.AircraftStateFlags.requestedFrequencyChangeComm;
            string requestedCommSuffix     = string.Empty;
            string requestedCommSuffixSpoken = string.Empty;

            if (hasRequest && !string.IsNullOrEmpty(requestedComm))
            {
                TextSpeakPhrase commPhrase =
                    StringUtilities.ReturnTextSpeakFrequencyByComm(requestedComm, ControllerAI.Region);
                requestedCommSuffix     = string.IsNullOrEmpty(commPhrase.text)  ? string.Empty : " " + commPhrase.text;
                requestedCommSuffixSpoken = string.IsNullOrEmpty(commPhrase.speak) ? string.Empty : " " + commPhrase.speak;
            }

            // Example: station S with formatted comm F gives overrideName 'S F'. Without a request
            // both names stay empty and no branch uses them.
            string overrideName       = requestedStation + requestedCommSuffix;
            string overrideNameSpoken = requestedStation + requestedCommSuffixSpoken;

            atcComm = script.NewAtcCommunication();

            // Rare ICAO/freeform variant: callback still instructs squawk conspicuity.
            if (UnityEngine.Random.value < 0.15f)
            {
                string icaoClause = hasRequest ? ", freecall " + overrideName : "";
                string icaoClauseSpoken = hasRequest ? ", free call " + overrideNameSpoken : "";

                atcComm.transmission.NewPhrase(
                    callsignText   + ", roger, squawk conspicuity" + icaoClause + signoff + ".",
                    callsignSpoken + ", roger, squawk conspicuity" + icaoClauseSpoken + signoff + ".");
            }
            else if (hasRequest)
            {
                atcComm.transmission.NewPhrase(
                    callsignText   + ", " + readbackPhrase + ", squawk conspicuity, freecall " + overrideName + signoff + ".",
                    callsignSpoken + ", " + readbackPhrase + ", squawk conspicuity, free call " + overrideNameSpoken + signoff + ".");
                atcComm.transmission.NewPhrase(
                    callsignText   + ", roger, "  + readbackPhrase + ", squawk conspicuity, freecall " + overrideName + signoff + ".",
                    callsignSpoken + ", roger, "  + readbackPhrase + ", squawk conspicuity, free call " + overrideNameSpoken + signoff + ".");
            }
            else
            {
                atcComm.transmission.NewPhrase(
                    callsignText   + ", frequency change approved, " + readbackPhrase + ", squawk conspicuity" + signoff + ".",
                    callsignSpoken + ", frequency change approved, " + readbackPhrase + ", squawk conspicuity" + signoff + ".");
                atcComm.transmission.NewPhrase(
                    callsignText   + ", " + readbackPhrase + ", squawk conspicuity, frequency change approved" + signoff + ".",
                    callsignSpoken + ", " + readbackPhrase + ", squawk conspicuity, frequency change approved" + signoff + ".");
                atcComm.transmission.NewPhrase(
                    callsignText   + ", roger, frequency change approved, " + readbackPhrase + ", squawk conspicuity" + signoff + ".",
                    callsignSpoken + ", roger, frequency change approved, " + readbackPhrase + ", squawk conspicuity" + signoff + ".");
            }

            atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", conspicuityCode);
            atcComm.infoBoxItemData.additive = false;

            // The pilot's signoff follows the aircraft's own region, while the controller's
            // signoff above follows the controller's region.
            string pilotSignoff = ScriptCommon.Signoff(TargetAircraft.AircraftData.Region, ControllerAI.CommonData, includeGoodFlight: false);

            pilotComm = script.NewPilotCommunication();

            if (hasRequest)
            {
                // The expected readback names only the requested station, without the frequency
                // suffix the controller read out.
                action = pilotComm.NewAction(TargetAircraft, ControllerAI.CommonData,
                    "Readback", true,
                    "Squawk conspicuity, freecall "   + requestedStation + ", " + callsignText   + pilotSignoff + ".",
                    "Squawk conspicuity, free call "   + requestedStation + ", " + callsignSpoken + pilotSignoff + ".");
            }
            else
            {
                action = pilotComm.NewAction(TargetAircraft, ControllerAI.CommonData,
                    "Readback", true,
                    "Frequency change approved, squawk conspicuity, " + callsignText   + pilotSignoff + ".",
                    "Frequency change approved, squawk conspicuity, " + callsignSpoken + pilotSignoff + ".");
            }

            // The keywords cover approval, termination, conspicuity and both spellings of
            // freecall. 'Confirm squawk conspicuity.' is the paired controller phrase.
            evaluator = action.parseEntry.NewEvaluator(true);

            evaluator.NewKeyword("frequency change approved");
            evaluator.NewKeyword("frequency change");
            evaluator.NewKeyword("service terminated");

            evaluator.NewKeyword("squawk conspicuity");
            evaluator.NewKeyword("conspicuity");
            evaluator.NewKeyword("squawk");

            evaluator.NewKeyword("freecall");
            evaluator.NewKeyword("free call");

            evaluator.atcResponse.NewPhrase("Confirm squawk conspicuity.", "Confirm squawk conspicuity.");

            return script;
        }

        /// <summary>
        /// Clearing the requested station and comm here stops a later generation from reading them
        /// again. The refresh comes last so that it sees the reset service, announcement and squawk
        /// state.
        /// </summary>
        public override void OnScriptComplete()
        {
            TargetAircraft.AircraftStateFlags.requestedFrequencyChangeStation = string.Empty;
            TargetAircraft.AircraftStateFlags.requestedFrequencyChangeComm    = string.Empty;

            TargetAircraft.AircraftStateFlags.ResetFlightServiceState();
            ControllerAI.UnannounceAircraft(TargetAircraft);

            TargetAircraft.AircraftStateFlags.ResetSquawkVerification();

            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
