using AICommunicationSystem;
using UnityEngine;
using static AICommunicationSystem.ScriptCommon;
using static StringUtilities;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// US variant of the VFR request join script.
    /// - No "say callsign" prompt: the pilot comes up on tower frequency with a
    ///   position report that includes the ATIS information when available.
    /// - The join clearance offers alternatives based on the best join type.
    /// </summary>
    public class US_VFR_RequestJoinScript : VFR_RequestJoinScriptBase
    {
        public US_VFR_RequestJoinScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsignCheck)
            : base(targetAircraft, controllerAI, isProxy, skipCallsignCheck) { }

        /// <summary>
        /// US pilots report their position directly instead of being asked for a callsign, so this
        /// phrase is only the fallback prompt the base class may use.
        /// </summary>
        protected override TextSpeakPhrase GetCallsignVerificationPhrase()
        {
            // The callsign inside the pilot's position report serves as the verification.
            return new TextSpeakPhrase("Aircraft calling tower, say callsign.");
        }

        /// <summary>
        /// Left empty on purpose: the exchange opens with the pilot's own call on tower frequency.
        /// </summary>
        protected override void BuildInitialATCCommunication(Script script)
        {
            // Intentionally empty -- no "say callsign" prompt for US arrivals.
        }

        protected override void BuildPilotPositionReport(Script script, CommonData commonData,
            Airport currentAirport, int distanceMiles, string direction, int altitude)
        {
            string pilotCommName = ControllerAI.CommDetails.commName;
            // The text uses the ATIS letter and the voice uses its phonetic word; both are empty
            // when the airport has no ATIS frequency.
            string commwithInfo = currentAirport.hasAtisFrequency ? ", with information " + currentAirport.atisInformationLetter : "";
            string vocwithInfo  = currentAirport.hasAtisFrequency ? ", with information " + currentAirport.atisInformationPhonetic : "";
            string purpose = TargetAircraft.AircraftStateFlags.lookingForVFRCircuits
                ? "inbound for pattern work"
                : "inbound for landing";

            pilotComm = script.NewPilotCommunication(false);
            action = pilotComm.NewAction(
                aircraft: TargetAircraft,
                commonData: commonData,
                actionName: "Position Report",
                showAction: true,
                textPhrase: $"{pilotCommName}, {callsignText}, {TargetAircraft.AircraftData.AirframeName}, {distanceMiles} miles to the {direction} at {altitude}FT, {purpose}{commwithInfo}, {callsignText}.",
                speakPhrase: $"{pilotCommName}, {callsignSpoken}, {TargetAircraft.AircraftData.AirframeName}, {NumberToWords(distanceMiles)} miles to the {direction} at {NumberToWords(altitude)} feet, {purpose}{vocwithInfo}, {callsignSpoken}.");
            // The pilot's transcription is cached so later steps can reuse what was said in the
            // report.
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
        }

        protected override void BuildAfterPositionReport(Script script, CommonData commonData)
        {
            EvaluatorCommunication afterComm = script.NewEvaluatorCommunication(false);
            Airport ap = ControllerAI.Airport;

            // The best join type is worked out when the script is built, and the alternatives
            // clearance is pushed when this evaluator communication starts.
            VFRJoinType joinType = DetermineBestJoinType(TargetAircraft, ap, ControllerAI);
            afterComm.pushScriptOnStart = new US_VFR_JoinClearanceWithAlternativesScript(
                TargetAircraft, ControllerAI, IsProxy, joinType);
        }
    }
}
