using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// US ATC exchange for VFR taxi request intentions.
    /// Includes "Cancel Taxi Request" so the aircraft can abort
    /// before ATC clearance arrives.
    /// </summary>
    public class US_VFR_SayTaxiIntentionsScript : VFR_SayTaxiIntentionsScriptBase
    {
        public US_VFR_SayTaxiIntentionsScript(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy,
            bool failureToUnderstand)
            : base(targetAircraft, controllerAI, isProxy, failureToUnderstand)
        {
        }

        protected override void BuildSayIntentionsCommunication(Script script, CommonData commonData)
        {
            if (failureToUnderstand)
            {
                atcComm = script.NewAtcCommunication(false);
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, you're broken, say again.",
                    $"{callsignSpoken}, you're broken, say again.");
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, readback unreadable, say again.",
                    $"{callsignSpoken}, readback unreadable, say again.");
            }
            else
            {
                atcComm = script.NewAtcCommunication(false);
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, {ControllerAI.CommDetails.commName}, say intentions.",
                    $"{callsignSpoken}, {ControllerAI.CommDetails.commName}, say intentions.");
            }

            pilotComm = script.NewPilotCommunication(false);
            pilotComm.suppressAutoRespond = true;

            // Three pilot action options:
            //   Cancel  — abort the request entirely
            //   Closed Traffic — circuit
            //   VFR Departure  — plain departure
            action = pilotComm.NewAction(TargetAircraft, commonData, "Cancel Taxi Request", true,
                $"Cancel taxi request, {callsignText}.",
                $"Cancel taxi request, {callsignSpoken}.");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);

            action = pilotComm.NewAction(TargetAircraft, commonData, "Closed Traffic", true,
                $"Closed traffic, {callsignText}.",
                $"Closed traffic, {callsignSpoken}.");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);

            action = pilotComm.NewAction(TargetAircraft, commonData, "VFR Departure", true,
                $"VFR departure, {callsignText}.",
                $"VFR departure, {callsignSpoken}.");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
        }

        protected override ScriptGenerator CreateRequestTaxiScript()
        {
            // Here true skips the callsign check on the way back into the taxi-request flow,
            // as in the UK and AU versions, because the callsign has already been established in
            // this exchange.
            return new US_VFR_RequestTaxiScript(TargetAircraft, this.ControllerAI, this.IsProxy, true);
        }
    }
}
