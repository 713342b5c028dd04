/*
 * Builds the UK VFR ready-for-departure exchange, whose wording depends on how
 * UkTowerFieldClassification.Classify rates the departure airport: AtzOnly, Delegated, or any
 * other class, handled as a control zone departure. Classify also supplies the zone name and the
 * delegated maximum altitude. The class, the circuit flag and whether the tower has no radar set
 * three flags: whether a squawk is issued, kept or cleared, and whether the no-radar delegated
 * wording with a hold point applies. Circuit aircraft get a circuit clearance; the rest get a
 * route built per class, and both end with the same callsign evaluator as the AU script.
 */
using UnityEngine;
using AICommunicationSystem;
using System.Linq;
using System;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// UK VFR specific: Issues VFR departure clearance.
    /// Standard: Departure route, altitude clearance, squawk where applicable.
    /// Circuits: Enter circuit, altitude, squawk.
    /// </summary>
    public class UK_VFR_ReadyForDepartureScript : VFR_ReadyForDepartureScriptBase
    {
        /// <summary>
        /// Negative sentinel for "no squawk drawn yet"; a code is drawn only on a build that
        /// includes a squawk and is then reused by this instance.
        /// </summary>
        private int cachedSquawk = -1;

        public UK_VFR_ReadyForDepartureScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsign)
            : base(targetAircraft, controllerAI, isProxy, skipCallsign)
        {
        }

        protected override TextSpeakPhrase GetCallsignVerificationPhrase()
        {
            return new TextSpeakPhrase("Aircraft calling, say callsign.");
        }

        /// <summary>
        /// Settles squawk handling first, then builds either the circuit exchange or the
        /// class-specific departure exchange, then the callsign check; the squawk and altimeter
        /// fragments prepared up front are reused by both branches.
        /// </summary>
        protected override void BuildReadyForDepartureCommunication(Script script)
        {
            // zoneName and maxAlt come back through out parameters; maxAlt is used only in the
            // Delegated case and zoneName only for standard delegated towers.
            UkTowerFieldClass fieldClass = UkTowerFieldClassification.Classify(depAirport, out string zoneName, out int maxAlt);

            // A no-radar tower does not issue a squawk when the aircraft already holds one
            bool keepsAssignedSquawk = fieldClass != UkTowerFieldClass.AtzOnly &&
                                 !TargetAircraft.AircraftStateFlags.lookingForVFRCircuits &&
                                 UkTowerFieldClassification.IsNoRadarTower(depAirport, commonData) &&
                                 TargetAircraft.AircraftStateFlags.HasAssignedSquawk;

            // Worked case: a non-circuit aircraft at a no-radar Delegated tower that already holds
            // a squawk gets keepsAssignedSquawk true, so includeSquawk is false, no new code is
            // drawn and its existing code stands; at an AtzOnly field includeSquawk is always
            // false.
            bool includeSquawk = fieldClass != UkTowerFieldClass.AtzOnly && !keepsAssignedSquawk;

            // This flag selects the no-radar delegated wording: a route detail or circuit
            // turn-out, a hold point instead of the runway, no altimeter and no runway readback
            // check.
            bool isNoRadarDelegation = fieldClass == UkTowerFieldClass.Delegated &&
                                       !TargetAircraft.AircraftStateFlags.lookingForVFRCircuits &&
                                       UkTowerFieldClassification.IsNoRadarTower(depAirport, commonData);

            // Generate squawk once and cache it
            if (includeSquawk && cachedSquawk < 0)
            {
                cachedSquawk = VfrSquawkLookup.GenerateSquawk(depAirport.vfrSquawkBlockMin, depAirport.vfrSquawkBlockMax);
            }
            // With no squawk the text stays empty, so squawkParseText below is empty and every ",
            // squawk" fragment disappears from clearance and readback.
            string squawk = includeSquawk ? VfrSquawkLookup.FormatSquawk(cachedSquawk) : string.Empty;
            // assignedSquawk is set when a squawk is issued, emptied at AtzOnly fields, and left
            // as is when the aircraft keeps its existing code.
            if (includeSquawk)
            {
                TargetAircraft.AircraftStateFlags.assignedSquawk = squawk;
            }
            else if (fieldClass == UkTowerFieldClass.AtzOnly)
            {
                TargetAircraft.AircraftStateFlags.assignedSquawk = string.Empty;
            }

            bool hasAltimeter = !string.IsNullOrEmpty(altimeter.text);
            string altimeterParseText = hasAltimeter ? ", " + altimeter.text : "";
            string altimeterVoiceText = hasAltimeter ? ", " + altimeter.speak : "";
            // The squawk fragment is shared by text and spoken forms, as the digits are spoken
            // unchanged.
            string squawkParseText = includeSquawk ? ", squawk " + squawk : "";

            EvaluatorCommunication eval;

            // Circuit aircraft never trigger keepsAssignedSquawk or isNoRadarDelegation, so here
            // includeSquawk depends only on the field not being AtzOnly.
            if (TargetAircraft.AircraftStateFlags.lookingForVFRCircuits)
            {
                // Circuit-specific communication: enter circuit + altitude + squawk
                atcComm = script.NewAtcCommunication();

                string circRwy = TargetAircraft.AircraftStateFlags.vfrCircuitRunway;
                // An empty vfrCircuitRunway falls back to this script's runway.
                if (string.IsNullOrEmpty(circRwy)) circRwy = runwayId;

                TextSpeakPhrase circRwyTs = ScriptCommon.ReturnTextSpeakRunway(circRwy, ControllerAI.Region);
                string direction = depAirport.GetCircuitDirection(circRwy);

                // The ATC call uses the full callsign, while the expected readback ends with the
                // short callsignText.
                atcComm.transmission.NewPhrase(
                    callsignTextFull + ", hold position. After departure runway " + circRwyTs.text + ", enter " + direction + " hand visual circuits, " +
                    "not above altitude " + depAirport.vfrCircuitAlt + " feet VFR" + altimeterParseText + squawkParseText + ".",
                    callsignSpokenFull + ", hold position. After departure runway " + circRwyTs.speak + ", enter " + direction + " hand visual circuits, " +
                    "not above altitude " + StringUtilities.NumberToWords(depAirport.vfrCircuitAlt) + " feet VFR" + altimeterVoiceText + squawkParseText + ".");

                atcComm.infoBoxItemData.NewInfoBoxItem("Circuit Runway", circRwyTs.text);
                atcComm.infoBoxItemData.NewInfoBoxItem("Circuit Direction", direction + " hand");
                atcComm.infoBoxItemData.NewInfoBoxItem("Altitude Clearance", "Not above<br>" + depAirport.vfrCircuitAlt + " ft");
                if (hasAltimeter)
                    atcComm.infoBoxItemData.NewInfoBoxItem("QNH", altimeter.text);
                if (includeSquawk)
                    atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", squawk ?? "");
                atcComm.infoBoxItemData.additive = false;

                pilotComm = script.NewPilotCommunication();
                action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                    "Hold position. Runway " + circRwyTs.text + ", after departure " + direction + " hand visual circuits, " +
                    "not above altitude " + depAirport.vfrCircuitAlt + " feet VFR" + altimeterParseText + squawkParseText + ", " + callsignText + ".",
                    "Hold position. Runway " + circRwyTs.speak + ", after departure " + direction + " hand visual circuits, " +
                    "not above altitude " + StringUtilities.NumberToWords(depAirport.vfrCircuitAlt) + " feet VFR" + altimeterVoiceText + squawkParseText + ", " + callsignSpoken + ".");

                action.cacheTranscription = true;

                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword(circRwyTs.speak ?? "", KeywordParseRule.RunwayExact, "", "");
                evaluator.atcResponse.NewPhrase("confirm runway " + circRwyTs.text, "confirm runway " + circRwyTs.speak);

                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword(depAirport.vfrCircuitAlt + "", KeywordParseRule.NumericExact, "", "");
                evaluator.atcResponse.NewPhrase("not above altitude " + depAirport.vfrCircuitAlt + " feet VFR", "not above altitude " + StringUtilities.NumberToWords(depAirport.vfrCircuitAlt) + " feet VFR");

                // The squawk evaluator is added only when a squawk was issued, so an AtzOnly field
                // checks runway, altitude and direction only.
                if (includeSquawk)
                {
                    evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                    evaluator.NewKeyword(squawk ?? "", KeywordParseRule.NumericExact, "", "");
                    evaluator.atcResponse.NewPhrase("squawk " + squawk, "squawk " + squawk);
                }

                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword(direction ?? "", KeywordParseRule.Exact, "", "");
                evaluator.atcResponse.NewPhrase(direction + " hand circuits", direction + " hand circuits");
            }
            else
            {
                // Standard VFR departure: route + altitude + squawk
                string requestedVrp = TargetAircraft.AircraftStateFlags.requestedVfrDepartureVrp;
                // The requested VRP and direction, either of which may be empty, drive the route
                // text and the route info item.
                string requestedDirection = TargetAircraft.AircraftStateFlags.requestedVfrDepartureDirection;
                string departureRouteAtc;
                string departureRouteTranscription;
                // Stays 0 for AtzOnly, which suppresses the altitude info box item and the
                // altitude evaluator further down.
                int clearedMaxAlt = 0;

                switch (fieldClass)
                {
                    case UkTowerFieldClass.Delegated:
                        {
                            clearedMaxAlt = maxAlt;

                            // Route detail prefers a requested VRP, then a requested direction,
                            // then the airport's circuit direction for the runway as a turn-out;
                            // e.g. with no VRP and direction "north" the text reads "after
                            // departure turn out to the north, not above altitude " followed by
                            // maxAlt.
                            if (isNoRadarDelegation)
                            {
                                // Traffic pattern departure — aircraft needs specific routing
                                string routeDetail;
                                if (!string.IsNullOrEmpty(requestedVrp))
                                {
                                    routeDetail = "route via the " + requestedVrp + " VRP, ";
                                }
                                else if (!string.IsNullOrEmpty(requestedDirection))
                                {
                                    routeDetail = "turn out to the " + requestedDirection + ", ";
                                }
                                else
                                {
                                    routeDetail = depAirport.GetCircuitDirection(runwayId) + " turn out, ";
                                }

                                // This wording omits both the altimeter and the zone name.
                                departureRouteAtc = "after departure " + routeDetail +
                                    "not above altitude " + maxAlt + " feet" + squawkParseText;
                                departureRouteTranscription = "after departure " + routeDetail +
                                    "not above altitude " + StringUtilities.NumberToWords(maxAlt) + " feet" + squawkParseText;
                                break;
                            }

                            // Standard delegated tower
                            string tinyTxtVRP = !string.IsNullOrEmpty(requestedVrp) ? "route via the " + requestedVrp + " VRP, " : (!string.IsNullOrEmpty(requestedDirection) ? "route to the " + requestedDirection + ", " : "");
                            // Standard delegated wording keeps the aircraft outside zoneName's
                            // control zone; the route part says "route to the" for a direction
                            // where the no-radar case says "turn out to the", and it is empty when
                            // neither VRP nor direction was requested.
                            departureRouteAtc = "after departure " + tinyTxtVRP + "remaining outside the " + zoneName + " control zone, " +
                                "not above altitude " + maxAlt + " feet" + altimeterParseText + squawkParseText;
                            departureRouteTranscription = "after departure " + tinyTxtVRP + "remaining outside the " + zoneName + " control zone, " +
                                "not above altitude " + StringUtilities.NumberToWords(maxAlt) + " feet" + altimeterVoiceText + squawkParseText;
                            break;
                        }
                    case UkTowerFieldClass.AtzOnly:
                        // ATZ only - no zone name, route only
                        string tinyTxtNoZone = !string.IsNullOrEmpty(requestedVrp) ? "route via the " + requestedVrp + " VRP" : (!string.IsNullOrEmpty(requestedDirection) ? "turn out to the " + requestedDirection : depAirport.GetCircuitDirection(runwayId) + " turn out");
                        // The ATZ-only clearance is route only: no altitude, altimeter or squawk,
                        // and the spoken form reuses the text form unchanged, so VRP and direction
                        // are spoken as written.
                        departureRouteAtc = "after departure " + tinyTxtNoZone;
                        departureRouteTranscription = departureRouteAtc;
                        break;
                    // Every other class, DelegatedFull included, lands here: the zone is named
                    // from depAirport.name rather than zoneName, and the cap is the airport's
                    // vfrDepartureMaxAlt with "VFR", not Classify's maxAlt.
                    default:
                        // Radar control - zone name + altitude + squawk
                        clearedMaxAlt = depAirport.vfrDepartureMaxAlt;
                        string tinyTxt = !string.IsNullOrEmpty(requestedVrp) ? " via the " + requestedVrp + " VRP" : (!string.IsNullOrEmpty(requestedDirection) ? " to the " + requestedDirection : "");
                        departureRouteAtc = "after departure you are cleared to leave the " + depAirport.name + " control zone" +
                            tinyTxt + ", " +
                            "not above altitude " + depAirport.vfrDepartureMaxAlt + " feet VFR" + altimeterParseText + squawkParseText;
                        departureRouteTranscription = "after departure you are cleared to leave the " + depAirport.name + " control zone" +
                            tinyTxt + ", " +
                            "not above altitude " + StringUtilities.NumberToWords(depAirport.vfrDepartureMaxAlt) + " feet VFR" + altimeterVoiceText + squawkParseText;
                        break;
                }

                string holdPositionAtc = "hold position. Runway " + tsRunway.text;
                string holdPositionVoice = "hold position. Runway " + tsRunway.speak;
                // Outside no-radar delegation the hold phrase names the runway; inside it the
                // runway is never named.
                if (isNoRadarDelegation)
                {
                    // No-radar delegated towers may assign a specific hold point
                    string holdPoint = TargetAircraft.AircraftStateFlags.finalTaxiPoint?
                        .ReturnFirstConnectionWithIcao();

                    // A null finalTaxiPoint short-circuits through ?. to null, which goes to the
                    // fallback below just like an empty result.
                    if (!string.IsNullOrEmpty(holdPoint))
                    {
                        holdPositionAtc = "hold " + holdPoint;
                        // The spoken form reads the hold point's letters phonetically; the text
                        // form shows it as returned.
                        holdPositionVoice = "hold " +
                            WordConverter.ConvertLettersToPhonetic(holdPoint);
                    }
                    else
                    {
                        // Fallback when the tower has no specific hold point configured
                        holdPositionAtc = "hold position";
                        holdPositionVoice = "hold position";
                    }
                }

                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase(
                    callsignTextFull + ", " + holdPositionAtc + ", " + departureRouteAtc + ".",
                    callsignSpokenFull + ", " + holdPositionVoice + ", " + departureRouteTranscription + ".");
                atcComm.infoBoxItemData.NewInfoBoxItem("Departure Runway", tsRunway.text);
                // The route info item prefers the VRP over a direction, matching the order used
                // when building the route text.
                if (!string.IsNullOrEmpty(requestedVrp))
                {
                    atcComm.infoBoxItemData.NewInfoBoxItem("Departure Route", "via " + requestedVrp);
                }
                else if (!string.IsNullOrEmpty(requestedDirection))
                {
                    atcComm.infoBoxItemData.NewInfoBoxItem("Departure Route", "to the " + requestedDirection);
                }
                if (fieldClass == UkTowerFieldClass.Delegated && !isNoRadarDelegation)
                {
                    atcComm.infoBoxItemData.NewInfoBoxItem("Airspace", "Remain outside<br>" + zoneName + " zone");
                }
                // Altitude appears only when a cap was set, which rules out AtzOnly.
                if (clearedMaxAlt > 0)
                {
                    atcComm.infoBoxItemData.NewInfoBoxItem("Altitude Clearance", "Not above<br>" + clearedMaxAlt + " ft");
                }
                // The altimeter item is shown only where the clearance text carries it; the
                // AtzOnly and no-radar delegated wordings leave it out.
                if (hasAltimeter && fieldClass != UkTowerFieldClass.AtzOnly && !isNoRadarDelegation)
                    atcComm.infoBoxItemData.NewInfoBoxItem("Altimeter", altimeter.text);
                if (includeSquawk)
                    atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", squawk ?? "");
                atcComm.infoBoxItemData.additive = false;

                // Pilot readback uses shorter "cleared" (no "you are") and a capitalized hold phrase
                string readbackDepatureRouteAtc = departureRouteAtc.Replace("after departure you are cleared", "after departure cleared");
                string readbackDepartureRouteTranscription = departureRouteTranscription.Replace("after departure you are cleared", "after departure cleared");
                // Indexing [0] relies on a non-empty hold phrase, which every assignment above
                // gives; e.g. "hold A1" becomes "Hold A1".
                string capHoldPositionAtc = char.ToUpperInvariant(holdPositionAtc[0]) + holdPositionAtc.Substring(1);
                string capHoldPositionVoice = char.ToUpperInvariant(holdPositionVoice[0]) + holdPositionVoice.Substring(1);

                pilotComm = script.NewPilotCommunication();
                action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                    capHoldPositionAtc + ", " + readbackDepatureRouteAtc + ", " + callsignText + ".",
                    capHoldPositionVoice + ", " + readbackDepartureRouteTranscription + ", " + callsignSpoken + ".");

                action.cacheTranscription = true;

                // The runway check is skipped for no-radar delegation because that clearance and
                // its readback do not name the runway.
                if (!isNoRadarDelegation)
                {
					evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
					evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact, "", "");
					evaluator.atcResponse.NewPhrase("confirm runway " + tsRunway.text, "confirm runway " + tsRunway.speak);
                }

                if (clearedMaxAlt > 0)
                {
                    // Only DelegatedFull adds " VFR" to the altitude correction phrase; for any
                    // other class the correction ends at "feet".
                    string altSuffix = fieldClass == UkTowerFieldClass.DelegatedFull ? " VFR" : "";
                    evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                    evaluator.NewKeyword(clearedMaxAlt + "", KeywordParseRule.NumericExact, "", "");
                    evaluator.atcResponse.NewPhrase("not above altitude " + clearedMaxAlt + " feet" + altSuffix, "not above altitude " + StringUtilities.NumberToWords(clearedMaxAlt) + " feet" + altSuffix);
                }

                if (includeSquawk)
                {
                    evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                    evaluator.NewKeyword(squawk ?? "", KeywordParseRule.NumericExact, "", "");
                    evaluator.atcResponse.NewPhrase("squawk " + squawk, "squawk " + squawk);
                }

            }

            // As in the AU script, both branches finish with a callsign evaluator whose failure
            // hook is this script.
            eval = script.NewEvaluatorCommunication(true);
            evaluator = eval.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            evaluator.NewKeyword(callsignKeyword ?? "", KeywordParseRule.CallsignExactAlphabetic, "", TargetAircraft.AircraftData.CallsignTextFull);
            evaluator.pushScriptOnFailure = this;
        }
    }
}
