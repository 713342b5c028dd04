/*
 * Offers one station as a choice in the frequency-change sub-menu, storing the station name and
 * optional text and spoken frequency given at construction. RegenerateAction builds "Callsign,
 * request change to <station> <frequency>." along with keywords from the call keyword, each word
 * of the station name, and the frequency text. ReturnRequest writes the station name and frequency
 * text into the aircraft's state flags, closes the sub-menu flag, and returns
 * VFR_ChangingFrequencyRequest. The choice therefore travels through the flags, since the request
 * is given only the aircraft.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Tier 2 station choice under "Request Frequency Change".
    /// </summary>
    public class UK_VFR_ChangingToStationAction : VFRPlayerAction
    {
        private readonly string stationName;
        private readonly string freqText;
        private readonly string freqSpeak;

        public UK_VFR_ChangingToStationAction(Aircraft aircraft, CommonData commonData, string stationName, int actionPriority, string freqText = null, string freqSpeak = null)
            : base(aircraft, commonData)
        {
            // Null arguments become empty strings, so the later concatenation, Split and
            // IsNullOrEmpty checks work on real strings.
            this.stationName = stationName ?? string.Empty;
            this.freqText = freqText ?? string.Empty;
            this.freqSpeak = freqSpeak ?? string.Empty;
            actionName = "To: " + this.stationName;
            priority = actionPriority;
            passIfAnyEvaluatorsFound = true;
            isExclusiveSubMenu = true;

            RegenerateAction();
        }

        /// <summary>
        /// The words of the call before the station name, and the keyword that hears them.
        /// </summary>
        protected virtual string CallWords => "request change to";
        /// <summary>
        /// Subclasses can override this together with CallWords. It becomes the first exact
        /// keyword, ahead of the station-name words.
        /// </summary>
        protected virtual string CallKeyword => "change to";

        public override void RegenerateAction()
        {
            // The frequency follows the station name, with a leading space, only when given.
            // Without one the call ends at the station name.
            string nameText = !string.IsNullOrEmpty(freqText) ? " " + freqText : string.Empty;
            string nameSpeak = !string.IsNullOrEmpty(freqSpeak) ? " " + freqSpeak : string.Empty;

            transmission = new Transmission
            {
                textSpeakPhrases = new List<TextSpeakPhrase>()
                {
                    new TextSpeakPhrase(
                        aircraft.AircraftData.CallsignText + ", " + CallWords + " " + stationName + nameText + ".",
                        aircraft.AircraftData.CallsignSpoken + ", " + CallWords + " " + stationName + nameSpeak + ".")
                }
            };

            ParseEvaluator parseEvaluator = new ParseEvaluator();
            parseEvaluator.keywords.Add(new ParseKeyword(CallKeyword, KeywordParseRule.Exact));
            // Splitting on single spaces leaves empty entries for doubled spaces, and these are
            // skipped; for example, "Farm Radio" adds "farm" and "radio". An empty station name
            // adds no words, leaving only the call keyword and any frequency.
            string[] nameTokens = stationName.Split(' ');
            for (int i = 0; i < nameTokens.Length; i++)
            {
                if (!string.IsNullOrEmpty(nameTokens[i]))
                {
                    parseEvaluator.keywords.Add(new ParseKeyword(nameTokens[i].ToLowerInvariant(), KeywordParseRule.Exact));
                }
            }

            if (!string.IsNullOrEmpty(freqText))
            {
                // The frequency text is matched with the RadioExact rule rather than Exact, and
                // only when a frequency was given.
                parseEvaluator.keywords.Add(new ParseKeyword(freqText, KeywordParseRule.RadioExact));
            }

            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            flags.showChangingFrequencySubMenu = false;
            flags.requestedFrequencyChangeStation = stationName;
            // Unlike the generic change action, which clears these fields, this stores the chosen
            // station and its frequency text.
            flags.requestedFrequencyChangeComm = freqText;
            return new VFR_ChangingFrequencyRequest(aircraft);
        }
    }
}
