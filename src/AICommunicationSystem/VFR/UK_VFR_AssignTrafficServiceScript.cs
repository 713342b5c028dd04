/*
 * Assigns a UK Traffic Service. After the base class is set up with the Traffic service type, the
 * override resolves the present position and builds the identified stage. That stage reads the
 * reduced-traffic flag, picks the area pressure setting or the en-route QNH, and produces the
 * controller transmission, the info box and the pilot readback.
 */
namespace AICommunicationSystem.VFR
{
    public class UK_VFR_AssignTrafficServiceScript : VFR_AssignServiceScriptBase
    {
        public UK_VFR_AssignTrafficServiceScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy, AircraftStateFlags.FlightServiceType.Traffic)
        {
        }

        protected override void BuildAssignServiceCommunication(Script script)
        {
            var (posText, posSpoken) = VFR_PassMessageForServiceAction.ResolvePresentPosition(TargetAircraft);
            BuildIdentifiedStage(script, posText, posSpoken);
        }

        void BuildIdentifiedStage(Script script, string posText, string posSpoken)
        {
            // The flag is read when the script is built. When it is true, the call gains ',
            // reduced traffic information due to controller workload' before the pressure clause,
            // and the Service row reads 'Traffic (reduced)'.
            bool reducedLive = TargetAircraft.AircraftStateFlags.reducedTrafficInfo;
            string reducedClauseLive = reducedLive
                ? ", reduced traffic information due to controller workload"
                : "";

            // Regional Pressure Setting for the current position; fall back to en-route QNH if no area.
            string qnhValue     = string.Empty;
            string qnhInfoLabel = "Regional Pressure Setting";
            string areaName, areaValue;
            if (AreaQnh.TryResolveNamed(ControllerAI.CommonData, TargetAircraft.WorldPosition.worldCoord,
                                        out areaName, out areaValue))
            {
                qnhValue = AreaQnh.FormatRps(areaName, areaValue);
            }
            else
            {
                qnhValue     = ScriptCommon.ReturnEnRouteQnh(ControllerAI, TargetAircraft).text;
                qnhInfoLabel = "QNH";
            }
            // An empty pressure value drops both the spoken clause and the info-box pressure row.
            string qnhPhrase = !string.IsNullOrEmpty(qnhValue) ? ", " + qnhValue : "";

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                callsignText   + ", identified "              + posText   + ", Traffic Service" + reducedClauseLive + qnhPhrase + ".",
                callsignSpoken + ", identified "              + posSpoken + ", Traffic Service" + reducedClauseLive + qnhPhrase + ".");

            atcComm.infoBoxItemData.NewInfoBoxItem("Service", reducedLive ? "Traffic (reduced)" : "Traffic");
            if (!string.IsNullOrEmpty(qnhValue))
                atcComm.infoBoxItemData.NewInfoBoxItem(qnhInfoLabel, qnhValue);

            pilotComm = script.NewPilotCommunication();
            // The expected readback names only the service and the callsign. It does not repeat
            // the position, the reduced clause or the pressure setting.
            action    = pilotComm.NewAction(TargetAircraft, ControllerAI.CommonData, "Readback Service", true,
                "Traffic Service, " + callsignText   + ".",
                "Traffic Service, " + callsignSpoken + ".");

            evaluator = action.parseEntry.NewEvaluator(true);

            // The readback is checked for 'traffic', with 'confirm Traffic Service' as the paired
            // controller phrase.
            evaluator.NewKeyword("traffic");
            evaluator.atcResponse.NewPhrase("confirm Traffic Service", "confirm Traffic Service");
        }
    }
}
