/*
 * Builds the taxi-to-runway instruction and the pilot readback for the aircraft's planned
 * departure runway, and stores the resulting taxi route on the aircraft. GenerateScript first
 * settles the runway entry point and taxi route through the airport pathing, reusing a route the
 * aircraft already holds. It then derives text and spoken phrases from that route and picks a
 * wording by phraseology, intersection departure, runway hold shorts and, for UK VFR traffic, a
 * squawk and QNH. The squawk, QNH and callsign-skip fields persist on the instance, so a second
 * GenerateScript call, as after callsign verification, reuses them. OnScriptComplete records the
 * runway as assigned.
 */
using System;
using System.Linq;
using UnityEngine;

namespace AICommunicationSystem {
    public class TaxiToRunwayInstructionScript : ScriptGenerator {
        /// <summary>
        /// Set from the flight plan at the start of GenerateScript and written to assignedRunway in
        /// OnScriptComplete, so generation must run before completion.
        /// </summary>
        private string runwayId;
        private bool skipCallsign;
        /// <summary>
        /// Formatted VFR squawk; null until the UK no-radar tower case first generates one, after
        /// which every later generation of this instance reuses it.
        /// </summary>
        private string vfrTaxiSquawk;
        private TextSpeakPhrase vfrTaxiQnh;
        /// <summary>
        /// Guards the QNH lookup so it runs at most once per instance; vfrTaxiQnh is not filled
        /// when the aircraft had already received a QNH at that point.
        /// </summary>
        private bool vfrTaxiQnhResolved;

        public TaxiToRunwayInstructionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsign) : base(targetAircraft, controllerAI, isProxy) {
            this.skipCallsign = skipCallsign;
        }

