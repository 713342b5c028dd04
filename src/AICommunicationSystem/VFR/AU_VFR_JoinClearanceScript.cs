/*
 * Builds the Australian join-downwind clearance: the controller gives runway, circuit direction, a
 * circuit altitude limit, wind, QNH and sequence, and the pilot reads back all of these except
 * wind and sequence. GenerateScript registers the aircraft in the airport's circuit queue at build
 * time and keeps the runway in storedRunwayId. OnScriptComplete later passes that runway, with the
 * airport's ICAO id, to SetVFRCircuitActive. Three evaluators check the readback for the runway,
 * the circuit altitude number and the join direction.
 */
using System;
using AICommunicationSystem.VFR;

namespace AICommunicationSystem.VFR
{
    public class AU_VFR_JoinClearanceScript : ScriptGenerator
    {
        /// <summary>
        /// Runway captured when the script is generated, so completion uses that runway even if
        /// assignedRunway changes before the readback finishes.
        /// </summary>
        private string storedRunwayId;

        public AU_VFR_JoinClearanceScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            var commonData = this.ControllerAI.CommonData;
            var script = new Script(OnScriptComplete);
            var flags = this.TargetAircraft.AircraftStateFlags;

            var runwayId = flags.assignedRunway;
            storedRunwayId = runwayId;
            var tsRunway = ScriptCommon.ReturnTextSpeakRunway(runwayId, this.ControllerAI.Region);
            var airport = this.ControllerAI.Airport;
            airport.airportInstance.CircuitManager.RegisterCircuitAircraft(this.TargetAircraft, runwayId);
            // Position 3, for example, appends ", number " with NumberToWords(3); position 1
            // appends nothing.
            int queuePosition = airport.airportInstance.CircuitManager.GetQueuePosition(this.TargetAircraft, runwayId);
            string positionSuffix = queuePosition > 1
                ? ", number " + StringUtilities.NumberToWords(queuePosition)
                : "";
            string joinDirection = VFR_RequestJoinScriptBase.ResolveJoinDirection(
                this.TargetAircraft, airport, runwayId);

            var qnh = airport.llmMetarData.QNH;
            var stringQNH = qnh?.ToString();
            string qnhText = !string.IsNullOrEmpty(stringQNH) ? ", QNH " + stringQNH : "";
            string qnhSpeakText = !string.IsNullOrEmpty(stringQNH)
                ? ", Q N H " + stringQNH
                : "";

            // Wind and QNH are built the same way as in the join-base clearance, and an empty wind
            // result adds no comma.
            string windText = ScriptCommon.ReturnWindAtAirport(this.ControllerAI.Airport, commonData);
            windText = string.IsNullOrEmpty(windText) ? string.Empty : ", " + windText;
            if (!string.IsNullOrEmpty(windText) && windText.Contains("000"))
            {
                windText = windText.Replace("000", "360");
            }

            atcComm = script.NewAtcCommunication(false);
            // The written text puts the altitude as digits followed by "FT", so 1000 gives
            // "1000FT". The spoken form uses NumberToWords followed by " feet".
            atcComm.transmission.NewPhrase(
                $"{this.callsignText}, join {joinDirection} downwind, runway {tsRunway.text}{windText}, not above altitude {airport.vfrCircuitAlt}FT{qnhText}{positionSuffix}, report downwind.",
                this.callsignSpoken + ", join " + joinDirection + " downwind, runway " + tsRunway.speak + windText + ", not above altitude " + StringUtilities.NumberToWords(airport.vfrCircuitAlt) + " feet" + qnhSpeakText + positionSuffix + ", report downwind.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Runway", tsRunway.text);
            atcComm.infoBoxItemData.NewInfoBoxItem("Circuit Direction", joinDirection + " circuit");
            atcComm.infoBoxItemData.NewInfoBoxItem("Altitude Clearance", $"Not above<br>{airport.vfrCircuitAlt} ft");
            // Unlike the join-base clearance, no QNH item is added to the info box here.
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication(false);
            action = pilotComm.NewAction(this.TargetAircraft, commonData, "Readback", true,
                $"Join {joinDirection} downwind, runway {tsRunway.text}, not above altitude {airport.vfrCircuitAlt}FT{qnhText}, wilco, {this.callsignText}.",
                "Join " + joinDirection + " downwind, runway " + tsRunway.speak + ", not above altitude " + StringUtilities.NumberToWords(airport.vfrCircuitAlt) + " feet" + qnhSpeakText + ", wilco, " + this.callsignSpoken + ".");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact, "", "");
            evaluator.atcResponse.NewPhrase("confirm runway " + tsRunway.text, "confirm runway " + tsRunway.speak);
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            // The altitude keyword is the digit string of vfrCircuitAlt, matched with
            // NumericExact; a circuit altitude of 1000 gives the keyword "1000".
            evaluator.NewKeyword($"{airport.vfrCircuitAlt}", KeywordParseRule.NumericExact, "", "");
            evaluator.atcResponse.NewPhrase($"not above {airport.vfrCircuitAlt} feet", "not above " + StringUtilities.NumberToWords(airport.vfrCircuitAlt) + " feet");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            // A null join direction becomes an empty keyword; the ATC response repeats the
            // direction plus "downwind".
            evaluator.NewKeyword(joinDirection ?? "", KeywordParseRule.Exact, "", "");
            evaluator.atcResponse.NewPhrase(joinDirection + " downwind", joinDirection + " downwind");

            return script;
        }

        public override void OnScriptComplete()
        {
            // The airport may be null here, in which case a null ICAO id is passed along with the
            // stored runway before the actions are refreshed.
            this.TargetAircraft.AircraftStateFlags.SetVFRCircuitActive(storedRunwayId, this.ControllerAI.Airport?.icaoId);
            this.ControllerAI.TryRefreshActions(this.TargetAircraft);
        }
    }
}
