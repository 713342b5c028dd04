/*
 * Builds the approach instruction from approach or center control. It picks the responsible
 * airport, decides whether to ask the pilot to confirm the current ATIS letter, and assembles the
 * facility name, greeting, runway and altimeter. It then routes to a visual phrasing or a
 * procedure phrasing. GenerateScript fills the shared fields before either phrasing method runs,
 * and both methods depend on that order. Both phrasings add info box entries and a readback that
 * must name the exact runway; in ICAO regions with an altimeter, the readback must also give the
 * exact altimeter value.
 */
using UnityEngine;
using AICommunicationSystem.IFR;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// TRACON approach clearance script generated when an aircraft has an active approach
    /// to fly. Branches internally between the visual approach and a published procedure
    /// approach rather than maintaining a separate script class per type.
    /// </summary>
    public class TraconApproachInstructionScript : ScriptGenerator
    {
        // Set in GenerateScript and shared by the approach phrasing methods
        private TextSpeakPhrase tsRunway;
        private TextSpeakPhrase tsAltimeter;
        private Phraseology region;
        private string commName;
        private string altTitle;
        private CommonData commonData;
        /// <summary>
        /// This is the destination airport when the controller is a center, otherwise the
        /// controller's own airport.
        /// </summary>
        private Airport airport;

        // ATIS check (e.g. " advise you have bravo,"), spliced right after the callsign clause and
        // controller intro. Empty when the pilot already reported the current letter.
        // MUST be empty (not null) when unused.
        private TextSpeakPhrase thanksForAtis = new TextSpeakPhrase(string.Empty);

        private bool skipAtisCheck;

        // When set, tells whether the pilot reported the ATIS letter instead of checking the transcription.
        private bool? gaveAtisIndex = null;

        // Greeting phrase; empty for center controllers.
        private string greeting = string.Empty;

        public TraconApproachInstructionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipAtisCheck = false, bool? gaveAtisIndex = null) : base(targetAircraft, controllerAI, isProxy)
        {
            this.skipAtisCheck = skipAtisCheck;
            this.gaveAtisIndex = gaveAtisIndex;
        }

        public override Script GenerateScript()
        {
            commonData  = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);
            bool isCenter = ControllerAI.IsCenter;

            airport = isCenter ? TargetAircraft.ReturnDestAirport() : ControllerAI.Airport;

            int atisIndex = airport.atisInformationIndex;
            // Enumerable.ElementAt indexes the phonetic alphabet by the airport's ATIS index and
            // takes the entry's Value; an index outside the alphabet throws. The letter is the
            // first character, e.g. "Bravo" gives "B".
            string atisPhonetic = System.Linq.Enumerable.ElementAt(ControllerAI.CommonData.PhoneticAlphabet.Alphabet, atisIndex).Value;
            string atisLetter = atisPhonetic[0].ToString();

            region = ControllerAI.Region;
            /////////////////////////////////////////////////////////////////////////////////////
            if(!skipAtisCheck && !isCenter && ControllerAI.Airport != null && ControllerAI.Airport.hasAtisFrequency)
            {
                // This block is reached only for a non-center controller whose airport has an ATIS
                // frequency, and only when the check is not skipped.
                bool pilotMentionedAtis;
                if (this.gaveAtisIndex != null)
                {
                    pilotMentionedAtis = (bool)this.gaveAtisIndex;
                }
                else
                {
                    // The current words are used, falling back to the previous utterance when none
                    // are current; lower-casing makes all matching case-insensitive.
                    System.Collections.Generic.List<string> heard = ControllerAI.CommonData.SpeechTranscription.Words;
                    if (heard.Count == 0) heard = ControllerAI.CommonData.SpeechTranscription.LastWords;
                    string heardJoined = string.Join(" ", heard).ToLower();
                    string letterLower = atisLetter.ToLower();             
                    string phoneticLower = atisPhonetic.ToLower();          
                    // Contains does substring matching, so "information b" also matches inside
                    // "information bravo"; saying "the numbers" or "the weather" also counts as
                    // having the ATIS.
                    pilotMentionedAtis = !string.IsNullOrEmpty(heardJoined) &&
                        (heardJoined.Contains("information " + letterLower) ||
                         heardJoined.Contains("information " + phoneticLower) ||
                         heardJoined.Contains("with " + phoneticLower) ||
                         heardJoined.Contains("we have " + phoneticLower) ||
                         heardJoined.Contains("the numbers") ||
                         heardJoined.Contains("the weather"));
                }

                // Only a pilot who did not mention the ATIS gets a check phrase. Each variant
                // carries a leading space and a trailing comma so it splices between the facility
                // name and the greeting.
                if (!pilotMentionedAtis)
                {
                    if (region == Phraseology.ICAO)
                    {
                        // Random.Range with int bounds excludes the upper bound, so the values 0
                        // and 1 pick between the two ICAO wordings.
                        if (UnityEngine.Random.Range(0, 2) == 0)
                        {
                            thanksForAtis = new TextSpeakPhrase(" verify you have information " + atisLetter + ",",
                                                               " verify you have information " + atisPhonetic + ",");
                        }
                        else
                        {
                            thanksForAtis = new TextSpeakPhrase(" advise you have " + atisLetter + ",",
                                                               " advise you have " + atisPhonetic + ",");
                        }
                    }
                    else
                    {
                        thanksForAtis = new TextSpeakPhrase(" information " + atisLetter + " current,",
                                                           " information " + atisPhonetic + " current,");
                    }
                }
            }
            /////////////////////////////////////////////////////////////////////////////////
            int planAltitude        = int.Parse(TargetAircraft.FlightPlan.planDestinationTransitionAltitude);
            // " Approach" is appended to the facility name before RemoveNameAnomalies unless the
            // airport has a specific approach frequency. For example, commName "Bay" gives " Bay
            // Approach,", keeping the leading space and trailing comma that the phrase builders
            // rely on.
            string approach         = airport != null && airport.hasSpecificApproachFrequency ? "" : " Approach";
            commName                = isCenter ? string.Empty : " " + WordConverter.RemoveNameAnomalies(ControllerAI.CommDetails.commName + approach) + ",";
            // Center controllers get neither a facility name nor a greeting, so their transmission
            // runs straight from the callsign to the rest of the phrase.
            greeting                = isCenter ? string.Empty : ScriptCommon.Greeting(commonData);            
            Airport.ApproachType approachType = TargetAircraft.ReturnApproachType(airport, TargetAircraft.AircraftStateFlags.assignedRunway);
            tsRunway                = ScriptCommon.ReturnTextSpeakRunway(TargetAircraft.AircraftStateFlags.assignedRunway, region);
            
            (string alt, TextSpeakPhrase ta) = StringUtilities.ReturnAltimeterParsed((airport.metar), region);
            // ReturnAltimeterParsed yields an info box title and the altimeter phrase; empty
            // phrase text later means no altimeter is spoken or shown.
            altTitle                = alt;
            tsAltimeter             = ta;            

            // The visual phrasing is used when no approach was selected, the approach type for the
            // runway is Visual and the flight plan's last point is not the approach's first. A
            // selected approach flagged visual also goes visual, and everything else gets the
            // procedure phrasing.
            if (!TargetAircraft.FlightPlan.hasSelectedApproach && approachType == Airport.ApproachType.Visual && !TargetAircraft.FlightPlan.lastInFpIsFirstInApproach)
            {
                VisualApproach(ref script);
            }

            else if (TargetAircraft.FlightPlan.hasSelectedApproach && TargetAircraft.FlightPlan.selectedApproach.isVisual)
            {
                VisualApproach(ref script);
            }

            else
            {
                IlsApproach(ref script);
            }

            return script;
        }

        private void VisualApproach(ref Script script)
        {
            // Without an altimeter, the ATC phrase uses lower-case "expect" mid-sentence while the
            // readback, which starts with this word, uses "Expect"; with an altimeter, both start
            // from the altimeter value.
            bool hasAlt             = !string.IsNullOrEmpty(tsAltimeter.text);
            string altLow           = hasAlt ? tsAltimeter.text + " expect" : "expect";
            string altLowSpeak      = hasAlt ? tsAltimeter.speak + " expect" : "expect";
            string altUpper         = hasAlt ? tsAltimeter.text + " expect" : "Expect";
            string altUpperSpeak    = hasAlt ? tsAltimeter.speak + " expect" : "Expect";

            atcComm = script.NewAtcCommunication(false);
            // Example trace with an ATIS check, no altimeter and an empty greeting: "<callsign>,
            // Bay Approach, verify you have information B, expect the visual approach runway
            // <runway>."
            atcComm.transmission.NewPhrase(callsignText + "," + commName + thanksForAtis.text + greeting + " " + altLow +
                " the visual approach runway " + tsRunway.text + ".", callsignSpoken + "," + commName + thanksForAtis.speak + greeting + " "
                + altLowSpeak + " the visual approach runway " + tsRunway.speak + ".");

            atcComm.infoBoxItemData.NewInfoBoxItem("Approach Type", "Visual");
            atcComm.infoBoxItemData.NewInfoBoxItem("Landing Runway", tsRunway.text);

            if (hasAlt)
            {
                atcComm.infoBoxItemData.NewInfoBoxItem(altTitle, tsAltimeter.text);
            }

            pilotComm = script.NewPilotCommunication(false);
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction);

            action.transmission.NewPhrase(altUpper + " the visual approach runway " + tsRunway.text + ", " + callsignText + ".",
                altUpperSpeak + " the visual approach runway " + tsRunway.speak + ", " + callsignSpoken + ".");

            // The first evaluator requires the exact spoken runway in the readback, with "runway
            // <runway>" as the controller's correction.
            evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Join);
            evaluator.NewKeyword(tsRunway.speak ?? string.Empty, KeywordParseRule.RunwayExact);
            evaluator.atcResponse.NewPhrase("runway " + tsRunway.text, "runway " + tsRunway.speak);

            // In ICAO regions with an altimeter, a second evaluator also demands the altimeter
            // value as an exact number.
            if (region == Phraseology.ICAO & hasAlt)
            {
                evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Join);
                evaluator.NewKeyword(tsAltimeter.text ?? string.Empty, KeywordParseRule.NumericExact);
                evaluator.atcResponse.NewPhrase(tsAltimeter.text ?? string.Empty, tsAltimeter.speak ?? string.Empty);
            }
        }

        private void IlsApproach(ref Script script)
        {
            // approach type and transition type. For full transition assign from nav approach
            TextSpeakPhrase approach        = TargetAircraft.FlightPlan.approachName;
            // The resolved transition is kept only for a full transition; otherwise it is replaced
            // with an empty phrase below.
            TextSpeakPhrase transition = FlightPlanningUtilities.ResolveApproachTransitionSpeech(TargetAircraft.FlightPlan, commonData, airport != null ? airport.WorldCoord : default(WorldCoordinate));
            string plannedApproachTransitionX   = TargetAircraft.FlightPlan.plannedApproachX;
            // A full transition needs a named planned transition, more than one counted
            // transition, and a flight plan whose last point is the approach's first.
            bool useFullAppTransition            = !string.IsNullOrEmpty(plannedApproachTransitionX) && TargetAircraft.FlightPlan.plannedApproachTransitionCount > 1 && TargetAircraft.FlightPlan.lastInFpIsFirstInApproach;

            if(useFullAppTransition)
            {
                // Example with transition "XYZ": ICAO yields " via XYZ", and other regions yield "
                // with the XYZ transition".
                if (ControllerAI.Region == Phraseology.ICAO)
                {
                    transition = new TextSpeakPhrase(" via " + transition.text, " via " + transition.speak);
                }
                else
                {
                    transition = new TextSpeakPhrase(" with the " + transition.text + " transition", " with the " + transition.speak + " transition");
                }
            }
            else
            {
                transition = new TextSpeakPhrase(); // default empty phrase
            }

            // "the" is used when a full transition applies or the plan's last point is the
            // approach's first. Otherwise, e.g. with no full transition and a plan not ending on
            // the approach, the result is "expect radar vectors for <approach>."
            string approachLeading = useFullAppTransition || TargetAircraft.FlightPlan.lastInFpIsFirstInApproach ? "the" : "radar vectors for";

            // altimeter based phrasing
            bool hasAlt             = !string.IsNullOrEmpty(tsAltimeter.text);
            string altLow           = hasAlt ? tsAltimeter.text + " expect" : "expect";
            string altLowSpeak      = hasAlt ? tsAltimeter.speak + " expect" : "expect";
            string altUpper         = hasAlt ? tsAltimeter.text + " expect" : "Expect";
            string altUpperSpeak    = hasAlt ? tsAltimeter.speak + " expect" : "Expect";

            atcComm = script.NewAtcCommunication(false);
            // Here no comma is written directly after the callsign; commName supplies its own
            // leading space and comma, and for a center the callsign runs straight into " expect".
            atcComm.transmission.NewPhrase(callsignText + commName + thanksForAtis.text + greeting + " " + altLow + " " + approachLeading +
                " " + approach.text + transition.text + ".",
                callsignSpoken + commName + thanksForAtis.speak + greeting + " " + altLowSpeak + " " + approachLeading + " " + approach.speak + transition.speak + ".");

            atcComm.infoBoxItemData.NewInfoBoxItem("Approach Type", "Procedure");
            atcComm.infoBoxItemData.NewInfoBoxItem("Landing Runway", tsRunway.text);

            if (useFullAppTransition)
            {
                // The info box shows the raw planned transition name rather than its spoken form.
                atcComm.infoBoxItemData.NewInfoBoxItem("Transition", plannedApproachTransitionX);
            }

            if (hasAlt)
            {
                atcComm.infoBoxItemData.NewInfoBoxItem(altTitle, tsAltimeter.text);
            }

            pilotComm = script.NewPilotCommunication(false);
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction);

            action.transmission.NewPhrase(altUpper + " " + approachLeading + " " + approach.text + transition.text + ", " + callsignText + ".",
                altUpperSpeak + " " + approachLeading + " " + approach.speak + transition.speak + ", " + callsignSpoken + ".");

            // The readback checks mirror the visual phrasing: the exact runway always, and the
            // exact altimeter only in ICAO regions when one is available.
            evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Join);
            evaluator.NewKeyword(tsRunway.speak ?? string.Empty, KeywordParseRule.RunwayExact);
            evaluator.atcResponse.NewPhrase("runway " + tsRunway.text, "runway " + tsRunway.speak);
                        
            if (region == Phraseology.ICAO & hasAlt)
            {
                evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Join);
                // The altimeter is matched here as an exact number, as in the visual approach.
                evaluator.NewKeyword(tsAltimeter.text ?? string.Empty, KeywordParseRule.NumericExact);
                evaluator.atcResponse.NewPhrase(tsAltimeter.text ?? string.Empty, tsAltimeter.speak ?? string.Empty);
            }
        }
    }
}