        public override Script GenerateScript() {
            CommonData commonData = ControllerAI.CommonData;
            AircraftStateFlags acStateFlags = TargetAircraft.AircraftStateFlags;
            runwayId = TargetAircraft.FlightPlan.planDepartRunway;
            Vector3 acOrigin = TargetAircraft.WorldPosition.Position;
            // A validated entry point equal to Vector3.zero is treated as unset; then the
            // departure runway's path is asked for the closest taxi point within the extended
            // runway to the aircraft's position.
            Vector3 entryPoint = TargetAircraft.ValidatedRunwayEntryPoint != Vector3.zero
                ? TargetAircraft.ValidatedRunwayEntryPoint
                : ControllerAI.Airport.airportInstance.Pathing.ReturnRunwayPathById(runwayId).ReturnClosestTaxiPointWithinExtendedRunwayToOrigin(runwayId, acOrigin);

            Phraseology phraseology = ControllerAI.Airport.region;
            // This route, computed with the last argument false, feeds the backtrack check and the
            // player's final taxi point. Outside ICAO phraseology it is also the route used for
            // phrasing when the aircraft has none yet.
            TaxiReadback taxiReadback = ControllerAI.Airport.airportInstance.Pathing.PathCalculator.ReturnTaxiReadback(acOrigin, entryPoint, runwayId, TargetAircraft.RunwayIdCrossingsIssued.ToList(), Pathing.TaxiDirection.Outgoing, Vector3.zero, false);

            bool hasTaxiInstructions = TargetAircraft.TaxiReadback.taxiIcao.Count > 0 || TargetAircraft.RunwayIdCrossingsIssued.Count > 0;
            // Only a player with a full-length departure and no taxi route or runway crossings
            // issued yet can have the entry point revalidated; on success the route is recomputed
            // from the new point so the two stay consistent.
            if (TargetAircraft.IsPlayer && !acStateFlags.isIntersectionDeparture && !hasTaxiInstructions) {
                if (ControllerAI.Airport.TryRevalidatePlayerEntryPoint(TargetAircraft, commonData.PlayerData, runwayId, taxiReadback, entryPoint, out Vector3 revalidatedEntry)) {
                    entryPoint = revalidatedEntry;
                    taxiReadback = ControllerAI.Airport.airportInstance.Pathing.PathCalculator.ReturnTaxiReadback(acOrigin, entryPoint, runwayId, TargetAircraft.RunwayIdCrossingsIssued.ToList(), Pathing.TaxiDirection.Outgoing, Vector3.zero, false);
                }
            }

            // isBacktrackDeparture is updated only when the runway id is found in runwaysById;
            // otherwise the previous flag value stays.
            if (ControllerAI.Airport.runwaysById.TryGetValue(runwayId, out RunwayDetails runway)) {
                acStateFlags.isBacktrackDeparture = taxiReadback.ReturnRunwayBacktrack(runway, ControllerAI.CommonData.PlayerData);
            }

            // An aircraft that already holds taxi ICAO entries keeps that route for phrasing.
            // Otherwise ICAO phraseology uses the route computed with the last argument true, and
            // other phraseologies use taxiReadback.
            bool existingTaxiReadback = TargetAircraft.TaxiReadback.taxiIcao.Count > 0;
            TaxiReadback fullReadback = taxiReadback;
            if (existingTaxiReadback) {
                fullReadback = TargetAircraft.TaxiReadback;
            } else {
                TaxiReadback rawReadback = ControllerAI.Airport.airportInstance.Pathing.PathCalculator.ReturnTaxiReadback(acOrigin, entryPoint, runwayId, TargetAircraft.RunwayIdCrossingsIssued.ToList(), Pathing.TaxiDirection.Outgoing, Vector3.zero, true);
                if (phraseology == Phraseology.ICAO) { // set raw taxi readback if ICAO
                    fullReadback = rawReadback;
                }
            }
            if (TargetAircraft.IsPlayer) {
                // The player's final taxi point comes from taxiReadback, not fullReadback, so
                // under ICAO with a new route it is taken from the other of the two computed
                // routes.
                TargetAircraft.AircraftStateFlags.finalTaxiPoint = taxiReadback.ReturnFinalHoldShortInPath(runwayId);
            }

            // taxiRouteShort is parsed without phraseology and is what the readback keyword check
            // matches; taxiRoute, parsed with phraseology, is what the phrases say.
            TextSpeakPhrase taxiRouteShort = StringUtilities.ParseTaxiRoute(fullReadback, commonData);
            TextSpeakPhrase taxiHoldShort = StringUtilities.ParseTaxiHoldShort(fullReadback, false, phraseology);
            TextSpeakPhrase taxiRoute = StringUtilities.ParseTaxiRoute(fullReadback, commonData, phraseology);
            TextSpeakPhrase taxiCrossings = StringUtilities.ParseTaxiCrossings(fullReadback);
            TextSpeakPhrase runwaySpeak = ScriptCommon.ReturnTextSpeakRunway(runwayId, phraseology);
            bool isIntersection = acStateFlags.isIntersectionDeparture;
            string intersectionTaxiway = acStateFlags.intersectionTaxiwayIcao;
            // The spoken form is built only for intersection departures; otherwise it stays empty
            // and is used in no phrase.
            string intersectionTaxiwaySpoken = isIntersection ? WordConverter.ConvertLettersToPhonetic(intersectionTaxiway) : string.Empty;
            int intersectionToraFeet = acStateFlags.intersectionToraFeet;

            // A new route is stored on the aircraft; if the aircraft already held a route, that
            // route is kept and OnNewPlayerTaxiReadback is raised instead.
            if (!existingTaxiReadback) {
                TargetAircraft.SetTaxiReadback(fullReadback);
            } else {
                commonData.OnNewPlayerTaxiReadback.Invoke();
            }

            Script script = new Script(OnScriptComplete);

            if (TargetAircraft.IsPlayer && !skipCallsign) {
                EvaluatorCommunication evaluatorComm = script.NewEvaluatorCommunication(true);
                TaxiToRunwayInstructionScript _ref = this;

                // Mutating this instance means that when it is generated again, as through the
                // verification script holding _ref, the callsign check is not added a second time.
                _ref.skipCallsign = true;

                TextSpeakPhrase defaultAtc = new TextSpeakPhrase("Aircraft calling for taxi instruction, say callsign.");

                evaluatorComm.pushScriptOnStart = new GenericVerifyCallsignEvaluatorScript(TargetAircraft, ControllerAI, IsProxy, _ref, defaultAtc);
            }

            bool isIcao = phraseology == Phraseology.ICAO;

            // UK no-radar tower: issue a VFR squawk with the taxi instruction if none has been issued yet,
            // unless the field is classified as ATZ only.
            bool isUkNoRadarTower = (vfrTaxiSquawk == null && TargetAircraft.IsPlayer) && isIcao && ControllerAI.VFRAIRegion == ControllerAI.AIRegion.UK
                && acStateFlags.isVfr && !acStateFlags.hasLanded && acStateFlags.lookingForVFRDeparture
                && VFR.UkTowerFieldClassification.IsNoRadarTower(ControllerAI.Airport, commonData)
                && VFR.UkTowerFieldClassification.Classify(ControllerAI.Airport, out _, out _) != VFR.UkTowerFieldClass.AtzOnly;
            // A squawk is generated only while none exists for this instance, so a regenerated
            // script repeats the same code. Every condition must hold: player, ICAO phraseology,
            // UK VFR region, a VFR flight not yet landed and looking for a VFR departure, a
            // no-radar tower, and a field class other than ATZ only. The code is drawn between the
            // airport's VFR block bounds and stored formatted.
            if (isUkNoRadarTower) {
                int squawk = VfrSquawkLookup.GenerateSquawk(ControllerAI.Airport.vfrSquawkBlockMin, ControllerAI.Airport.vfrSquawkBlockMax);
                vfrTaxiSquawk = VfrSquawkLookup.FormatSquawk(squawk);
            }

            // With a VFR squawk, the current QNH is included on the same instruction once.
            string vfrSquawkPrefix = string.Empty;
            string vfrSquawkPrefixSpoken = "Taxi";
            // Once a squawk exists it is assigned to the aircraft on every generation. Example:
            // with squawk S and QNH text Q, the ATC prefix becomes "squawk S, Q, " and the pilot
            // opening becomes "Squawk S, Q, taxi"; with no QNH text both drop "Q, ". Without a
            // squawk the ATC prefix is empty and the pilot opening is just "Taxi".
            if (vfrTaxiSquawk != null) {
                acStateFlags.assignedSquawk = vfrTaxiSquawk;
                // The QNH is parsed from the airport METAR only on the first pass, and only if the
                // aircraft has not yet received one; only the text/speak pair is kept.
                if (!vfrTaxiQnhResolved) {
                    vfrTaxiQnhResolved = true;
                    if (!acStateFlags.hasReceivedQNH) {
                        (string qnhText, TextSpeakPhrase qnhSpeak) = StringUtilities.ReturnAltimeterParsed(ControllerAI.Airport.metar, ControllerAI.Airport.region);
                        vfrTaxiQnh = qnhSpeak;
                    }
                }
                bool hasQnh = !string.IsNullOrEmpty(vfrTaxiQnh.text);
                if (hasQnh) {
                    // Marking the QNH as received stops any later instance of this generator from
                    // looking it up again for the same aircraft.
                    acStateFlags.hasReceivedQNH = true;
                }
                string qnhPrefix = hasQnh ? $"{vfrTaxiQnh.text}, " : "";
                vfrSquawkPrefix = $"squawk {vfrTaxiSquawk}, {qnhPrefix}";
                vfrSquawkPrefixSpoken = $"Squawk {vfrTaxiSquawk}, {qnhPrefix}taxi";
            }

            // With no taxiways on the route, routing is left to the pilot. This branch builds its
            // own instruction, info box and readback and returns early, so nothing below runs and
            // no readback keywords are checked.
            if (fullReadback.taxiIcao.Count == 0) {
                // Example: an intersection departure from taxiway X gives "holding point X, runway
                // ..."; a full-length departure gives "holding point runway ...".
                string intersectionTaxiPhrase = isIntersection ? $"holding point {intersectionTaxiway}, runway {runwaySpeak.text}" : $"holding point runway {runwaySpeak.text}";
                string intersectionTaxiPhraseSpeak = isIntersection ? $"holding point {intersectionTaxiwaySpoken}, runway {runwaySpeak.speak}" : $"holding point runway {runwaySpeak.speak}";
                atcComm = script.NewAtcCommunication(false);
                if (isIcao) { // ICAO pilots are expected to make their own discretionary routing decisions
                    atcComm.transmission.NewPhrase($"{callsignText}, {vfrSquawkPrefix}taxi {intersectionTaxiPhrase} at pilot's discretion.", $"{callsignSpoken}, {vfrSquawkPrefix}taxi {intersectionTaxiPhraseSpeak} at pilot's discretion.");
                } else if (isIntersection) {
                    atcComm.transmission.NewPhrase($"{callsignText}, runway {runwaySpeak.text} at {intersectionTaxiway}, taxi at pilot's discretion.", $"{callsignSpoken}, runway {runwaySpeak.speak} at {intersectionTaxiwaySpoken}, taxi at pilot's discretion.");
                } else {
                    atcComm.transmission.NewPhrase($"{callsignText}, runway {runwaySpeak.text}, taxi at pilot's discretion.", $"{callsignSpoken}, runway {runwaySpeak.speak}, taxi at pilot's discretion.");
                }

                atcComm.infoBoxItemData.NewInfoBoxItem("Taxi to Runway", runwaySpeak.text);
                if (isIntersection) {
                    atcComm.infoBoxItemData.NewInfoBoxItem("Intersection", intersectionTaxiway);
                }
                if (vfrTaxiSquawk != null) {
                    atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", vfrTaxiSquawk);
                }
                if (!string.IsNullOrEmpty(vfrTaxiQnh.text)) {
                    atcComm.infoBoxItemData.NewInfoBoxItem("QNH", vfrTaxiQnh.text);
                }

                pilotComm = script.NewPilotCommunication(false);
                action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.taxiReadback);
                if (isIcao) { // ICAO pilots are expected to make their own discretionary routing decisions
                    // Under ICAO the readback opens with the squawk and QNH prefix, or just "Taxi"
                    // when there is no squawk.
                    action.transmission.NewPhrase($"{vfrSquawkPrefixSpoken} {intersectionTaxiPhrase}, my discretion, {callsignText}.", $"{vfrSquawkPrefixSpoken} {intersectionTaxiPhraseSpeak}, my discretion, {callsignSpoken}");
                } else if (isIntersection) {
                    action.transmission.NewPhrase($"Runway {runwaySpeak.text} at {intersectionTaxiway}, taxi my discretion, {callsignText}.", $"Runway {runwaySpeak.speak} at {intersectionTaxiwaySpoken}, taxi my discretion, {callsignSpoken}");
                } else if (!ControllerAI.AreCommsBusy()) {
                    action.transmission.NewPhrase($"Runway {runwaySpeak.text}, taxi my discretion, {callsignText}.", $"Runway {runwaySpeak.speak}, taxi my discretion, {callsignSpoken}");
                } else {
                    action.transmission.NewPhrase($"Runway {runwaySpeak.text}, my discretion, {callsignText}.", $"Runway {runwaySpeak.speak}, my discretion, {callsignSpoken}");
                }

                action.parseEntry.NewEvaluator(true).passOnAnyResponse = true;
                return script;
            }

