/*
 * Builds an IFR release in which the controller releases the aircraft with a void time, a
 * contact-by time and the current Zulu time, can approve a frequency change, and the pilot reads
 * back. A player who has not yet identified first goes through a callsign verification step, which
 * receives this instance. When the exchange completes, the aircraft is flagged as holding takeoff
 * clearance.
 */
using UnityEngine;
using AICommunicationSystem.IFR;

namespace AICommunicationSystem.IFR
{
    public class HoldForReleaseClearanceScript : ScriptGenerator
    {
        private string commName = string.Empty;
        private CommonData commonData;
        private bool skipCallsign;

        public HoldForReleaseClearanceScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsign) : base(targetAircraft, controllerAI, isProxy)
        {
            this.skipCallsign = skipCallsign;
        }

        public override Script GenerateScript()
        {
            commonData = ControllerAI.CommonData;

            Script script = new Script(OnScriptComplete);

            // The sim's Zulu seconds of the day are split into hours and minutes; e.g. 50700
            // seconds gives 14 and 5.
            System.TimeSpan zulu = System.TimeSpan.FromSeconds(commonData.PlayerData.simZuluSecondsOfDay);
            int zuluHours = zulu.Hours;
            int zuluMinutes = zulu.Minutes;

            TextSpeakPhrase tsNowTime = StringUtilities.ReturnTextSpeakTime(zuluHours, zuluMinutes);
            // The void and contact times use the minutes as rounded by RoundToNearestFive, with a
            // third argument of 30 and 20 respectively; the current-time phrase uses the raw
            // minutes.
            TextSpeakPhrase tsContactTime = StringUtilities.ReturnTextSpeakTime(zuluHours, ExtensionMethods.RoundToNearestFive(zuluMinutes), 30);
            TextSpeakPhrase tsReleaseTime = StringUtilities.ReturnTextSpeakTime(zuluHours, ExtensionMethods.RoundToNearestFive(zuluMinutes), 20);

            // The frequency-change sentence is appended when the controller is a center or its
            // frequency differs from the airport's departure frequency type; otherwise the string
            // is empty.
            string commNameFreqChanged = ControllerAI.IsCenter || ControllerAI.CommDetails.frequency != ControllerAI.Airport.GetDepartureFrequencyType() ? " Frequency change approved." : string.Empty;

            TextSpeakPhrase additionalMessage = new TextSpeakPhrase("clearance void if not off by " +
                tsReleaseTime.text + " Zulu, if not off by " + tsReleaseTime.text +
                " Zulu contact no later than " + tsContactTime.text + " Zulu, time now " + tsNowTime.text + " Zulu." + commNameFreqChanged,
                "clearance void if not off by " + tsReleaseTime.speak + " Zulu, if not off by " + tsReleaseTime.speak +
                " Zulu contact no later than " + tsContactTime.speak + " Zulu, time now " + tsNowTime.speak + " Zulu." + commNameFreqChanged);

            if (TargetAircraft.IsPlayer && !skipCallsign)
            {
                EvaluatorCommunication evalAtcComm = script.NewEvaluatorCommunication(true);
                // This is set before the verify script is created, so a later GenerateScript call
                // on this same instance does not add the callsign step again.
                skipCallsign = true;
                TextSpeakPhrase no_prepend_tsp = new TextSpeakPhrase("Aircraft calling for departure, say callsign.");
                evalAtcComm.pushScriptOnStart = new GenericVerifyCallsignEvaluatorScript(TargetAircraft, ControllerAI, IsProxy, this, no_prepend_tsp);
            }
        
            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(callsignText + ", " + commName + ", released for departure, " + additionalMessage.text + ".",
                 callsignSpoken + "," + commName + ",  released for departure, " + additionalMessage.speak + ".");

            atcComm.infoBoxItemData.NewInfoBoxItem("Release Status", "Cleared");

            pilotComm = script.NewPilotCommunication(false);
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction);

            action.transmission.NewPhrase("Released for departure, " + callsignText + ".", "Released for departure,, " + callsignSpoken + ".");

            evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Standalone);
            evaluator.passOnAnyResponse = true;

            return script;
        }

        /// <summary>
        /// Takeoff clearance is granted only when the whole release exchange completes.
        /// </summary>
        public override void OnScriptComplete()
        {
            TargetAircraft.AircraftStateFlags.hasTakeoffClearance = true;
        }
    }
}
