/*
 * Offers four one-call variants for an uncontrolled aerodrome, chosen by the Combo value passed to
 * the constructor: start-up alone, airfield information with start-up, radio check with taxi, and
 * airfield information with taxi. That one value drives every step: the menu label and hint,
 * whether the entry is shown, the payload wording, an optional gate or ramp clause, the keyword
 * set, and the flags on the returned AerodromeServiceComboRequest. RegenerateAction reads the
 * currently tuned controller and the aircraft's parking position, so the phrase reflects the state
 * at the time it last ran.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Combined VFR Aerodrome Service actions. Each instance sends one call with
    /// Startup-only, Info+Startup, Radio-Check+Taxi, or Info+Taxi phraseology and
    /// its own radio input evaluators. Only the Startup entry is shown by default.
    /// </summary>
    public class AerodromeServiceComboAction : VFRPlayerAction
    {
        /// <summary>
        /// The switches below name three members and send every other value, including an
        /// out-of-range cast, to the RadioCheckAndTaxi branch.
        /// </summary>
        public enum Combo
        {
            Startup = 0,
            InfoAndStartup = 1,
            RadioCheckAndTaxi = 2,
            InfoAndTaxi = 3
        }

        /// <summary>
        /// Set once in the constructor and read by RegenerateAction and ReturnRequest, so an
        /// instance never changes variant.
        /// </summary>
        private readonly Combo combo;

        public AerodromeServiceComboAction(Aircraft aircraft, CommonData commonData, Combo combo)
            : base(aircraft, commonData)
        {
            this.combo = combo;

            actionName = combo switch
            {
                Combo.Startup          => "Request Start-Up",
                Combo.InfoAndStartup   => "Airfield Info + Start-Up",
                Combo.InfoAndTaxi      => "Airfield Info + Taxi (Departure)",
                _                      => "Radio Check + Taxi (Departure)",
            };

            actionLlmHint = combo switch
            {
                Combo.Startup          => "The pilot requests start-up at an uncontrolled field. Phrases: 'request start-up', 'request start'.",
                Combo.InfoAndStartup   => "The pilot requests airfield information AND start-up in one call.",
                Combo.InfoAndTaxi      => "The pilot requests airfield information AND taxi for VFR departure in one call.",
                _                      => "The pilot requests a radio check AND taxi for VFR departure in one call.",
            };

            passIfAnyEvaluatorsFound = true;
            // Only the Startup variant is created visible; the other three are created with
            // showAction false.
            if (combo != Combo.Startup) showAction = false;

            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // With no tuned controller the call starts straight at the callsign. Otherwise the
            // station's name, capitalised word by word and followed by a comma, comes first.
            string userCommName = aircraft.TunedControllerAI != null
                ? StringUtilities.CapitalizeFirstLetterInAllWords(aircraft.TunedControllerAI.CommDetails.commName) + ", "
                : "";

            Frequency tunedFreq = aircraft.TunedControllerAI != null
                ? aircraft.TunedControllerAI.CommDetails.frequency
                : Frequency.None;
            // Only the radio-check variant uses this. On a Radio or FlightService frequency the
            // payload becomes "radio check, and request taxi information for VFR departure"; on
            // any other frequency it asks for plain taxi.
            string taxiPhrase = (tunedFreq == Frequency.Radio || tunedFreq == Frequency.FlightService)
                ? "request taxi information"
                : "request taxi";

            string payload = combo switch
            {
                Combo.Startup          => "request start-up",
                Combo.InfoAndStartup   => "request airfield information and start-up",
                Combo.InfoAndTaxi      => "request airfield information and taxi for VFR departure",
                _                      => "radio check, and " + taxiPhrase + " for VFR departure",
            };

            // Stays the parameterless phrase unless a taxi variant starts from a Gate or Ramp. In
            // that case ", at <gate name>" is inserted right after the callsign, using the text
            // and spoken gate names in the matching halves.
            TextSpeakPhrase gateTag = new TextSpeakPhrase();
            if (combo == Combo.RadioCheckAndTaxi || combo == Combo.InfoAndTaxi)
            {
                GateDetails atGate = aircraft.AircraftData.AtGate;
                if (atGate != null && (atGate.gateType == GateDetails.GateType.Gate || atGate.gateType == GateDetails.GateType.Ramp))
                {
                    gateTag = new TextSpeakPhrase(
                        ", at " + atGate.TextSpeakGateName.text,
                        ", at " + atGate.TextSpeakGateName.speak);
                }
            }

            transmission = new Transmission
            {
                textSpeakPhrases = new List<TextSpeakPhrase>()
                {
                    new TextSpeakPhrase(
                        userCommName + aircraft.AircraftData.CallsignText + gateTag.text + ", " + payload + ".",
                        userCommName + aircraft.AircraftData.CallsignSpoken + gateTag.speak + ", " + payload + ".")
                }
            };

            // Each variant gets its own keyword list. The start-up-only list holds three spellings
            // of start-up, while the combined variants look for linking words such as "and start"
            // or "check and" that join the two requests in one call.
            ParseEvaluator parseEvaluator = new ParseEvaluator();

            switch (combo)
            {
                case Combo.Startup:
                    parseEvaluator.keywords.Add(new ParseKeyword("start-up", KeywordParseRule.Exact));
                    parseEvaluator.keywords.Add(new ParseKeyword("start up", KeywordParseRule.Exact));
                    parseEvaluator.keywords.Add(new ParseKeyword("startup", KeywordParseRule.Exact));
                    break;

                case Combo.InfoAndStartup:
                    parseEvaluator.keywords.Add(new ParseKeyword("information and start", KeywordParseRule.Exact));
                    parseEvaluator.keywords.Add(new ParseKeyword("info and start", KeywordParseRule.Exact));
                    parseEvaluator.keywords.Add(new ParseKeyword("and start-up", KeywordParseRule.Exact));
                    parseEvaluator.keywords.Add(new ParseKeyword("and start up", KeywordParseRule.Exact));
                    parseEvaluator.keywords.Add(new ParseKeyword("and startup", KeywordParseRule.Exact));
                    break;

                case Combo.InfoAndTaxi:
                    parseEvaluator.keywords.Add(new ParseKeyword("information and", KeywordParseRule.Exact));
                    parseEvaluator.keywords.Add(new ParseKeyword("info and", KeywordParseRule.Exact));
                    parseEvaluator.keywords.Add(new ParseKeyword("information and taxi", KeywordParseRule.Exact));
                    parseEvaluator.keywords.Add(new ParseKeyword("info and taxi", KeywordParseRule.Exact));
                    parseEvaluator.keywords.Add(new ParseKeyword("information and request", KeywordParseRule.Exact));
                    parseEvaluator.keywords.Add(new ParseKeyword("info and request", KeywordParseRule.Exact));
                    parseEvaluator.keywords.Add(new ParseKeyword("and taxi for", KeywordParseRule.Exact));
                    parseEvaluator.keywords.Add(new ParseKeyword("and request taxi", KeywordParseRule.Exact));
                    break;

                default: // RadioCheckAndTaxi
                    parseEvaluator.keywords.Add(new ParseKeyword("radio check and", KeywordParseRule.Exact));
                    parseEvaluator.keywords.Add(new ParseKeyword("check and", KeywordParseRule.Exact));
                    parseEvaluator.keywords.Add(new ParseKeyword("check and taxi", KeywordParseRule.Exact));
                    parseEvaluator.keywords.Add(new ParseKeyword("and request taxi", KeywordParseRule.Exact));
                    break;
            }

            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Maps each variant onto the four request flags. For example, InfoAndTaxi sends
            // airfieldInfo and taxi true and radioCheck and startUp false. Unnamed values get the
            // radio-check-and-taxi flags, consistent with the label and payload defaults above.
            return combo switch
            {
                Combo.Startup          => new AerodromeServiceComboRequest(aircraft, radioCheck: false, airfieldInfo: false, startUp: true,  taxi: false),
                Combo.InfoAndStartup   => new AerodromeServiceComboRequest(aircraft, radioCheck: false, airfieldInfo: true,  startUp: true,  taxi: false),
                Combo.InfoAndTaxi      => new AerodromeServiceComboRequest(aircraft, radioCheck: false, airfieldInfo: true,  startUp: false, taxi: true),
                _                      => new AerodromeServiceComboRequest(aircraft, radioCheck: true,  airfieldInfo: false, startUp: false, taxi: true),
            };
        }
    }
}