            atcComm = script.NewAtcCommunication(false);

            // True whenever the route holds any runway hold short, whether or not this is an
            // intersection departure; only the first hold short is ever named.
            bool intersectionHoldShort = fullReadback.runwayHoldShorts.Count > 0;
            // ICAO with a runway hold short on the taxi route: fold the hold short into the taxi leg
            // rather than naming a holding point.
            bool icaoFoldedHoldShort = isIcao && intersectionHoldShort && fullReadback.taxiIcao.Count > 0;
            // The hold-short runway phrase stays default unless the route has a hold short, and it
            // is read only in those cases. A folded hold short also removes the departure-runway
            // keyword check below.
            TextSpeakPhrase runwayHoldShortRunwaySpeak = default;
            if (intersectionHoldShort) {
                runwayHoldShortRunwaySpeak = ScriptCommon.ReturnTextSpeakRunway(fullReadback.runwayHoldShorts[0].RunwayIdentifier, phraseology);
            }
            // These hold-short suffixes are used only in the non-ICAO intersection and hold-short
            // wordings.
            string runwayHoldShortInstr = intersectionHoldShort ? $", hold short of runway {runwayHoldShortRunwaySpeak.text}" : "";
            string runwayHoldShortInstrSpeak = intersectionHoldShort ? $", hold short of runway {runwayHoldShortRunwaySpeak.speak}" : "";

