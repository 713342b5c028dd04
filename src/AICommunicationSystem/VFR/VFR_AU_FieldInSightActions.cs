/*
 * Two arrival report actions. Each builds its phrase and keyword matcher in RegenerateAction and
 * returns a request object from ReturnRequest. The Australian action sends a fixed "field in
 * sight" call and yields an AU_VFR_FieldInSightRequest. The US action builds a tower check-in
 * around the tuned station name and the aircraft's present position, and yields a
 * VFR_TowerJoinCheckInRequest. Both constructors set their fields and then call RegenerateAction,
 * so the transmission and parse entry exist as soon as the object is created.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    // Australian Class C arrival reporting the destination airfield in sight.
    public class AU_VFR_ReportFieldInSightAction : VFRPlayerAction
    {
        public AU_VFR_ReportFieldInSightAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Report Field in Sight";
            actionLlmHint = "AU Class C arrival reporting the destination airfield in sight to approach, triggering the tower handover. Phrases: 'Field in sight.', '{callsign}, field in sight.'";
            priority = 1;
            passIfAnyEvaluatorsFound = true;
            // Called last so the phrase and matcher are built after the name, hint and flags above
            // are set; the callsign forms are read at this point.
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    $"{aircraft.AircraftData.CallsignText}, field in sight.",
                    $"{aircraft.AircraftData.CallsignSpoken}, field in sight.")
            };

            ParseEvaluator parseEvaluator = new ParseEvaluator();
            parseEvaluator.keywords.Add(new ParseKeyword("field in sight", KeywordParseRule.Exact));
            // The shorter "in sight" keyword is also registered, so a report that leaves out the
            // word "field" can still match.
            parseEvaluator.keywords.Add(new ParseKeyword("in sight", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new AU_VFR_FieldInSightRequest(aircraft);
        }
    }

    // US arrival: the pilot checks in with the tower after the handoff from approach.
    public class US_VFR_ArrivalTowerCheckInAction : VFRPlayerAction
    {
        public US_VFR_ArrivalTowerCheckInAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = ScriptCommon.announceOnFreq;
            actionLlmHint = "The pilot is checking in with the tower after being handed off by approach on a US arrival. Phrases: '{Tower}, {callsign}, 7 miles west, inbound.', '{callsign}, with you.', 'checking in'.";
            priority = 1;
            passIfAnyEvaluatorsFound = true;
            RegenerateAction();
        }

        // Check-in wording wraps the aircraft's present position, e.g. "7 miles west, inbound."
        public override void RegenerateAction()
        {
            // With no tuned controller the null-conditional yields null, and the station name
            // falls back to "Tower".
            string commName = aircraft.TunedControllerAI?.CommDetails.commName ?? "Tower";
            // Returns a text form and a spoken form of the position, and each goes into the
            // matching half of the phrase below.
            var (position, positionSpoken) = VFR_PassMessageForServiceAction.ResolvePresentPosition(aircraft);

            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    $"{commName}, {aircraft.AircraftData.CallsignText}, {position}, inbound.",
                    $"{commName}, {aircraft.AircraftData.CallsignSpoken}, {positionSpoken}, inbound.")
            };

            ParseEvaluator parseEvaluator = new ParseEvaluator();
            parseEvaluator.keywords.Add(new ParseKeyword("with you", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("inbound", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("checking in", KeywordParseRule.Exact));
            // The station name "tower" is itself a keyword, alongside the check-in wordings.
            parseEvaluator.keywords.Add(new ParseKeyword("tower", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new VFR_TowerJoinCheckInRequest(aircraft);
        }
    }
}
