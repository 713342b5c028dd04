/*
 * Acknowledges an aircraft reaching its joining VRP and asks for an aerodrome-in-sight report; the
 * call follows either a pilot report or the controller's own initiative. At a UK tower field
 * classed as CtrOwner, it starts a radar control service on the aircraft's flags at generation
 * time and names that service in the phrases and readback. For controller-initiated calls at such
 * a field, it also offers wordings that announce entering controlled airspace. The
 * aerodrome-in-sight handoff script later resets a RadarControl service when it completes.
 */
namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Controller acknowledgement of an aircraft reporting at its joining VRP.
    /// </summary>
    public class VFR_ReportJoinVrpAckScript : ScriptGenerator
    {
        /// <summary>
        /// True by default; false means the controller starts the call, so no "roger" is said.
        /// </summary>
        private readonly bool isPilotReport;

        public VFR_ReportJoinVrpAckScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool isPilotReport = true)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.isPilotReport = isPilotReport;
        }

        public override Script GenerateScript()
        {
            var commonData = this.ControllerAI.CommonData;
            var script = new Script(OnScriptComplete);
            string vrpName = TargetAircraft.AircraftStateFlags.joinRoutingVrpName;
            // Three cases: a pilot report with a VRP name gives "roger, overhead " plus the name;
            // a pilot report without one gives "roger, "; a controller call gives an empty string.
            string overheadPhrase = isPilotReport && !string.IsNullOrEmpty(vrpName)
                ? "roger, overhead " + vrpName + ", "
                : isPilotReport ? "roger, " : string.Empty;

            // Only the returned class is used; both out values are discarded.
            bool isCtrOwner = UkTowerFieldClassification.Classify(
                this.ControllerAI.Airport, out _, out _) == UkTowerFieldClass.CtrOwner;

            var flags = TargetAircraft.AircraftStateFlags;
            if (isCtrOwner)
            {
                // The service start time comes from Unity's Time.time and the comm value from the
                // controller. Both are set when the script is built, not when the readback
                // completes.
                flags.flightServiceType = AircraftStateFlags.FlightServiceType.RadarControl;
                flags.flightServiceStartTime = UnityEngine.Time.time;
                flags.flightServiceCommValue = this.ControllerAI.CommDetails.commValue;
            }

            atcComm = script.NewAtcCommunication(false);

            if (isCtrOwner)
            {
                atcComm.transmission.NewPhrase(
                    callsignText + ", " + overheadPhrase + "radar control service, report aerodrome in sight.",
                    callsignSpoken + ", " + overheadPhrase + "radar control service, report aerodrome in sight.");
                atcComm.transmission.NewPhrase(
                    callsignText + ", " + overheadPhrase + "radar control service, report field in sight.",
                    callsignSpoken + ", " + overheadPhrase + "radar control service, report field in sight.");
                // Controller-initiated calls get three more wordings that announce entering
                // controlled airspace in place of the roger phrase.
                if (!isPilotReport)
                {
                    atcComm.transmission.NewPhrase(
                        callsignText + ", entering controlled airspace, radar control service, report aerodrome in sight.",
                        callsignSpoken + ", entering controlled airspace, radar control service, report aerodrome in sight.");
                    atcComm.transmission.NewPhrase(
                        callsignText + ", entering controlled airspace, radar control service, report field in sight.",
                        callsignSpoken + ", entering controlled airspace, radar control service, report field in sight.");
                    atcComm.transmission.NewPhrase(
                        callsignText + ", entering controlled airspace, radar control service, report the aerodrome in sight.",
                        callsignSpoken + ", entering controlled airspace, radar control service, report the aerodrome in sight.");
                }
            }
            else
            {
                atcComm.transmission.NewPhrase(
                    callsignText + ", " + overheadPhrase + "report aerodrome in sight.",
                    callsignSpoken + ", " + overheadPhrase + "report aerodrome in sight.");
                atcComm.transmission.NewPhrase(
                    callsignText + ", " + overheadPhrase + "report field in sight.",
                    callsignSpoken + ", " + overheadPhrase + "report field in sight.");
            }

            pilotComm = script.NewPilotCommunication(false);
            // At a CtrOwner field the readback confirms the radar control service; elsewhere it is
            // a plain wilco. The Standalone evaluator has no keywords in either case.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true, isCtrOwner
                ? "Radar control service, " + callsignText + "."
                : "Wilco, " + callsignText + ".",
                isCtrOwner
                    ? "Radar control service, " + callsignSpoken + "."
                    : "Wilco, " + callsignSpoken + ".");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            return script;
        }

        public override void OnScriptComplete()
        {
            // Completion only refreshes the controller's actions; the service flags were already
            // set during generation.
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