            // ICAO non-intersection path: name the taxiway at the final hold short as the holding point.
            string icaoHoldPositionIcao = string.Empty;
            string icaoHoldPositionSpoken = string.Empty;
            // The holding point is named by the first taxiway ICAO connected to the route's final
            // hold short for the runway; with no such point or name, the generic "holding point
            // runway" wording is used instead.
            if (isIcao && !isIntersection && !icaoFoldedHoldShort) {
                Pathing.TaxiPoint finalHoldShortPoint = fullReadback.ReturnFinalHoldShortInPath(runwayId);
                if (finalHoldShortPoint != null) {
                    string firstHoldShortIcao = finalHoldShortPoint.ReturnFirstConnectionWithIcao();
                    if (!string.IsNullOrEmpty(firstHoldShortIcao)) {
                        icaoHoldPositionIcao = firstHoldShortIcao;
                        icaoHoldPositionSpoken = WordConverter.ConvertLettersToPhonetic(firstHoldShortIcao);
                    }
                }
            }

            // Crossings appear only in ICAO wordings other than the folded hold short; an empty
            // crossing phrase adds nothing, so no stray comma appears.
            string taxiCrossingsInstr = !string.IsNullOrEmpty(taxiCrossings.text) ? $", {taxiCrossings.text}" : "";
            string taxiCrossingsInstrSpoken = !string.IsNullOrEmpty(taxiCrossings.speak) ? $", {taxiCrossings.speak}" : "";

