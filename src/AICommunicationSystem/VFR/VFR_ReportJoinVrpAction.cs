/*
 * The VRP name is copied from the aircraft's state once, in the constructor. The action name, the
 * spoken "overhead {VRP}" phrase and the keywords all come from that copy, and ReturnRequest
 * yields a VFR_ReportJoinVrpRequest.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    // "Report Overhead {VRP}" for the routing VRP given in a join clearance. The parse
    // evaluator matches "overhead" plus each VRP token.
    public class VFR_ReportJoinVrpAction : VFRPlayerAction
    {
        readonly string vrpName;

        public VFR_ReportJoinVrpAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            // Captured here only, so a later change to joinRoutingVrpName is not seen by
            // RegenerateAction on this instance.
            vrpName = aircraft.AircraftStateFlags.joinRoutingVrpName;
            // A null or empty name gives the plain "Report Overhead" label and a bare "overhead"
            // phrase.
            actionName = string.IsNullOrEmpty(vrpName) ? "Report Overhead" : $"Report Overhead {vrpName}";
            actionLlmHint = "The pilot is reporting overhead the routing VRP given in the join clearance.";
            passIfAnyEvaluatorsFound = true;
            // Not shown as a button; its keywords are still registered below.
            showAction = false;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            string overhead = string.IsNullOrEmpty(vrpName) ? "overhead" : $"overhead {vrpName}";

            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    $"{aircraft.AircraftData.CallsignText}, {overhead}.",
                    $"{aircraft.AircraftData.CallsignSpoken}, {overhead}.")
            };

            ParseEvaluator parseEvaluator = new ParseEvaluator();
            parseEvaluator.keywords.Add(new ParseKeyword("overhead", KeywordParseRule.Exact));
            if (!string.IsNullOrEmpty(vrpName))
            {
                // Example: "Old Bridge" adds the keywords "old" and "bridge". Empty pieces from
                // repeated spaces are skipped.
                foreach (string token in vrpName.Split(' '))
                {
                    if (!string.IsNullOrEmpty(token))
                        parseEvaluator.keywords.Add(new ParseKeyword(token.ToLowerInvariant(), KeywordParseRule.Exact));
                }
            }
            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new VFR_ReportJoinVrpRequest(aircraft);
        }
    }
}
