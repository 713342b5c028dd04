using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Station choice under the Aerodrome Service frequency change: the pilot tells the station
    /// which unit it is changing to.
    /// </summary>
    public class AerodromeServiceChangingToStationAction : VFRPlayerAction
    {
        private readonly string stationName;
        private readonly string freqText;
        private readonly string freqSpeak;

        /// <summary>
        /// A null name or frequency becomes empty, so the concatenations and Split below never see
        /// null.
        /// </summary>
        public AerodromeServiceChangingToStationAction(Aircraft aircraft, CommonData commonData, string stationName, string freqText, string freqSpeak, int actionPriority)
            : base(aircraft, commonData)
        {
            this.stationName = stationName ?? string.Empty;
            this.freqText = freqText ?? string.Empty;
            this.freqSpeak = freqSpeak ?? string.Empty;
            actionName = "To: " + this.stationName;
            actionLlmHint = "The pilot announces they are leaving the frequency for " + this.stationName + ". Phrases: 'changing to " + this.stationName + "'.";
            priority = actionPriority;
            passIfAnyEvaluatorsFound = true;
            isExclusiveSubMenu = true;

            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // The frequency follows the station name only when given.
            string nameText = !string.IsNullOrEmpty(freqText) ? " " + freqText : string.Empty;
            string nameSpeak = !string.IsNullOrEmpty(freqSpeak) ? " " + freqSpeak : string.Empty;

            transmission = new Transmission
            {
                textSpeakPhrases = new List<TextSpeakPhrase>()
                {
                    new TextSpeakPhrase(
                        aircraft.AircraftData.CallsignText + ", changing to " + stationName + nameText + ".",
                        aircraft.AircraftData.CallsignSpoken + ", changing to " + stationName + nameSpeak + ".")
                }
            };

            ParseEvaluator parseEvaluator = new ParseEvaluator();
            parseEvaluator.keywords.Add(new ParseKeyword("changing to", KeywordParseRule.Exact));
            // Each word of the station name becomes its own lower-cased keyword.
            foreach (string token in stationName.Split(' '))
            {
                if (!string.IsNullOrEmpty(token))
                {
                    parseEvaluator.keywords.Add(new ParseKeyword(token.ToLowerInvariant(), KeywordParseRule.Exact));
                }
            }

            if (!string.IsNullOrEmpty(freqText))
            {
                parseEvaluator.keywords.Add(new ParseKeyword(freqText, KeywordParseRule.RadioExact));
            }

            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // The chosen station and its frequency are recorded with the change, and the sub-menu
            // is closed.
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            flags.showChangingFrequencySubMenu = false;
            flags.requestedFrequencyChangeStation = stationName;
            flags.requestedFrequencyChangeComm = freqText;
            return new AerodromeServiceChangingFrequencyRequest(aircraft);
        }
    }
}
