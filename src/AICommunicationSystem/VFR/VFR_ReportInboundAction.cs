/*
 * Two-step US inbound call. The "Report Inbound" expander sends a bare "{station}, {callsign},
 * inbound" call, or sets showJoinIntentionSubMenu when it is expanded. Each
 * US_VFR_RequestJoinIntentionAction adds the airframe, a landing or pattern-work wording, and the
 * ATIS letter when the tuned airport has one. Every path writes the aircraft's landing-intention
 * flags before returning a VFR_RequestJoinRequest. The plain call and Landing set full stop, while
 * PatternWork sets circuits and no landing intention. The intention action also clears the
 * sub-menu flag that the expander set.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    // US VFR arrival calls. "Report Inbound" opens a sub-menu with the landing /
    // pattern-work intentions.
    public class US_VFR_ReportInboundAction : VFRPlayerAction
    {
        public US_VFR_ReportInboundAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Report Inbound";
            actionLlmHint = "The pilot is reporting inbound to the tower. Common phrases: 'Report inbound.', '[callsign], [type], [position], inbound.'.";
            passIfAnyEvaluatorsFound = true;
            isSubMenuExpander = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // With no tuned controller the station name falls back to "Tower".
            string destName = aircraft.TunedControllerAI?.CommDetails.commName ?? "Tower";

            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    $"{destName}, {aircraft.AircraftData.CallsignText}, inbound.",
                    $"{destName}, {aircraft.AircraftData.CallsignSpoken}, inbound.")
            };

            ParseEvaluator parseEvaluator = new ParseEvaluator();
            parseEvaluator.keywords.Add(new ParseKeyword("report inbound", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("inbound", KeywordParseRule.Exact));
            // "request join" also matches this action, even though the phrase it sends says
            // "inbound".
            parseEvaluator.keywords.Add(new ParseKeyword("request join", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        public override void OnSubMenuExpand()
        {
            aircraft.AircraftStateFlags.showJoinIntentionSubMenu = true;
        }

        public override AtcRequestBase ReturnRequest()
        {
            // A direct inbound call counts as a full-stop landing; both the current and the last
            // intention are set.
            aircraft.AircraftStateFlags.vfrLandingIntention = AircraftStateFlags.VFRLandingIntention.FullStopLanding;
            aircraft.AircraftStateFlags.lastVfrLandingIntention = AircraftStateFlags.VFRLandingIntention.FullStopLanding;
            return new VFR_RequestJoinRequest(aircraft);
        }
    }

    public class US_VFR_RequestJoinIntentionAction : VFRPlayerAction
    {
        /// <summary>
        /// Landing maps to a full-stop intention, and PatternWork to circuits with no landing
        /// intention, as ApplyIntentionFlags shows.
        /// </summary>
        public enum JoinIntention { Landing, PatternWork }

        private readonly JoinIntention intention;

        public US_VFR_RequestJoinIntentionAction(Aircraft aircraft, CommonData commonData, JoinIntention intention, string label, int actionPriority) : base(aircraft, commonData)
        {
            this.intention = intention;
            actionName = label;
            priority = actionPriority;
            passIfAnyEvaluatorsFound = true;
            isExclusiveSubMenu = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            string destName = aircraft.TunedControllerAI?.CommDetails.commName ?? "Tower";
            // This is the default wording; only the Landing case below can replace it.
            string wording = intention == JoinIntention.Landing ? "inbound for landing" : "inbound for pattern work";

            // Landing at a nearby field (within 30 miles) other than the tuned one reports "landing {name}".
            Airport currentDest = aircraft.TunedControllerAI?.Airport;
            string destIcao = aircraft.FlightPlan?.planDestinationIcao;
            // Needs a tuned airport with an ICAO id, a flight-plan destination, and the two must
            // differ; otherwise the default wording stays. Pattern work never takes this path.
            if (intention == JoinIntention.Landing && currentDest != null && !string.IsNullOrEmpty(destIcao)
                && !string.IsNullOrEmpty(currentDest.icaoId) && destIcao != currentDest.icaoId)
            {
                // The flight-plan destination is looked up by ICAO id in the airport list; with no
                // match the wording is unchanged.
                Airport depAirport = commonData?.AirportData?.Airports?.Find(a => a != null && a.icaoId == destIcao);
                // The limit is inclusive. Example: a destination 12 miles from the tuned airport
                // gives "landing {name}", and one 45 miles away keeps "inbound for landing".
                if (depAirport != null && TransformUtilities.WorldCoordDistanceMilesFloat(depAirport.WorldCoord, currentDest.WorldCoord) <= 30f)
                {
                    wording = $"landing {depAirport.name}";
                }
            }

            string infoText = "";
            string infoTextSpoken = "";
            // Added only when the tuned airport has an ATIS frequency and a letter. Example:
            // letter D gives ", with information D", and the spoken half uses
            // atisInformationPhonetic.
            if (currentDest != null && currentDest.hasAtisFrequency && !string.IsNullOrEmpty(currentDest.atisInformationLetter))
            {
                infoText = $", with information {currentDest.atisInformationLetter}";
                infoTextSpoken = $", with information {currentDest.atisInformationPhonetic}";
            }

            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    $"{destName}, {aircraft.AircraftData.CallsignText}, {aircraft.AircraftData.AirframeName}, {wording}{infoText}.",
                    $"{destName}, {aircraft.AircraftData.CallsignSpoken}, {aircraft.AircraftData.AirframeName}, {wording}{infoTextSpoken}.")
            };

            ParseEvaluator parseEvaluator = new ParseEvaluator();
            // "inbound" is common to both intentions; the rest depends on which intention this
            // button represents.
            parseEvaluator.keywords.Add(new ParseKeyword("inbound", KeywordParseRule.Exact));
            if (intention == JoinIntention.Landing)
            {
                parseEvaluator.keywords.Add(new ParseKeyword("landing", KeywordParseRule.Exact));
                parseEvaluator.keywords.Add(new ParseKeyword("land", KeywordParseRule.Exact));
                parseEvaluator.keywords.Add(new ParseKeyword("full stop", KeywordParseRule.Exact));
            }
            else
            {
                parseEvaluator.keywords.Add(new ParseKeyword("pattern", KeywordParseRule.Exact));
                parseEvaluator.keywords.Add(new ParseKeyword("circuit", KeywordParseRule.Exact));
                parseEvaluator.keywords.Add(new ParseKeyword("touch and go", KeywordParseRule.Exact));
            }
            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // The flags are written before the request object is created from the aircraft.
            ApplyIntentionFlags();
            aircraft.AircraftStateFlags.showJoinIntentionSubMenu = false;
            return new VFR_RequestJoinRequest(aircraft);
        }

        private void ApplyIntentionFlags()
        {
            if (intention == JoinIntention.PatternWork)
            {
                // Pattern work marks the aircraft as wanting circuits and clears both landing
                // intentions.
                aircraft.AircraftStateFlags.SetLookingForVFRCircuits(true);
                aircraft.AircraftStateFlags.vfrLandingIntention = AircraftStateFlags.VFRLandingIntention.None;
                aircraft.AircraftStateFlags.lastVfrLandingIntention = AircraftStateFlags.VFRLandingIntention.None;
            }
            else
            {
                aircraft.AircraftStateFlags.vfrLandingIntention = AircraftStateFlags.VFRLandingIntention.FullStopLanding;
                aircraft.AircraftStateFlags.lastVfrLandingIntention = AircraftStateFlags.VFRLandingIntention.FullStopLanding;
            }
        }
    }
}
