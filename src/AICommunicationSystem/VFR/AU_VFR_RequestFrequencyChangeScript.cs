/*
 * Builds the Australian VFR frequency-change approval: the controller approves the change and sets
 * the aircraft to the fixed squawk 1200, the pilot reads it back, and one evaluator checks that
 * the readback contains 1200.
 */
using UnityEngine;
using AICommunicationSystem;
using System.Linq;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// AU VFR specific: Grants airspace exit.
    /// </summary>
    public class AU_VFR_RequestFrequencyChangeScript : VFR_RequestFrequencyChangeScriptBase
    {
        /// <summary>
        /// Fixed code given on every frequency change here, not drawn from the airport's squawk
        /// block.
        /// </summary>
        private const int AU_VFR_SQUAWK = 1200;

        public AU_VFR_RequestFrequencyChangeScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsign)
            : base(targetAircraft, controllerAI, isProxy, skipCallsign)
        {
        }

        protected override TextSpeakPhrase GetCallsignVerificationPhrase()
        {
            return new TextSpeakPhrase("Aircraft calling, say callsign.");
        }

        protected override void BuildFrequencyChangeCommunication(Script script, CommonData commonData)
        {
            // Two signoffs: the controller's uses the controller's region with the third argument
            // true, the pilot's uses the aircraft's region with it false.
            string commonSignoff = ScriptCommon.Signoff(ControllerAI.Region, commonData, true, false);
            string singleSignoff = ScriptCommon.Signoff(TargetAircraft.AircraftData.Region, commonData, false, false);
            // The aircraft's assignedSquawk is overwritten with "1200" before any phrase is built,
            // replacing any code issued earlier.
            TargetAircraft.AircraftStateFlags.assignedSquawk = AU_VFR_SQUAWK.ToString();

            atcComm = script.NewAtcCommunication();
            // Three alternative wordings are registered on the same transmission; all carry the
            // same squawk and signoff, and the single readback and squawk check below serve all of
            // them.
            atcComm.transmission.NewPhrase(callsignText + ", frequency change approved, squawk " + AU_VFR_SQUAWK + commonSignoff + ".",
                                           callsignSpoken + ", frequency change approved, squawk " + AU_VFR_SQUAWK + commonSignoff + ".");
            atcComm.transmission.NewPhrase(callsignText + ", squawk " + AU_VFR_SQUAWK + ", frequency change approved" + commonSignoff + ".",
                                           callsignSpoken + ", squawk " + AU_VFR_SQUAWK + ", frequency change approved" + commonSignoff + ".");
            atcComm.transmission.NewPhrase(callsignText + ", no further ATC service, squawk " + AU_VFR_SQUAWK + ", frequency change approved" + commonSignoff + ".",
                                           callsignSpoken + ", no further ATC service, squawk " + AU_VFR_SQUAWK + ", frequency change approved" + commonSignoff + ".");
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                "Frequency change approved, squawk " + AU_VFR_SQUAWK + singleSignoff + ", " + callsignText + ".",
                "Frequency change approved, squawk " + AU_VFR_SQUAWK + singleSignoff + ", " + callsignSpoken + ".");

            // Only the squawk is checked; unlike the ready-for-departure scripts, no callsign
            // evaluator is added here.
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            evaluator.NewKeyword(AU_VFR_SQUAWK + "", KeywordParseRule.NumericExact, "", "");
            evaluator.atcResponse.NewPhrase("confirm squawk " + AU_VFR_SQUAWK, "confirm squawk " + AU_VFR_SQUAWK);
        }
    }
}
