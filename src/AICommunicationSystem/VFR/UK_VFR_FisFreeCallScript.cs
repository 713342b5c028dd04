/*
 * Handles an aircraft leaving a UK FIS unit's area. GenerateScript switches the assigned squawk to
 * the region's conspicuity code at once and may add a heading clause or drop the termination
 * phrase at random. It then builds either a free call to the next unit on its frequency or a
 * frequency change approval. OnScriptComplete resets service and squawk state, refreshes the
 * controller's actions and, only when there is a next unit, tunes the radio to that unit's
 * frequency.
 */
using UnityEngine;

using static FrequencyManagement.FlightServiceSquawkPool;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// UK FIS unit: the "leaving my area" step. The leaving aircraft is put on the
    /// conspicuity code and told to free call the next unit, or given a frequency change
    /// when there is no next unit.
    /// </summary>
    public class UK_VFR_FisFreeCallScript : ScriptGenerator
    {
        private readonly FisUnit nextUnit; // null when there is no next unit

        public UK_VFR_FisFreeCallScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, FisUnit nextUnit)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.nextUnit = nextUnit;
        }

        public override Script GenerateScript()
        {
            string conspicuityCode = GetConspicuityCode(ControllerAI.VFRAIRegion);
            // Read before any reset, so the termination phrase names the service the aircraft was
            // on.
            var serviceBeforeTerm = TargetAircraft.AircraftStateFlags.flightServiceType;
            TargetAircraft.AircraftStateFlags.assignedSquawk = conspicuityCode;

            // UK terminates the Flight Information Service as the aircraft leaves the unit.
            string readbackPhrase = ScriptCommon.UkServiceTerminated(serviceBeforeTerm);

            Script script = new Script(OnScriptComplete);

            string signoff      = ScriptCommon.Signoff(ControllerAI.Region, ControllerAI.CommonData, includeGoodFlight: false);
            // The pilot's signoff uses the aircraft's region, and the controller's signoff uses
            // the controller's region.
            string talkPhrase   = ScriptCommon.Signoff(TargetAircraft.AircraftData.Region, ControllerAI.CommonData, includeGoodFlight: false);

            // Filled at random with ' now to the ' followed by the cardinal direction of the
            // aircraft's true heading.
            string headingSpokenClause = "";
            if (Random.value < 0.50f) // 50% chance for heading at switch.
                headingSpokenClause = " now to the " + StringUtilities.GetCompassDirectionCardinal(TargetAircraft.AircraftData.HeadingTrue);

            // About one release in four leaves out the termination phrase. Otherwise the phrase
            // follows the heading clause after a comma.
            string terminationSuffix = Random.value < 0.25f ? string.Empty : ", " + readbackPhrase;

            atcComm = script.NewAtcCommunication();

            if (nextUnit != null)
            {
                // The next unit's frequency is always formatted with ICAO phraseology, regardless
                // of the controller's region.
                TextSpeakPhrase freqPhrase = StringUtilities.ReturnTextSpeakFrequencyByComm(nextUnit.frequency, Phraseology.ICAO);

                atcComm.transmission.NewPhrase(
                    callsignText   + ", leaving my area" + headingSpokenClause + terminationSuffix + ", squawk conspicuity, free call " + nextUnit.radioCallsign      + " " + freqPhrase.text  + signoff  + ".",
                    callsignSpoken + ", leaving my area" + headingSpokenClause + terminationSuffix + ", squawk conspicuity, free call " + nextUnit.radioCallsignSpoken + " " + freqPhrase.speak + signoff  + ".");

                atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", conspicuityCode);
                atcComm.infoBoxItemData.additive = false;

                pilotComm          = script.NewPilotCommunication();
                action             = pilotComm.NewAction(TargetAircraft, ControllerAI.CommonData,
                    "Readback", true,
                    "Free call " + nextUnit.radioCallsign      + " " + freqPhrase.text  + ", squawk conspicuity, " + callsignText   + talkPhrase + ".",
                    "Free call " + nextUnit.radioCallsignSpoken + " " + freqPhrase.speak + ", squawk conspicuity, " + callsignSpoken + talkPhrase + ".");

                // The readback must contain the frequency text as a RadioExact keyword. A null
                // frequency text becomes an empty keyword rather than a null one.
                evaluator          = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword(freqPhrase.text ?? "", KeywordParseRule.RadioExact);

                evaluator.atcResponse.NewPhrase("free call " + nextUnit.radioCallsign      + " " + freqPhrase.text,
                                                "free call " + nextUnit.radioCallsignSpoken + " " + freqPhrase.speak);
            }
            else
            {
                // No next unit: release to frequency change with conspicuity.
                atcComm.transmission.NewPhrase(
                    callsignText   + ", leaving my area" + headingSpokenClause + terminationSuffix + ", squawk conspicuity, frequency change approved" + signoff  + ".",
                    callsignSpoken + ", leaving my area" + headingSpokenClause + terminationSuffix + ", squawk conspicuity, frequency change approved" + signoff  + ".");

                atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", conspicuityCode);
                atcComm.infoBoxItemData.additive = false;

                pilotComm          = script.NewPilotCommunication();
                action             = pilotComm.NewAction(TargetAircraft, ControllerAI.CommonData,
                    "Readback", true, "Squawk conspicuity, " + callsignText   + talkPhrase + ".", "Squawk conspicuity, " + callsignSpoken + talkPhrase + ".");
                // Without a next unit, only 'squawk' is checked.
                evaluator          = action.parseEntry.NewEvaluator(true);
                evaluator.NewKeyword("squawk");

                evaluator.atcResponse.NewPhrase("Confirm squawk conspicuity.", "Confirm squawk conspicuity.");
            }

            return script;
        }

        public override void OnScriptComplete()
        {
            TargetAircraft.AircraftStateFlags.ResetFlightServiceState();
            ControllerAI.UnannounceAircraft(TargetAircraft);

            TargetAircraft.AircraftStateFlags.ResetSquawkVerification();
            ControllerAI.TryRefreshActions(TargetAircraft);

            // Auto-tuning runs after the refresh, using the same frequency the controller read
            // out.
            if (nextUnit != null)
                ControllerAI.TryAutoTuneRadio(TargetAircraft, nextUnit.frequency);
        }
    }
}
