/*
 * VFR taxi request, including the UK opening call used at no-radar tower fields. When
 * TryBuildUKOpeningCall succeeds, RegenerateAction sends only "{station}, {callsign}" plus the
 * ATIS/QNH clause. Otherwise it sends the full request: an optional gate or ramp location, the
 * airframe, an Australian "received {ATIS}" clause, and "request taxi" or "request taxi
 * information". The static helpers form a chain. TryBuildUKOpeningCall asks
 * UsesPassYourMessageFlow, which requires IsUkNoRadarField, no VFR clearance, no earlier
 * announcement, and a non-empty clause from ResolveUkOpeningInfo.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    public class VFR_TaxiRequestAction : VFRPlayerAction
    {
        public VFR_TaxiRequestAction(Aircraft aircraft, CommonData commonData, bool skipSubMenu = false) : base(aircraft, commonData)
        {
            actionName = "Request Taxi";
            actionLlmHint = "The pilot is requesting taxi with VFR intentions. Common phrases: 'Request taxi.','Request taxi for VFR.'.";
            // Passing skipSubMenu as true makes this a plain action that does not open the
            // taxi-intention sub-menu.
            this.isSubMenuExpander = !skipSubMenu;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            TextSpeakPhrase location = new TextSpeakPhrase();
            GateDetails gateDetails = aircraft.AircraftData.AtGate;
            // A location is added only for Gate or Ramp types. With no gate, or any other type,
            // location stays a default TextSpeakPhrase.
            if (gateDetails != null && (gateDetails.gateType == GateDetails.GateType.Gate || gateDetails.gateType == GateDetails.GateType.Ramp))
            {
                // The integer form of Random.Range excludes the maximum, so this returns 0 or 1:
                // about half of the calls get the bare gate name, and the rest get "at {gate}".
                if (UnityEngine.Random.Range(0,2) == 0)
                {
                    location = new TextSpeakPhrase($", {gateDetails.TextSpeakGateName.text}", $", {gateDetails.TextSpeakGateName.speak}");
                }
                else
                {
                    location = new TextSpeakPhrase($", at {gateDetails.TextSpeakGateName.text}", $", at {gateDetails.TextSpeakGateName.speak}");
                }
            }

            Frequency commFrequency = aircraft.TunedControllerAI.CommDetails.frequency;
            // Radio and FlightService frequencies change both the phrase and actionName, which is
            // why actionName is set again on every regeneration.
            bool isInfoFacility = commFrequency == Frequency.Radio || commFrequency == Frequency.FlightService;
            string requestPhrase = isInfoFacility ? "request taxi information" : "request taxi";
            actionName = isInfoFacility ? "Request Taxi Information" : "Request Taxi";

            transmission = new Transmission();

            // When this succeeds, the UK opening call replaces the whole taxi request, and the
            // Australian ATIS clause below is never built.
            bool isUKOpeningCall = TryBuildUKOpeningCall(aircraft, commonData, out TextSpeakPhrase ukOpeningCall);
            if (isUKOpeningCall)
            {
                transmission.textSpeakPhrases = new List<TextSpeakPhrase> { ukOpeningCall };
            }
            else
            {
                string atisInformationText = "";
                string atisInformationTextSpoken = "";
                // Only Australian controllers on a frequency that is neither Radio nor
                // FlightService add ", received {letter}". This also requires the tuned airport to
                // have ATIS and a letter, and the spoken half uses the phonetic form.
                if (aircraft.TunedControllerAI.VFRAIRegion == ControllerAI.AIRegion.AU &&
                    commFrequency != Frequency.Radio && commFrequency != Frequency.FlightService)
                {
                    Airport departureAirport = aircraft.TunedControllerAI.Airport;
                    if (departureAirport != null && departureAirport.hasAtisFrequency &&
                        !string.IsNullOrEmpty(departureAirport.atisInformationLetter))
                    {
                        atisInformationText = $", received {departureAirport.atisInformationLetter}";
                        atisInformationTextSpoken = $", received {departureAirport.atisInformationPhonetic}";
                    }
                }
                transmission.textSpeakPhrases = new List<TextSpeakPhrase>
                {
                    new TextSpeakPhrase(
                        $"{aircraft.TunedControllerAI.CommDetails.commName}, {aircraft.AircraftData.CallsignText}{location.text}, {aircraft.AircraftData.AirframeName}{atisInformationText}, {requestPhrase}.",
                        $"{aircraft.TunedControllerAI.CommDetails.commName}, {aircraft.AircraftData.CallsignSpoken} {location.speak}, {aircraft.AircraftData.AirframeName}{atisInformationTextSpoken}, {requestPhrase}."
                    )
                };
            }

            ParseEvaluator parseEvaluator = new ParseEvaluator();
            parseEvaluator.keywords.Add(new ParseKeyword("request taxi", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("taxi", KeywordParseRule.Exact));
            // UK opening calls carry ATIS/QNH, so widen the matcher accordingly.
            if (isUKOpeningCall)
            {
                parseEvaluator.keywords.Add(new ParseKeyword("with information", KeywordParseRule.Exact));
                parseEvaluator.keywords.Add(new ParseKeyword("outbound", KeywordParseRule.Exact));
                parseEvaluator.keywords.Add(new ParseKeyword("qnh", KeywordParseRule.Exact));
            }
            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        public override void OnSubMenuExpand()
        {
            // Raised only when this instance is a sub-menu expander, as set from skipSubMenu.
            aircraft.AircraftStateFlags.showTaxiIntentionSubMenu = true;
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new VFR_TaxiRequest(aircraft);
        }

        /// <summary>
        /// The "[, with Information X][, QNH Y]" clause for a UK opening call.
        /// </summary>
        internal static (string text, string textSpeak) ResolveUkOpeningInfo(Aircraft aircraft, CommonData commonData)
        {
            // A non-UK or radar field returns two empty strings, which UsesPassYourMessageFlow
            // treats as "no opening call".
            if (!IsUkNoRadarField(aircraft, commonData))
                return ("", "");

            Airport dep = aircraft.TunedControllerAI.Airport;
            string infoText = "";
            string infoTextSpoken = "";
            // With no ATIS letter the Information part is left out, but QNH can still be added.
            if (!string.IsNullOrEmpty(dep.atisInformationLetter))
            {
                infoText = $", with Information {dep.atisInformationLetter}";
                infoTextSpoken = $", with Information {dep.atisInformationPhonetic}";
            }

            string msgText = "";
            string qnh = dep.llmMetarData.QNH;
            // QNH is added only when present and not given in inches, and the same msgText goes
            // into both halves. Example: letter D and QNH 1013 give ", with Information D, QNH "
            // followed by what AppendHectopascalsIfLow returns.
            if (!string.IsNullOrEmpty(qnh) && !dep.llmMetarData.qnhIsInches)
                msgText = $", QNH {StringUtilities.AppendHectopascalsIfLow(qnh)}";

            return ($"{infoText}{msgText}", $"{infoTextSpoken}{msgText}");
        }

        internal static bool IsUkNoRadarField(Aircraft aircraft, CommonData commonData)
        {
            ControllerAI tower = aircraft.TunedControllerAI;
            // A null tower or a non-UK region returns false before the tower's Airport is read.
            if (tower == null || tower.VFRAIRegion != ControllerAI.AIRegion.UK)
                return false;

            return UkTowerFieldClassification.IsNoRadarTower(tower.Airport, commonData);
        }

        /// <summary>True when this VFR aircraft should use the UK "pass your message" flow.</summary>
        internal static bool UsesPassYourMessageFlow(Aircraft aircraft, CommonData commonData)
        {
            if (!IsUkNoRadarField(aircraft, commonData))
                return false;

            // An aircraft that already holds a VFR clearance, or is already announced to the tuned
            // controller, uses the normal call.
            if (aircraft.AircraftStateFlags.hasVFRClearance)
                return false;

            if (aircraft.TunedControllerAI.ReturnAircraftAnnounced(aircraft))
                return false;

            // Requires an ATIS letter or a non-inch QNH; with neither, the opening call would have
            // nothing after the callsign.
            return !string.IsNullOrEmpty(ResolveUkOpeningInfo(aircraft, commonData).text);
        }

        /// <summary>
        /// Opening call for UK no-radar tower fields:
        /// "{Station}, {callsign}[, with Information X][, QNH Y]."
        /// </summary>
        internal static bool TryBuildUKOpeningCall(Aircraft aircraft, CommonData commonData, out TextSpeakPhrase opening)
        {
            // The out parameter is assigned first because it must be set on every return path,
            // including the false one.
            opening = default;
            if (!UsesPassYourMessageFlow(aircraft, commonData))
                return false;

            (string text, string textSpeak) = ResolveUkOpeningInfo(aircraft, commonData);

            string commName = aircraft.TunedControllerAI.CommDetails.commName;
            opening = new TextSpeakPhrase(
                $"{commName}, {aircraft.AircraftData.CallsignText}{text}.",
                $"{commName}, {aircraft.AircraftData.CallsignSpoken}{textSpeak}.");
            // Returning true tells RegenerateAction to use this phrase alone and to widen the
            // keyword matcher.
            return true;
        }
    }
}
