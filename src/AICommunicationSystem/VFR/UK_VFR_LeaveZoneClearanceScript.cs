/*
 * Clears a VFR aircraft out of the controller's airport control zone. GenerateScript builds the
 * clearance from the constructor's routing strings, the airport's VFR departure altitude limit and
 * an optional zone-boundary report. In the same call it rewrites the aircraft's state flags: the
 * leave-zone menus close, the departure counts as handed to and checked in with Approach, and zone
 * clearance and VRP join state are cleared. OnScriptComplete only refreshes the controller's
 * actions.
 */
namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Controlled-zone exit clearance: clears the pilot to leave the airport's control zone
    /// along the given routing, with an optional altitude restriction and zone boundary report.
    /// </summary>
    public class UK_VFR_LeaveZoneClearanceScript : ScriptGenerator
    {
        /// <summary>
        /// Each routing form has its own use: the plain clause in the text transmission, readback
        /// and confirm text; the spoken clause in speech; the display string in the info box.
        /// </summary>
        private readonly string routingClause;
        private readonly string routingClauseSpoken;
        private readonly string routingDisplay;

        public UK_VFR_LeaveZoneClearanceScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy,
                                               string routingClause, string routingClauseSpoken, string routingDisplay)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.routingClause      = routingClause;
            this.routingClauseSpoken = routingClauseSpoken;
            this.routingDisplay     = routingDisplay;
        }

        public override Script GenerateScript()
        {
            AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;

            string airportName = ControllerAI.Airport?.name ?? "";
            string routing     = routingClause;

            // A missing airport, or a limit of zero or less, gives no altitude clause and no
            // altitude info-box row. For example, 2500 gives ', not above altitude 2500 feet VFR'.
            int maxAlt = ControllerAI.Airport?.vfrDepartureMaxAlt ?? 0;
            string maxAltClause       = maxAlt > 0 ? string.Format(", not above altitude {0} feet VFR", maxAlt) : "";
            string maxAltClauseSpoken = maxAlt > 0
                ? ", not above altitude " + StringUtilities.NumberToWords(maxAlt) + " feet VFR"
                : "";
            // The report clause is the same string in text and speech, and it is not part of the
            // expected readback.
            string mustReportClause = ScriptCommon.ShouldInstructZoneBoundaryReport(ControllerAI, TargetAircraft)
                ? ", report at the zone boundary"
                : "";

            Script script = new Script(OnScriptComplete);

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                callsignText   + ", cleared to leave the " + airportName + " control zone " + routing + maxAltClause + mustReportClause + ".",
                callsignSpoken + ", cleared to leave the " + airportName + " control zone " + routingClauseSpoken + maxAltClauseSpoken + mustReportClause + ".");

            atcComm.infoBoxItemData.NewInfoBoxItem("Leaving Zone", routingDisplay);
            if (maxAlt > 0)
                atcComm.infoBoxItemData.NewInfoBoxItem("Altitude Clearance", string.Format("Not above<br>{0} ft", maxAlt));
            atcComm.infoBoxItemData.additive = false;

            // Routing consumed: close the leave-zone menus.
            flags.leaveZoneAwaitingRouting           = false;
            // These flag writes happen when the script is generated, before any readback, not in
            // OnScriptComplete.
            flags.showLeaveZoneVrpMenu               = false;
            flags.showLeaveZoneCompassMenu           = false;
            flags.vfrDepartureHandedToApproach       = true;
            // VFR departure: the Approach check-in is complete.
            flags.vfrDepartureCheckedInWithApproach  = true;
            // The boundary-report flag is cleared and the departure zone volume is dropped
            // together with the handover flags.
            flags.hasReportedDepartureZoneBoundary   = false;
            flags.departureZoneVolume                = null;

            // The leave-zone clearance ends both the VRP join routing and the VFR zone clearance.
            EventLogger.Log("[VFR - Debug] Zone clearance ended: " + TargetAircraft.AircraftData.CallsignText + " cleared to leave " + ControllerAI.Airport?.icaoId + " zone", true);
            flags.hasVfrZoneClearance                = false;
            flags.hasVrpJoinRouting                  = false;
            flags.joinVrpInRange                     = false;
            flags.requestedJoinVrpName               = string.Empty;
            flags.showRequestJoinSubMenu             = false;
            flags.lookingForVFRCircuits              = false;

            pilotComm          = script.NewPilotCommunication();
            // The readback omits the airport name and the boundary report, keeping only the
            // routing, the altitude limit and 'wilco'.
            action             = pilotComm.NewAction(TargetAircraft, ControllerAI.CommonData, "Readback", true,
                "Cleared to leave the control zone " + routing + maxAltClause + ", wilco, " + callsignText + ".",
                "Cleared to leave the control zone " + routingClauseSpoken + maxAltClauseSpoken + ", wilco, " + callsignSpoken + ".");

            evaluator          = action.parseEntry.NewEvaluator(true);

            // 'leave', 'wilco' and 'cleared' are the readback keywords, and the confirm phrase
            // repeats only the routing.
            evaluator.NewKeyword("leave");
            evaluator.NewKeyword("wilco");
            evaluator.NewKeyword("cleared");
            evaluator.atcResponse.NewPhrase("Confirm cleared to leave the control zone " + routing + ".",
                                            "Confirm cleared to leave the control zone " + routingClauseSpoken + ".");
            return script;
        }

        public override void OnScriptComplete()
        {
            // Only a refresh runs here, since all flag changes were made in GenerateScript.
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