            // UK VFR: "taxi holding point" without "to"; other cases keep "to holding point".
            bool isUkTowerless = TargetAircraft.AircraftStateFlags.isVfr
                && ControllerAI.VFRAIRegion == ControllerAI.AIRegion.UK;
            // Example: a UK VFR flight gets "taxi holding point X" from ATC and "Taxi holding
            // point X" in its readback; other flights get "taxi to holding point X" and "Taxi to
            // holding point X".
            string taxiLegPrefix = isUkTowerless ? "taxi holding point" : "taxi to holding point";
            string specificHoldingPointSuffix = isUkTowerless ? " holding point" : " to holding point";

            // Under ICAO the wording priority is folded hold short, then intersection, then a
            // named holding point, then the generic holding point. Other phraseologies choose
            // intersection, then hold short, then the plain route. The pilot readback below
            // follows the same order, so the two match.
            if (isIcao) {
                if (icaoFoldedHoldShort) {
                    atcComm.transmission.NewPhrase($"{callsignText}, {vfrSquawkPrefix}taxi via {taxiRoute.text}, hold short of runway {runwayHoldShortRunwaySpeak.text}.", $"{callsignSpoken}, {vfrSquawkPrefix}taxi via {taxiRoute.speak}, hold short of runway {runwayHoldShortRunwaySpeak.speak}.");
                } else if (isIntersection) {
                    atcComm.transmission.NewPhrase($"{callsignText}, {vfrSquawkPrefix}{taxiLegPrefix} {intersectionTaxiway}, runway {runwaySpeak.text} via {taxiRoute.text}{taxiCrossingsInstr}.", $"{callsignSpoken}, {vfrSquawkPrefix}{taxiLegPrefix} {intersectionTaxiwaySpoken}, runway {runwaySpeak.speak} via {taxiRoute.speak}{taxiCrossingsInstrSpoken}.");
                } else if (!string.IsNullOrEmpty(icaoHoldPositionIcao)) {
                    atcComm.transmission.NewPhrase($"{callsignText}, {vfrSquawkPrefix}{taxiLegPrefix} {icaoHoldPositionIcao}, runway {runwaySpeak.text}, via {taxiRoute.text}{taxiCrossingsInstr}.", $"{callsignSpoken}, {vfrSquawkPrefix}{taxiLegPrefix} {icaoHoldPositionSpoken}, runway {runwaySpeak.speak}, via {taxiRoute.speak}{taxiCrossingsInstrSpoken}.");
                } else {
                    atcComm.transmission.NewPhrase($"{callsignText}, {vfrSquawkPrefix}taxi holding point runway {runwaySpeak.text} via {taxiRoute.text}{taxiCrossingsInstr}.", $"{callsignSpoken}, {vfrSquawkPrefix}taxi holding point runway {runwaySpeak.speak} via {taxiRoute.speak}{taxiCrossingsInstrSpoken}.");
                }
            } else if (isIntersection) {
                // The available distance is given as digits in the text and as words in the spoken
                // form.
                string num = StringUtilities.NumberToWords(intersectionToraFeet);
                atcComm.transmission.NewPhrase($"{callsignText}, runway {runwaySpeak.text} at {intersectionTaxiway}, taxi via {taxiRoute.text}{runwayHoldShortInstr}. Intersection departure, {intersectionToraFeet} feet available.", $"{callsignSpoken}, runway {runwaySpeak.speak} at {intersectionTaxiwaySpoken}, taxi via {taxiRoute.speak}{runwayHoldShortInstrSpeak}. Intersection departure, {num} feet available.");
            } else if (intersectionHoldShort) {
                atcComm.transmission.NewPhrase($"{callsignText}, runway {runwaySpeak.text}, taxi via {taxiRoute.text}{runwayHoldShortInstr}.", $"{callsignSpoken}, runway {runwaySpeak.speak}, taxi via {taxiRoute.speak}{runwayHoldShortInstrSpeak}.");
            } else {
                atcComm.transmission.NewPhrase($"{callsignText}, runway {runwaySpeak.text} taxi via {taxiRoute.text}.", $"{callsignSpoken}, runway {runwaySpeak.speak} taxi via {taxiRoute.speak}.");
            }

