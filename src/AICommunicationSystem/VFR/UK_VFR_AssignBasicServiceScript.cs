/*
 * Assigns a UK Basic Service. The base class receives the Basic service type and supplies the
 * squawk code, and the override builds the controller's assignment, the info box and the pilot's
 * readback. All three carry the pressure setting: the area pressure covering the aircraft, or the
 * en-route QNH when no area matches.
 */
namespace AICommunicationSystem.VFR
{
    public class UK_VFR_AssignBasicServiceScript : VFR_AssignServiceScriptBase
    {
        public UK_VFR_AssignBasicServiceScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy, AircraftStateFlags.FlightServiceType.Basic)
        {
        }

        protected override void BuildAssignServiceCommunication(Script script)
        {
            // Regional Pressure Setting for the aircraft's current position.
            // Falls back to the en-route QNH if no area covers the position.
            string qnhValue     = string.Empty;
            string qnhInfoLabel = "Regional Pressure Setting";
            string areaName, areaValue;
            // The info-box label follows the source of the value: 'Regional Pressure Setting' for
            // an area value, 'QNH' for the en-route fallback.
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
            // An empty pressure value leaves qnhPhrase empty, so the call reads 'CS, Basic
            // Service, squawk 1234.' with no trailing comma, and the info box gets no pressure
            // row.
            string qnhPhrase = !string.IsNullOrEmpty(qnhValue) ? ", " + qnhValue : "";

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                callsignText   + ", Basic Service, squawk " + assignedSquawkCode + qnhPhrase + ".",
                callsignSpoken + ", Basic Service, squawk " + assignedSquawkCode + qnhPhrase + ".");
            // Second wording variant, prefixed with 'roger'. The text and spoken forms differ only
            // in the callsign.
            atcComm.transmission.NewPhrase(
                callsignText   + ", roger, Basic Service, squawk " + assignedSquawkCode + qnhPhrase + ".",
                callsignSpoken + ", roger, Basic Service, squawk " + assignedSquawkCode + qnhPhrase + ".");

            atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", assignedSquawkCode);
            atcComm.infoBoxItemData.NewInfoBoxItem("Service", "Basic");
            if (!string.IsNullOrEmpty(qnhValue))
                atcComm.infoBoxItemData.NewInfoBoxItem(qnhInfoLabel, qnhValue);

            pilotComm = script.NewPilotCommunication();
            action    = pilotComm.NewAction(TargetAircraft, ControllerAI.CommonData, "Readback", true,
                "Basic Service, squawk " + assignedSquawkCode + qnhPhrase + ", " + callsignText   + ".",
                "Basic Service, squawk " + assignedSquawkCode + qnhPhrase + ", " + callsignSpoken + ".");

            // The readback is checked for the keyword 'basic', paired with a 'confirm Basic
            // Service, squawk' controller phrase.
            evaluator = action.parseEntry.NewEvaluator(true);

            evaluator.NewKeyword("basic");
            evaluator.atcResponse.NewPhrase("confirm Basic Service, squawk " + assignedSquawkCode,
                                            "confirm Basic Service, squawk " + assignedSquawkCode);
        }
    }
}
