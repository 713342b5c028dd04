/*
 * Turns down a Traffic Service request and gives a Basic Service instead. The base class is set up
 * with the Basic service type and supplies the squawk code. The override offers two decline
 * wordings, a squawk and service info box, and a readback that accepts any response.
 */
namespace AICommunicationSystem.VFR
{
    public class UK_VFR_DeclineTrafficServiceScript : VFR_AssignServiceScriptBase
    {
        public UK_VFR_DeclineTrafficServiceScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy, AircraftStateFlags.FlightServiceType.Basic)
        {
        }

        protected override void BuildAssignServiceCommunication(Script script)
        {
            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                callsignText   + ", unable Traffic Service due to controller workload, Basic Service, squawk " + assignedSquawkCode + ".",
                callsignSpoken + ", unable Traffic Service due to controller workload, Basic Service, squawk " + assignedSquawkCode + ".");
            // Second decline wording, citing high traffic. The expected readback is the same for
            // both wordings.
            atcComm.transmission.NewPhrase(
                callsignText   + ", unable Traffic Service at this time due to high traffic, Basic Service, squawk " + assignedSquawkCode + ".",
                callsignSpoken + ", unable Traffic Service at this time due to high traffic, Basic Service, squawk " + assignedSquawkCode + ".");

            atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", assignedSquawkCode);
            atcComm.infoBoxItemData.NewInfoBoxItem("Service", "Basic");

            pilotComm = script.NewPilotCommunication();
            action    = pilotComm.NewAction(TargetAircraft, ControllerAI.CommonData, "Readback", true,
                "Basic Service, squawk " + assignedSquawkCode + ", " + callsignText   + ".",
                "Basic Service, squawk " + assignedSquawkCode + ", " + callsignSpoken + ".");

            evaluator = action.parseEntry.NewEvaluator(true);
            // Any pilot reply passes, so no keyword is registered for this readback.
            evaluator.passOnAnyResponse = true;
        }
    }
}
