/*
 * Builds the Australian join-base exchange: the controller clears the aircraft to join base for
 * its assigned runway, adding wind, QNH and circuit sequence, and the pilot reads back runway and
 * QNH. GenerateScript registers the aircraft with the airport's circuit manager while it builds
 * the script, so the circuit queue changes as soon as the script is generated, not when the
 * exchange completes. Two evaluators check the readback: one for the runway and one for the word
 * "base". On completion, OnScriptComplete sets the aircraft's flags to a cleared circuit join and
 * asks the controller to refresh its actions.
 */
using System;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Base join clearance for AU: aircraft joins the base leg of the circuit for the assigned runway.
    /// </summary>
    public class AU_VFR_BaseClearanceScript : ScriptGenerator
    {
        public AU_VFR_BaseClearanceScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            var commonData = this.ControllerAI.CommonData;
            var script = new Script(OnScriptComplete);
            var aircraftStateFlags = this.TargetAircraft.AircraftStateFlags;

            var runwayId = aircraftStateFlags.assignedRunway;
            var tsRunway = ScriptCommon.ReturnTextSpeakRunway(runwayId, this.ControllerAI.Region);
            var airport = this.ControllerAI.Airport;
            airport.airportInstance.CircuitManager.RegisterCircuitAircraft(this.TargetAircraft, runwayId);
            // The queue position is read right after registering for the same runway. Position 2
            // appends ", number " plus NumberToWords(2), while a position of 1 or less appends
            // nothing.
            int queuePosition = airport.airportInstance.CircuitManager.GetQueuePosition(this.TargetAircraft, runwayId);
            string positionSuffix = queuePosition > 1
                ? ", number " + StringUtilities.NumberToWords(queuePosition)
                : "";
            string joinDirection = VFR_RequestJoinScriptBase.ResolveJoinDirection(
                this.TargetAircraft, airport, runwayId);

            var qnh = airport.llmMetarData.QNH;
            // QNH may be null, in which case stringQNH is null and every QNH fragment is left out,
            // including the QNH info box item further down. The spoken form uses "Q N H" as
            // separate letters.
            var stringQNH = qnh?.ToString();
            string qnhText = !string.IsNullOrEmpty(stringQNH) ? ", QNH " + stringQNH : "";
            string qnhSpeakText = !string.IsNullOrEmpty(stringQNH)
                ? ", Q N H " + stringQNH
                : "";

            string windText = ScriptCommon.ReturnWindAtAirport(this.ControllerAI.Airport, commonData);
            windText = string.IsNullOrEmpty(windText) ? string.Empty : ", " + windText;
            // An empty wind result leaves windText empty, so this check is skipped and no leading
            // comma is added.
            if (!string.IsNullOrEmpty(windText) && windText.Contains("000"))
            {
                windText = windText.Replace("000", "360");
            }

            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(
                this.callsignText + ", join " + joinDirection + " base, runway " + tsRunway.text + windText + qnhText + positionSuffix + ", report final.",
                this.callsignSpoken + ", join " + joinDirection + " base, runway " + tsRunway.speak + windText + qnhSpeakText + positionSuffix + ", report final.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Runway", tsRunway.text);
            atcComm.infoBoxItemData.NewInfoBoxItem("Join Type", StringUtilities.CapitalizeFirstLetterInAllWords(joinDirection) + " base");
            if (!string.IsNullOrEmpty(stringQNH))
                atcComm.infoBoxItemData.NewInfoBoxItem("QNH", stringQNH);
            atcComm.infoBoxItemData.additive = false;

            // The pilot readback repeats runway and QNH only; wind and the sequence number appear
            // just in the controller's transmission.
            pilotComm = script.NewPilotCommunication(false);
            action = pilotComm.NewAction(this.TargetAircraft, commonData, "Readback", true,
                "Join " + joinDirection + " base, runway " + tsRunway.text + qnhText + ", wilco, " + this.callsignText + ".",
                "Join " + joinDirection + " base, runway " + tsRunway.speak + qnhSpeakText + ", wilco, " + this.callsignSpoken + ".");
            // Each evaluator appended with Join checks one readback element and carries its own
            // ATC response. For example, a runway keyword under RunwayExact pairs with "confirm
            // runway" plus the runway.
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact, "", "");
            evaluator.atcResponse.NewPhrase("confirm runway " + tsRunway.text, "confirm runway " + tsRunway.speak);
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            // The keyword is the literal word "base", not the join direction; the response still
            // repeats the direction plus "base".
            evaluator.NewKeyword("base", KeywordParseRule.Exact, "", "");
            evaluator.atcResponse.NewPhrase(joinDirection + " base", joinDirection + " base");

            return script;
        }

        public override void OnScriptComplete()
        {
            // Completion clears the overhead-join flag, records that circuit intentions were
            // reported and grants VFR clearance. When the controller has an airport, it also
            // records that airport's ICAO id, and the refresh comes last so it sees these flags.
            this.TargetAircraft.AircraftStateFlags.isOverheadJoin = false;
            this.TargetAircraft.AircraftStateFlags.hasReportedCircuitIntentions = true;
            this.TargetAircraft.AircraftStateFlags.SetHasVFRClearance(true);
            if (this.ControllerAI.Airport != null)
                this.TargetAircraft.AircraftStateFlags.vfrCircuitAirportIcao = this.ControllerAI.Airport.icaoId;
            this.ControllerAI.TryRefreshActions(this.TargetAircraft);
        }
    }
}
