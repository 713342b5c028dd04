/*
 * Builds the report a listed transit aircraft makes at its VRPs, choosing one of three targets
 * from the aircraft's state flags when it is constructed: the entry VRP until entry has been
 * reported, then the exit VRP, or clear of the zone when no VRP name is left. The choice is held
 * in readonly fields, so RegenerateAction keeps the same target and the action has to be
 * constructed again after the flags change.
 */
namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// "Report at VRP" action for listed transit aircraft: reports entering at the entry point
    /// until that has been reported, then overhead the exit point, or clear of the zone when there is none.
    /// </summary>
    public class VFR_ReportTransitVrpAction : VFRPlayerAction
    {
        private readonly string target;
        private readonly bool isClear;
        private readonly bool isEntry;

        public VFR_ReportTransitVrpAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            // An entry already reported, or an empty entry name, moves on to the exit. With no
            // exit name either, the report becomes clear of the zone, even straight after
            // entering.
            if (!flags.hasReportedTransitEntry && !string.IsNullOrEmpty(flags.transitVrpEntryName))
            {
                target = flags.transitVrpEntryName;
                isEntry = true;
            }
            else if (!string.IsNullOrEmpty(flags.transitVrpExitName))
            {
                target = flags.transitVrpExitName;
            }
            else
            {
                isClear = true;
            }

            actionName = isClear ? "Report Clear of Zone" : (isEntry ? "Report Entering at " + target : "Report " + target);
            actionLlmHint = "The pilot is reporting entering the zone at the entry point, overhead the exit point, or clear of the control zone.";
            passIfAnyEvaluatorsFound = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            string message = isClear ? "clear of the zone" : (isEntry ? $"entering the zone at {target}" : $"overhead {target}");
            transmission = new Transmission();
            transmission.textSpeakPhrases = new System.Collections.Generic.List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    $"{aircraft.AircraftData.CallsignText}, {message}.",
                    $"{aircraft.AircraftData.CallsignSpoken}, {message}.")
            };

            ParseEvaluator parser = new ParseEvaluator();
            if (isClear)
            {
                parser.keywords.Add(new ParseKeyword("clear", KeywordParseRule.Exact, "", ""));
                parser.keywords.Add(new ParseKeyword("leaving", KeywordParseRule.Exact, "", ""));
            }
            else
            {
                parser.keywords.Add(new ParseKeyword("overhead", KeywordParseRule.Exact, "", ""));
                if (isEntry)
                {
                    parser.keywords.Add(new ParseKeyword("entering", KeywordParseRule.Exact, "", ""));
                }
                // Each word of the VRP name becomes its own lowercase keyword, so a two-word name
                // adds two keywords; empty pieces left by repeated spaces are skipped.
                foreach (string word in target.Split(' '))
                {
                    if (!string.IsNullOrEmpty(word))
                    {
                        parser.keywords.Add(new ParseKeyword(word.ToLowerInvariant(), KeywordParseRule.Exact, "", ""));
                    }
                }
            }
            parseEntry.parseEvaluators.Add(parser);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new VFR_ReportTransitVrpRequest(aircraft);
        }
    }
}
