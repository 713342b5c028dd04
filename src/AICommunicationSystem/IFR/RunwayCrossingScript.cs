/*
 * Produces a runway-crossing clearance and the pilot readback that must match it. The script first
 * fixes a taxi destination: the gate for an arrival that has one, otherwise an entry point on the
 * assigned runway. It then computes a new taxi readback from the aircraft's position and, for
 * departures, strips leading hold-shorts that are already cleared or lie near the departure
 * threshold. The final readback is stored on the aircraft, and its route and remaining hold-short
 * drive phrase branches chosen by ICAO versus other phraseology. Info box items and evaluators are
 * built from the same data, and completion refreshes the controller's actions for the aircraft.
 */
using System;
using System.Linq;
using Pathing;
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    public class RunwayCrossingScript : ScriptGenerator
    {
        // Optional departing aircraft to cross behind.
        // When non-null, ICAO phrases are prefixed with "behind the departing <type>, ".
        private readonly Aircraft crossBehindTraffic;

        /// <summary>
        /// Runway crossing instruction. Pass the departing aircraft so ATC prefixes the
        /// clearance with "behind the departing [type]".
        /// </summary>
        public RunwayCrossingScript(Aircraft targetAircraft, ControllerAI controllerAI,
            bool isProxy, Aircraft crossBehindTraffic = null)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.crossBehindTraffic = crossBehindTraffic;
        }

        public override Script GenerateScript()
        {
            var commonData      = ControllerAI.CommonData;
            var stateFlags      = TargetAircraft.AircraftStateFlags;
            var startPosition   = TargetAircraft.WorldPosition.Position;
            Vector3 destination;
            string targetRunway = string.Empty;

            // Any aircraft not in its landing phase counts as a departure; this choice sets the
            // taxi direction, the runway destination and the departure-only stripping below.
            bool isDeparture = !stateFlags.isLandingPhase;
            // Only an arrival with an assigned gate taxis to the gate; an arrival without one
            // takes the runway branch, so targetRunway is filled only in the else branch and stays
            // empty for gate taxis.
            if (!isDeparture && stateFlags.assignedGate != null)
            {
                destination = stateFlags.assignedGate.Position;
            }
            else
            {
                targetRunway = TargetAircraft.AircraftStateFlags.assignedRunway;
                // Vector3.zero stands for no validated entry point; in that case the runway path
                // supplies the taxi point within the extended runway that lies closest to the
                // aircraft's current position.
                destination = TargetAircraft.ValidatedRunwayEntryPoint != Vector3.zero
                    ? TargetAircraft.ValidatedRunwayEntryPoint
                    : ControllerAI.Airport.airportInstance.Pathing.ReturnRunwayPathById(
                                  targetRunway).ReturnClosestTaxiPointWithinExtendedRunwayToOrigin(
                                  targetRunway, startPosition);
            }
            var region = ControllerAI.Airport.region;

            // The runway being crossed is the first hold-short of the current taxi readback.
            var crossingHoldShort     = TargetAircraft.TaxiReadback.runwayHoldShorts[0];
            // Both stay empty when the hold-short has no taxiway identifier, so non-ICAO phrases
            // read only "cross runway" and the runway; a taxiway "B" gives " at B" in text and its
            // phonetic form in speech.
            string crossingPointText  = string.Empty;
            string crossingPointSpeak = string.Empty;
            string crossingTaxiway    = crossingHoldShort.TaxiPathIdentifier;
            if (!string.IsNullOrEmpty(crossingTaxiway))
            {
                crossingPointText  = " at " + crossingTaxiway;
                crossingPointSpeak = " at " + StringUtilities.ParsePhoneticAlphabet(crossingTaxiway, commonData.PhoneticAlphabet);
            }
            // Read from the readback in force before it is replaced, so the clearance names the
            // runway crossed now, while crossingRunwayName later names the next hold-short of the
            // new readback.
            string crossingRunwayId = crossingHoldShort.RunwayIdentifier;

            // The runways already cleared for crossing are passed in as a list; the seventh
            // argument is true here and false in the two later readback calls, whose other
            // arguments match this one.
            var taxiReadback = ControllerAI.Airport.airportInstance.Pathing.PathCalculator.ReturnTaxiReadback(
                startPosition,
                destination,
                targetRunway,
                TargetAircraft.RunwayIdCrossingsIssued.ToList(),
                isDeparture ? TaxiDirection.ToDestination : TaxiDirection.FromDestination,
                Vector3.zero,
                true,
                false,
                false,
                true,
                TaxiPathCalculator.PathingSearchType.DirectionAndAngle,
                false);
            // Records whether the loop removed anything, so the fallback path below is fetched
            // only when this stripping emptied the list, not when the readback had no hold-shorts
            // to begin with.
            bool stripped = false;

            // Departures: drop leading hold-shorts that lie near the departure threshold
            // or whose crossing has already been issued.
            if (isDeparture && !string.IsNullOrEmpty(stateFlags.assignedRunway) &&
                ControllerAI.Airport.runwaysById.TryGetValue(stateFlags.assignedRunway, out var departureRunway))
            {
                // Hold-shorts are removed from the front until the first one is neither near the
                // threshold nor already issued; for example, with the first on an issued runway
                // and the second on a distant, unissued one, the first is removed and the loop
                // stops at the second.
                while (taxiReadback.runwayHoldShorts.Count > 0)
                {
                    var hs0 = taxiReadback.runwayHoldShorts[0];
                    bool isNearDepart = GroundRunwayCrossingClerance.IsHoldShortNearDepartureThreshold(hs0, departureRunway, ControllerAI);
                    bool isSafetyNet = TargetAircraft.RunwayIdCrossingsIssued.Contains(hs0.RunwayIdentifier);
                    if (!isNearDepart && !isSafetyNet) break;

                    // Near the threshold but not yet issued: keep it unless it coincides with the final taxi point.
                    if (isNearDepart && !isSafetyNet && stateFlags.finalTaxiPoint != null &&
                        hs0.TaxiPointInstanceId != Guid.Empty &&
                        hs0.TaxiPointInstanceId != stateFlags.finalTaxiPoint.InstanceId &&
                        !GroundRunwayCrossingClerance.HoldShortIsCoincidentWithFinalTaxiPoint(
                            hs0, stateFlags.finalTaxiPoint))
                        break;

                    // A hold-short reaches this point if its crossing was already issued, or if it
                    // is near the threshold and either coincides with the final taxi point or
                    // lacks the data to show otherwise (no final taxi point, an empty instance id,
                    // or the same id).
                    taxiReadback.runwayHoldShorts.RemoveAt(0);
                    stripped = true;
                }
            }

            // If stripping removed every hold-short, take the path from a readback
            // that does not keep the first hold-short.
            if (stripped && taxiReadback.runwayHoldShorts.Count == 0)
            {
                // Only the path, connections and route ICAO list are copied, so runwayHoldShorts
                // stays empty and hasRunwayHoldShort is false later; a null fallback or one with
                // an empty path leaves the stripped readback's path as it was.
                var taxiReadback2 = ControllerAI.Airport.airportInstance.Pathing.PathCalculator.ReturnTaxiReadback(
                    startPosition,
                    destination,
                    targetRunway,
                    TargetAircraft.RunwayIdCrossingsIssued.ToList(),
                    isDeparture ? TaxiDirection.ToDestination : TaxiDirection.FromDestination,
                    Vector3.zero,
                    false,
                    false,
                    false,
                    true,
                    TaxiPathCalculator.PathingSearchType.DirectionAndAngle,
                    false);
                if (taxiReadback2 != null && taxiReadback2.taxiPointPath.Count > 0)
                {
                    taxiReadback.taxiPointPath     = taxiReadback2.taxiPointPath;
                    taxiReadback.taxiConnectionPath = taxiReadback2.taxiConnectionPath;
                    taxiReadback.taxiIcao          = taxiReadback2.taxiIcao;
                }
            }

            // Route and hold-short text are parsed only after stripping, so spoken and displayed
            // routes describe the readback that is stored next.
            var taxiRouteSpoken = StringUtilities.ParseTaxiRoute(taxiReadback, commonData);
            var taxiHoldShort   = StringUtilities.ParseTaxiHoldShort(taxiReadback, false, region);
            var runway          = ScriptCommon.ReturnTextSpeakRunway(crossingRunwayId, region);

            // The aircraft's stored readback is replaced before any phrase is built;
            // crossingHoldShort was already taken from the previous one.
            TargetAircraft.SetTaxiReadback(taxiReadback, true);

            bool isICAO           = region == Phraseology.ICAO;
            bool hasRunwayHoldShort = taxiReadback.runwayHoldShorts.Count > 0;

            // Left as default when no hold-short remains; every branch that reads it is guarded by
            // hasRunwayHoldShort.
            TextSpeakPhrase crossingRunwayName = default;
            if (hasRunwayHoldShort)
                crossingRunwayName = ScriptCommon.ReturnTextSpeakRunway(
                    taxiReadback.runwayHoldShorts[0].RunwayIdentifier, region);

            // The base clause names the runway being crossed; ICAO with a known taxiway puts the
            // taxiway first, giving "via B cross runway" followed by the runway.
            var atcPhrase    = "cross runway " + runway.text;
            var playerPhrase = "cross runway " + runway.speak;
            if (isICAO && !string.IsNullOrEmpty(crossingTaxiway))
            {
                string crossingTaxiwaySpeak = StringUtilities.ParsePhoneticAlphabet(crossingTaxiway, commonData.PhoneticAlphabet);
                atcPhrase    = "via " + crossingTaxiway + " cross runway " + runway.text;
                playerPhrase = "via " + crossingTaxiwaySpeak + " cross runway " + runway.speak;
            }

            // Wake-turbulence preamble when cleared to cross behind a departing aircraft.
            if (isICAO && crossBehindTraffic != null)
            {
                // behindType stays "traffic" when there is no aircraft data, no airframe name, or
                // a name equal to the ICAO type ignoring case; otherwise the first word is used,
                // so "Heavy Jet" gives "Heavy".
                var typeRef = crossBehindTraffic.AircraftData;
                string behindType = "traffic";
                if (typeRef != null && !string.IsNullOrEmpty(typeRef.AirframeName) &&
                    !string.Equals(typeRef.AirframeName, typeRef.IcaoType, StringComparison.OrdinalIgnoreCase))
                {
                    // Use only the first word of the airframe name
                    int sp = typeRef.AirframeName.IndexOf(' ');
                    behindType = sp > 0 ? typeRef.AirframeName.Substring(0, sp) : typeRef.AirframeName;
                }
                // The preamble and trailing word wrap the clause, so the result reads "behind the
                // departing traffic, cross runway ..., behind"; non-ICAO branches never use
                // atcPhrase, so the preamble is ICAO only.
                atcPhrase    = "behind the departing " + behindType + ", " + atcPhrase + ", behind";
                playerPhrase = "behind the departing " + behindType + ", " + playerPhrase + ", behind";
            }

            // The pilot readback opens with this clause rather than the callsign, so it is
            // capitalized there, while the ATC phrases keep the lowercase form after the callsign.
            var acceptedAtcPhrase    = StringUtilities.CapitalizeFirstInSentence(atcPhrase);
            var acceptedPlayerPhrase = StringUtilities.CapitalizeFirstInSentence(playerPhrase);

            // Departure with no hold-short left: name the holding point before the target runway.
            string taxiHoldBayIcao      = string.Empty;
            string taxiHoldBayIcaoSpeak = string.Empty;
            // A holding point is named only for ICAO departures with no hold-short left.
            // Intersection departures use their stored taxiway; otherwise a third readback is
            // computed and the first connection with an ICAO name on its final hold-short for the
            // target runway is used.
            if (isICAO && !hasRunwayHoldShort && isDeparture && !string.IsNullOrEmpty(targetRunway))
            {
                if (stateFlags.isIntersectionDeparture && !string.IsNullOrEmpty(stateFlags.intersectionTaxiwayIcao))
                {
                    taxiHoldBayIcao      = stateFlags.intersectionTaxiwayIcao;
                    taxiHoldBayIcaoSpeak = WordConverter.ConvertLettersToPhonetic(taxiHoldBayIcao);
                }
                else
                {
                    var tp = ControllerAI.Airport.airportInstance.Pathing.PathCalculator.ReturnTaxiReadback(
                        startPosition, destination, targetRunway,
                        TargetAircraft.RunwayIdCrossingsIssued.ToList(),
                        isDeparture ? TaxiDirection.ToDestination : TaxiDirection.FromDestination,
                        Vector3.zero, false, false, false, true,
                        TaxiPathCalculator.PathingSearchType.DirectionAndAngle, false).ReturnFinalHoldShortInPath(targetRunway);
                    // When no final hold-short or named connection is found, taxiHoldBayIcao stays
                    // empty and the phrase falls through to "taxi to holding point runway"
                    // instead.
                    if (tp != null)
                    {
                        var visibleIcao = tp.ReturnFirstConnectionWithIcao();
                        if (!string.IsNullOrEmpty(visibleIcao))
                        {
                            taxiHoldBayIcao      = visibleIcao;
                            taxiHoldBayIcaoSpeak = WordConverter.ConvertLettersToPhonetic(taxiHoldBayIcao);
                        }
                    }
                }
            }

            // Left as default for arrivals or an empty runway; it is read only in branches that
            // require a departure with a non-empty target runway, either directly or through a
            // non-empty holding point.
            TextSpeakPhrase departureRunwayName = !isDeparture || string.IsNullOrEmpty(targetRunway)
                ? default : ScriptCommon.ReturnTextSpeakRunway(targetRunway, region);
            string arrivalGateName      = string.Empty;
            string arrivalGateNameSpeak = string.Empty;
            // Replace is case-sensitive, so "Gate 12" becomes "Stand 12" while a name without a
            // capital "Gate" is kept as it is.
            if (isICAO && !isDeparture && stateFlags.assignedGate != null)
            {
                // ICAO phraseology names gates as stands.
                arrivalGateName      = stateFlags.assignedGate.TextSpeakGateName.text.Replace("Gate", "Stand");
                arrivalGateNameSpeak = stateFlags.assignedGate.TextSpeakGateName.speak.Replace("Gate", "Stand");
            }

            var script = new Script(OnScriptComplete);
            atcComm = script.NewAtcCommunication();

            // The branches first split on phraseology; ICAO then checks a remaining hold-short, a
            // holding point, and then gate, runway or apron, while non-ICAO checks a hold-short, a
            // gate with a route, and otherwise a bare crossing. The pilot readback below follows
            // the same order so both sides agree.
            if (isICAO && hasRunwayHoldShort)
            {
                atcComm.transmission.NewPhrase(callsignText + ", " + atcPhrase + ", taxi via "
                    + taxiRouteSpoken.text + ", hold short of runway " + crossingRunwayName.text + ".",
                    callsignSpoken + ", " + playerPhrase + ", taxi via "
                    + taxiRouteSpoken.speak + ", hold short of runway " + crossingRunwayName.speak + ".");
            }
            else if (isICAO && !string.IsNullOrEmpty(taxiHoldBayIcao))
            {
                atcComm.transmission.NewPhrase(callsignText + ", " + atcPhrase + ", taxi to holding point " + taxiHoldBayIcao
                    + ", runway " + departureRunwayName.text + ", via " + taxiRouteSpoken.text + ".",
                    callsignSpoken + ", " + playerPhrase + ", taxi to holding point " + taxiHoldBayIcaoSpeak
                    + ", runway " + departureRunwayName.speak + ", via " + taxiRouteSpoken.speak + ".");
            }
            else if (isICAO)
            {
                // Arrival terminal taxi: name the gate. Departure: name the runway.
                if (!isDeparture && !string.IsNullOrEmpty(arrivalGateName))
                    atcComm.transmission.NewPhrase(callsignText + ", " + atcPhrase + ", taxi to " + arrivalGateName
                        + " via " + taxiRouteSpoken.text + ".",
                        callsignSpoken + ", " + playerPhrase + ", taxi to " + arrivalGateNameSpeak
                        + " via " + taxiRouteSpoken.speak + ".");
                else if (isDeparture && !string.IsNullOrEmpty(targetRunway))
                    atcComm.transmission.NewPhrase(callsignText + ", " + atcPhrase + ", taxi to holding point runway " + departureRunwayName.text
                        + " via " + taxiRouteSpoken.text + ".",
                        callsignSpoken + ", " + playerPhrase + ", taxi to holding point runway " + departureRunwayName.speak
                        + " via " + taxiRouteSpoken.speak + ".");
                else
                    atcComm.transmission.NewPhrase(callsignText + ", " + atcPhrase + ", taxi to the apron via "
                        + taxiRouteSpoken.text + ".",
                        callsignSpoken + ", " + playerPhrase + ", taxi to the apron via "
                        + taxiRouteSpoken.speak + ".");
            }
            else if (hasRunwayHoldShort)
            {
                // Non-ICAO phrases use the at-taxiway suffix after the runway instead of the ICAO
                // via form.
                atcComm.transmission.NewPhrase(
                    callsignText + ", cross runway " + runway.text + crossingPointText + ", hold short of runway " + crossingRunwayName.text + ".",
                    callsignSpoken + ", cross runway " + runway.speak + crossingPointSpeak + ", hold short of runway " + crossingRunwayName.speak + ".");
            }
            else if (!isDeparture && stateFlags.assignedGate != null && !string.IsNullOrEmpty(taxiRouteSpoken.text))
            {
                var gate      = stateFlags.assignedGate;
                var gateName  = gate.TextSpeakGateName.text;
                var gateSpoken = gate.TextSpeakGateName.speak;
                atcComm.transmission.NewPhrase(
                    callsignText + ", cross runway " + runway.text + crossingPointText + ", taxi to " + gateName + " via " + taxiRouteSpoken.text + ".",
                    callsignSpoken + ", cross runway " + runway.speak + crossingPointSpeak + ", taxi to " + gateSpoken + " via " + taxiRouteSpoken.speak + ".");
            }
            else
            {
                atcComm.transmission.NewPhrase(
                    callsignText + ", cross runway " + runway.text + crossingPointText + ".",
                    callsignSpoken + ", cross runway " + runway.speak + crossingPointSpeak + ".");
            }

            // ── Info box ─────────────────────────────────────────────────────────
            if (isDeparture)
            {
                var rw = ScriptCommon.ReturnTextSpeakRunway(targetRunway, region);
                atcComm.infoBoxItemData.NewInfoBoxItem("Taxi to Runway", rw.text);
            }
            else if (stateFlags.assignedGate != null)
            {
                var gateName = stateFlags.assignedGate.TextSpeakGateName.text;
                atcComm.infoBoxItemData.NewInfoBoxItem("Taxi to Gate", gateName);
            }
            int taxiStepNumber = 0;
            // Route entries beginning "XRW" are runway crossings shown with that prefix cut off,
            // so "XRW09" shows "09"; all other entries become taxi steps numbered from 1 in route
            // order.
            foreach (var icao in taxiReadback.taxiIcao)
            {
                if (icao.StartsWith("XRW", StringComparison.OrdinalIgnoreCase))
                    atcComm.infoBoxItemData.NewInfoBoxItem("Cross Runway", icao.Substring(3));
                else
                    atcComm.infoBoxItemData.NewInfoBoxItem($"{"Taxi Via"} {++taxiStepNumber}", icao);
            }
            if (hasRunwayHoldShort)
                atcComm.infoBoxItemData.NewInfoBoxItem("Hold Short", taxiReadback.runwayHoldShorts[0].RunwayIdentifier);
            // The holding point is shown only when no runway hold-short remains, matching the
            // phrase branch that names it.
            if (isICAO && !hasRunwayHoldShort && !string.IsNullOrEmpty(taxiHoldBayIcao))
                atcComm.infoBoxItemData.NewInfoBoxItem("Hold Position", taxiHoldBayIcao);

            // ── Player acknowledgement ────────────────────────────────────────────
            pilotComm = script.NewPilotCommunication();
            // The pilot action uses its own label rather than the shared acknowledge label, and
            // its phrases repeat the ATC clearance with the callsign moved to the end.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Acknowledge Cross Instruction");

            if (isICAO && hasRunwayHoldShort)
            {
                action.transmission.NewPhrase(acceptedAtcPhrase + ", taxi via "
                    + taxiRouteSpoken.text + ", hold short of runway " + crossingRunwayName.text + ", "
                    + callsignText + ".",
                    acceptedPlayerPhrase + ", taxi via "
                    + taxiRouteSpoken.speak + ", hold short of runway " + crossingRunwayName.speak + ", "
                    + callsignSpoken + ".");
            }
            else if (isICAO && !string.IsNullOrEmpty(taxiHoldBayIcao))
            {
                action.transmission.NewPhrase(acceptedAtcPhrase + ", taxi to holding point " + taxiHoldBayIcao
                    + ", runway " + departureRunwayName.text + ", via " + taxiRouteSpoken.text + ", " + callsignText + ".",
                    acceptedPlayerPhrase + ", taxi to holding point " + taxiHoldBayIcaoSpeak
                    + ", runway " + departureRunwayName.speak + ", via " + taxiRouteSpoken.speak + ", " + callsignSpoken + ".");
            }
            else if (isICAO)
            {
                if (!isDeparture && !string.IsNullOrEmpty(arrivalGateName))
                    action.transmission.NewPhrase(acceptedAtcPhrase + ", taxi to " + arrivalGateName
                        + " via " + taxiRouteSpoken.text + ", " + callsignText + ".",
                        acceptedPlayerPhrase + ", taxi to " + arrivalGateNameSpeak
                        + " via " + taxiRouteSpoken.speak + ", " + callsignSpoken + ".");
                else if (isDeparture && !string.IsNullOrEmpty(targetRunway))
                    action.transmission.NewPhrase(acceptedAtcPhrase + ", taxi to holding point runway " + departureRunwayName.text
                        + " via " + taxiRouteSpoken.text + ", " + callsignText + ".",
                        acceptedPlayerPhrase + ", taxi to holding point runway " + departureRunwayName.speak
                        + " via " + taxiRouteSpoken.speak + ", " + callsignSpoken + ".");
                else
                    action.transmission.NewPhrase(acceptedAtcPhrase + ", taxi to the apron via "
                        + taxiRouteSpoken.text + ", " + callsignText + ".",
                        acceptedPlayerPhrase + ", taxi to the apron via "
                        + taxiRouteSpoken.speak + ", " + callsignSpoken + ".");
            }
            else if (hasRunwayHoldShort)
            {
                action.transmission.NewPhrase(
                    "Cross runway " + runway.text + crossingPointText + ", hold short of runway " + crossingRunwayName.text + ", " + callsignText + ".",
                    "Cross runway " + runway.speak + crossingPointSpeak + ", hold short of runway " + crossingRunwayName.speak + ", " + callsignSpoken + ".");
            }
            else if (!isDeparture && stateFlags.assignedGate != null && !string.IsNullOrEmpty(taxiRouteSpoken.text))
            {
                var gate      = stateFlags.assignedGate;
                var gateName  = gate.TextSpeakGateName.text;
                var gateSpoken = gate.TextSpeakGateName.speak;
                action.transmission.NewPhrase(
                    "Cross runway " + runway.text + crossingPointText + ", taxi to " + gateName + " via " + taxiRouteSpoken.text + ", " + callsignText + ".",
                    "Cross runway " + runway.speak + crossingPointSpeak + ", taxi to " + gateSpoken + " via " + taxiRouteSpoken.speak + ", " + callsignSpoken + ".");
            }
            else
            {
                action.transmission.NewPhrase(
                    "Cross runway " + runway.text + crossingPointText + ", " + callsignText + ".",
                    "Cross runway " + runway.speak + crossingPointSpeak + ", " + callsignSpoken + ".");
            }

            // Readback checks: crossed runway, taxi route and remaining hold-short.
            evaluator = action.parseEntry.NewEvaluator(true);
            // The first check always covers the crossed runway, and its response repeats only the
            // plain crossing clause, without the ICAO via form or the wake preamble.
            evaluator.NewKeyword(runway.speak ?? "", KeywordParseRule.RunwayExact);
            evaluator.atcResponse.NewPhrase(
                "cross runway " + runway.text + crossingPointText,
                "cross runway " + runway.speak + crossingPointSpeak);

            // The route is checked in every ICAO case and for non-ICAO arrivals taxiing to a gate
            // along a route, which are exactly the cases whose clearance names a route.
            if (isICAO || (!isDeparture && !hasRunwayHoldShort && stateFlags.assignedGate != null
                            && !string.IsNullOrEmpty(taxiRouteSpoken.text)))
            {
                evaluator = action.parseEntry.NewEvaluator(true);
                evaluator.NewKeyword(taxiRouteSpoken.speak ?? "", KeywordParseRule.TaxiExact);
                evaluator.atcResponse.NewPhrase("taxi via " + taxiRouteSpoken.text, "taxi via " + taxiRouteSpoken.speak);
            }

            // The list is not changed after hasRunwayHoldShort was set, so this matches that flag;
            // keywords come from the hold-short text parsed from the final readback.
            if (taxiReadback.runwayHoldShorts.Count > 0)
            {
                evaluator = action.parseEntry.NewEvaluator(true);
                evaluator.NewKeyword(taxiHoldShort.speak ?? "", KeywordParseRule.RunwayExact);
                evaluator.atcResponse.NewPhrase(taxiHoldShort.text ?? "", taxiHoldShort.speak ?? "");
            }
            return script;
        }

        /// <summary>
        /// Refreshes the available actions for the aircraft once the script completes.
        /// </summary>
        public override void OnScriptComplete()
        {
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
