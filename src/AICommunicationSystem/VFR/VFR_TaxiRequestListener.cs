/*
 * Answers pending VFR taxi requests and builds the player's taxi menu for US, UK and AU regions. A
 * request is skipped when the US flight-following path owns it, sent to a "pass your message"
 * script when that flow applies, turned into taxi instructions or an intersection choice when
 * intent is known, and otherwise passed to a regional taxi request script that gathers intent. The
 * menu side picks from a fixed chain: the pass-your-message entry, the flight-following direction
 * sub-menu, the intent sub-menu, the UK departure mode, VRP and direction stages, the UK expander,
 * and finally the plain request action. The hidden speech-only flight-following entries tie the
 * spoken request to the flow in VFR_GroundFlightFollowingListener.
 */
using AICommunicationSystem;
using AICommunicationSystem.IFR;
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Ground AI listener for VFR aircraft requesting to taxi.
    /// Handles the initial contact from parked aircraft requesting departure or circuit taxi.
    /// </summary>
    [CreateAssetMenu(menuName = "TorriLio/AITasks/VFR/Ground/Taxi Request Listener")]
    public class VFR_TaxiRequestListener : AITaskBase
    {
        /// <summary>
        /// The first VFR_TaxiRequest that is not skipped is answered and removed; only that one
        /// aircraft is processed per evaluation.
        /// </summary>
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                var request = atcAI.PendingRequests[i];
                var aircraft = request.Aircraft;
                ScriptGenerator script = null;

                if (request is VFR_TaxiRequest)
                {
                    // US FF path handled by VFR_GroundFlightFollowingListener — it consumes vfrTaxiWantsFF.
                    if(aircraft != null && aircraft.IsPlayer &&
                       atcAI.VFRAIRegion == ControllerAI.AIRegion.US &&
                       atcAI.Airport != null &&
                       aircraft.AircraftStateFlags.vfrTaxiWantsFF &&
                       !aircraft.AircraftStateFlags.vfrGroundFlightFollowingRequested &&
                       !aircraft.AircraftStateFlags.usVfrDepartureWantsFF)
                    {
                        // The request stays in PendingRequests so that
                        // VFR_GroundFlightFollowingListener can serve the aircraft and clear
                        // vfrTaxiWantsFF; after that clears, a later evaluation handles the taxi
                        // request here.
                        continue;
                    }
                    
                    if (aircraft != null && aircraft.IsPlayer &&
                        atcAI.VFRAIRegion == ControllerAI.AIRegion.UK &&
                        !aircraft.AircraftStateFlags.hasReceivedQNH)
                    {
                        // If the current transcription has no words, the last transcription is
                        // searched, so a message spoken just before this evaluation still counts.
                        var words = atcAI.CommonData.SpeechTranscription.Words;
                        if (words.Count == 0)
                            words = atcAI.CommonData.SpeechTranscription.LastWords;

                        foreach (string w in words)
                        {
                            string wl = w.ToLower();
                            // The match is a case-insensitive substring check on each word: "QNH"
                            // or "information" marks a UK player as having the QNH, and one hit
                            // ends the search.
                            if (wl.Contains("qnh") || wl.Contains("information"))
                            {
                                aircraft.AircraftStateFlags.hasReceivedQNH = true;
                                break;
                            }
                        }
                    }
                    // The pass-your-message check runs after the QNH scan, so it sees
                    // hasReceivedQNH as just updated.
                    if (aircraft != null && aircraft.IsPlayer && VFR_TaxiRequestAction.UsesPassYourMessageFlow(aircraft, atcAI.CommonData))
                    {
                        var passYourMsgScript = new UK_VFR_SayTaxiIntentionsScript(aircraft, atcAI, isProxy, false);
                        atcAI.AnnounceAircraft(aircraft);
                        atcAI.HandleRequest(request);
                        return (true, passYourMsgScript, aircraft);
                    }

                    // Known intent with no taxi instructions yet means the controller can answer
                    // with taxi directly instead of asking for intentions first.
                    if ((aircraft != null && (aircraft.AircraftStateFlags.hasVFRClearance || aircraft.AircraftStateFlags.lookingForVFRCircuits || aircraft.AircraftStateFlags.lookingForVFRDeparture || aircraft.AircraftStateFlags.usVfrDepartureClearanceIssued)) && !aircraft.AircraftStateFlags.hasTaxiInstructions)
                    {
                        var isVfrWords = atcAI.CommonData.SpeechTranscription.Words;
                        if (isVfrWords.Count == 0) isVfrWords = atcAI.CommonData.SpeechTranscription.LastWords;
                        // The spoken words are parsed for an intersection request before the
                        // branch, since the checks below read the flags the parse may set.
                        VFR_RequestTaxiScriptBase.TryParseIntersectionRequest(aircraft, atcAI, isVfrWords);
                        
                        // "PENDING" with no intersection departure set, for example from the
                        // intersection listener, leads to the intersection choice script instead
                        // of runway taxi.
                        if (!aircraft.AircraftStateFlags.isIntersectionDeparture && aircraft.AircraftStateFlags.requestedIntersectionIcao == "PENDING")
                        {
                            aircraft.AircraftStateFlags.requestedIntersectionIcao = null; // reset pending flag
                            string runwayName = aircraft.FlightPlan.planDepartRunway;
                            var availableIntersections = atcAI.Airport.airportInstance?.IntersectionManager?.GetIntersectionsForAircraft(runwayName, aircraft);
                            script = new VFR_IntersectionChoiceScript(aircraft, atcAI, isProxy, availableIntersections);
                        }
                        else
                        {
                            // hasTaxiInstructions is set before the taxi script is built, which
                            // also hides this listener's menu from now on.
                            aircraft.AircraftStateFlags.hasTaxiInstructions = true;
                            script = new TaxiToRunwayInstructionScript(aircraft, atcAI, isProxy, true);
                        }
                    }
                    else
                    {
                        // With no known intent, the regional script asks for intent; an unknown
                        // region is logged and the script stays null.
                        switch (atcAI.VFRAIRegion)
                        {
                            case ControllerAI.AIRegion.US:
                                script = new US_VFR_RequestTaxiScript(aircraft, atcAI, isProxy, false);
                                break;
                            case ControllerAI.AIRegion.UK:
                                script = new UK_VFR_RequestTaxiScript(aircraft, atcAI, isProxy, false);
                                break;
                            case ControllerAI.AIRegion.AU:
                                script = new AU_VFR_RequestTaxiScript(aircraft, atcAI, isProxy, false);
                                break;
                            default:
                                EventLogger.Log("[VFR - Debug] VFR_TaxiRequestListener: Error.. unknown AI Region supplied", true);
                                break;
                        }
                    }

                    // The aircraft is announced and the request handled on every path that reaches
                    // here, including the one with a null script.
                    atcAI.AnnounceAircraft(aircraft);

                    atcAI.HandleRequest(request);
                    return (true, script, aircraft);
                }
            }

            return (false, null, null);
        }

        /// <summary>
        /// Eight hidden, speech-only entries used when the player says
        /// "<c>&lt;preferred departure direction&gt;</c>
        /// <c>with request flight following</c>" without first opening
        /// the FF direction sub-menu.
        /// </summary>
        private static void AddHiddenFfDirectionVoiceEntries(
            List<PlayerAction> actions, Aircraft aircraft, CommonData commonData)
        {
            // Each of the eight compass points gets one entry labelled "FF " plus the direction,
            // such as "FF south", at priority 90 with the direction as its argument.
            string[] dirs = { "north", "northeast", "east", "southeast", "south", "southwest", "west", "northwest" };
            foreach (var d in dirs)
            {
                actions.Add(new VFR_TaxiIntentionAction(
                    aircraft, commonData,
                    VFR_TaxiIntentionAction.TaxiIntention.DepartureWithFF,
                    "FF " + d,
                    90, "for circuits",
                    d, false, true)
                {
                    showAction = false   // speech-only; not drawn as an option card
                });
            }
        }

        /// <summary>
        /// The order of checks below is the order of priority: the first matching menu state
        /// returns, and the plain request action is the fallback.
        /// </summary>
        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            if (aircraft.AircraftStateFlags.hasDescentInstruction) return null;
            if (aircraft.AircraftStateFlags.isLandingPhase) return null;
            
            if (aircraft.AircraftData.IsOnGround == false) return null;
            if (!atcAI.ReturnIsAircraftAtThisAirport(aircraft)) return null;
            if (aircraft.AircraftStateFlags.hasTaxiInstructions) return null;

            // When the pass-your-message flow applies, only its single request action is shown and
            // no intent or departure sub-menu is offered.
            if (VFR_TaxiRequestAction.UsesPassYourMessageFlow(aircraft, commonData))
            {
                return new List<PlayerAction> { new VFR_TaxiRequestAction(aircraft, commonData, true) };
            }

            bool hasVfrDepartureOrCircuits = aircraft.AircraftStateFlags.hasVFRClearance || aircraft.AircraftStateFlags.lookingForVFRCircuits || aircraft.AircraftStateFlags.lookingForVFRDeparture || aircraft.AircraftStateFlags.usVfrDepartureClearanceIssued;
            bool isUkVfr = atcAI.VFRAIRegion == ControllerAI.AIRegion.UK;

            // The flight-following direction sub-menu is reachable only before intent is known;
            // otherwise the later stages take over.
            if (!hasVfrDepartureOrCircuits && aircraft.AircraftStateFlags.showFfDepartureDirectionSubMenu)
            {
                var ffDirActions = new List<PlayerAction>();
                int ffActionIndex = 1;
                string[] directionCompass = { "north", "northeast", "east", "southeast", "south", "southwest", "west", "northwest" };
                foreach (var compass in directionCompass)
                {
                    // The label capitalises the first letter, so "northwest" becomes "Direction:
                    // Northwest", and entries are numbered 1 to 8 in compass order.
                    string label = $"Direction: {char.ToUpperInvariant(compass[0])}{compass.Substring(1)}";
                    ffDirActions.Add(new VFR_TaxiIntentionAction(aircraft, commonData, VFR_TaxiIntentionAction.TaxiIntention.DepartureWithFF,
                        label, ffActionIndex++, "for circuits", compass));
                }
                // "No Preference" passes a null direction and takes index 9; cancel follows it.
                ffDirActions.Add(new VFR_TaxiIntentionAction(aircraft, commonData, VFR_TaxiIntentionAction.TaxiIntention.DepartureWithFF,
                    "No Preference", ffActionIndex++, "for circuits", null));
                ffDirActions.Add(new VFR_CancelSubMenuAction(aircraft, commonData));
                return ffDirActions;
            }

            // The intent sub-menu lists circuits first, then the regional departure entry, then
            // for the US an optional flight-following entry, and ends with cancel.
            if (!hasVfrDepartureOrCircuits && aircraft.AircraftStateFlags.showTaxiIntentionSubMenu)
            {
                bool isUS = atcAI.VFRAIRegion == ControllerAI.AIRegion.US;
                string circuitActionLabel = isUS ? "Taxi: Closed Traffic" : "Taxi: Circuits";
                string circuitTaxiLabel = isUS ? "for closed traffic" : "for circuits";
                var taxiIntentionActions = new List<PlayerAction>
                {
                    new VFR_TaxiIntentionAction(aircraft, commonData, VFR_TaxiIntentionAction.TaxiIntention.Circuits,
                        circuitActionLabel, 1, circuitTaxiLabel)
                };
                // UK departures go through the expander, which leads to the VRP or direction
                // stages below, instead of a direct departure intent.
                if (isUkVfr)
                {
                    taxiIntentionActions.Add(
                        new VFR_DepartureExpanderAction(aircraft, commonData, 2));
                }
                else
                {
                    taxiIntentionActions.Add(new VFR_TaxiIntentionAction(aircraft, commonData, VFR_TaxiIntentionAction.TaxiIntention.Departure,
                        "Taxi: Departure", 2, "for circuits"));
                    if (isUS)
                    {
                        bool ffOffered = atcAI.Airport.hasApproachFrequency ||
                            VFR_ServiceCoverageMonitorListener.TryGetUsEnRouteApproachHandoff(aircraft, atcAI, out _, out _, out _, excludeDestination: false);
                        if (ffOffered)
                        {
                            // The flight-following entry is hidden from the option cards but still
                            // available to speech, along with the eight direction entries added
                            // next.
                            taxiIntentionActions.Add(new VFR_TaxiIntentionAction(aircraft, commonData, VFR_TaxiIntentionAction.TaxiIntention.DepartureWithFF,
                                "Taxi: Departure w/ Flight Following", 3, "for circuits")
                                { showAction = false });
                            // Speech-only fallback: lets the player include a direction
                            // for FF in a single utterance without going through the
                            // sub-menu.
                            AddHiddenFfDirectionVoiceEntries(taxiIntentionActions, aircraft, commonData);
                        }
                    }
                }
                taxiIntentionActions.Add(new VFR_CancelSubMenuAction(aircraft, commonData));
                return taxiIntentionActions;
            }

            // Any UK menu stage other than None builds that stage's list; each list ends with
            // cancel.
            if (isUkVfr &&
                aircraft.AircraftStateFlags.vfrDepartureMenuStage != AircraftStateFlags.VfrDepartureMenuStage.None)
            {
                var airport = atcAI.Airport;
                var actions = new List<PlayerAction>();
                int idx = 1;

                switch (aircraft.AircraftStateFlags.vfrDepartureMenuStage)
                {
                    case AircraftStateFlags.VfrDepartureMenuStage.ModeChoice:
                        actions.Add(new VFR_DepartureModeAction(aircraft, commonData,
                            VFR_DepartureModeAction.Mode.ByVrp, idx++));
                        actions.Add(new VFR_DepartureModeAction(aircraft, commonData,
                            VFR_DepartureModeAction.Mode.ByDirection, idx++));
                        break;

                    case AircraftStateFlags.VfrDepartureMenuStage.VRPList:
                        if (airport != null && airport.VRPs != null)
                        {
                            var sorted = new List<AirportVRP>(airport.VRPs);
                            // VRPs are copied and then sorted nearest first by distanceNm, with
                            // null entries sorted to the end, so the list on the airport keeps its
                            // own order.
                            sorted.Sort((a, b) => a == null ? (b == null ? 0 : 1) : b == null ? -1 : a.distanceNm.CompareTo(b.distanceNm));
                            foreach (var entry in sorted)
                            {
                                // Entries whose VRP is null are skipped, so the numbering counts
                                // only real choices and has no gaps.
                                if (entry == null || entry.VRP == null) continue;
                                actions.Add(new VFR_DepartureVrpAction(aircraft, commonData,
                                    entry, idx++));
                            }
                        }
                        break;

                    case AircraftStateFlags.VfrDepartureMenuStage.DirectionList:
                        string[] compass = { "north", "northeast", "east", "southeast",
                                             "south", "southwest", "west", "northwest" };
                        foreach (var dir in compass)
                        {
                            actions.Add(new VFR_DepartureDirectionAction(aircraft, commonData,
                                dir, idx++));
                        }
                        // The last direction entry passes null, after the eight compass points,
                        // which appears to give a no-preference choice as in the flight-following
                        // sub-menu.
                        actions.Add(new VFR_DepartureDirectionAction(aircraft, commonData,
                            null, idx++));
                        break;
                }

                actions.Add(new VFR_CancelSubMenuAction(aircraft, commonData));
                return actions;
            }

            // No active departure sub-menu: re-show VRP/direction expander until the
            // player has chosen a departure VRP or direction.
            if (isUkVfr &&
                hasVfrDepartureOrCircuits &&
                aircraft.AircraftStateFlags.lookingForVFRDeparture &&
                !aircraft.AircraftStateFlags.lookingForVFRCircuits &&
                string.IsNullOrEmpty(aircraft.AircraftStateFlags.requestedVfrDepartureDirection) &&
                string.IsNullOrEmpty(aircraft.AircraftStateFlags.requestedVfrDepartureVrp))
            {
                // The expander is renamed "Request Taxi" and is not an exclusive sub-menu, so it
                // stands in for the normal request action until a VRP or direction is recorded.
                return new List<PlayerAction>
                {
                    new VFR_DepartureExpanderAction(aircraft, commonData,
                        actionPriority: 1) { actionName = "Request Taxi", isExclusiveSubMenu = false }
                };
            }

            // Standard single-action list (circuits or VFR departure, non-UK path).
            var requestActions = new List<PlayerAction>
            {
                new VFR_TaxiRequestAction(aircraft, commonData, hasVfrDepartureOrCircuits)
            };
            // US departure speech flow: when flight following is available, also offer the
            // speech-only "FF <dir>" hidden entries.
            if (!hasVfrDepartureOrCircuits && atcAI.VFRAIRegion == ControllerAI.AIRegion.US)
            {
                // The en-route lookup runs only when the airport lacks an approach frequency,
                // which avoids the extra search when approach is already available.
                bool ffViaApproach = atcAI.Airport.hasApproachFrequency;
                bool ffViaUsEnRouteFallback = !ffViaApproach &&
                    VFR_ServiceCoverageMonitorListener.TryGetUsEnRouteApproachHandoff(
                        aircraft, atcAI, out _, out _, out _,
                        excludeDestination: false);
                if (ffViaApproach || ffViaUsEnRouteFallback)
                {
                    AddHiddenFfDirectionVoiceEntries(requestActions, aircraft, commonData);
                }
            }
            // Returns a list whose first item is the visible request action; any FF direction
            // entries after it are hidden and used only by speech.
            return requestActions;
        }
    }
}
