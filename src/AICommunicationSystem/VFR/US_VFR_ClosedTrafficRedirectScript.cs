/*
 * Answers a VFR pilot who asks for closed-traffic circuits. If the pilot already called the
 * facility used for this, ATC only says to call back when ready to taxi. Otherwise ATC points them
 * to ground, or to tower when there is no ground frequency, and expects an acknowledgement.
 * GenerateScript records the chosen frequency in tsNextFreq and hasNextFreq, and OnScriptComplete
 * later reads them to auto-tune the radio, so these fields carry state between the two calls.
 */
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// ATC response when a pilot calls tower/ground requesting airspace entry for VFR closed-traffic circuits.
    /// </summary>
    public class US_VFR_ClosedTrafficRedirectScript : ScriptGenerator
    {
        /// <summary>
        /// Frequency the pilot is sent to. It is only meaningful when hasNextFreq is true.
        /// </summary>
        private TextSpeakPhrase tsNextFreq;
        private bool hasNextFreq;

        public US_VFR_ClosedTrafficRedirectScript(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            // Chosen once, so every phrase in this script uses the same prefix.
            string rogerOkay = ReturnAcknowledgementPrefix();

            // Controller's airport for frequency lookup
            Airport currentAirport = ControllerAI.Airport;
            // Without an airport no frequency can be looked up, so only a bare acknowledgement is
            // sent. hasNextFreq stays false, so OnScriptComplete does nothing.
            if (currentAirport == null)
            {
                atcComm = script.NewAtcCommunication(false);
                atcComm.transmission.NewPhrase(
                    callsignText + ", " + rogerOkay + "closed traffic.",
                    callsignSpoken + ", " + rogerOkay + "closed traffic.");
                return script;
            }

            string planDepartRunway = TargetAircraft.FlightPlan.planDepartRunway;

            TextSpeakPhrase tsGround = StringUtilities.ReturnTextSpeakFrequencyByAirport(
                currentAirport.icaoId, Frequency.Ground, ControllerAI.Region, commonData, planDepartRunway);
            // A frequency is treated as absent when its text is null or empty.
            bool hasGroundFreq = !string.IsNullOrEmpty(tsGround.text);

            TextSpeakPhrase tsTower = StringUtilities.ReturnTextSpeakFrequencyByAirport(
                currentAirport.icaoId, Frequency.Tower, ControllerAI.Region, commonData, planDepartRunway);
            bool hasTowerFreq = !string.IsNullOrEmpty(tsTower.text);

            string calledFreqText = ControllerAI.CommDetails?.commValue;
            // The frequency expected for circuit requests is ground when it exists, else tower,
            // else null. For example, an airport with only a tower frequency expects the tower
            // text.
            string expectedSfCircuitFreq = hasGroundFreq ? tsGround.text : (hasTowerFreq ? tsTower.text : null);

            bool pilotCalledGround = ControllerAI.CommDetails != null
                && ControllerAI.CommDetails.frequency == Frequency.Ground;
            // The pilot is on the right frequency if the called comm is of ground type, or if the
            // called value equals the expected text exactly. A null or empty called value never
            // matches.
            bool pilotCalledSfCircuitFreq = pilotCalledGround
                || (!string.IsNullOrEmpty(calledFreqText)
                    && calledFreqText == expectedSfCircuitFreq);

            atcComm = script.NewAtcCommunication(false);
            // Two alternative phrasings are added and no pilot communication follows. hasNextFreq
            // stays false, so no auto-tune happens.
            if (pilotCalledSfCircuitFreq)
            {
                atcComm.transmission.NewPhrase(
                    callsignText + ", " + rogerOkay + "closed traffic. Call me back when ready to taxi.",
                    callsignSpoken + ", " + rogerOkay + "closed traffic. Call me back when ready to taxi.");
                atcComm.transmission.NewPhrase(
                    callsignText + ", " + rogerOkay + "closed traffic. No clearance required, call when ready to taxi.",
                    callsignSpoken + ", " + rogerOkay + "closed traffic. No clearance required, call when ready to taxi.");
                return script;
            }

            // Not on ground: point to ground first, then tower
            if (hasGroundFreq)
            {
                tsNextFreq = tsGround;
                hasNextFreq = true;
            }
            else if (hasTowerFreq)
            {
                tsNextFreq = tsTower;
                hasNextFreq = true;
            }

            // Reached only when neither a ground nor a tower frequency exists. The atcComm created
            // above gets the no-clearance phrase.
            if (!hasNextFreq)
            {
                atcComm.transmission.NewPhrase(
                    callsignText + ", " + rogerOkay + "closed traffic. No clearance required.",
                    callsignSpoken + ", " + rogerOkay + "closed traffic. No clearance required.");
                return script;
            }

            // Follows the same precedence as the selection above: ground wins whenever it exists,
            // so the spoken label and the frequency always agree.
            string nextFreqTypeWords = hasGroundFreq ? "ground" : "tower";
            atcComm.transmission.NewPhrase(
                callsignText + ", " + rogerOkay + "closed traffic. Contact " + nextFreqTypeWords + " " + tsNextFreq.text + " when ready to taxi.",
                callsignSpoken + ", " + rogerOkay + "closed traffic. Contact " + nextFreqTypeWords + " " + tsNextFreq.speak + " when ready to taxi.");
            atcComm.transmission.NewPhrase(
                callsignText + ", for closed traffic contact " + nextFreqTypeWords + " " + tsNextFreq.text + " when ready to taxi.",
                callsignSpoken + ", for closed traffic contact " + nextFreqTypeWords + " " + tsNextFreq.speak + " when ready to taxi.");
            atcComm.infoBoxItemData.NewInfoBoxItem(
                hasGroundFreq ? "Ground Frequency" : "Tower Frequency",
                tsNextFreq.text);
            atcComm.infoBoxItemData.additive = true;

            string signoff = ScriptCommon.Signoff(TargetAircraft.AircraftData.Region, commonData, false);
            pilotComm = script.NewPilotCommunication(false);
            action = pilotComm.NewAction(
                TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction, true, "", "");
            action.transmission.NewPhrase(
                StringUtilities.CapitalizeFirstInSentence(nextFreqTypeWords) + " " + tsNextFreq.text + " when ready, " + callsignText + signoff + ".",
                StringUtilities.CapitalizeFirstInSentence(nextFreqTypeWords) + " " + tsNextFreq.speak + " when ready, " + callsignSpoken + signoff + ".");
            action.transmission.NewPhrase(
                "Over to " + nextFreqTypeWords + " when ready to taxi, " + callsignText + signoff + ".",
                "Over to " + nextFreqTypeWords + " when ready to taxi, " + callsignSpoken + signoff + ".");
            // The evaluator gets no keywords and passOnAnyResponse is set, so the acknowledgement
            // is not checked against specific words.
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            evaluator.passOnAnyResponse = true;

            return script;
        }

        private static string ReturnAcknowledgementPrefix()
        {
            // Random.Range with int arguments excludes the maximum, so idx is 0, 1 or 2. Each
            // prefix, including none, has a one-in-three chance.
            int idx = Random.Range(0, 3);
            switch (idx)
            {
                case 0:
                    return "roger, ";
                case 1:
                    return "okay, ";
                default:
                    return string.Empty;
            }
        }

        public override void OnScriptComplete()
        {
            // Skips tuning on every path that never picked a frequency: the same-frequency path,
            // the no-airport path and the no-frequency path.
            if (!hasNextFreq)
            {
                return;
            }
            ControllerAI.TryAutoTuneRadio(TargetAircraft, tsNextFreq.text);
        }
    }
}
