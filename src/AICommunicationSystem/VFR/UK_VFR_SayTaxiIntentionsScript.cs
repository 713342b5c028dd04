/*
 * Gives the UK wording for asking a VFR pilot on the ground to state intentions. At a no-radar
 * field, ATC says "pass your message" with the airport name and a one-time greeting, and the
 * circuits and departure choices begin with the callsign and airframe. The departure choice names
 * the flight's destination when it differs from this airport. Otherwise it uses the same prompts
 * and choices as the AU version. The base class adds the cancel-or-retry evaluator after this
 * communication.
 */
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// UK ATC/pilot exchange for VFR taxi-intentions verification.
    /// At no-radar fields the pilot phrasing includes the airframe and,
    /// when known, the destination of the VFR flight.
    /// </summary>
    public class UK_VFR_SayTaxiIntentionsScript : VFR_SayTaxiIntentionsScriptBase
    {
        public UK_VFR_SayTaxiIntentionsScript(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy,
            bool failureToUnderstand)
            : base(targetAircraft, controllerAI, isProxy, failureToUnderstand)
        {
        }

        protected override void BuildSayIntentionsCommunication(Script script, CommonData commonData)
        {
            // Computed once, because it drives both the ATC prompt and the wording of the pilot
            // choices.
            bool isNoRadar = VFR_TaxiRequestAction.IsUkNoRadarField(TargetAircraft, commonData);

            // The say-again branch takes precedence, so a no-radar field still gets the plain
            // repeat request when the transmission was not understood.
            if (failureToUnderstand)
            {
                atcComm = script.NewAtcCommunication(false);
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, you broke up, say again.",
                    $"{callsignSpoken}, you broke up, say again.");
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, I didn't get your last transmission, say again.",
                    $"{callsignSpoken}, I didn't get your last transmission, say again.");
            }
            else if (isNoRadar)
            {
                string airportName = ControllerAI.CommDetails.commName;
                string greetingOnce = ScriptCommon.GreetingOnce(commonData, TargetAircraft);
                // The greeting is trimmed and given one leading space. With greeting G the call
                // reads "{callsign}, {airport}, G pass your message."; with no greeting it reads
                // "{callsign}, {airport}, pass your message."
                string greetingClause = !string.IsNullOrEmpty(greetingOnce) ? $" {greetingOnce.Trim()}" : "";

                atcComm = script.NewAtcCommunication(false);
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, {airportName},{greetingClause} pass your message.",
                    $"{callsignSpoken}, {airportName},{greetingClause} pass your message.");
            }
            else
            {
                atcComm = script.NewAtcCommunication(false);
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, roger, please say intentions.",
                    $"{callsignSpoken}, roger, please say intentions.");
            }

            string prefixText = "";
            string prefixSpeak = "";
            if (isNoRadar)
            {
                // A null airframe name falls back to "aircraft", so the prefix always reads
                // "{callsign}, {airframe}, ".
                string airframe = TargetAircraft.AircraftData.AirframeName ?? "aircraft";
                prefixText = $"{callsignText}, {airframe}, ";
                prefixSpeak = $"{callsignSpoken}, {airframe}, ";
            }

            string departurePhraseText = "for VFR departure";
            string departurePhraseSpeak = "for VFR departure";
            if (isNoRadar)
            {
                // The destination label replaces "for VFR departure" only when a destination is
                // set and differs from this airport's ICAO ID. A null airport makes the comparison
                // against null, so any non-empty destination passes.
                string originIcao = TargetAircraft.FlightPlan?.planDestinationIcao;
                if (!string.IsNullOrEmpty(originIcao) &&
                    originIcao != ControllerAI.Airport?.icaoId)
                {
                    var (origText, origSpeak) = VFR_PassMessageForServiceAction.ResolveDestinationLabel(
                        TargetAircraft, commonData);
                    departurePhraseText = $"for a VFR flight to {origText}";
                    departurePhraseSpeak = $"for a VFR flight to {origSpeak}";
                }
            }

            pilotComm = script.NewPilotCommunication(false);
            pilotComm.suppressAutoRespond = true;

            // The cancel wording is the same at every field type; only the base class's exact
            // "cancel" keyword routes it.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Cancel Taxi Request", true,
                $"Cancel taxi request, {callsignText}.",
                $"Cancel taxi request, {callsignSpoken}.");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);

            // The no-radar form leads with the callsign and airframe and says "requesting"; the
            // other form ends with the callsign and says "Request".
            string circuitsAction = isNoRadar
                ? $"{prefixText}requesting taxi for circuits."
                : $"Request taxi for circuits, {callsignText}.";
            string circuitsActionSpoken = isNoRadar
                ? $"{prefixSpeak}requesting taxi for circuits."
                : $"Request taxi for circuits, {callsignSpoken}.";
            action = pilotComm.NewAction(TargetAircraft, commonData, "Circuits", true,
                circuitsAction,
                circuitsActionSpoken);
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);

            // With a destination label L at a no-radar field this yields "{callsign}, {airframe},
            // requesting taxi for a VFR flight to L."
            string departureAction = isNoRadar
                ? $"{prefixText}requesting taxi {departurePhraseText}."
                : $"Request taxi {departurePhraseText}, {callsignText}.";
            string departureActionSpoken = isNoRadar
                ? $"{prefixSpeak}requesting taxi {departurePhraseSpeak}."
                : $"Request taxi {departurePhraseSpeak}, {callsignSpoken}.";
            action = pilotComm.NewAction(TargetAircraft, commonData, "VFR Departure", true,
                departureAction,
                departureActionSpoken);
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
        }

        protected override ScriptGenerator CreateRequestTaxiScript()
        {
            // The true skips the callsign check, as in the AU flow.
            return new UK_VFR_RequestTaxiScript(TargetAircraft, ControllerAI, IsProxy, true);
        }
    }
}
