/*
 * Builds the opening call that names the station and the callsign before the pilot states what
 * they want. The station name is read from the tuned controller, may be empty, and also becomes a
 * keyword when present. Selection returns a `VFR_MakeRequestRequest`, and the controller's reply
 * then expects "go ahead".
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Initial VFR call-up: callsign + "with a request" before stating what you want. The controller answers
    /// with its first-contact acknowledgement, whose expected response is "go ahead".
    /// </summary>
    public class VFR_MakeRequestAction : VFRPlayerAction
    {
        public VFR_MakeRequestAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "VFR Request";
            // The hint is built once at construction, so it keeps the station name from that
            // moment. A missing station leaves that part of the hint blank.
            actionLlmHint = "The pilot is opening a call with the controller before saying what they want, with the expected response 'go ahead'. Common phrases: '" + (aircraft.TunedControllerAI?.CommDetails?.commName) + ", " + aircraft.AircraftData.CallsignText + ".', '{facility}, {callsign}, with a request.'";
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // An empty station removes both the prefix and the station keyword below.
            string station = aircraft.TunedControllerAI?.CommDetails?.commName ?? string.Empty;
            string stationPrefix = string.IsNullOrEmpty(station) ? string.Empty : station + ", ";
            transmission = new Transmission();
            // Only the station and callsign are spoken; "with a request" appears in the keywords
            // but not in the phrase.
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    stationPrefix + aircraft.AircraftData.CallsignText + ".",
                    stationPrefix + aircraft.AircraftData.CallsignSpoken + ".")
            };
            var parseEval = new ParseEvaluator();
            // Saying just the station name can match this action, but only when a name is known.
            if (!string.IsNullOrEmpty(station)) parseEval.keywords.Add(new ParseKeyword(station, KeywordParseRule.Exact));
            parseEval.keywords.Add(new ParseKeyword("vfr request", KeywordParseRule.Exact));
            parseEval.keywords.Add(new ParseKeyword("with request", KeywordParseRule.Exact));
            parseEval.keywords.Add(new ParseKeyword("with a request", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(parseEval);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // The returned request carries only the aircraft.
            return new VFR_MakeRequestRequest(aircraft);
        }
    }
}
