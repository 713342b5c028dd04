/*
 * Supplies the Australian straight-in clearance body for the straight-in base class, which
 * provides the airport, runway phrase, traffic information and common data used here. The
 * controller clears a straight-in approach with wind, QNH and traffic and asks for a final report.
 * The pilot reads back runway and QNH, and one evaluator checks the runway.
 */
using System;

namespace AICommunicationSystem.VFR
{
    public class AU_VFR_StraightInClearanceScript : VFR_StraightInClearanceScriptBase
    {
        public AU_VFR_StraightInClearanceScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        protected override void BuildStraightInCommunication(Script script)
        {
            // QNH comes from currentAirport, while the wind below is read from the controller's
            // airport. A null QNH drops every QNH fragment and the QNH info box item.
            var qnh = currentAirport.llmMetarData.QNH;
            var stringQNH = qnh?.ToString();
            string qnhText = !string.IsNullOrEmpty(stringQNH) ? ", QNH " + stringQNH : "";
            string qnhSpeakText = !string.IsNullOrEmpty(stringQNH)
                ? ", Q N H " + stringQNH
                : "";

            string windText = ScriptCommon.ReturnWindAtAirport(this.ControllerAI.Airport, commonData);
            windText = string.IsNullOrEmpty(windText) ? string.Empty : ", " + windText;
            if (!string.IsNullOrEmpty(windText) && windText.Contains("000"))
            {
                windText = windText.Replace("000", "360");
            }

            atcComm = script.NewAtcCommunication(false);

            // Two phrasings, "make" and "cleared", are added to the same transmission; both carry
            // the same runway, wind, QNH and traffic parts.
            atcComm.transmission.NewPhrase(
                this.callsignText + ", make straight-in approach, runway " + tsRunway.text + windText + qnhText + trafficInfo + ", report final.",
                this.callsignSpoken + ", make straight-in approach, runway " + tsRunway.speak + windText + qnhSpeakText + trafficInfo + ", report final.");

            atcComm.transmission.NewPhrase(
                this.callsignText + ", cleared straight-in approach, runway " + tsRunway.text + windText + qnhText + trafficInfo + ", report final.",
                this.callsignSpoken + ", cleared straight-in approach, runway " + tsRunway.speak + windText + qnhSpeakText + trafficInfo + ", report final.");

            atcComm.infoBoxItemData.NewInfoBoxItem("Runway", tsRunway.text);
            atcComm.infoBoxItemData.NewInfoBoxItem("Join Type", "Straight-In");
            if (!string.IsNullOrEmpty(stringQNH))
                atcComm.infoBoxItemData.NewInfoBoxItem("QNH", stringQNH);
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication(false);
            // Traffic information and wind appear only in the controller's phrases; the readback
            // holds runway and QNH.
            action = pilotComm.NewAction(this.TargetAircraft, commonData, "Readback", true,
                "Straight-in approach, runway " + tsRunway.text + qnhText + ", wilco, " + this.callsignText + ".",
                "Straight-in approach, runway " + tsRunway.speak + qnhSpeakText + ", wilco, " + this.callsignSpoken + ".");
            // A runway keyword is paired with a "confirm straight-in runway" response rather than
            // the plain "confirm runway" used by the circuit joins.
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact, "", "");
            evaluator.atcResponse.NewPhrase("confirm straight-in runway " + tsRunway.text,
                "confirm straight-in runway " + tsRunway.speak);
        }
    }
}