            atcComm.infoBoxItemData.NewInfoBoxItem("Taxi to Runway", runwaySpeak.text);
            if (isIntersection) {
                atcComm.infoBoxItemData.NewInfoBoxItem("Intersection", intersectionTaxiway);
            }
            if (vfrTaxiSquawk != null) {
                atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", vfrTaxiSquawk);
            }
            if (!string.IsNullOrEmpty(vfrTaxiQnh.text)) {
                atcComm.infoBoxItemData.NewInfoBoxItem("QNH", vfrTaxiQnh.text);
            }

            // Example: a route of A, XRW09, B lists "Taxi Via 1" A, "Cross Runway" 09, "Taxi Via
            // 2" B. The counter is incremented before the check, so at most eleven taxiways are
            // listed; the loop stops at the eleventh and drops any later entries, including
            // crossings.
            int taxiCounter = 0;
            foreach (string icao in fullReadback.taxiIcao) {
                if (icao.StartsWith("XRW", StringComparison.OrdinalIgnoreCase)) {
                    string _xrw = icao.Substring(3);
                    atcComm.infoBoxItemData.NewInfoBoxItem("Cross Runway", _xrw);
                } else {
                    atcComm.infoBoxItemData.NewInfoBoxItem($"{"Taxi Via"} {++taxiCounter}", icao);
                    if (taxiCounter > 10) {
                        break;
                    }
                }
            }
            if (fullReadback.runwayHoldShorts.Count > 0) {
                // Only the first hold short's runway is shown, matching the phrases.
                atcComm.infoBoxItemData.NewInfoBoxItem("Hold Short", fullReadback.runwayHoldShorts[0].RunwayIdentifier);
            }
            if (isIcao && !icaoFoldedHoldShort && !string.IsNullOrEmpty(icaoHoldPositionIcao)) {
                atcComm.infoBoxItemData.NewInfoBoxItem("Hold Position", icaoHoldPositionIcao);
            }

