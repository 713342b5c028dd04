/*
 * Handles a VFR aircraft that calls clearance delivery at a US field. ATC tells it to contact
 * ground, the pilot reads back the ground frequency, and on completion the radio is auto-tuned to
 * that frequency. The base class handles callsign verification and calls the two hooks here.
 */
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    public class US_VFR_RequestClearanceScript : VFR_RequestClearanceScriptBase
    {
        public US_VFR_RequestClearanceScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsign)
            : base(targetAircraft, controllerAI, isProxy, skipCallsign)
        {
        }

        protected override TextSpeakPhrase GetCallsignVerificationPhrase()
        {
            return new TextSpeakPhrase("Aircraft calling clearance, say callsign.");
        }

        protected override void BuildRequestClearanceCommunication(Script script, CommonData commonData, Airport currentAirport)
        {
            // Looks up the ground frequency for the airport the base class resolved as closest,
            // using that airport's region rather than the controller's.
            TextSpeakPhrase tsGround = StringUtilities.ReturnTextSpeakFrequencyByAirport(
                currentAirport.icaoId, Frequency.Ground, currentAirport.region, commonData, TargetAircraft.FlightPlan.planDepartRunway);

            atcComm = script.NewAtcCommunication(false);
            // Three alternative phrasings are added. Only the first names the facility, taken from
            // CommDetails.commName.
            atcComm.transmission.NewPhrase(
                callsignText + ", " + ControllerAI.CommDetails.commName + ", VFR aircraft contact ground on " + tsGround.text + ".",
                callsignSpoken +", " + ControllerAI.CommDetails.commName + ", VFR aircraft contact ground on " + tsGround.speak + ".");
            atcComm.transmission.NewPhrase(
                callsignText + ", for VFR departure, contact ground on " + tsGround.text + ".",
                callsignSpoken + ", for VFR departure, contact ground on " + tsGround.speak + ".");
            atcComm.transmission.NewPhrase(
                callsignText + ", contact ground " + tsGround.text + " for VFR.",
                callsignSpoken + ", contact ground " + tsGround.speak + " for VFR.");

            pilotComm = script.NewPilotCommunication(false);
            action = pilotComm.NewAction(
                TargetAircraft, commonData, "Readback", true,
                "Contact ground " + tsGround.text + ", " + callsignText + ".",
                "Contact ground " + tsGround.speak + ", " + callsignSpoken + ".");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            // Matched RadioExact against the spoken form of the frequency, so the readback must
            // carry the ground frequency. A null spoken form is passed as an empty string.
            evaluator.NewKeyword(tsGround.speak ?? "", KeywordParseRule.RadioExact, "", "");
        }

        protected override void OnRequestClearanceScriptComplete()
        {
            // The closest airport is looked up again at completion rather than reused from
            // generation, so the tuned ground frequency belongs to the aircraft's closest field at
            // that moment.
            Airport closestAirport = TargetAircraft.ReturnClosestAirport();
            TextSpeakPhrase tsGround = StringUtilities.ReturnTextSpeakFrequencyByAirport(
                closestAirport.icaoId, Frequency.Ground, closestAirport.region, ControllerAI.CommonData, TargetAircraft.FlightPlan.planDepartRunway);
            ControllerAI.TryAutoTuneRadio(TargetAircraft, tsGround.text);
        }
    }
}