            pilotComm = script.NewPilotCommunication(false);
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.taxiReadback);
            if (isIcao) {
                if (icaoFoldedHoldShort) {
                    action.transmission.NewPhrase($"{vfrSquawkPrefixSpoken} via {taxiRoute.text}, hold short of runway {runwayHoldShortRunwaySpeak.text}, {callsignText}.", $"{vfrSquawkPrefixSpoken} via {taxiRoute.speak}, hold short of runway {runwayHoldShortRunwaySpeak.speak}, {callsignSpoken}");
                } else if (isIntersection) {
                    action.transmission.NewPhrase($"{vfrSquawkPrefixSpoken}{specificHoldingPointSuffix} {intersectionTaxiway}, runway {runwaySpeak.text} via {taxiRoute.text}{taxiCrossingsInstr}, {callsignText}.", $"{vfrSquawkPrefixSpoken}{specificHoldingPointSuffix} {intersectionTaxiwaySpoken}, runway {runwaySpeak.speak} via {taxiRoute.speak}{taxiCrossingsInstrSpoken}, {callsignSpoken}");
                } else if (!string.IsNullOrEmpty(icaoHoldPositionIcao)) {
                    action.transmission.NewPhrase($"{vfrSquawkPrefixSpoken}{specificHoldingPointSuffix} {icaoHoldPositionIcao}, runway {runwaySpeak.text}, via {taxiRoute.text}{taxiCrossingsInstr}, {callsignText}.", $"{vfrSquawkPrefixSpoken}{specificHoldingPointSuffix} {icaoHoldPositionSpoken}, runway {runwaySpeak.speak}, via {taxiRoute.speak}{taxiCrossingsInstrSpoken}, {callsignSpoken}");
                } else {
                    action.transmission.NewPhrase($"{vfrSquawkPrefixSpoken} holding point runway {runwaySpeak.text} via {taxiRoute.text}{taxiCrossingsInstr}, {callsignText}.", $"{vfrSquawkPrefixSpoken} holding point runway {runwaySpeak.speak} via {taxiRoute.speak}{taxiCrossingsInstrSpoken}, {callsignSpoken}");
                }
            } else if (isIntersection) {
                action.transmission.NewPhrase($"Runway {runwaySpeak.text} at {intersectionTaxiway}, taxi via {taxiRoute.text}{runwayHoldShortInstr}, {callsignText}.", $"Runway {runwaySpeak.speak} at {intersectionTaxiwaySpoken}, taxi via {taxiRoute.speak}{runwayHoldShortInstrSpeak}, {callsignSpoken}");
            } else if (intersectionHoldShort) {
                action.transmission.NewPhrase($"Runway {runwaySpeak.text} taxi via {taxiRoute.text}{runwayHoldShortInstr}, {callsignText}.", $"Runway {runwaySpeak.speak} taxi via {taxiRoute.speak}{runwayHoldShortInstrSpeak}, {callsignSpoken}");
            } else if (!ControllerAI.AreCommsBusy()) {
                action.transmission.NewPhrase($"Runway {runwaySpeak.text} taxi via {taxiRoute.text}, {callsignText}.", $"Runway {runwaySpeak.speak} taxi via {taxiRoute.speak}, {callsignSpoken}");
                if (UnityEngine.Random.Range(0, 5) == 0) {
                    action.transmission.NewPhrase($"Taxi to runway {runwaySpeak.text} via {taxiRoute.text}, {callsignText}.", $"Taxi to runway {runwaySpeak.speak} via {taxiRoute.speak}, {callsignSpoken}");
                }
            } else {
                action.transmission.NewPhrase($"Runway {runwaySpeak.text} via {taxiRoute.text}, {callsignText}.", $"Runway {runwaySpeak.speak} via {taxiRoute.speak}, {callsignSpoken}");
            }

            // The folded ICAO wording never names the departure runway, so the exact-runway
            // keyword check is added only in the other cases.
            if (!icaoFoldedHoldShort) {
                evaluator = action.parseEntry.NewEvaluator(true);
                evaluator.NewKeyword(runwaySpeak.speak ?? "", KeywordParseRule.RunwayExact);
                evaluator.atcResponse.NewPhrase($"clarify departure runway {runwaySpeak.text}", $"clarify departure runway {runwaySpeak.speak}");
            }

            // Each evaluator checks one required keyword and carries the ATC correction phrase for
            // it; the taxi route check is added in every case that reaches this point.
            evaluator = action.parseEntry.NewEvaluator(true);
            evaluator.NewKeyword(taxiRouteShort.speak ?? "", KeywordParseRule.TaxiExact);
            evaluator.atcResponse.NewPhrase($"taxi via {taxiRouteShort.text}", $"taxi via {taxiRouteShort.speak}");

            if (vfrTaxiSquawk != null) {
                evaluator = action.parseEntry.NewEvaluator(true);
                evaluator.NewKeyword(vfrTaxiSquawk, KeywordParseRule.NumericExact);
                evaluator.atcResponse.NewPhrase($"squawk {vfrTaxiSquawk}", $"squawk {vfrTaxiSquawk}");
                if (!string.IsNullOrEmpty(vfrTaxiQnh.text)) {
                    // The QNH keyword keeps only the digits, e.g. text "QNH 1013" becomes "1013",
                    // so the readback is compared on the number alone.
                    string qnhNumbers = new string(vfrTaxiQnh.text.Where(char.IsDigit).ToArray());
                    evaluator = action.parseEntry.NewEvaluator(true);
                    evaluator.NewKeyword(qnhNumbers, KeywordParseRule.NumericExact);
                    evaluator.atcResponse.NewPhrase(vfrTaxiQnh.text, vfrTaxiQnh.speak);
                }
            }

            // The hold-short check uses taxiHoldShort, parsed with the false flag and the
            // phraseology, and is added only when the route has a runway hold short.
            if (fullReadback.runwayHoldShorts.Count > 0) {
                evaluator = action.parseEntry.NewEvaluator(true);
                evaluator.NewKeyword(taxiHoldShort.speak ?? "", KeywordParseRule.RunwayExact);
                evaluator.atcResponse.NewPhrase($"{taxiHoldShort.text}", $"{taxiHoldShort.speak}");
            }

            return script;
        }

        /// <summary>
        /// Runs after the exchange completes. Only then is the planned runway recorded as assigned,
        /// which the lineup-and-wait script later reads, and the aircraft is added to the
        /// shortened-callsign list.
        /// </summary>
        public override void OnScriptComplete() {
            TargetAircraft.AircraftStateFlags.assignedRunway = runwayId;
            ControllerAI.AddAircraftToShortenedCallsignList(TargetAircraft);
        }
    }
}
